/*
 * Tracks a settlement marker's name, settlement binding and territory radius, and on the server
 * polls nearby players on a timer to send them enter and exit messages. Initialize reads radius
 * and tier from the block's attributes and registers the entity with the mod's registry. On the
 * server it also starts the ticker and queues a main-thread task that either reconciles a bound
 * marker with its live settlement or reports it as unbound. Binding, unbinding and reconciliation
 * all change the name through ApplyName. Removal, unloading and breaking each unregister the
 * entity and rebroadcast all registered positions, and removal also releases the server-side
 * placement once.
 */
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.SettlementNotifier;

public class NotifierBlockEntity : BlockEntity
{
    /// <summary>Название поселения.</summary>
    public string SettlementName { get; set; } = "My Settlement";

    /// <summary>
    /// Set from the placing player's UID in NotifierBlock.TryPlaceBlock; it is compared there for
    /// interaction and attack handling, and an empty value never counts as an owner match for
    /// interaction.
    /// </summary>
    public string? OwnerUid { get; set; }

    /// <summary>Привязка к поселению по Id. Null = не привязан.</summary>
    public string? SettlementId { get; set; }

    /// <summary>Флаг «имя введено вручную».</summary>
    public bool NameManual { get; set; }

    /// <summary>Последнее SiteName, под которое уже применялось авто-имя.</summary>
    public string? SiteName { get; set; }

    /// <summary>Тир из Attributes блока.</summary>
    public SettlementTier Tier;

    /// <summary>
    /// Persisted as "is_suz" and sent with every enter message; a fresh placement resets it to
    /// false.
    /// </summary>
    public bool IsSuz = false;

    /// <summary>Радиус территории из Attributes варианта.</summary>
    public int Radius { get; set; }

    /// <summary>
    /// Player UIDs seen inside on the previous tick; each tick diffs the new set against this one
    /// to find entries and exits, then replaces it.
    /// </summary>
    private HashSet<string> _insidePlayers = new();
    /// <summary>
    /// Ensures ReleasePlacement acts at most once per binding; BindTo clears it again.
    /// </summary>
    private bool _placementReleased;
    /// <summary>
    /// Zero means no listener yet, which RegisterTicker checks before replacing an existing one.
    /// </summary>
    private long _listenerId;

    /// <summary>
    /// An empty Id counts as unbound, the same as null.
    /// </summary>
    public bool IsBound => !string.IsNullOrEmpty(SettlementId);

    /// <summary>Текущий вариант тира блока.</summary>
    public string? CurrentVariant => NotifierBlock.VariantOf(Block);

    /// <summary>Состояние имени для NameSync и NotifierReconcile.</summary>
    public NameState NameState => new(SettlementName, NameManual, SiteName);

    private SettlementNotifierMod Mod => Api.ModLoader.GetModSystem<SettlementNotifierMod>();

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Attributes are applied before registration, so the Radius that CanPlaceBlock reads from
        // registered entities is already set.
        ApplyBlockAttributes();
        Mod.Registry.RegisterNotifier(this);

