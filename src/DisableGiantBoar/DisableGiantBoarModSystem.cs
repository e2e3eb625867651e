/*
 * On the server, when the teapotsgiantboar mod is enabled, edits two trader list assets in memory.
 * It drops every selling or buying entry whose code starts with that mod's domain, then logs the
 * total removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.DisableGiantBoar;

/// <summary>
/// Removes the giant boar offers from the trader lists.
/// </summary>
public class DisableGiantBoarModSystem : ModSystem
{
    private const string Domain = "teapotsgiantboar";

    private static readonly string[] TradeLists =
    {
        "game:config/tradelists/trader-survivalgoods.json",
        "game:config/tradelists/trader-treasurehunter.json"
    };

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    /// <summary>
    /// Runs before systems with a higher ExecuteOrder value.
    /// </summary>
    public override double ExecuteOrder() => 0.06;

    public override void AssetsLoaded(ICoreAPI api)
    {
        if (api is not ICoreServerAPI sapi) return;
        if (!api.ModLoader.IsModEnabled(Domain)) return;

        int removed = TradeLists.Sum(path => RemoveBoarTrades(api, sapi, new AssetLocation(path)));
        sapi.Logger.Event("[DisableGiantBoar] Removed {0} trader offers", removed);
    }

    private static int RemoveBoarTrades(ICoreAPI api, ICoreServerAPI sapi, AssetLocation location)
    {
        IAsset asset = api.Assets.TryGet(location);
        if (asset is null) return 0;

        var root = JToken.Parse(asset.ToText());
        int removed = 0;

        foreach (string side in new[] {"selling", "buying"})
        {
            // A side that is missing or has no list array is skipped.
            if (root[side]?["list"] is not JArray list) continue;

            // Matches are collected first so that removing them doesn't disturb the enumeration;
            // an entry with no code counts as empty and stays.
            var boar = list
                .Where(e => (e["code"]?.ToString() ?? "").StartsWith("teapotsgiantboar:"))
                .ToList();

            foreach (var entry in boar)
            {
                entry.Remove();
                // The entry is detached by now but still holds its own code, so it can be logged.
                sapi.Logger.Notification("[DisableGiantBoar] Removed {0} offer {1} from {2}",
                    side, entry["code"], location);
            }

            removed += boar.Count;
        }

        if (removed > 0)
        {
            // The asset is rewritten from the edited JSON text only when something was removed.
            asset.Data = Encoding.UTF8.GetBytes(root.ToString());
        }

        return removed;
    }
}
