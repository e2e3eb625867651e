/*
 * Provides the market, fleet-log and display-name helpers that the trading flow calls into. Market
 * entries live in the shared _market dictionary, are created on first price lookup or sale, and
 * are saved through Persist after each sale, while MarketPricing computes the prices. Fleet
 * entries go into the same _logs list as voyage entries and are trimmed per player after each
 * append. Node purchases made on the same day for the same ship fold into one running entry, whose
 * RouteName carries a count and a cost tally that the next purchase reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public partial class ShipTradingManager
{
    // ---- market ---------------------------------------------------------------------------------

    /// <summary>A resource's tracked state at a port, created on first touch.</summary>
    public MarketEntry GetOrCreateMarketEntry(string portId, string resourceCode)
    {
        var key = (portId, resourceCode);
        // A price query also creates and keeps an entry, but only RecordSale persists it.
        if (!_market.TryGetValue(key, out var entry)) {
            entry = new MarketEntry { PortId = portId, ResourceCode = resourceCode };
            _market[key] = entry;
        }
        return entry;
    }

    /// <summary>What selling one unit of a resource at a port pays now; 0 for resources the
    /// market does not trade.</summary>
    public int SellPrice(string portId, string resourceCode, long? nowMs = null)
    {
        // Checked before the entry lookup, so untraded codes never create market entries.
        if (!_config.Market.Resources.TryGetValue(resourceCode, out var res)) return 0;
        var entry = GetOrCreateMarketEntry(portId, resourceCode);
        return MarketPricing.SellPrice(entry, _config.Market, res, nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Books a sale into the port's market entry: the sold volume decays up to now,
    /// the new quantity is added on top and the stamp is refreshed.</summary>
    public void RecordSale(string portId, string resourceCode, double quantity, long? nowMs = null)
    {
        var entry = GetOrCreateMarketEntry(portId, resourceCode);
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Decay is applied before the new quantity is added, so the new sale counts at full weight
        // while older volume shrinks over the time since LastTickUnixMs.
        entry.SoldVolume = MarketPricing.Decayed(entry, _config.Market.HalfLifeHours, now) + quantity;
        entry.LastTickUnixMs = now;
        Persist(() => _backend.SaveMarketEntryAsync(entry));
    }

    /// <summary>Converts a copper total to the configured currency via short division.</summary>
    public List<StackDef> ConvertToCurrency(int copperTotal)
    {
        var result = new List<StackDef>();
        if (copperTotal <= 0) return result;
        var m = _config.Market;
        var remaining = copperTotal;
        // Example: 12345 copper gives 1 gold, 23 silver and 45 copper. A denomination whose code
        // equals the next smaller one is skipped, and its amount falls through to the smaller
        // step.
        if (!string.IsNullOrEmpty(m.CurrencyGold) && m.CurrencyGold != m.CurrencySilver) {
            var g = remaining / 10000;
            if (g > 0) {
                MergeStack(result, new StackDef(m.CurrencyGold, g));
                remaining -= g * 10000;
            }
        }
        if (!string.IsNullOrEmpty(m.CurrencySilver) && m.CurrencySilver != m.CurrencyCopper) {
            var s = remaining / 100;
            if (s > 0) {
                MergeStack(result, new StackDef(m.CurrencySilver, s));
                remaining -= s * 100;
            }
        }
        if (remaining > 0 && !string.IsNullOrEmpty(m.CurrencyCopper)) {
            MergeStack(result, new StackDef(m.CurrencyCopper, remaining));
        }
        return result;
    }

    // ---- fleet log ------------------------------------------------------------------------------

    private void AppendFleetLog(string playerUid, TradeShip? ship, string kind, string title, string body)
    {
        // Fleet entries carry "fleet:" plus the kind in RouteName, which marks them apart from
        // voyage entries in the same list.
        var entry = new VoyageLogEntry {
            PlayerUID = playerUid,
            UnixTs = _now(),
            Category = ShipLogCategory.Fleet,
            ShipName = ship?.Name ?? "",
            RouteName = "fleet:" + kind,
            Title = title,
            Body = body,
        };
        _logs.Add(entry);
        Persist(() => _backend.AppendLogAsync(entry));
        PruneLogs(playerUid);
    }

    private void PruneLogs(string playerUid)
    {
        var owned = _logs.Where(l => l.PlayerUID == playerUid).OrderByDescending(l => l.UnixTs).ToList();
        // Example: with a cap of 50 and 52 entries for the player, the two oldest are dropped from
        // memory and deleted in the backend.
        if (owned.Count <= _config.MaxLogEntriesPerPlayer) return;
        var drop = owned.Skip(_config.MaxLogEntriesPerPlayer).ToList();
        _logs.RemoveAll(drop.Contains);
        Persist(() => _backend.DeleteLogsAsync(playerUid, drop.Select(l => l.Id)));
    }

    /// <summary>“iron gears ×12, cherry pie ×1” — readable stacks for the fleet log line
    /// (item names from the caller's closure).</summary>
    private string StackNames(List<StackDef> stacks)
        => string.Join(", ", stacks.Select(s => $"{_itemName(s.Code)} ×{s.Quantity}"));

    /// <summary>Display name of a node for the fleet log and GUI: its translation, else the
    /// codename with each dash-separated word capitalized.</summary>
    internal static string NodeName(string codename)
    {
        var key = "belvarex:shiptrading-gui-sy-node-" + codename;
        var translated = Lang.Get(key);
        // A result equal to the key is taken to mean no translation exists.
        if (translated != key) return translated;
        var parts = codename.Split('-');
        for (var i = 0; i < parts.Length; i++) {
            // Example: "swift-keel" becomes "Swift Keel"; empty parts from doubled dashes are kept
            // empty.
            if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
        }
        return string.Join(' ', parts);
    }

    // ---- node unlock fleet log (daily, per ship) ------------------------------------------------

    private void AppendNodeLog(string playerUid, TradeShip ship, string nodeName, List<StackDef> cost)
    {
        // Unix day number: entries for the same ship from the same UTC day are merged.
        var day = _now() / 86400;
        var prev = _logs.LastOrDefault(l => l.PlayerUID == playerUid && l.Category == ShipLogCategory.Fleet
            && l.ShipName == ship.Name && l.UnixTs / 86400 == day
            && l.RouteName.StartsWith(NodeLogTag, StringComparison.Ordinal));
        var body = nodeName;
        var count = 1;
        var accounting = new Dictionary<string, int>();
        if (prev != null) {
            // The tag is followed by the count, a '|', then code:quantity pairs joined by ';',
            // such as fleet:node:2|gear:4;plank:10. That is the format this method writes below.
            var parts = prev.RouteName[NodeLogTag.Length..].Split('|');
            // A count that fails to parse restarts at 1.
            count = parts.Length > 0 && int.TryParse(parts[0], out var c) ? c + 1 : count;
            body = prev.Body + ", " + nodeName;
            if (parts.Length > 1) {
                foreach (var kv in parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                    // Codes carry their own colon (game:gear-rusty), so the quantity follows the last one.
                    var i = kv.LastIndexOf(':');
                    if (i > 0 && int.TryParse(kv[(i + 1)..], out var q)) accounting[kv[..i]] = q;
                }
            }
            // The old entry is replaced, not edited, so the merged entry carries a fresh timestamp
            // and sorts as newest.
            _logs.Remove(prev);
            Persist(() => _backend.DeleteLogsAsync(playerUid, new List<Guid> { prev.Id }));
        }
        foreach (var stack in cost) accounting[stack.Code] = accounting.GetValueOrDefault(stack.Code) + stack.Quantity;
        var entry = new VoyageLogEntry {
            PlayerUID = playerUid, UnixTs = _now(), Category = ShipLogCategory.Fleet, ShipName = ship.Name,
            RouteName = NodeLogTag + count + "|" + string.Join(";", accounting.Select(kv => $"{kv.Key}:{kv.Value}")),
            Title = Lang.Get("belvarex:shiptrading-log-fleet-nodes-title", ship.Name, count,
                StackNames(accounting.Select(kv => new StackDef(kv.Key, kv.Value)).ToList())),
            Body = body,
        };
        _logs.Add(entry);
        Persist(() => _backend.AppendLogAsync(entry));
        PruneLogs(playerUid);
    }
}
