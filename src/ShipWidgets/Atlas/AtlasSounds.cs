/*
 * Plays the window's interface sounds by name through the client API, mapping each name to an ogg
 * file under the mod's sounds folder; callers pass one of the constants below as the file stem.
 */
namespace belvarex.ShipWidgets.Atlas;

using Vintagestory.API.Common;
using Vintagestory.API.Client;

/// <summary>
/// The ship UI's sound vocabulary. Assets live under <c>assets/belvarex/sounds/*.ogg</c>.
/// </summary>
internal static class AtlasSounds
{
    internal const string TabSwitch = "ui_tab_switch";
    internal const string ButtonClick = "ui_button_click";
    internal const string HoldCommit = "ui_hold_commit";
    internal const string RowExpand = "ui_row_expand";
    internal const string Toggle = "ui_toggle";
    internal const string Error = "ui_error";
    internal const string Coins = "ui_collect_coins";
    internal const string LogEntry = "ui_log_entry";
    internal const string PanelOpen = "ui_panel_open";
    internal const string TierUp = "ui_tier_up";

    internal static void Play(string name, float volume = 0.3f)
    {
        ICoreClientAPI? capi = AtlasGuiModSystem.Instance?.Capi;
        // When no mod system instance or client API is available, the call does nothing instead of
        // throwing.
        if (capi is null) return;
        // TabSwitch, for example, resolves to sounds/ui_tab_switch.ogg in the belvarex domain.
        capi.Gui.PlaySound(new AssetLocation("belvarex", "sounds/" + name + ".ogg"), false, volume);
    }
}