        if (api.Side == EnumAppSide.Server)
        {
            RegisterTicker();

            api.Event.EnqueueMainThreadTask(() =>
            {
                // The task runs later, so it does nothing if this instance was replaced or removed
                // from Pos in the meantime.
                if (Api?.World.BlockAccessor.GetBlockEntity(Pos) != this) return;
                if (IsBound) Reconcile();
                else Mod.ReportUnboundPlacement(null, this);
            }, "notifier-reconcile");
        }
    }

    void ApplyBlockAttributes()
    {
        var attrs = Block?.Attributes;
        // Without attributes, Radius and Tier keep whatever FromTreeAttributes loaded.
        if (attrs == null) return;

        Radius = attrs["radius"].AsInt();
        Tier = TierOf(attrs["settlement_tier"].AsInt());
    }

    /// <summary>
    /// Values 1 to 6 map to tiers in order; 0 from a missing attribute, or any other value, falls
    /// back to Khutor.
    /// </summary>
    static SettlementTier TierOf(int value) => value switch
    {
        1 => SettlementTier.Khutor,
        2 => SettlementTier.Camp,
        3 => SettlementTier.Village,
        4 => SettlementTier.Town,
        5 => SettlementTier.City,
        6 => SettlementTier.Province,
        _ => SettlementTier.Khutor,
    };

    void RegisterTicker()
    {
        // Replacing rather than adding keeps a single ticker when this runs again after a tier
        // exchange.
        if (_listenerId != 0) UnregisterGameTickListener(_listenerId);

        // Tick interval in milliseconds shrinks with tier: tier 6 polls every 300 ms, while tiers
        // 1 and 2 and unknown values poll every 1200 ms.
        int interval = Block.Attributes["settlement_tier"].AsInt() switch
        {
            3 => 900,
            4 => 700,
            5 => 500,
            6 => 300,
            _ => 1200,
        };
        _listenerId = RegisterGameTickListener(OnTick, interval);
    }

    // ───────────────────── привязка и имя ─────────────────────

    /// <summary>Связать с поселением: имя и флаг берутся из <see cref="NameSync.OnBind"/>.</summary>
    public void BindTo(NotifierSettlement settlement)
    {
        SettlementId = settlement.Id;
        // Reset so that removing the newly bound marker releases its placement again.
        _placementReleased = false;
        ApplyName(NameSync.OnBind(settlement.Name));
        MarkDirty(true);
    }

    /// <summary>Отвязать: Id → null; имя оставляем.</summary>
    public void ClearBinding()
    {
        SettlementId = null;
        // The current name is kept but flagged manual, and the remembered SiteName is dropped.
        SiteName = null;
        NameManual = true;
        MarkDirty(true);
    }

    /// <summary>Записывает имя, флаг и SiteName разом.</summary>
    public void ApplyName(NameState state)
    {
        SettlementName = state.Name;
        NameManual = state.Manual;
        SiteName = state.LastSiteName;
        MarkDirty(true);
    }

    // ───────────────────── сверка после простоя ─────────────────────

    /// <summary>Сверяет блок с живым поселением: имя и вариант тира.</summary>
    public void Reconcile()
    {
        if (Api?.Side != EnumAppSide.Server || !IsBound) return;

        var backend = Mod.Backend;
        // Every early return leaves the block untouched, including an Id the backend no longer
        // knows.
        if (backend == null || !backend.IsReady) return;

        var settlement = backend.GetSettlement(SettlementId!);
        if (settlement == null) return;

        var current = CurrentVariant;
        if (current == null) return;

        var plan = NotifierReconcile.Plan(current, NameState, settlement);
        // ApplyName, and with it MarkDirty, runs only when the planned name state differs from the
        // current one.
        if (plan.Name != NameState) ApplyName(plan.Name);
        if (plan.TargetVariant != null) ExchangeToVariant(plan.TargetVariant);
    }

    public void ExchangeToVariant(string variant)
    {
        if (Api?.Side != EnumAppSide.Server || Block == null) return;

        var code = Block.CodeWithVariant("tier", variant);
        var target = Api.World.GetBlock(code);
        // An unknown variant code only logs a warning, and the same block id means no change.
        if (target == null || target.Id == Block.Id)
        {
            if (target == null) Api.Logger.Warning($"[belvarex] notifier tier block {code} does not exist");
            return;
        }

        // Exchanging keeps this entity and leads to OnExchanged, which rereads tier attributes and
        // re-registers the ticker.
        Api.World.BlockAccessor.ExchangeBlock(target.Id, Pos);
    }

    public override void OnExchanged(Block block)
    {
        base.OnExchanged(block);
        ApplyBlockAttributes();        // Radius/Tier берутся заново из Attributes тира
        if (Api?.Side == EnumAppSide.Server) RegisterTicker(); // Initialize на обмене не вызывается
        MarkDirty(true);
    }

    // ───────────────────── жизненный цикл блока ─────────────────────

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        base.OnBlockBroken(byPlayer);

        Api.ModLoader.GetModSystem<SettlementNotifierMod>().Registry.UnregisterNotifier(this);

        UnregisterGameTickListener(_listenerId);

        // Broadcast after unregistering, so clients get a list without this marker.
        SendAllNotifiersPacket();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();

        // Unloading does not call ReleasePlacement, so the server keeps its placement record for
        // an unloaded marker.
        Api.ModLoader.GetModSystem<SettlementNotifierMod>().Registry.UnregisterNotifier(this);

        UnregisterGameTickListener(_listenerId);

        SendAllNotifiersPacket();
    }

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        SendAllNotifiersPacket();
    }

    void SendAllNotifiersPacket()
    {
        var registry = Api.ModLoader.GetModSystem<SettlementNotifierMod>().Registry;
        var channel = (Api as ICoreServerAPI)?.Network.GetChannel("settlementnotifier");
        // On the client the cast gives null and nothing is sent.
        if (channel == null) return;
        channel.BroadcastPacket(new AllNotifiersUpdate
        {
            Positions = registry.GetAll().Select(entity => entity.Pos).ToList()
        });
    }

    void OnTick(float dt)
    {
        if (Api.Side != EnumAppSide.Server) return;

        var currentInside = GetPlayersInside(Pos);
        // Players in a guild zone are treated as outside, so they get no enter message and, if
        // they were inside before, get an exit message.
        currentInside.RemoveWhere(Mod.IsInGuildZone);

        // Both sends compare against the old set before it is replaced; for example, previous {A,
        // B} and current {B, C} send C an enter, A an exit and B nothing.
        SendInsidePlayers(currentInside);
        SendOutsidePlayers(currentInside);

        _insidePlayers = currentInside;
    }

    public HashSet<string> GetPlayersInside(BlockPos center)
    {
        var serverWorld = Api.World as IServerWorldAccessor;
        if (serverWorld == null) return new HashSet<string>();

        // Radius is passed for both range arguments; the set below removes duplicate UIDs.
        var players = serverWorld.GetPlayersAroundSquare(center.ToVec3d(), Radius, Radius, null);

        HashSet<string> set = new();
        foreach (var uid in players.Select(p => p.PlayerUID)) set.Add(uid);

        return set;
    }

    public void SendOutsidePlayers(HashSet<string> currentInside)
    {
        foreach (var uid in _insidePlayers.Except(currentInside))
        {
            // UIDs that no longer resolve to a server player get no message and simply drop out
            // when the set is replaced.
            if (Api.World.PlayerByUid(uid) is IServerPlayer player)
                Mod.SendExit(player, SettlementName, Pos);
        }
    }

    public void SendInsidePlayers(HashSet<string> currentInside)
    {
        foreach (var uid in currentInside.Except(_insidePlayers))
        {
            if (Api.World.PlayerByUid(uid) is IServerPlayer player)
            {
                // Read for each entering player; a missing attribute sends an empty path.
                string textureRaw = Block.Attributes?["gui-texture-path"].Exists == true
                    ? Block.Attributes["gui-texture-path"].AsString()!
                    : "";

                Mod.SendEnter(player, SettlementName, textureRaw, IsSuz, Tier, Pos);
            }
        }
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        Api.ModLoader.GetModSystem<SettlementNotifierMod>().Registry.UnregisterNotifier(this);
        UnregisterGameTickListener(_listenerId);
        SendAllNotifiersPacket();
        // Removal is the only path that releases the placement, after the same cleanup as
        // breaking.
        ReleasePlacement();
    }

    void ReleasePlacement()
    {
        if (_placementReleased || Api?.Side != EnumAppSide.Server) return;
        // Set before calling the mod, so a second call becomes a no-op.
        _placementReleased = true;

        if (IsBound) Mod.RemovePlacement(SettlementId!, Pos);
        else Mod.RemoveUnboundPlacement(Pos);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        SettlementName = tree.GetString("name", "My Settlement");
        OwnerUid = tree.GetString("owner");
        IsSuz = tree.GetBool("is_suz", false);
        SettlementId = tree.GetString("settlement_id");
        NameManual = tree.GetBool("name_manual", false);
        SiteName = tree.GetString("site_name");
        // A missing tier reads as 0, which TierOf turns into Khutor; a missing radius loads as 0.
        Tier = TierOf(tree.GetInt("settlement_tier"));
        Radius = tree.GetInt("radius");
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        // Tier and radius are saved from the block's current attributes, not from the Tier and
        // Radius fields.
        var attrs = Block.Attributes;
        int tier = attrs["settlement_tier"].AsInt();
        int radius = attrs["radius"].AsInt();

        tree.SetBool("is_suz", IsSuz);
        tree.SetString("name", SettlementName);
        tree.SetString("owner", OwnerUid);
        tree.SetInt("settlement_tier", tier);
        tree.SetInt("radius", radius);

        tree.SetBool("name_manual", NameManual);
        // The key is removed when unbound, so a later load reads null rather than an old Id.
        if (IsBound) tree.SetString("settlement_id", SettlementId);
        else tree.RemoveAttribute("settlement_id");

        if (SiteName != null) tree.SetString("site_name", SiteName);
        else tree.RemoveAttribute("site_name");
    }
}
