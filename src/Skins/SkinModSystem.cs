/*
 * Connects the skin feature across both sides. On both sides it registers the network channel, its
 * two packet types and the behavior classes, loads the catalog from assets, and attaches the
 * skinnable held-item behavior to every collectible the catalog resolves. The server acts only if
 * a backend was injected before the game-ready phase. It then validates skin requests against the
 * catalog and the backend, saves them, and broadcasts the player's full loadout, and it sends
 * joining players every online player's loadout. The client stores loadouts per player UID, treats
 * the first sync as the sign that skins are on, and marks the affected entities' shapes for
 * rebuilding.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace belvarex.Skins
{
    /// <summary>
    /// Cosmetic skins for tools/weapons. Server-authoritative: without a server-injected ISkinBackend the
    /// server side does nothing and the client stays vanilla (the hotkey only reports skins as unavailable,
    /// no shape override, no window). The default backend is MockSkinBackend (in memory).
    ///
    /// Catalog: assets/belvarex/config/skins/*.json, wildcard-matched onto collectibles. Held-item shapes
    /// are resolved as belvarex:shapes/&lt;SkinDef.Shape&gt;.json.
    /// </summary>
    public class SkinModSystem : ModSystem
    {
        /// <summary>
        /// The same string also serves as the hotkey code.
        /// </summary>
        public const string Channel = "lhguiskins";
        /// <summary>
        /// Name of the stack temp attribute that SkinnableCollectibleBehavior reads to pick a
        /// held-item shape.
        /// </summary>
        public const string HeldSkinAttr = "belvarexSkinId";

        /// <summary>
        /// Set in Start and cleared in Dispose only while it still points to this instance. The
        /// collectible behavior reads it lazily.
        /// </summary>
        public static SkinModSystem Instance { get; private set; }

        /// <summary>The merged skin catalog (server+client). Set in AssetsLoaded.</summary>
        public SkinCatalog Catalog { get; private set; }

        // --- server state ---
        private ISkinBackend _backend = new MockSkinBackend();
        /// <summary>
        /// While this is false the server registers no handlers, so the starting backend is never
        /// consulted.
        /// </summary>
        private bool _backendInjected;
        private ICoreServerAPI _sapi;
        private IServerNetworkChannel _serverChannel;

        // --- client state ---
        private readonly Dictionary<string, Dictionary<string, string>> _clientLoadouts = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, string> EmptyLoadout = new Dictionary<string, string>();
        private ICoreClientAPI _capi;
        private IClientNetworkChannel _clientChannel;
        private SkinScreen _screen;
        /// <summary>
        /// Stays false until the first SyncLoadoutPacket arrives, and blocks both the window and
        /// SelectSkin until then.
        /// </summary>
        private bool _serverSkinsOn;

        /// <summary>
        /// Inject the server backend. Skins stay off on the server until this is called with a non-null backend.
        /// </summary>
        public void SetBackend(ISkinBackend backend)
        {
            // A null backend is ignored, leaving the earlier backend and flag unchanged. The flag
            // counts only if it is set before OnGameReady checks it.
            if (backend == null) return;
            _backend = backend;
            _backendInjected = true;
        }

        public override void Start(ICoreAPI api)
        {
            Instance = this;
            // Registering the channel and message types in Start, on both sides, lets both ends
            // agree on the packets before the side-specific handlers are attached.
            api.Network.RegisterChannel(Channel)
                .RegisterMessageType<SetSkinPacket>()
                .RegisterMessageType<SyncLoadoutPacket>();
            api.RegisterEntityBehaviorClass("lhguiskinrender", typeof(SkinRenderBehavior));
            api.RegisterCollectibleBehaviorClass("lhguiskinnable", typeof(SkinnableCollectibleBehavior));
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            Catalog = SkinCatalog.LoadFromAssets(api);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            // Attach the skinnable behaviour to every collectible the catalog claims that lacks it.
            if (Catalog == null) return;
            foreach (CollectibleObject obj in api.World.Collectibles)
            {
                // Collectibles without a code or a matching entry are skipped, and one that
                // already has the behavior does not get a second copy.
                if (obj?.Code == null || Catalog.Resolve(obj.Code) == null) continue;
                if (obj.GetBehavior<SkinnableCollectibleBehavior>() != null) continue;

                // The behavior is added after normal loading, so this code initializes it, appends
                // it and calls OnLoaded itself.
                var behavior = new SkinnableCollectibleBehavior(obj);
                behavior.Initialize(obj.Attributes);
                obj.CollectibleBehaviors = obj.CollectibleBehaviors.Append(behavior);
                behavior.OnLoaded(api);
            }
        }

        // ------------------------------------------------------------------ server
        public override void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            _serverChannel = api.Network.GetChannel(Channel);
            // Waiting for GameReady leaves SetBackend time to be called during startup, and the
            // flag is checked only once, at that point.
            api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, OnGameReady);
        }

        private void OnGameReady()
        {
            if (!_backendInjected)
            {
                _sapi.Logger.Notification("[belvarex] Skins off: no ISkinBackend injected (skinsEnabled in vintageapi_config.json).");
                return;
            }
            _serverChannel.SetMessageHandler<SetSkinPacket>(OnSetSkin);
            _sapi.Event.PlayerJoin += OnPlayerJoin;
        }

        private void OnSetSkin(IServerPlayer fromPlayer, SetSkinPacket packet)
        {
            // Ignore requests until a backend is injected.
            if (!_backendInjected) return;
            // Requests with null ids, unknown skins or skins the backend refuses are dropped
            // without a reply. The sender's optimistic local change then stays until the next sync
            // for that player.
            if (packet?.EntryId == null || packet.SkinId == null) return;
            if (Catalog.GetSkin(packet.EntryId, packet.SkinId) == null) return;
            if (!_backend.CanUse(fromPlayer, packet.EntryId, packet.SkinId)) return;
            _backend.Save(fromPlayer, packet.EntryId, packet.SkinId);
            BroadcastLoadout(fromPlayer);
        }

        /// <summary>
        /// The joining player first receives each online player's loadout, then every client
        /// receives the joining player's loadout.
        /// </summary>
        private void OnPlayerJoin(IServerPlayer byPlayer)
        {
            foreach (IPlayer other in _sapi.World.AllOnlinePlayers)
            {
                if (other is IServerPlayer serverOther)
                {
                    SendLoadoutTo(byPlayer, serverOther);
                }
            }
            BroadcastLoadout(byPlayer);
        }

        private void BroadcastLoadout(IServerPlayer player)
        {
            // Send to every client (all watchers must see the swap) — including the player who changed it (BroadcastPacket covers the sender).
            _serverChannel.BroadcastPacket(BuildSync(player));
        }

        private void SendLoadoutTo(IServerPlayer target, IServerPlayer subject)
        {
            _serverChannel.SendPacket(BuildSync(subject), target);
        }

        private SyncLoadoutPacket BuildSync(IServerPlayer player)
        {
            // The loadout is copied into a new map so the packet never shares the backend's stored
            // map, which MockSkinBackend returns live.
            IReadOnlyDictionary<string, string> loadout = _backend.Load(player);
            return new SyncLoadoutPacket
            {
                PlayerUid = player.PlayerUID,
                Loadout = new Dictionary<string, string>(loadout),
            };
        }

        // ------------------------------------------------------------------ client
        public override void StartClientSide(ICoreClientAPI api)
        {
            _capi = api;
            _clientChannel = api.Network.GetChannel(Channel);
            _clientChannel.SetMessageHandler<SyncLoadoutPacket>(OnSyncLoadout);
            // The key defaults to K, and the same name links the hotkey to its handler below.
            api.Input.RegisterHotKey(Channel, Lang.Get("belvarex:skins-hotkey"), GlKeys.K, HotkeyType.CharacterControls);
            api.Input.SetHotKeyHandler(Channel, OnToggleSkins);
            // Both events are hooked so that player entities already present and those appearing
            // later get the render behavior. The null check keeps a player from getting it twice,
            // and marking the shape modified makes the new behavior take effect.
            api.Event.OnEntityLoaded += OnClientPlayerEntity;
            api.Event.OnEntitySpawn += OnClientPlayerEntity;
        }

        private void OnClientPlayerEntity(Entity entity)
        {
            if (entity is EntityPlayer && entity.GetBehavior<SkinRenderBehavior>() == null)
            {
                entity.AddBehavior(new SkinRenderBehavior(entity));
                entity.MarkShapeModified();
            }
        }

        /// <summary>
        /// Returns true every time, so the key press counts as handled.
        /// </summary>
        private bool OnToggleSkins(KeyCombination comb)
        {
            if (!_serverSkinsOn)
            {
                _capi.ShowChatMessage(Lang.Get("belvarex:skins-unavailable"));
                return true;
            }
            // The window is created on first use and then reused, and each press toggles it.
            if (_screen == null) _screen = new SkinScreen(_capi, this);
            if (_screen.IsOpened()) _screen.TryClose();
            else _screen.TryOpen();
            return true;
        }

        private void OnSyncLoadout(SyncLoadoutPacket packet)
        {
            if (packet?.PlayerUid == null) return;
            // The server only syncs when skins are on there, so receiving this packet also enables the client skins window.
            _serverSkinsOn = true;
            // A received map replaces the old one entirely, so entries missing from it are
            // cleared, and a null loadout becomes an empty map.
            _clientLoadouts[packet.PlayerUid] = packet.Loadout ?? new Dictionary<string, string>();
            // Re-tesselate the synced player's avatar + held-item meshes.
            IPlayer synced = _capi.World.PlayerByUid(packet.PlayerUid);
            // A player who is not loaded on this client is skipped.
            synced?.Entity?.MarkShapeModified();
        }

        /// <summary>Synced loadout for any player, read-only: entry id -> skin id; empty before the first sync.</summary>
        public IReadOnlyDictionary<string, string> GetLoadout(string playerUid)
        {
            // An unknown UID gets the shared static empty map, which callers must not modify.
            return _clientLoadouts.GetValueOrDefault(playerUid, EmptyLoadout);
        }

        /// <summary>Client -> server request to equip a skin. No-op when skins are not on at the server.</summary>
        public void SelectSkin(string entryId, string skinId)
        {
            // The request is sent without a catalog check, and the local map changes right away.
            // If the server rejects it, the local choice stays until the next sync for this
            // player.
            if (!_serverSkinsOn) return;
            _clientChannel.SendPacket(new SetSkinPacket { EntryId = entryId, SkinId = skinId });
            // Optimistic local update (server re-broadcast will confirm/correct).
            string uid = _capi.World.Player.PlayerUID;
            // The local player's map is edited in place and may be the instance from the last
            // sync.
            if (!_clientLoadouts.TryGetValue(uid, out Dictionary<string, string> loadout))
            {
                loadout = new Dictionary<string, string>();
                _clientLoadouts[uid] = loadout;
            }
            loadout[entryId] = skinId;
            _capi.World.Player.Entity.MarkShapeModified();
        }

        /// <summary>
        /// Unhooks the event and hotkey handlers, closes the window and resets all flags and client
        /// loadouts. Instance is cleared only if it is still this object, so a newer instance set
        /// by Start is kept.
        /// </summary>
        public override void Dispose()
        {
            if (_sapi != null) _sapi.Event.PlayerJoin -= OnPlayerJoin;
            if (_capi != null)
            {
                _capi.Event.OnEntityLoaded -= OnClientPlayerEntity;
                _capi.Event.OnEntitySpawn -= OnClientPlayerEntity;
                _capi.Input.SetHotKeyHandler(Channel, null);
            }
            _screen?.TryClose();
            _screen?.Dispose();
            _screen = null;
            _serverSkinsOn = false;
            _backendInjected = false;
            _clientLoadouts.Clear();
            if (ReferenceEquals(Instance, this)) Instance = null;
            base.Dispose();
        }
    }
}
