/*
 * Ties settlement marker blocks to an outside settlement directory on the server, and draws their
 * entry banners and borders on the client. Start runs on both sides and registers the block
 * classes, the two registries and the shared network channel. StartServerSide then wires the
 * packet handlers, the break hook and the commands. StartClientSide loads the client config, the
 * border renderer, the chat commands and the HUD model. Permission and placement questions gather
 * live facts here (admin, creative, owner, placer, backend readiness) and pass them to policy
 * types that make the decision. Backend calls are async and may fail or finish off the server
 * thread, so failures are logged and any world change is queued back onto the main thread, where a
 * refused placement is rolled back.
 */
using Gui.Widgets.Framework;
using NullCartography;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace belvarex.SettlementNotifier
{
    /// <summary>
    /// One instance runs per side. _sapi is assigned only in StartServerSide, so on the client the
    /// server paths that read it through a null check do nothing.
    /// </summary>
    public class SettlementNotifierMod: ModSystem
    {
        /// <summary>
        /// Notifier block entities on this side; the reload and settlement-change handlers walk
        /// this list to find Heralds to reconcile.
        /// </summary>
        public NotifierRegistry Registry;
        /// <summary>
        /// Guild notifier block entities, scanned by IsInGuildZone for a zone that contains a
        /// player.
        /// </summary>
        public GuildNotifierRegistry Guilds;
        private BorderRenderer _borderRenderer;
        private SettlementClientConfig _clientConfig;
        private SettlementNotifModel _model;
        private const string ConfigName = "belvarex-client.json";
        /// <summary>
        /// Static, so the widget transformer registry receives it only once; a later client start
        /// just points it at the new model.
        /// </summary>
        private static SettlementHudTransformer _hudTransformer;
        private ICoreServerAPI _sapi;
        /// <summary>
        /// Assigned through SetBackend. Most readers copy it into a local first, so a swap between
        /// the null check and the call can't change which backend they use.
        /// </summary>
        private INotifierBackend _backend;
        /// <summary>The backend. Null until set.</summary>
        public INotifierBackend Backend => _backend;
        /// <summary>
        /// Runs on both sides, so the block classes and the channel's message list are registered
        /// the same way, in the same order, on client and server before either side sets handlers.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            api.RegisterBlockClass("NotifierBlock", typeof(NotifierBlock));
            api.RegisterBlockEntityClass("NotifierBlockEntity", typeof(NotifierBlockEntity));
            api.RegisterBlockClass("GuildNotifierBlock", typeof(GuildNotifierBlock));
            api.RegisterBlockEntityClass("GuildNotifierBlockEntity", typeof(GuildNotifierBlockEntity));

            Registry = new NotifierRegistry();
            Guilds = new GuildNotifierRegistry();
            api.Network.RegisterChannel("settlementnotifier")
                .RegisterMessageType<SettlementEnter>()
                .RegisterMessageType<AllNotifiersUpdate>()
                .RegisterMessageType<SettlementExit>()
                .RegisterMessageType<SetSettlementIsSuz>()
                .RegisterMessageType<SetSettlementName>()
                .RegisterMessageType<OpenNotifierDialog>()
                .RegisterMessageType<OpenGuildNotifierDialog>()
                .RegisterMessageType<SetGuildNotifierName>();
        }

        /// <summary>
        /// Swap the backend. When the new one is ready, every Herald on the world is reconciled with it.
        /// </summary>
        public void SetBackend(INotifierBackend backend)
        {
            // The old backend's events are detached first, so after the swap they can no longer
            // reach this mod.
            if (_backend != null)
            {
                _backend.Reloaded -= OnBackendReloaded;
                _backend.SettlementChanged -= OnSettlementChanged;
            }
            _backend = backend;
            // Passing null clears the backend: no events are attached, and later calls see no
            // backend.
            if (backend != null)
            {
                backend.Reloaded += OnBackendReloaded;
                backend.SettlementChanged += OnSettlementChanged;
                _sapi?.Logger.Notification("Notifier: backend set to " + backend.GetType().Name);
                // When the backend is already ready, the reconcile pass starts now instead of
                // waiting for a Reloaded event. OnBackendReloaded queues it on the server thread
                // and does nothing before StartServerSide has set _sapi.
                if (backend.IsReady) OnBackendReloaded();
            }
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            // _sapi is set before the handlers and commands are registered, since they all reach
            // the server through this field.
            _sapi = api;

            var channel = api.Network.GetChannel("settlementnotifier");
            channel.SetMessageHandler<SetSettlementName>(OnSetSettlementName);
            channel.SetMessageHandler<SetSettlementIsSuz>(OnSetSettlementIsSuz);
            channel.SetMessageHandler<SetGuildNotifierName>(OnSetGuildNotifierName);
            // The break hook checks guild blocks with CanManageGuild and Heralds with the Break
            // action of Can.
            api.Event.BreakBlock += OnBreakBlock;
            NotifierCommands.Register(api, this);
        }

        /// <summary>
        /// A settlement changed on the backend. The Heralds bound to it are reconciled on the server thread,
        /// because the backend raises this off it.
        /// </summary>
        private void OnSettlementChanged(NotifierSettlement settlement)
        {
            var sapi = _sapi;
            if (sapi == null || settlement == null) return;
            sapi.Event.EnqueueMainThreadTask(() =>
            {
                foreach (var be in Registry.GetAll())
                {
                    // Ids are compared ignoring case, so a Herald holding "abc" is reconciled when
                    // the backend reports "ABC". Unbound Heralds are skipped here.
                    if (be.IsBound && string.Equals(be.SettlementId, settlement.Id, StringComparison.OrdinalIgnoreCase))
                        be.Reconcile();
                }
            }, "notifier-settlement-changed");
        }

        /// <summary>
        /// Every Herald on the world is checked against the fresh directory: bound ones are reconciled,
        /// unbound ones reported. Runs on the server thread, since it touches block entities.
        /// </summary>
        private void OnBackendReloaded()
        {
            var sapi = _sapi;
            if (sapi == null) return;
            sapi.Event.EnqueueMainThreadTask(() =>
            {
                foreach (var be in Registry.GetAll())
                {
                    // An unbound Herald is reported again with no player, so the backend's fresh
                    // directory learns about it.
                    if (be.IsBound) be.Reconcile();
                    else ReportUnboundPlacement(null, be);
                }
            }, "notifier-backend-reloaded");
        }

        /// <summary>A server string in the examining player's language.</summary>
        private string Msg(IPlayer player, string key, params object[] args)
            => Lang.GetL((player as IServerPlayer)?.LanguageCode ?? "en", "belvarex:" + key, args);

        /// <summary>
        /// Same translation, exposed for the other types of the mod.
        /// </summary>
        internal string LocalizedMsg(IPlayer player, string key, params object[] args)
            => Msg(player, key, args);

        /// <summary>
        /// Admin means holding the controlserver privilege. Together with creative mode it forms
        /// the bypass passed to the placement policy.
        /// </summary>
        private static bool IsAdmin(IPlayer player) => player.HasPrivilege(Privilege.controlserver);

        /// <summary>True for a creative player - the Suz toggle below is theirs alone.</summary>
        private static bool IsCreative(IPlayer player) => player.WorldData?.CurrentGameMode == EnumGameMode.Creative;

        /// <summary>
        /// One place for every permission check. The decision lives in
        /// <see cref="NotifierPermissions"/>; this gathers the facts about a live player.
        /// </summary>
        internal bool Can(NotifierAction action, IPlayer player, NotifierBlockEntity be)
        {
            // The binding is read first because ownership is asked of the backend only for a Bound
            // Herald; for any other binding isOwner stays false.
            var binding = BindingOf(be);
            bool isOwner = false;
            if (binding == NotifierBinding.Bound)
            {
                // A throwing backend leaves isOwner false, so the decision then rests on the
                // admin, creative and placer facts alone.
                try { isOwner = _backend.IsOwner(player, be.SettlementId); }
                catch (Exception ex) { _sapi?.Logger.Error($"Notifier: backend failure in IsOwner: {ex}"); }
            }
            // IsPlacer needs a recorded OwnerUid. An empty one never matches, so a block with
            // no recorded placer grants nothing through this fact.
            return NotifierPermissions.Can(action, binding, new NotifierActor(
                IsAdmin: IsAdmin(player),
                IsCreative: IsCreative(player),
                IsSettlementOwner: isOwner,
                IsPlacer: !string.IsNullOrEmpty(be.OwnerUid) && player.PlayerUID == be.OwnerUid));
        }

        /// <summary>
        /// The Herald's binding as the backend sees it; a failing backend counts as not ready.
        /// </summary>
        internal NotifierBinding BindingOf(NotifierBlockEntity be)
        {
            var backend = _backend;
            bool ready = false, known = false;
            // An unbound Herald, or a missing backend, never touches the backend; ready and known
            // both stay false.
            if (backend != null && be.IsBound)
            {
                try
                {
                    ready = backend.IsReady;
                    // Existence is asked only of a ready backend, so a directory that is still
                    // loading is never queried.
                    known = ready && backend.GetSettlement(be.SettlementId) != null;
                }
                catch (Exception ex)
                {
                    _sapi?.Logger.Error($"Notifier: backend failure in BindingOf: {ex}");
                    // Even if IsReady answered true before GetSettlement threw, the Herald is then
                    // reported as sitting on a backend that is not ready.
                    ready = false;
                }
            }
            // NotifierBindings.Of turns the id and the three backend facts into the binding value;
            // AdminInfo branches on its Unbound, Unknown, Dangling and Bound cases.
            return NotifierBindings.Of(be.SettlementId, backend != null, ready, known);
        }

        /// <summary>
        /// True when the backend says the player owns the settlement this Herald is bound to.
        /// </summary>
        internal bool CarriesBinding(IPlayer player, NotifierBlockEntity be)
        {
            // A null player, or any binding other than Bound, answers false without asking the
            // backend about ownership.
            if (player == null || BindingOf(be) != NotifierBinding.Bound) return false;
            try { return _backend.IsOwner(player, be.SettlementId); }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"Notifier: backend failure in IsOwner: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Gathers the backend facts for one placement attempt and passes them to
        /// NotifierPlacementPolicy. A stack that carries a settlement_id targets that settlement:
        /// the policy learns whether it exists, whether the player owns it and whether it is
        /// already placed. Without a target, every settlement the player owns is listed with its
        /// taken flag. A backend exception marks the backend as not ready.
        /// </summary>
        internal PlacementDecision DecidePlacement(IPlayer player, ItemStack stack, string handVariant)
        {
            var backend = _backend;
            bool ready = false;
            // A null stack or attribute set leaves targeted null, which takes the
            // owned-settlements branch below.
            string targeted = stack?.Attributes?.GetString("settlement_id");
            NotifierSettlement settlement = null;
            bool owner = false, taken = false;
            var owned = new List<PlacementCandidate>();
            if (backend != null)
            {
                try
                {
                    ready = backend.IsReady;
                    if (ready && !string.IsNullOrEmpty(targeted))
                    {
                        settlement = backend.GetSettlement(targeted);
                        if (settlement != null)
                        {
                            owner = backend.IsOwner(player, settlement.Id);
                            // taken is true when the backend already records a placement for this
                            // settlement, wherever it stands.
                            taken = backend.GetPlacement(settlement.Id) != null;
                        }
                    }
                    else if (ready)
                    {
                        foreach (var s in backend.GetOwnedSettlements(player))
                            owned.Add(new PlacementCandidate(s, backend.GetPlacement(s.Id) != null));
                    }
                }
                catch (Exception ex)
                {
                    _sapi?.Logger.Error($"Notifier: backend failure while deciding placement: {ex}");
                    ready = false;
                }
            }
            // IsPrivileged covers admins and creative players alike, and IsCreative passes creative
            // on its own so the policy can tell the two apart.
            return NotifierPlacementPolicy.Decide(new PlacementInput(
                HandVariant: handVariant,
                BackendPresent: backend != null,
                BackendReady: ready,
                StackSettlementId: targeted,
                StackSettlement: settlement,
                StackOwnedByPlayer: owner,
                StackHasPlacement: taken,
                Owned: owned,
                IsPrivileged: IsAdmin(player) || IsCreative(player),
                IsCreative: IsCreative(player)));
        }

        /// <summary>
        /// A placement that passed <see cref="DecidePlacement"/>. The backend may still refuse,
        /// and then the block is taken back.
        /// </summary>
        internal void RegisterPlacement(IPlayer player, NotifierBlockEntity be, Block handBlock)
        {
            var backend = _backend;
            var sapi = _sapi;
            // With no backend, no server API or an unbound Herald there is nothing to register,
            // and the block stays as placed.
            if (backend == null || sapi == null || !be.IsBound) return;

            // Game mode is read now because the rollback runs later and uses it to decide whether
            // to give the item back; a mode change in between doesn't alter that.
            bool creativeAtPlacement = IsCreative(player);
            string id = be.SettlementId;
            // Copied so the async path keeps the coordinates of this placement, independent of the
            // block entity's own position object.
            var pos = be.Pos.Copy();
            Task<NotifierPlacementResult> task;
            // A synchronous throw becomes an already completed Failed task, so both kinds of
            // failure take the same rollback path.
            try { task = backend.RegisterPlacementAsync(id, pos, player); }
            catch (Exception ex)
            {
                sapi.Logger.Error($"Notifier: RegisterPlacementAsync threw for {id}: {ex}");
                task = Task.FromResult(NotifierPlacementResult.Failed);
            }
            // Not awaited: AwaitPlacement logs its own failures and queues every world change onto
            // the main thread.
            _ = AwaitPlacement(task, player, id, pos, handBlock, creativeAtPlacement);
        }

        private async Task AwaitPlacement(Task<NotifierPlacementResult> task, IPlayer player,
            string id, BlockPos pos, Block handBlock, bool creativeAtPlacement)
        {
            NotifierPlacementResult result;
            // ConfigureAwait(false) lets the continuation run on any thread, which is why the rest
            // of the method only queues main-thread tasks.
            try { result = await task.ConfigureAwait(false); }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"Notifier: placing {id} failed: {ex}");
                result = NotifierPlacementResult.Failed;
            }

            // Registered still gets a world check because the block may have been broken while the
            // backend was working; any other result takes the block back.
            if (result == NotifierPlacementResult.Registered)
                _sapi?.Event.EnqueueMainThreadTask(() => FreeOrphanedPlacement(id, pos), "notifier-placement-check");
            else
                _sapi?.Event.EnqueueMainThreadTask(() => RollBackPlacement(player, id, pos, handBlock, creativeAtPlacement, result),
                    "notifier-rollback");
        }

        /// <summary>
        /// After a registration, checked against the world: if a herald bound to this settlement still
        /// stands at these coordinates, the registration is real and nothing is freed.
        /// </summary>
        private void FreeOrphanedPlacement(string id, BlockPos pos)
        {
            var sapi = _sapi;
            if (sapi == null) return;
            var be = sapi.World.BlockAccessor.GetBlockEntity(pos) as NotifierBlockEntity;
            // A Herald still at pos with the same id, compared ignoring case, means the
            // registration stands.
            if (be != null && string.Equals(be.SettlementId, id, StringComparison.OrdinalIgnoreCase))
                return;
            sapi.Logger.Notification($"Notifier: block at {pos.X}/{pos.Y}/{pos.Z} vanished while registering {id}; freeing the row");
            // Otherwise the backend row for this id and position is removed, so the settlement
            // isn't left marked as placed with no block in the world.
            RemovePlacement(id, pos);
        }

        private void RollBackPlacement(IPlayer player, string id, BlockPos pos, Block handBlock, bool creativeAtPlacement, NotifierPlacementResult result)
        {
            var world = _sapi.World;
            // The block may be gone or bound elsewhere already - then there is nothing to clear.
            var be = world.BlockAccessor.GetBlockEntity(pos) as NotifierBlockEntity;
            if (be == null || !string.Equals(be.SettlementId, id, StringComparison.OrdinalIgnoreCase)) return;

            // The binding is cleared and the block replaced with air (block id 0). The guard above
            // makes sure this only happens to the Herald this placement created.
            be.ClearBinding();
            world.BlockAccessor.SetBlock(0, pos);
            // A new item is given back only when the original placement used up the stack, judged
            // by the game mode captured at placement. It is stamped with the same settlement_id,
            // so placing it again targets the same settlement.
            if (NotifierPlacementPolicy.ConsumesStack(creativeAtPlacement))
            {
                var given = new ItemStack(handBlock, 1);
                given.Attributes.SetString("settlement_id", id);
                // When the inventory has no room, the item drops at the player's position instead.
                if (!player.InventoryManager.TryGiveItemstack(given, true))
                    world.SpawnItemEntity(given, player.Entity.Pos.XYZ, null);
            }

            // Failed, and any result not listed, falls back to the generic backend error.
            var whyKey = result switch
            {
                NotifierPlacementResult.AlreadyPlaced => "notifier-err-already-placed",
                NotifierPlacementResult.UnknownSettlement => "notifier-err-no-settlement",
                _ => "notifier-err-backend",
            };
            if (player is IServerPlayer sp) sp.SendIngameError("notifier-refused", Msg(player, whyKey));
        }

        /// <summary>
        /// Tell the player why a placement was refused.
        /// </summary>
        internal void SendRefusal(IPlayer player, PlacementRefusal why)
        {
            // Only server players can receive the in-game error; anyone else gets no message.
            if (player is not IServerPlayer sp) return;
            // Reasons not listed fall back to the no-settlement message.
            var key = why switch
            {
                PlacementRefusal.NotOwner => "notifier-err-not-owner",
                PlacementRefusal.AlreadyPlaced => "notifier-err-already-placed",
                PlacementRefusal.TypeNotAutomated => "notifier-err-type",
                PlacementRefusal.NotReady => "notifier-err-not-ready",
                PlacementRefusal.TooClose => "notifier-err-too-close",
                _ => "notifier-err-no-settlement",
            };
            sp.SendIngameError("notifier-refused", Msg(player, key));
        }

        private void RejectEdit(IServerPlayer player, string key)
            => player.SendIngameError("notifier-refused", Msg(player, key));

        internal void SendEnter(IServerPlayer player, string name, string texturePath, bool isSuz, SettlementTier tier, BlockPos pos)
        {
            // A missing texture is replaced with a fixed default path, so the client always
            // receives a texture to draw.
            if (string.IsNullOrEmpty(texturePath))
                texturePath = "settlement/1_khutor.png";
            // _sapi is null on the client, where this sends nothing.
            _sapi?.Network.GetChannel("settlementnotifier").SendPacket(new SettlementEnter
            {
                Name = name,
                Tier = tier,
                IsSuz = isSuz,
                TexturePath = texturePath,
                Pos = pos
            }, player);
        }

        internal void SendExit(IServerPlayer player, string name, BlockPos pos)
        {
            _sapi?.Network.GetChannel("settlementnotifier").SendPacket(new SettlementExit { Name = name, Pos = pos }, player);
        }

        /// <summary>
        /// Whether the player with this UID stands in any guild notifier's zone. The zone is read from the
        /// block entity. False when no player is known by that UID.
        /// </summary>
        internal bool IsInGuildZone(string uid)
        {
            // No guild blocks, an unknown UID or a player without an entity all answer false
            // before any zone test runs.
            var all = Guilds?.GetAll();
            if (all == null || all.Count == 0) return false;
            var p = _sapi?.World.PlayerByUid(uid)?.Entity?.Pos;
            if (p == null) return false;
            foreach (var gb in all)
            {
                if (gb.Pos == null) continue;
                // The zone extents go in as ZoneX, ZoneZ, ZoneY, in that order. The first zone
                // that contains the player ends the scan.
                if (GuildZone.Inside(p.X, p.Y, p.Z, gb.Pos.X, gb.Pos.Y, gb.Pos.Z, gb.ZoneX, gb.ZoneZ, gb.ZoneY))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Guild blocks have no backend binding, so only the admin, creative and placer facts feed
        /// GuildPermissions.
        /// </summary>
        private static bool CanManageGuild(IPlayer player, GuildNotifierBlockEntity be)
            => GuildPermissions.CanEdit(IsAdmin(player), IsCreative(player), IsPlacer(player, be));

        /// <summary>True when the player is the recorded placer of this block.</summary>
        private static bool IsPlacer(IPlayer player, GuildNotifierBlockEntity be)
            => !string.IsNullOrEmpty(be.OwnerUid) && player.PlayerUID == be.OwnerUid;

        /// <summary>
        /// Bind a Herald to the settlement the decision named, then state its claim with the backend.
        /// </summary>
        internal void BindPlaced(IPlayer player, NotifierBlockEntity be, PlacementDecision decision, Block handBlock)
        {
            NotifierSettlement settlement;
            bool failed = false;
            try { settlement = _backend?.GetSettlement(decision.SettlementId); }
            catch (Exception ex)
            {
                // A failure here is not a deleted settlement.
                _sapi?.Logger.Error($"Notifier: backend failure in GetSettlement for {decision.SettlementId}: {ex}");
                settlement = null; failed = true;
            }
            // A missing settlement and a failing backend both roll back, but with different
            // results: the player sees the no-settlement message for the first and the backend
            // error for the second.
            if (settlement == null)                    // deleted between decide and place
            {
                be.SettlementId = decision.SettlementId;   // the rollback's guard needs the id
                var pos = be.Pos.Copy();
                var id = decision.SettlementId;
                bool creativeAtPlacement = IsCreative(player);
                var result = failed ? NotifierPlacementResult.Failed : NotifierPlacementResult.UnknownSettlement;
                // The rollback is queued as a main-thread task, so it runs after this call returns
                // and not inside it.
                _sapi.Event.EnqueueMainThreadTask(
                    () => RollBackPlacement(player, id, pos, handBlock, creativeAtPlacement, result),
                    "notifier-rollback");
                return;
            }

            // The Herald is bound locally first, then any unbound row the backend held for this
            // position is dropped, and then the claim is registered. If the backend refuses, the
            // rollback in RegisterPlacement takes the block back.
            be.BindTo(settlement);
            RemoveUnboundPlacement(be.Pos);
            RegisterPlacement(player, be, handBlock);
        }

        /// <summary>
        /// The backend is consulted before the block is touched - an unregistered or already-placed
        /// settlement changes nothing at all.
        /// </summary>
        internal TextCommandResult AdminBind(IServerPlayer admin, NotifierBlockEntity be, string rawId)
        {
            var backend = _backend;
            if (backend == null) return TextCommandResult.Error(Msg(admin, "notifier-cmd-no-backend"));
            bool ready;
            try { ready = backend.IsReady; }
            catch (Exception ex) { _sapi.Logger.Error($"Notifier: backend failure in IsReady: {ex}"); ready = false; }
            if (!ready) return TextCommandResult.Error(Msg(admin, "notifier-err-not-ready"));
            // The raw id is normalized before lookup, and an id that fails to normalize is refused
            // without touching the block.
            if (!SettlementIds.TryNormalize(rawId, out var id))
                return TextCommandResult.Error(Msg(admin, "notifier-cmd-bad-id"));

            var settlement = backend.GetSettlement(id);
            if (settlement == null) return TextCommandResult.Error(Msg(admin, "notifier-err-no-settlement"));

            var occupant = backend.GetPlacement(settlement.Id);
            // An existing placement at this same block is accepted, so binding a Herald to the
            // settlement it already holds goes through; a placement elsewhere is refused and its
            // coordinates are shown.
            if (occupant != null && !occupant.IsAt(be.Pos))
                return TextCommandResult.Error(Msg(admin, "notifier-cmd-bind-elsewhere", occupant.X, occupant.Y, occupant.Z));

            // The old id is kept so the success path can free that settlement's placement record
            // once the new one is registered.
            var oldId = be.SettlementId;
            var pos = be.Pos.Copy();
            Task<NotifierPlacementResult> task;
            try { task = backend.RegisterPlacementAsync(settlement.Id, pos, admin); }
            catch (Exception ex)
            {
                _sapi.Logger.Error($"Notifier: RegisterPlacementAsync threw for {settlement.Id}: {ex}");
                task = Task.FromResult(NotifierPlacementResult.Failed);
            }
            _ = AwaitAdminBind(task, admin, settlement, oldId, pos);
            // Success here only means the request went out; the actual outcome reaches the admin
            // later as a chat message from AwaitAdminBind.
            return TextCommandResult.Success(Msg(admin, "notifier-cmd-bind-requested", settlement.Name));
        }

        private async Task AwaitAdminBind(Task<NotifierPlacementResult> task, IServerPlayer admin,
            NotifierSettlement settlement, string oldId, BlockPos pos)
        {
            NotifierPlacementResult result;
            try { result = await task.ConfigureAwait(false); }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"Notifier: admin bind of {settlement.Id} failed: {ex}");
                result = NotifierPlacementResult.Failed;
            }
            _sapi?.Event.EnqueueMainThreadTask(() =>
            {
                string msgKey; object[] msgArgs;
                // Success needs both a Registered result and a Herald still at pos. If the block
                // vanished, the fresh registration is undone in the else branch.
                if (result == NotifierPlacementResult.Registered
                    && _sapi.World.BlockAccessor.GetBlockEntity(pos) is NotifierBlockEntity be)
                {
                    // The previous settlement's record is freed only when it differs from the new
                    // one, ignoring case, so rebinding to the same settlement keeps its row.
                    if (!string.IsNullOrEmpty(oldId) && !string.Equals(oldId, settlement.Id, StringComparison.OrdinalIgnoreCase))
                        RemovePlacement(oldId, pos);
                    // The backend's current copy of the settlement is preferred, with a fallback
                    // to the one fetched when the command ran.
                    be.BindTo(_backend?.GetSettlement(settlement.Id) ?? settlement);
                    be.Reconcile();
                    RemoveUnboundPlacement(pos);
                    msgKey = "notifier-cmd-bind-ok"; msgArgs = new object[] { settlement.Name };
                }
                else
                {
                    // A registration whose block is gone is removed again, so no record points at
                    // an empty position.
                    if (result == NotifierPlacementResult.Registered)
                        RemovePlacement(settlement.Id, pos);
                    // AlreadyPlaced means another Herald holds the settlement.
                    msgKey = result == NotifierPlacementResult.AlreadyPlaced
                        ? "notifier-err-already-placed" : "notifier-err-backend";
                    msgArgs = System.Array.Empty<object>();
                }
                admin.SendMessage(GlobalConstants.GeneralChatGroup, Msg(admin, msgKey, msgArgs),
                    EnumChatType.CommandSuccess);
            }, "notifier-admin-bind");
        }

        internal TextCommandResult AdminUnbind(IServerPlayer admin, NotifierBlockEntity be)
        {
            if (!be.IsBound) return TextCommandResult.Error(Msg(admin, "notifier-cmd-not-bound"));
            // The id is read before ClearBinding so the backend row can still be found and removed
            // afterwards.
            var id = be.SettlementId;
            be.ClearBinding();
            RemovePlacement(id, be.Pos);
            // The block stays in the world, so after unbinding it is reported as an unbound Herald
            // and the backend still knows it exists.
            ReportUnboundPlacement(null, be);
            return TextCommandResult.Success(Msg(admin, "notifier-cmd-unbind-ok", id));
        }

        internal TextCommandResult AdminInfo(IServerPlayer admin, NotifierBlockEntity be)
        {
            // The first line always describes the block itself: the variant shows as "?" when null
            // and the placer as "-" when none is recorded.
            var lines = new List<string>
            {
                Msg(admin, "notifier-cmd-info-block", be.Pos.X, be.Pos.Y, be.Pos.Z, be.CurrentVariant ?? "?", be.SettlementName,
                    be.NameManual ? Msg(admin, "notifier-cmd-info-manual") : Msg(admin, "notifier-cmd-info-site"),
                    string.IsNullOrEmpty(be.OwnerUid) ? "-" : be.OwnerUid),
            };

            switch (BindingOf(be))
            {
                case NotifierBinding.Unbound:
                    lines.Add(Msg(admin, "notifier-cmd-info-unbound"));
                    break;
                case NotifierBinding.Unknown:
                    lines.Add(Msg(admin, "notifier-cmd-info-unknown", be.SettlementId));
                    break;
                case NotifierBinding.Dangling:
                    lines.Add(Msg(admin, "notifier-cmd-info-dangling", be.SettlementId));
                    break;
                // Reached for Bound. Missing settlement fields show as "?" and a missing placement
                // as "-".
                default:
                    var s = _backend.GetSettlement(be.SettlementId);
                    var p = _backend.GetPlacement(be.SettlementId);
                    lines.Add(Msg(admin, "notifier-cmd-info-bound", be.SettlementId,
                        s?.Name ?? "?", s?.Type ?? "?",
                        p == null ? "-" : $"{p.X}, {p.Y}, {p.Z}"));
                    break;
            }

            return TextCommandResult.Success(string.Join("\n", lines));
        }

        /// <summary>
        /// Remove the settlement's placement record at this position from the backend. settlementId is
        /// what the caller already has in hand; for the unbind path it is captured out of the entity
        /// before ClearBinding.
        /// </summary>
        internal void RemovePlacement(string settlementId, BlockPos pos)
        {
            var b = _backend;
            // With no backend or an empty id there is nothing to remove, and the call returns
            // quietly.
            if (b == null || string.IsNullOrEmpty(settlementId)) return;
            var p = pos.Copy();
            Task task;
            try { task = b.RemovePlacementAsync(settlementId, p); }
            catch (Exception ex) { _sapi?.Logger.Error($"Notifier: RemovePlacementAsync threw for {settlementId}: {ex}"); return; }
            // A null task from the backend counts as nothing left to observe.
            if (task == null) return;
            // Not awaited; the observer only logs a failure and changes nothing.
            ObserveRemoval(task, settlementId);
        }

        /// <summary>
        /// Observes the removal so a backend failure is logged rather than left as an unobserved faulted Task.
        /// </summary>
        private async Task ObserveRemoval(Task task, string settlementId)
        {
            try { await task.ConfigureAwait(false); }
            catch (Exception ex) { var sapi = _sapi; if (sapi == null) return; sapi.Logger.Error($"Notifier: RemovePlacementAsync failed for {settlementId}: {ex}"); }
        }

        /// <summary>
        /// Report a Herald bound to no settlement to the backend, with its position, variant and name.
        /// A bound Herald is left untouched.
        /// </summary>
        internal void ReportUnboundPlacement(IPlayer player, NotifierBlockEntity be)
        {
            var b = _backend;
            var sapi = _sapi;
            // Bound Heralds, a missing backend, a missing block entity and client-side calls all
            // return at once.
            if (b == null || sapi == null || be == null || be.IsBound) return;
            var pos = be.Pos.Copy();
            // A null name is sent as an empty string.
            var notifName = be.SettlementName ?? "";
            Task<bool> task;
            // player may be null, as it is on the reload, unbind and rename paths.
            try { task = b.RegisterUnboundPlacementAsync(pos, be.CurrentVariant, notifName, player); }
            catch (Exception ex)
            {
                // Logged as a warning instead of an error, the same as the other unbound-row
                // failures below.
                _sapi.Logger.Warning($"Notifier: RegisterUnboundPlacementAsync threw for {pos.X}/{pos.Y}/{pos.Z}: {ex}");
                return;
            }
            if (task == null) return;
            ObserveUnboundRegistration(task, pos);
        }

        private async Task ObserveUnboundRegistration(Task<bool> task, BlockPos pos)
        {
            bool stored;
            try { stored = await task.ConfigureAwait(false); }
            catch (Exception ex) { var sapi = _sapi; if (sapi == null) return; sapi.Logger.Warning($"Notifier: reporting the unbound herald at {At(pos)} failed: {ex}"); return; }
            // A false result means the backend declined to store the row; this is logged and not
            // retried.
            if (!stored) _sapi?.Logger.Warning($"Notifier: the unbound herald at {At(pos)} was not stored");
        }

        /// <summary>Drop the backend's unbound row for this position.</summary>
        internal void RemoveUnboundPlacement(BlockPos pos)
        {
            var b = _backend;
            var sapi = _sapi;
            // pos is checked for null here, unlike in RemovePlacement, and the position is copied
            // before it leaves for the async call.
            if (b == null || sapi == null || pos == null) return;
            var p = pos.Copy();
            Task task;
            try { task = b.RemoveUnboundPlacementAsync(p); }
            catch (Exception ex) { _sapi.Logger.Warning($"Notifier: RemoveUnboundPlacementAsync threw for {p.X}/{p.Y}/{p.Z}: {ex}"); return; }
            if (task == null) return;
            ObserveUnboundRemoval(task, p);
        }

        private async Task ObserveUnboundRemoval(Task task, BlockPos pos)
        {
            try { await task.ConfigureAwait(false); }
            catch (Exception ex) { var sapi = _sapi; if (sapi == null) return; sapi.Logger.Warning($"Notifier: RemoveUnboundPlacementAsync failed for {At(pos)}: {ex}"); }
        }

        /// <summary>
        /// Formats a position as X/Y/Z, so a block at x 10, y 64, z -3 reads "10/64/-3".
        /// </summary>
        private static string At(BlockPos pos) => $"{pos.X}/{pos.Y}/{pos.Z}";

        private void OnBreakBlock(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling)
        {
            if (blockSel?.Position == null) return;
            var block = _sapi.World.BlockAccessor.GetBlock(blockSel.Position);
            // Guild blocks are handled first and always return here, so they never reach the
            // Herald permission check.
            if (block is GuildNotifierBlock)
            {
                var gbe = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as GuildNotifierBlockEntity;
                // A guild block without its block entity is not blocked by this hook.
                if (gbe != null && !CanManageGuild(byPlayer, gbe))
                {
                    handling = EnumHandling.PreventDefault;
                    byPlayer.SendIngameError("notifier-refused", Msg(byPlayer, "guild-notifier-err-break"));
                }
                return;
            }
            if (!(block is NotifierBlock)) return;

            var be = _sapi.World.BlockAccessor.GetBlockEntity(blockSel.Position) as NotifierBlockEntity;
            if (be == null) return;
            // An allowed break returns with handling untouched; a denial sets PreventDefault so
            // the default break doesn't go ahead, and tells the player why.
            if (Can(NotifierAction.Break, byPlayer, be)) return;

            handling = EnumHandling.PreventDefault;
            byPlayer.SendIngameError("notifier-refused", Msg(byPlayer, "notifier-err-break"));
        }

        internal void TryOpenDialog(IServerPlayer player, NotifierBlockEntity be)
        {
            if (!Can(NotifierAction.Edit, player, be)) { RejectEdit(player, "notifier-err-edit"); return; }
            // CanToggleSuz only tells the dialog whether to offer the toggle; OnSetSettlementIsSuz
            // checks creative mode again on the server.
            _sapi.Network.GetChannel("settlementnotifier").SendPacket(new OpenNotifierDialog
            {
                Pos = be.Pos,
                Name = be.SettlementName,
                IsSuz = be.IsSuz,
                OwnerUid = be.OwnerUid,
                CanToggleSuz = IsCreative(player)
            }, player);
        }

        internal void TryOpenGuildDialog(IServerPlayer player, GuildNotifierBlockEntity be)
        {
            if (!CanManageGuild(player, be)) { RejectEdit(player, "guild-notifier-err-edit"); return; }
            _sapi.Network.GetChannel("settlementnotifier").SendPacket(new OpenGuildNotifierDialog
            {
                Pos = be.Pos,
                Name = be.Name
            }, player);
        }

        /// <summary>
        /// Every server-side check in one place, each named: nothing, out of reach, or no permission.
        /// The packets below trust the block position the client sent, so this runs them all.
        /// </summary>
        private NotifierBlockEntity EditableBlockEntity(IServerPlayer player, BlockPos pos, out string errorKey)
        {
            // The default error says the block is gone. It is replaced only when the block exists
            // but permission fails, so a player who is out of reach also sees the gone message.
            errorKey = "notifier-err-edit-gone";
            if (pos == null) return null;
            // The distance is measured from the player entity's position to the block's corner
            // coordinates and judged by NotifierReach.InReach.
            if (player.Entity == null || !NotifierReach.InReach(player.Entity.Pos.DistanceTo(pos.ToVec3d()))) return null;
            if (player.Entity.World.BlockAccessor.GetBlockEntity(pos) is not NotifierBlockEntity be) return null;
            if (!Can(NotifierAction.Edit, player, be)) { errorKey = "notifier-err-edit"; return null; }
            errorKey = null;
            return be;
        }

        private void OnSetSettlementName(IServerPlayer player, SetSettlementName pkt)
        {
            var be = EditableBlockEntity(player, pkt?.Pos, out var err);
            if (be == null) { RejectEdit(player, err); return; }

            // The name is cleaned with a limit of 64, and a name that is empty after cleaning is
            // refused.
            string name = NameSync.Sanitize(pkt.Name, 64);
            if (name.Length == 0) { RejectEdit(player, "notifier-err-name-empty"); return; }
            // NameSync.OnManualEdit derives the new name state from the current one, and ApplyName
            // stores it on the block entity.
            be.ApplyName(NameSync.OnManualEdit(be.NameState, name));
            // After a rename, an unbound Herald is reported again so the backend row carries the
            // new name.
            ReportUnboundPlacement(null, be);    // no-op while bound
        }

        /// <summary>Creative only.</summary>
        private void OnSetSettlementIsSuz(IServerPlayer player, SetSettlementIsSuz pkt)
        {
            var be = EditableBlockEntity(player, pkt?.Pos, out var err);
            if (be == null) { RejectEdit(player, err); return; }
            // Creative mode is checked after the edit permission, so a player needs both to change
            // the flag.
            if (!IsCreative(player)) { RejectEdit(player, "notifier-err-suz-gm"); return; }
            be.IsSuz = pkt.IsSuz;
            // The change is marked dirty with a client redraw, so clients receive the new flag.
            be.MarkDirty(redrawOnClient: true);
        }

        /// <summary>
        /// The same checks as EditableBlockEntity, using guild permissions and the guild error key.
        /// </summary>
        private GuildNotifierBlockEntity EditableGuildBlockEntity(IServerPlayer player, BlockPos pos, out string errorKey)
        {
            errorKey = "notifier-err-edit-gone";
            if (pos == null) return null;
            if (player.Entity == null || !NotifierReach.InReach(player.Entity.Pos.DistanceTo(pos.ToVec3d()))) return null;
            if (player.Entity.World.BlockAccessor.GetBlockEntity(pos) is not GuildNotifierBlockEntity be) return null;
            if (!CanManageGuild(player, be)) { errorKey = "guild-notifier-err-edit"; return null; }
            errorKey = null;
            return be;
        }

        private void OnSetGuildNotifierName(IServerPlayer player, SetGuildNotifierName pkt)
        {
            var be = EditableGuildBlockEntity(player, pkt?.Pos, out var err);
            if (be == null) { RejectEdit(player, err); return; }
            // The same cleaning and empty-name rule as for Heralds; guild names keep no name state
            // and are stored directly.
            string name = NameSync.Sanitize(pkt.Name, 64);
            if (name.Length == 0) { RejectEdit(player, "notifier-err-name-empty"); return; }
            be.Name = name;
            be.MarkDirty(redrawOnClient: true);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);

            // The config counts as readable until loading throws. A null result with no exception
            // still counts as readable, so the defaults get written out.
            _clientConfigReadable = true;
            try { _clientConfig = api.LoadModConfig<SettlementClientConfig>(ConfigName); }
            catch (Exception ex)
            {
                _clientConfigReadable = false;
                api.Logger.Error($"[belvarex] {ConfigName} is unreadable, running on defaults and leaving the file alone: {ex}");
            }
            if (_clientConfig == null)
                _clientConfig = new SettlementClientConfig();
            // Rewrite the file only when it exists in a good shape, so defaults appear for a fresh install and
            // broken data, which may be a foreign format, stays where it is.
            if (_clientConfigReadable) api.StoreModConfig(_clientConfig, ConfigName);
            // The renderer takes its visibility, reveal distance and strength from the config
            // before it is registered.
            _borderRenderer = new BorderRenderer(api);
            _borderRenderer.IsVisible = _clientConfig.ShowBorders;
            _borderRenderer.RevealDistance = _clientConfig.BorderRevealDistance;
            _borderRenderer.Strength = _clientConfig.BorderStrength;
            api.Event.RegisterRenderer(_borderRenderer, EnumRenderStage.AfterFinalComposition);
            
            api.ChatCommands.Create("sborders")
                .WithDescription("Включить/Выключить границы поселений")
                .RequiresPlayer()
                .HandleWith(args =>
                {
                    _clientConfig.ShowBorders = !_clientConfig.ShowBorders;
                    _borderRenderer.IsVisible = _clientConfig.ShowBorders;
                    // The toggle always takes effect for the session, but it is saved to the file
                    // only when the file was readable.
                    if (_clientConfigReadable) api.StoreModConfig(_clientConfig, ConfigName);
                    else api.Logger.Warning($"[belvarex] {ConfigName} is unreadable; sborders applies to this session only");

                    string status = _clientConfig.ShowBorders ? "ВКЛЮЧЕНЫ" : "ВЫКЛЮЧЕНЫ";
                    return TextCommandResult.Success($"Границы поселений {status}");
                });

            api.ChatCommands.Create("sbreload")
                .WithDescription("Перекомпилировать шейдер границ и пересобрать меши")
                .RequiresPlayer()
                .HandleWith(args =>
                {
                    _borderRenderer.Reload();
                    return TextCommandResult.Success("Шейдер границ перезагружен");
                });

            api.ChatCommands.Create("sbreveal")
                .WithDescription(Lang.Get("belvarex:notifier-cmd-sbreveal-desc"))
                .RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.OptionalFloat("blocks"))
                .HandleWith(args =>
                {
                    if (!args.Parsers[0].IsMissing)
                    {
                        // A given distance is clamped to 8..512, so 1000 becomes 512 and 2 becomes
                        // 8. With no argument the command only reports the current value.
                        _clientConfig.BorderRevealDistance = Math.Clamp((float)args[0], 8f, 512f);
                        _borderRenderer.RevealDistance = _clientConfig.BorderRevealDistance;
                        if (_clientConfigReadable) api.StoreModConfig(_clientConfig, ConfigName);
                    }

                    // The "0.#" format drops a zero fraction, so 40 shows as "40" and 37.5 as
                    // "37.5".
                    return TextCommandResult.Success(Lang.Get("belvarex:notifier-cmd-sbreveal",
                        $"{_clientConfig.BorderRevealDistance:0.#}"));
                });


            _model = new SettlementNotifModel();
            // The first client start registers the transformer; a later start only points it at
            // the new model, so the registry never holds two of them.
            if (_hudTransformer == null)
            {
                _hudTransformer = new SettlementHudTransformer(_model);
                WidgetTransformerRegistry.Register(
                    new ValueKey<string>("hud.hotbar.column"), _hudTransformer, 0);
            }
            else
            {
                _hudTransformer.Model = _model;
            }
            new SettlementNotifGui(api, _model).TryOpen();

            var channel = api.Network.GetChannel("settlementnotifier");
            channel.SetMessageHandler<AllNotifiersUpdate>(pkt => _clientNotifierPositions = pkt.Positions);
            channel.SetMessageHandler<OpenNotifierDialog>(pkt => new SettlementNameDialog(
                api, pkt.Pos, pkt.Name, pkt.IsSuz, pkt.OwnerUid, guild: false, canToggleSuz: pkt.CanToggleSuz).TryOpen());
            channel.SetMessageHandler<OpenGuildNotifierDialog>(pkt => new SettlementNameDialog(
                api, pkt.Pos, pkt.Name, isSuz: false, ownerUid: null, guild: true, canToggleSuz: false).TryOpen());
            channel.SetMessageHandler<SettlementEnter>(msg =>
            {
                // The crossing direction is 1 on entry and -1 on exit, measured from the local
                // player's current position.
                _borderRenderer?.TriggerCrossing(msg.Pos, api.World.Player.Entity.Pos.XYZ, 1f);
                // Draw what came with the message.
                _model.ShowEntry(msg.Pos, msg.Name, msg.TexturePath, msg.IsSuz);
                api.Gui.PlaySound(new AssetLocation("belvarex", "sounds/settlement-enter.ogg"), false, 0.16f);
                // HideNotif receives the version read at this entry, so the model can tell this
                // entry's hide apart from that of a later entry.
                long version = _model.Version;
                Task.Run(async () =>
                {
                    // The 3.5 s wait runs on the thread pool, and the hide itself is queued back
                    // to the main thread.
                    await Task.Delay(TimeSpan.FromSeconds(3.5));
                    api.Event.EnqueueMainThreadTask(() => _model.HideNotif(version), "settle-hide-notif");
                });
            });

            channel.SetMessageHandler<SettlementExit>(msg =>
            {
                _borderRenderer?.TriggerCrossing(msg.Pos, api.World.Player.Entity.Pos.XYZ, -1f);
                // The exit sound plays only when HideHud returns true for this position.
                if (!_model.HideHud(msg.Pos)) return;
                api.Gui.PlaySound(new AssetLocation("belvarex", "sounds/settlement-exit.ogg"), false, 0.35f);
            });
        }

        public override void Dispose()
        {
            base.Dispose();
            // Unsubscribes from the backend, so a backend that outlives this mod no longer calls
            // into it.
            if (_backend != null)
            {
                _backend.Reloaded -= OnBackendReloaded;
                _backend.SettlementChanged -= OnSettlementChanged;
                _backend = null;
            }
            // The break hook was attached only on the server, where _sapi is set.
            if (_sapi != null)
                _sapi.Event.BreakBlock -= OnBreakBlock;
            _borderRenderer?.Dispose();
            _model?.Dispose();
        }

        private List<BlockPos> _clientNotifierPositions = new();
        /// <summary>
        /// Read by the sborders and sbreveal commands. False keeps an unreadable file untouched for
        /// the whole session.
        /// </summary>
        private bool _clientConfigReadable = true;
    }

}
