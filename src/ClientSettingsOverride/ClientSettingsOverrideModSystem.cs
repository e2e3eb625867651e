/*
 * On the client, applies the Harmony patches tagged with Category when the client starts and
 * removes them on Dispose. It also hooks player readiness: if the minimum brightness setting reads
 * 1 then, it is reset to 0.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace belvarex.ClientSettingsOverride;

public class ClientSettingsOverrideModSystem : ModSystem
{
    /// <summary>
    /// Harmony patch category for the client settings overrides.
    /// </summary>
    public const string Category = "ClientSettingsOverride";

    private Harmony? _harmony;

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        // The mod ID is used as the Harmony instance ID.
        this._harmony = new Harmony(this.Mod.Info.ModID);
        this._harmony.PatchCategory(Category);

        api.Event.IsPlayerReady += delegate (ref EnumHandling handling)
        {
            // Only a value of exactly 1, after the int cast, is reset; any other value is left as
            // it is.
            if ((int)ClientSettings.Minbrightness == 1)
            {
                ClientSettings.Minbrightness = 0;
            }
            return true;
        };
    }

    public override void Dispose()
    {
        // Null-safe, because the Harmony instance exists only after StartClientSide has run.
        this._harmony?.UnpatchCategory(Category);
        this._harmony = null;
    }
}
