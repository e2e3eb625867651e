/*
 * Mod entry point for the ram. Start runs on both sides: it registers the item, entity behaviour
 * and collectible behaviour classes, then applies this mod's Harmony patches. The server side
 * loads the damage config, writing defaults when none can be read, and makes sure every player
 * entity carries EntityBehaviorHeavy. Dispose removes the patches.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using System;
using HarmonyLib;
using Vintagestory.API.Common.Entities;

namespace belvarex.SiegesRam;

public class SiegesramModSystem : ModSystem
{
    private Harmony _harmony;
    private const string Category = "SiegesRam";
    /// <summary>
    /// Assigned only in StartServerSide, so it stays null on a client; Patch then falls back to a
    /// damage of 1.
    /// </summary>
    public RamConfig Config;

    private const string ConfigName = "belvarex-siegesram.json";

    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass("ItemRam", typeof(ItemRam));

        api.RegisterEntityBehaviorClass("heavyweightlogic", typeof(EntityBehaviorHeavy));

        api.RegisterCollectibleBehaviorClass("AnimationAuthoritativeCustom", typeof(CollectibleBehaviorAnimationAuthoritativeCustom));

        _harmony = new Harmony(Mod.Info.ModID);
        // Only methods tagged with this category are patched, which matches the attribute on
        // Patch.
        _harmony.PatchCategory(Category);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        try
        {
            Config = api.LoadModConfig<RamConfig>(ConfigName);
        }
        catch (Exception ex)
        {
            api.Logger.Warning($"[belvarex] Failed to load config, creating new one. Error: {ex.Message}");
            Config = null;
        }

        // Both a missing file and a failed read end here, and the defaults are written back so a
        // file exists for later edits.
        if (Config == null)
        {
            Config = new RamConfig();
            api.StoreModConfig(Config, ConfigName);
        }

        if (Config != null)
        {
            api.Logger.Notification($"[belvarex] Ram Config init. ramReinfDamage: {Config.RamReinforcmentDamage}");
        }

        // Both hooks check HasBehavior first, so a player ends up with one instance whichever
        // event fires first.
        api.Event.OnEntitySpawn += (entity) =>
        {
            if (entity is EntityPlayer)
            {
                if (!entity.HasBehavior("heavyweightlogic"))
                {
                    entity.AddBehavior(new EntityBehaviorHeavy(entity));
                }
            }
        };

        api.Event.PlayerJoin += (byPlayer) =>
        {
            if (!byPlayer.Entity.HasBehavior("heavyweightlogic"))
            {
                byPlayer.Entity.AddBehavior(new EntityBehaviorHeavy(byPlayer.Entity));
            }
        };
    }

    public override void Dispose()
    {
        _harmony?.UnpatchCategory(Category);
    }
}
