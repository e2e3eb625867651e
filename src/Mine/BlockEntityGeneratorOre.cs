/*
 * Server-side state for one regenerating ore source. It records when the block was last harvested,
 * decides whether a new harvest is allowed, and rolls and spawns the drop. Mine settings are
 * looked up from MineProgressionSystem on every use, keyed by the id taken from the block's "mine"
 * variant. A once-per-second tick and every harvest both call UpdateVisualState, which swaps the
 * block between its empty, growing and ready variants. Only the timestamp is persisted, and the
 * tick listener and registration are undone on removal or unload.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.Mine;

public class BlockEntityGeneratorOre : BlockEntity
{
    private MineProgressionSystem _progressionSystem;
    private long _listenerId;

    /// <summary>
    /// Unix seconds of the last successful harvest; the default 0 makes a freshly placed source
    /// ready at once.
    /// </summary>
    public long LastMinedTimestamp { get; set; }
    public string MineId { get; private set; }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        MineId = Block?.Variant?.TryGetValue("mine", out string mid) == true ? mid : null;

        if (api.Side == EnumAppSide.Server)
        {
            _progressionSystem = api.ModLoader.GetModSystem<MineProgressionSystem>(true);
            _progressionSystem.RegisterBlock(MineId, Pos);
            _listenerId = RegisterGameTickListener(OnServerTick, 1000, 0);
        }
    }

    /// <summary>
    /// Resolved on each access rather than cached, so it reflects the mine's current tier and
    /// add-ons.
    /// </summary>
    private MineRuntime Mine => _progressionSystem?.GetMine(MineId);

    private void OnServerTick(float dt)
    {
        UpdateVisualState();
    }

    private void UpdateVisualState()
    {
        if (Api.Side != EnumAppSide.Server) { return; }

        MineRuntime mine = Mine;
        if (mine == null)
        {
            _progressionSystem?.WarnNoConfigOnce(MineId);
            return;
        }

        double effCd = mine.EffectiveCooldown;
        long elapsed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - LastMinedTimestamp;
        // A zero or negative cooldown counts as always ready. Example: a 600 s cooldown with 300 s
        // elapsed gives 0.5, which is "growing"; 600 s or more gives "ready".
        double ratio = effCd <= 0 ? 1.0 : elapsed / effCd;

        string newState;
        if (ratio >= 1.0) { newState = "ready"; }
        else if (ratio >= 0.5) { newState = "growing"; }
        else { newState = "empty"; }

        Block currentBlock = Api.World.BlockAccessor.GetBlock(Pos);
        string currentState = currentBlock.Variant["state"];

        // Only blocks that carry a "state" variant are swapped, and only when the state changed,
        // so most ticks do nothing.
        if (currentState != null && currentState != newState)
        {
            AssetLocation newCode = currentBlock.CodeWithVariant("state", newState);
            Block newBlock = Api.World.GetBlock(newCode);
            if (newBlock != null)
            {
                // ExchangeBlock replaces the block in place without removing this block entity, so
                // the stored timestamp survives the swap.
                Api.World.BlockAccessor.ExchangeBlock(newBlock.Id, Pos);
            }
        }
    }

    /// <summary>
    /// Example: 3725 s gives 1 h, 2 min and 5 s; zero or less gives the "now" text.
    /// </summary>
    private string FormatWaitTime(long seconds)
    {
        if (seconds <= 0) { return "сейчас"; }
        if (seconds < 60) { return $"{seconds} сек."; }

        long m = seconds / 60;
        long s = seconds % 60;

        if (m < 60) { return $"{m} мин. и {s} сек."; }

        long h = m / 60;
        s = seconds % 60;
        long rm = seconds % 3600 / 60;
        return $"{h} ч. {rm} мин. и {s} сек.";
    }

    public void TryMine(IPlayer byPlayer, float dropMultiplier)
    {
        if (Api.Side != EnumAppSide.Server) { return; }

        MineRuntime mine = Mine;
        if (mine == null)
        {
            _progressionSystem?.WarnNoConfigOnce(MineId);
            return;
        }

        // A disabled mine refuses silently and starts no cooldown.
        if (!mine.Enabled) { return; }

        double effCd = mine.EffectiveCooldown;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The cooldown is truncated to whole seconds: with 90.9 s after a harvest at T, the next
        // one is allowed at T+90.
        long canMineAt = LastMinedTimestamp + (long)effCd;

        if (now < canMineAt)
        {
            long remaining = canMineAt - now;
            string timeText = FormatWaitTime(remaining);
            (Api as ICoreServerAPI)?.SendIngameError(byPlayer as IServerPlayer, "minecooldown", "Поток времени не обмануть. Источник восстановится через " + timeText);
            return;
        }

        // The timestamp is set before the roll, so the cooldown starts even when nothing ends up
        // spawned.
        LastMinedTimestamp = now;

        var drops = mine.CombinedDrops;
        int totalWeight = 0;
        foreach (MineDrop d in drops) { totalWeight += d.Weight; }
        if (totalWeight == 0)
        {
            MarkDirty();
            UpdateVisualState();
            return;
        }

        // Weighted pick: weights 3 and 1 give a total of 4; rolls 0–2 select the first drop and
        // roll 3 the second.
        int roll = Api.World.Rand.Next(totalWeight);
        MineDrop selectedDrop = null;
        int current = 0;
        foreach (MineDrop d in drops)
        {
            current += d.Weight;
            if (roll < current)
            {
                selectedDrop = d;
                break;
            }
        }

        if (selectedDrop != null)
        {
            ItemStack stack = ResolveStack(selectedDrop);
            if (stack != null)
            {
                float dropRateMod = byPlayer.Entity.Stats.GetBlended("oreDropRate");
                // Random.Next excludes Max, so the base amount is Min..Max-1. Example: base 3 ×
                // 1.5 × stat 1 × mine factor 1 = 4.5, which RoundRandom makes 4 or 5 with equal
                // chance.
                float qty = (Api.World.Rand.Next(selectedDrop.Min, selectedDrop.Max) * dropMultiplier * dropRateMod) * mine.QuantityMultiplier;
                stack.StackSize = GameMath.RoundRandom(Api.World.Rand, qty);
                if (stack.StackSize > 0)
                {
                    Api.Logger.Notification($"[DidClaimOre] mine: {mine.Id}, playername: {byPlayer.PlayerName}, uid: {byPlayer.PlayerUID},item: {stack.Collectible.Code}, qty: {stack.StackSize}");
                    var entity = Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    if (entity != null)
                    {
                        Vec3d playerPos = byPlayer.Entity.Pos.XYZ;
                        Vec3d blockPos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
                        Vec3d towardPlayer = playerPos.Sub(blockPos);
                        towardPlayer.Normalize();
                        // The vector points from the block centre toward the player, giving a
                        // small push that way with half the vertical strength.
                        entity.ServerPos.Motion.Set(towardPlayer.X * 0.2, towardPlayer.Y * 0.1, towardPlayer.Z * 0.2);
                    }
                }
            }
        }

        MarkDirty();
        UpdateVisualState();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // MineId is not saved; it is derived from the block variant again on load.
        tree.SetLong("lastMinedTs", LastMinedTimestamp);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        LastMinedTimestamp = tree.GetLong("lastMinedTs");
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (_listenerId != 0) { Api.Event.UnregisterGameTickListener(_listenerId); }
        _progressionSystem?.UnregisterBlock(MineId, Pos);
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (_listenerId != 0) { Api.Event.UnregisterGameTickListener(_listenerId); }
        _progressionSystem?.UnregisterBlock(MineId, Pos);
    }

    private ItemStack ResolveStack(MineDrop drop)
    {
        ItemStack stack = null;
        // Any Type other than "block" is looked up as an item; an unknown code yields null, and
        // the harvest then spawns nothing.
        if (drop.Type == "block")
        {
            Block block = Api.World.GetBlock(new AssetLocation(drop.Code));
            if (block != null) { stack = new ItemStack(block); }
        }
        else
        {
            Item item = Api.World.GetItem(new AssetLocation(drop.Code));
            if (item != null) { stack = new ItemStack(item); }
        }

        if (stack == null) { return null; }

        if (drop.Attributes != null)
        {
            var attrObj = new JsonObject(drop.Attributes).ToAttribute();
            // Only an object-shaped Attributes token becomes a tree and is merged onto the stack;
            // other JSON shapes are ignored.
            if (attrObj is ITreeAttribute tree) { stack.Attributes.MergeTree(tree); }
        }

        return stack;
    }
}
