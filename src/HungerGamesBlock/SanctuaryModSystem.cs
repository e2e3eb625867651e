/*
 * Keeps a registry of sanctuary block entities by position and, on each player tick, finds the
 * first one whose horizontal radius covers the player. It then refills needs, applies a max-health
 * override and swaps the character class, reverting the override and the class once the player is
 * outside or the feature is off. Death logs are kept per position in a dictionary loaded from the
 * world save, written back on every save, and handed to each block entity as it loads. Editing
 * runs over one network channel: the client requests state, the server's reply opens the dialog,
 * and setter messages apply only for privileged players within range.
 */
using System;
using System.Collections.Generic;
using belvarex.Guide;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.HungerGamesBlock;

public class SanctuaryModSystem : ModSystem
{
    /// <summary>
    /// Both sides register the same message types on this channel in Start. The server handles the
    /// setters and state requests, and the client handles only the state reply.
    /// </summary>
    public const string Channel = "lh-sanctuary";

    // Server-only attribute markers — flag the player while a class swap is applied so OnPlayerTick
    // knows whether to revert when they leave the sanctuary, and remembers the original class to revert to.
    private const string AttrActive = "lh-sanc-active";
    /// <summary>
    /// Written only when the player's class is non-empty and differs from the base class. When it
    /// is absent, leaving the sanctuary clears the flag without changing the class.
    /// </summary>
    private const string AttrOrig = "lh-sanc-orig";

    // Same idea for the max-HP override — remember the original BaseMaxHealth so we can restore it.
    private const string AttrHpActive = "lh-sanc-hp-active";
    private const string AttrHpOrig = "lh-sanc-hp-orig";

    // How far away a player may be to edit a sanctuary.
    private const double EditRange = 16;

    // Death logs live on the world save, not the block — one log per position, restored on load.
    private const string DeathsSaveKey = "lh-sanctuary-deaths";
    /// <summary>
    /// Keyed by the "X/Y/Z" strings from KeyOf. It is replaced by the saved data on server start,
    /// or by an empty dictionary on a fresh world.
    /// </summary>
    private Dictionary<string, List<DeathRecord>> _deathLogs = new();

