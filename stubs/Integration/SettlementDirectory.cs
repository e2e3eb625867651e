// Stand-in of the outside settlement directory behind INotifierBackend: settlements (id, name, type, owner's
// player uid) and the heralds placed for them, kept in Backends/settlements.json in the data folder.
using belvarex.SettlementNotifier;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Integration;

/// <summary>
/// Queries answer from the copy last loaded. Poll reads the file again; when its text changed it raises
/// SettlementChanged for each settlement that is new or changed, then Reloaded. A file that cannot be read
/// leaves the directory not ready. Registrations work on the file itself, the directory's store.
/// </summary>
public class SettlementDirectory : INotifierBackend
{
    public class Settlement
    {
        public string Id, Name, Type, Owner;
    }

    public class UnboundHerald
    {
        public int X, Y, Z;
        public string Variant, Name, PlacedBy;
    }

    public class Store
    {
        public List<Settlement> Settlements = [];
        public List<NotifierPlacement> Placements = [];
        public List<UnboundHerald> Unbound = [];
    }

    private readonly string path;
    private readonly ILogger logger;
    private readonly object fileLock = new();
    private Store loaded;
    private string loadedText;

    public SettlementDirectory(string path, ILogger logger)
    {
        this.path = path;
        this.logger = logger;
        if (!File.Exists(path)) Write(new Store());
        Poll();
    }

    public bool IsReady => loaded != null;
    public event Action Reloaded;
    public event Action<NotifierSettlement> SettlementChanged;

    public void Poll()
    {
        string text;
        lock (fileLock) text = File.Exists(path) ? File.ReadAllText(path) : "";
        if (text == loadedText) return;
        loadedText = text;
        var before = loaded;
        loaded = Parse(text);
        if (loaded == null) { logger.Error("Settlement directory: {0} cannot be read; the directory is not ready", path); return; }
        if (before == null) logger.Notification("Settlement directory: {0} settlements", loaded.Settlements.Count);
        else
            foreach (var s in loaded.Settlements)
            {
                var old = Find(before, s.Id);
                if (old == null || old.Name != s.Name || old.Type != s.Type || old.Owner != s.Owner) SettlementChanged?.Invoke(ToNotifier(s));
            }
        Reloaded?.Invoke();
    }

    private static Store Parse(string text)
    {
        try { return JsonConvert.DeserializeObject<Store>(text); }
        catch (JsonException) { return null; }
    }

    private void Write(Store store) => File.WriteAllText(path, JsonConvert.SerializeObject(store, Formatting.Indented));

    private static Settlement Find(Store store, string id) => store?.Settlements.Find(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    private static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static NotifierSettlement ToNotifier(Settlement s) => s == null ? null : new NotifierSettlement(s.Id, s.Type, s.Name);

    public NotifierSettlement GetSettlement(string settlementId) => ToNotifier(Find(loaded, settlementId));
    public bool IsOwner(IPlayer player, string settlementId) => player != null && Find(loaded, settlementId)?.Owner == player.PlayerUID;
    public IReadOnlyList<NotifierSettlement> GetOwnedSettlements(IPlayer player) =>
        loaded?.Settlements.Where(s => player != null && s.Owner == player.PlayerUID).Select(ToNotifier).ToList() ?? [];
    public NotifierPlacement GetPlacement(string settlementId) => loaded?.Placements.Find(p => SameId(p.SettlementId, settlementId));

    /// <summary>
    /// Reads the store, applies a change and writes it back; an unreadable store changes nothing. The
    /// answer is ready when the call returns.
    /// </summary>
    private Task<T> Change<T>(Func<Store, T> change, T unreadable)
    {
        lock (fileLock)
        {
            var store = Parse(File.Exists(path) ? File.ReadAllText(path) : "{}");
            if (store == null) return Task.FromResult(unreadable);
            var result = change(store);
            Write(store);
            return Task.FromResult(result);
        }
    }

    public Task<NotifierPlacementResult> RegisterPlacementAsync(string settlementId, BlockPos pos, IPlayer placedBy) => Change(store =>
    {
        var s = Find(store, settlementId);
        if (s == null) return NotifierPlacementResult.UnknownSettlement;
        var placed = store.Placements.Find(p => SameId(p.SettlementId, s.Id));
        if (placed != null) return placed.IsAt(pos) ? NotifierPlacementResult.Registered : NotifierPlacementResult.AlreadyPlaced;
        store.Placements.Add(new NotifierPlacement(s.Id, pos.X, pos.Y, pos.Z));
        return NotifierPlacementResult.Registered;
    }, NotifierPlacementResult.Failed);

    public Task RemovePlacementAsync(string settlementId, BlockPos pos) =>
        Change(store => store.Placements.RemoveAll(p => SameId(p.SettlementId, settlementId) && p.IsAt(pos)), 0);

    public Task<bool> RegisterUnboundPlacementAsync(BlockPos pos, string variant, string name, IPlayer placedBy) => Change(store =>
    {
        var old = store.Unbound.Find(u => u.X == pos.X && u.Y == pos.Y && u.Z == pos.Z);
        store.Unbound.Remove(old);
        store.Unbound.Add(new UnboundHerald { X = pos.X, Y = pos.Y, Z = pos.Z, Variant = variant, Name = name, PlacedBy = placedBy?.PlayerUID ?? old?.PlacedBy });
        return true;
    }, false);

    public Task RemoveUnboundPlacementAsync(BlockPos pos) =>
        Change(store => store.Unbound.RemoveAll(u => u.X == pos.X && u.Y == pos.Y && u.Z == pos.Z), 0);
}
