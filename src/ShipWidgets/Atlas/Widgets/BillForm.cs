/*
 * Internal bill forms: Text, Single or Slideshow; Text is the zero value.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

internal enum BillForm
{
    Text,
    Single,
    Slideshow
}
