/*
 * Admin catalog commands: Update, Save or Reload; Update is the zero value.
 */
namespace belvarex.ShipTrading;

public enum CatalogAdminAction
{
    Update,
    Save,
    Reload
}
