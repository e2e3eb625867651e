/*
 * Holds the state a popup view binds to when a new settlement is found. ShowEntry fills every
 * field and raises both flags, and HideNotif and HideHud each lower one flag on its own. Every
 * change ends in a single NotifyListeners call, so listeners re-read the whole state after each
 * step.
 */
namespace belvarex.SettlementNotifier
{
    using global::Vintagestory.API.MathTools;
    using Gui.Widgets.Framework;

    /// <summary>
    /// Binding source of the "new settlement located" popup. It keeps two
    /// visibility flags because the popup window and the HUD waypoint entry
    /// are dismissed independently of each other.
    /// </summary>
    public class SettlementNotifModel : ChangeNotifier
    {
        /// <summary>The name the popup shows.</summary>
        public string Name { get; private set; } = "";

        /// <summary>Whether the located settlement is a Suzerain one.</summary>
        public bool IsSuz { get; private set; }

        /// <summary>Whether the popup window is shown.</summary>
        public bool NotifVisible { get; private set; }

        /// <summary>Whether the HUD waypoint entry is shown.</summary>
        public bool HudVisible { get; private set; }

        /// <summary>The location the popup is bound to.</summary>
        public BlockPos Source { get; private set; }

        /// <summary>Texture shown in the popup.</summary>
        public string TexturePath { get; private set; } = "";

        /// <summary>
        /// Incremented on every show, so a timeout belonging to an earlier show
        /// can be recognised; see <see cref="HideNotif"/>.
        /// </summary>
        public long Version { get; private set; }

        /// <summary>
        /// Shows the popup and the HUD entry for a new location in one step and
        /// starts a new <see cref="Version"/>.
        /// </summary>
        public void ShowEntry(BlockPos source, string name, string texPath, bool isSuz)
        {
            // All fields are set before the single NotifyListeners call below, so a listener never
            // sees a new name paired with an old position or texture.
            this.Source = source;
            this.Name = name;
            this.TexturePath = texPath;
            this.IsSuz = isSuz;
            this.NotifVisible = true;
            this.HudVisible = true;
            // Example: a timeout scheduled while Version was 3 still holds 3. A re-show here makes
            // it 4, so that timeout's HideNotif returns early.
            this.Version++;
            this.NotifyListeners();
        }

        /// <summary>
        /// Closes the popup only if it was not re-shown by a newer
        /// <see cref="ShowEntry"/>, which bumped <see cref="Version"/>. Without
        /// the Version guard a stale timeout from a previous show would close a
        /// fresh popup.
        /// </summary>
        public void HideNotif(long version)
        {
            // Also returns without notifying when the popup is already closed, so a repeated
            // timeout raises no extra change.
            if (!this.NotifVisible || this.Version != version)
            {
                return;
            }
            this.NotifVisible = false;
            this.NotifyListeners();
        }

        /// <summary>
        /// Hides the HUD entry if it belongs to <paramref name="source"/>.
        /// </summary>
        /// <returns><c>true</c> if the entry was hidden.</returns>
        public bool HideHud(BlockPos source)
        {
            // Matching goes by Source only, not by Version, so any caller holding an equal
            // position can hide the entry. Null on either side never matches.
            if (this.Source == null || source == null || !this.Source.Equals(source))
            {
                return false;
            }
            this.HudVisible = false;
            this.NotifyListeners();
            return true;
        }
    }
}
