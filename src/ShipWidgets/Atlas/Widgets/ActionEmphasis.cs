/*
 * Action emphasis styles: Primary, Ghost or Danger; Primary is the zero value.
 */
namespace belvarex.ShipWidgets.Atlas.Widgets;

public enum ActionEmphasis
{
    Primary,
    Ghost,
    Danger
}