    /// <summary>
    /// Register overwrites by position. FindAt walks these values and returns the first match, so
    /// where zones overlap, one of them wins.
    /// </summary>
    private readonly Dictionary<BlockPos, BlockEntitySanctuary> _sanctuaries = new();
    private ICoreServerAPI _sapi;
    private ICoreClientAPI _capi;
    private CharacterSystem _cs;
    private SanctuaryDialog _dialog;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterBlockClass("BlockSanctuary", typeof(BlockSanctuary));
        api.RegisterBlockEntityClass("BlockEntitySanctuary", typeof(BlockEntitySanctuary));
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<SetSanctuaryRadius>()
            .RegisterMessageType<SetSanctuaryClass>()
            .RegisterMessageType<SetSanctuaryEffects>()
            .RegisterMessageType<ClearSanctuaryDeaths>()
            .RegisterMessageType<RequestSanctuaryState>()
            .RegisterMessageType<SanctuaryStatePacket>()
            .RegisterMessageType<SanctuaryDeathDto>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        _sapi = api;
        ISaveGame save = api.WorldManager.SaveGame;
        _deathLogs = save.GetData<Dictionary<string, List<DeathRecord>>>(DeathsSaveKey) ?? new();
        // The handler reads _deathLogs when the save happens, so changes made after start are
        // stored.
        api.Event.GameWorldSave += () => save.StoreData(DeathsSaveKey, _deathLogs);
        // Loaded and newly spawned entities both go through EnsureBehavior, which skips players
        // that already have the behavior.
        api.Event.OnEntityLoaded += EnsureBehavior;
        api.Event.OnEntitySpawn += EnsureBehavior;
        api.Event.OnEntityDeath += OnEntityDeath;
        var ch = api.Network.GetChannel(Channel);
        ch.SetMessageHandler<SetSanctuaryRadius>(OnSetRadius);
        ch.SetMessageHandler<SetSanctuaryClass>(OnSetClass);
        ch.SetMessageHandler<SetSanctuaryEffects>(OnSetEffects);
        ch.SetMessageHandler<ClearSanctuaryDeaths>(OnClearDeaths);
        ch.SetMessageHandler<RequestSanctuaryState>(OnRequestState);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        _capi = api;
        _dialog = null;
        api.Network.GetChannel(Channel).SetMessageHandler<SanctuaryStatePacket>(OnState);
    }

    private void OnState(SanctuaryStatePacket packet)
    {
        // Only one dialog at a time: a state packet that arrives while one is open is dropped.
        if (_capi == null || packet?.Pos == null || _dialog != null) return;
        var dlg = new SanctuaryDialog(_capi, packet);
        if (!dlg.TryOpen()) return;
        _dialog = dlg;
        // Clearing the reference on close lets the next state packet open a new dialog.
        dlg.Closed += () => _dialog = null;
    }

    private static void EnsureBehavior(Entity entity)
    {
        if (entity is EntityPlayer && entity.GetBehavior<EntityBehaviorSanctuary>() == null)
            entity.AddBehavior(new EntityBehaviorSanctuary(entity));
    }

    internal void Register(BlockEntitySanctuary be) => _sanctuaries[be.Pos] = be;
    internal void Unregister(BlockPos pos) => _sanctuaries.Remove(pos);

    // The deaths belong to the position, not the block entity: hand this (re)loaded block its saved
    // log (creating an empty one on first placement).
    internal void RestoreDeaths(BlockEntitySanctuary be)
    {
        string key = KeyOf(be.Pos);
        // On first placement, an empty list is created and stored under the key, so later saves
        // include this position.
        if (!_deathLogs.TryGetValue(key, out var deaths)) _deathLogs[key] = deaths = new();
        be.AdoptDeaths(deaths);
    }

    // Discards the death log kept for this position.
    internal void ForgetDeaths(BlockPos pos) => _deathLogs.Remove(KeyOf(pos));

    /// <summary>
    /// For example, a block at (10, 64, -3) gives the key "10/64/-3".
    /// </summary>
    private static string KeyOf(BlockPos pos) => $"{pos.X}/{pos.Y}/{pos.Z}";

    /// <summary>
    /// A vertical-cylinder test that ignores Y. For a block at (0,70,0) with radius 5, the center
    /// is (0.5,70.5,0.5). A player at (3.5,200,4.5) gives dx=3 and dz=4, and 9+16=25 &lt;= 25, so
    /// they are inside.
    /// </summary>
    internal BlockEntitySanctuary FindAt(Vec3d pos)
    {
        foreach (var b in _sanctuaries.Values)
        {
            var c = b.Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            double dx = pos.X - c.X, dz = pos.Z - c.Z;
            if (dx * dx + dz * dz <= b.Radius * b.Radius) return b;
        }
        return null;
    }

    private void OnEntityDeath(Entity entity, DamageSource damageSource)
    {
        if (entity is not EntityPlayer player) return;
        // The zone is looked up at the death position, so a player who dies just outside the
        // radius is not logged.
        var settings = FindAt(player.Pos.XYZ);
        if (settings == null) return;
        settings.AddDeath(player.Player?.PlayerName ?? "unknown");
    }

    /// <summary>
    /// TopUp runs before ApplyMaxHealth, so health is first filled to the current maximum and then
    /// clamped if a lower cap applies. ApplyMaxHealth also runs with a null zone so it can restore
    /// the cap after the player leaves.
    /// </summary>
    internal void OnPlayerTick(EntityPlayer player)
    {
        var settings = FindAt(player.Pos.XYZ);
        var attrs = player.WatchedAttributes;
        // The flag is read before any change this tick and decides between applying the class and
        // reverting it.
        bool wasActive = attrs.GetBool(AttrActive);
        if (settings != null) TopUp(player, settings);
        ApplyMaxHealth(player, settings);
        if (settings != null && settings.ClassChangeEnabled)
        {
            // The class is set only on entry, not every tick. A base class changed while the
            // player is inside takes effect only after they leave and return.
            if (!wasActive)
            {
                string baseCode = settings.BaseClassCode;
                string orig = attrs.GetString("characterClass");
                // If the player already has the base class, nothing is stored, so leaving causes
                // no revert.
                if (!string.IsNullOrEmpty(orig) && orig != baseCode) attrs.SetString(AttrOrig, orig);
                attrs.SetBool(AttrActive, true);
                // An unknown base code sets the flag but leaves the class unchanged.
                if (ResolveCs().characterClassesByCode.ContainsKey(baseCode))
                    ResolveCs().setCharacterClass(player, baseCode, false);
            }
        }
        else if (wasActive)
        {
            // This branch also runs when ClassChangeEnabled is turned off while the player is
            // still inside.
            string orig = attrs.GetString(AttrOrig);
            if (!string.IsNullOrEmpty(orig) && ResolveCs().characterClassesByCode.ContainsKey(orig))
                ResolveCs().setCharacterClass(player, orig, false);
            attrs.SetBool(AttrActive, false);
            attrs.RemoveAttribute(AttrOrig);
        }
    }

    /// <summary>
    /// Resolved lazily through _sapi and cached, so it works only on the server side.
    /// </summary>
    private CharacterSystem ResolveCs() => _cs ??= _sapi.ModLoader.GetModSystem<CharacterSystem>(true);

    private static void TopUp(EntityPlayer player, BlockEntitySanctuary settings)
    {
        if (settings.FoodEnabled)
        {
            var hunger = player.GetBehavior<EntityBehaviorHunger>();
            if (hunger != null) hunger.Saturation = hunger.MaxSaturation;
        }
        if (settings.HealthEnabled)
        {
            var health = player.GetBehavior<EntityBehaviorHealth>();
            if (health != null) health.Health = health.MaxHealth;
        }

        // Checked by mod id on every tick. A failure is logged and not rethrown, so the rest of
        // the tick still runs.
        if (settings.WaterEnabled && player.Api.ModLoader.IsModEnabled("hydrateordiedrate"))
        {
            try { TopUpThirst(player); }
            catch (Exception ex) { player.Api.Logger.Error("[sanctuary] thirst top-up failed: " + ex.Message); }
        }
    }

    // Isolated so the JIT resolves HydrateOrDiedrate only where it's called — keeps the mod soft-dep
    // for hosts (client) and unloaded sessions without a hard reference chain.
    private static void TopUpThirst(EntityPlayer player)
    {
        var thirst = player.GetBehavior<HydrateOrDiedrate.EntityBehaviorThirst>();
        if (thirst != null) thirst.CurrentThirst = thirst.MaxThirst;
    }

    // The max-HP override mirrors ClassChangeEnabled: first time the feature engages, cache the
    // player's base cap; while the player is inside, re-apply the configured cap when it differs and
    // clamp current HP down to the new maximum. On exiting (or when the setting is turned off) restore
    // the cached cap. With MaxHealth == 0 (unconfigured) this is a clean restore + no-op.
    private static void ApplyMaxHealth(EntityPlayer player, BlockEntitySanctuary be)
    {
        var health = player.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;
        var attrs = player.WatchedAttributes;
        float configured = be?.MaxHealth ?? 0f;
        bool wasActive = attrs.GetBool(AttrHpActive);

        if (configured > 0f)
        {
            if (!wasActive)
            {
                // The base cap is recorded once, before the first override, and restored on exit.
                attrs.SetFloat(AttrHpOrig, health.BaseMaxHealth);
                attrs.SetBool(AttrHpActive, true);
            }
            // Writes and marks the behavior dirty only on a change, not every tick.
            if (health.BaseMaxHealth != configured)
            {
                health.BaseMaxHealth = configured;
                health.MarkDirty();
            }
            // For example, with base cap 20, health 20 and a configured cap of 12, health is
            // clamped to 12.
            if (health.Health > health.MaxHealth) health.Health = health.MaxHealth;
        }
        else if (wasActive)
        {
            float orig = attrs.GetFloat(AttrHpOrig);
            // A missing stored value reads as 0, which skips the restore but still clears the
            // flags.
            if (orig > 0f)
            {
                health.BaseMaxHealth = orig;
                health.MarkDirty();
            }
            attrs.SetBool(AttrHpActive, false);
            attrs.RemoveAttribute(AttrHpOrig);
        }
    }

    // Editing a sanctuary needs server-control privileges and to be reasonably close.
    private static BlockEntitySanctuary Editable(IServerPlayer player, BlockPos pos)
    {
        // Returns null for a missing position or a player without control privilege. Every handler
        // below then ignores the message without a reply.
        if (pos == null || !player.HasPrivilege(Privilege.controlserver)) return null;
        // Distance is measured in 3D to the block's corner, not its center, against the 16-block
        // limit.
        if (player.Entity == null || player.Entity.Pos.DistanceTo(pos.ToVec3d()) > EditRange) return null;
        // Null when the block entity at the position is not a sanctuary.
        return player.Entity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntitySanctuary;
    }

    private void OnRequestState(IServerPlayer player, RequestSanctuaryState pkt)
    {
        var be = Editable(player, pkt?.Pos);
        if (be == null) return;
        var state = new SanctuaryStatePacket
        {
            Pos = be.Pos,
            Radius = be.Radius,
            BaseClassCode = be.BaseClassCode,
            FoodEnabled = be.FoodEnabled,
            WaterEnabled = be.WaterEnabled,
            ClassChangeEnabled = be.ClassChangeEnabled,
            HealthEnabled = be.HealthEnabled,
            MaxHealth = be.MaxHealth,
        };
        // Deaths are sent as DTOs with name and timestamp.
        foreach (var d in be.Deaths) state.Deaths.Add(new SanctuaryDeathDto { Name = d.Name, Ts = d.Ts });
        // Sent only to the requester. On the client this reaches OnState, which opens the dialog.
        _sapi.Network.GetChannel(Channel).SendPacket(state, player);
    }

    private void OnSetRadius(IServerPlayer player, SetSanctuaryRadius pkt)
    {
        var be = Editable(player, pkt?.Pos);
        if (be == null) return;
        // For example, 0 becomes 1 and 5000 becomes 2000.
        be.Radius = Math.Clamp(pkt.Radius, 1f, 2000f);
        be.MarkDirty(true);
    }

    private void OnSetClass(IServerPlayer player, SetSanctuaryClass pkt)
    {
        var be = Editable(player, pkt?.Pos);
        if (be == null) return;
        // The class code is stored without checking. OnPlayerTick skips codes the character system
        // doesn't know.
        be.BaseClassCode = pkt.ClassCode;
        be.MarkDirty(true);
    }

    private void OnSetEffects(IServerPlayer player, SetSanctuaryEffects pkt)
    {
        var be = Editable(player, pkt?.Pos);
        if (be == null) return;
        be.FoodEnabled = pkt.FoodEnabled;
        be.WaterEnabled = pkt.WaterEnabled;
        be.ClassChangeEnabled = pkt.ClassChangeEnabled;
        be.HealthEnabled = pkt.HealthEnabled;
        // <= 0 lands on the "off" value (0 max hp is meaningless).
        be.MaxHealth = Math.Clamp(pkt.MaxHealth, 0f, 1000f);
        be.MarkDirty(true);
    }

    private void OnClearDeaths(IServerPlayer player, ClearSanctuaryDeaths pkt)
    {
        var be = Editable(player, pkt?.Pos);
        if (be == null) return;
        // No new state is sent back after clearing.
        be.ClearDeaths();
    }
}
