/*
 * Gates players with elevated privileges behind a second password that must be entered every
 * session. On join, or when the one-second tick sees a player gain the privilege, the player is
 * frozen: movement speed is set to zero, open inventories are closed, and a marker is written to
 * the player's mod data. A challenge packet carries a fresh nonce and the store's public key.
 * OnAttempt opens the returned envelope with the private key and that nonce, then enrols, rotates
 * or verifies against the stored salt and hash, and either unlocks the player or counts a failure
 * that can end in a kick. All per-player state lives in UID-keyed sets and dictionaries, is wiped
 * on join and disconnect, and is only live between Start and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace belvarex.GmPass
{
    /// <summary>
    /// Every GM-only gate of one world.
    ///
    /// Lifecycle of one GM:
    ///   join  -> evaluate GM -> freeze, close inventories, wait for the client's hello
    ///   hello received in time? yes -> challenge, wait for the password
    ///                          no  -> kicked with a clear reason
    ///   accepted -> unlocked for this session
    ///   left the privilege set while connected -> released
    ///   disconnect -> forgotten
    ///
    /// Wrong passwords count against the account and end in a temporary lockout.
    /// </summary>
    public sealed class GmPassServer : IDisposable
    {
        readonly ICoreServerAPI _api;
        readonly GmPassConfig _config;
        /// <summary>
        /// Built once from the config in the constructor and used for every rule check, challenge
        /// packet and password validation.
        /// </summary>
        readonly GmPassPolicy _policy;
        readonly GmPassStore _store;

        /// <summary>
        /// Handle returned by RegisterGameTickListener, kept so Dispose can unregister the
        /// one-second tick.
        /// </summary>
        long _tickListener;

        /// Player mod data that marks a freeze which must survive a crash.
        /// A graceful release clears it; an orphan marker is cleared on next join.
        const string FreezeMarker = "gmpass-frozen";

        /// <summary>
        /// UIDs that passed the gate this session. Only Unlock adds to it, and IsLocked is decided
        /// by its absence.
        /// </summary>
        readonly HashSet<string> _unlocked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// UIDs currently judged GMs by EvaluateGm. Join, the tick, and the clear and repair
        /// commands rebuild it. OnHello and OnAttempt's callers only read it.
        /// </summary>
        readonly HashSet<string> _gms = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// UIDs whose freeze has been applied. ApplyFreeze uses the result of Add to run its
        /// one-time setup, and ClearFreeze uses the result of Remove to decide whether to restore
        /// speed.
        /// </summary>
        readonly HashSet<string> _frozen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Latest nonce sent to each player. An attempt is opened against it, it is replaced after
        /// a rejected envelope or a wrong password, and it is dropped on unlock.
        /// </summary>
        readonly Dictionary<string, string> _nonces = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Mode of the last challenge sent. OnAttempt ignores players without one, so the path
        /// taken follows what the server asked, not what the client sends.
        /// </summary>
        readonly Dictionary<string, GmPassMode> _modes = new Dictionary<string, GmPassMode>(StringComparer.Ordinal);
        /// <summary>
        /// Unix-millisecond deadline for the client's hello. long.MaxValue means armed but not
        /// started. OnPlayerNowPlaying sets the real deadline, and the tick kicks once it passes.
        /// </summary>
        readonly Dictionary<string, long> _helloDue = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Movement speed multiplier captured at first freeze. ClearFreeze restores it and falls
        /// back to 1 when there is no entry.
        /// </summary>
        readonly Dictionary<string, float> _savedSpeed = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Only stores references and derives the policy. No event is hooked until Start runs.
        /// </summary>
        public GmPassServer(ICoreServerAPI api, GmPassConfig config, GmPassStore store)
        {
            _api = api;
            _config = config;
            _store = store;
            _policy = config.ToPolicy();
        }

        /// <summary>
        /// The gate runs when enabled, and with SkipInSinglePlayer set it also needs a dedicated
        /// server. Example: Enabled true, SkipInSinglePlayer true, not dedicated gives false, so
        /// IsLocked is false for everyone.
        /// </summary>
        public bool Active => _config.Enabled && (!_config.SkipInSinglePlayer || _api.Server.IsDedicated);

        public GmPassStore Store => _store;
        public GmPassPolicy Policy => _policy;

        /// <summary>
        /// Locked means active, known GM and not unlocked. A player outside _gms is never locked,
        /// whether or not an account exists.
        /// </summary>
        public bool IsLocked(string playerUid) => Active && _gms.Contains(playerUid) && !_unlocked.Contains(playerUid);
        /// <summary>
        /// Same test as IsLocked, so the world-event guards block exactly the locked players,
        /// independent of the _frozen set.
        /// </summary>
        public bool IsFrozen(string playerUid) => IsLocked(playerUid);
        /// <summary>
        /// Unlike IsLocked, this ignores Active.
        /// </summary>
        public bool IsUnlocked(string playerUid) => _unlocked.Contains(playerUid);

        /// <summary>
        /// Returns true with a localised reason only when the gate is active, the store is
        /// readable, an account exists and the account is locked out at this moment. Every other
        /// case returns false with a null reason.
        /// </summary>
        public bool TryRefuseJoin(string playerUid, out string reason)
        {
            reason = null;
            if (!Active || _store.Unavailable) return false;
            var account = _store.Find(playerUid);
            if (account == null) return false;
            var now = Now();
            if (!GmPassRules.IsLockedOut(account, now)) return false;
            reason = Lang.Get("belvarex:gmpass-kick-lockout", GmPassRules.LockedMinutesLeft(account, now));
            return true;
        }

        /// <summary>
        /// Must run once before any player joins. It hooks the lifecycle events, the six action
        /// guards, the tick and the commands.
        /// </summary>
        public void Start()
        {
            _api.Event.PlayerJoin += OnPlayerJoin;
            _api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
            _api.Event.PlayerDisconnect += OnPlayerDisconnect;

            // Each of these handlers asks IsFrozen on every action, so the block lifts the moment
            // a player is unlocked.
            _api.Event.CanPlaceOrBreakBlock += OnCanPlaceOrBreak;
            _api.Event.CanUseBlock += OnCanUse;
            _api.Event.HandInteract += OnHandInteract;
            _api.Event.OnPlayerInteractEntity += OnInteractEntity;
            _api.Event.PlayerChat += OnPlayerChat;
            _api.Event.BeforeActiveSlotChanged += OnBeforeActiveSlotChanged;

            // A 1000 ms interval means the freeze is reasserted and hello deadlines are checked at
            // most once per second, so a kick can come up to a second after the deadline.
            _tickListener = _api.Event.RegisterGameTickListener(OnTick, 1000);

            RegisterCommands();

            if (_store.Unavailable)
            {
                // While the store is unreadable, CurrentMode returns LockedOut and OnAttempt
                // answers with the store error, so no GM can unlock until repair succeeds.
                _api.Logger.Fatal("[GmPass] The store is unreadable. Every GM is locked out until the server console runs /gmpass repair.");
            }
        }

        // ------------------------------------------------------------ events

        void OnPlayerJoin(IServerPlayer player)
        {
            // Wipes any leftover per-UID state first, so a reconnecting GM starts locked and must
            // enter the password again.
            var uid = player.PlayerUID;
            _unlocked.Remove(uid);
            _frozen.Remove(uid);
            _savedSpeed.Remove(uid);
            _modes.Remove(uid);
            _nonces.Remove(uid);
            _gms.Remove(uid);

            // A freeze that an earlier session never released is still in the
            // player's saved data together with a speed of zero. Clear it here.
            HealStaleFreeze(player);

            if (!Active) return;

            // Non-GMs leave here with no state recorded.
            if (EvaluateGm(player)) _gms.Add(uid); else return;

            // With the store unreadable, the player is frozen and told LockedOut at once, and no
            // hello deadline is armed, so they stay frozen instead of being kicked for a missing
            // hello.
            if (_store.Unavailable)
            {
                ApplyFreeze(player);
                SendChallenge(player, GmPassMode.LockedOut);
                return;
            }

            ApplyFreeze(player);

            // The Hello budget starts once the player is playing.
            _helloDue[uid] = long.MaxValue;
        }

        void OnPlayerNowPlaying(IServerPlayer player)
        {
            if (!Active) return;
            if (!_gms.Contains(player.PlayerUID)) return;

            // A GM already unlocked in this session only has any freeze removed.
            if (_unlocked.Contains(player.PlayerUID))
            {
                ClearFreeze(player);
                return;
            }
            // Re-apply the freeze now that the player is in the world.
            ApplyFreeze(player);

            // Start the Hello budget now that the client is playing, then
            // restate the challenge.
            if (_helloDue.ContainsKey(player.PlayerUID))
            {
                _helloDue[player.PlayerUID] = Now() + _config.HelloTimeoutSeconds * 1000L;
            }
            // Sent without waiting for the hello. A later hello sends a new challenge whose nonce
            // replaces this one.
            SendChallenge(player, CurrentMode(player.PlayerUID, Now()));
        }

        /// <summary>
        /// Kicks an active GM with the self-leave reason. Other players are ignored.
        /// </summary>
        public void OnLeave(IServerPlayer player)
        {
            if (!Active) return;
            if (!_gms.Contains(player.PlayerUID)) return;

            Kick(player, "belvarex:gmpass-kick-self");
        }

        /// <summary>
        /// Drops every per-UID entry, including the unlock, so the next session is challenged
        /// again. The mod-data marker is left in place here, and HealStaleFreeze removes it on the
        /// next join.
        /// </summary>
        void OnPlayerDisconnect(IServerPlayer player)
        {
            var uid = player.PlayerUID;
            _unlocked.Remove(uid);
            _frozen.Remove(uid);
            _savedSpeed.Remove(uid);
            _modes.Remove(uid);
            _nonces.Remove(uid);
            _helloDue.Remove(uid);
            _gms.Remove(uid);
        }

        void OnTick(float dt)
        {
            if (!Active) return;
            var now = Now();

            // Only online IServerPlayer instances are visited.
            foreach (var player in _api.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                var uid = player.PlayerUID;

                // The branches are exclusive. A frozen player only has the freeze reasserted, an
                // unfrozen known GM is rechecked, and anyone else is tested for newly gained GM
                // status.
                if (_frozen.Contains(uid))
                {
                    // Reassert both halves every second.
                    player.WorldData.MoveSpeedMultiplier = 0f;
                    // Returns early when nothing is open, so this costs little on most ticks.
                    CloseInventories(player);
                }
                else if (_gms.Contains(uid))
                {
                    // Still a GM, or no longer.
                    if (!EvaluateGm(player)) Release(uid, player);
                }
                else if (EvaluateGm(player))
                {
                    // The player gained the privilege after joining.
                    _gms.Add(uid);
                    // Treated like a fresh join, but without a hello deadline, because the client
                    // is already playing.
                    ApplyFreeze(player);
                    SendChallenge(player, CurrentMode(uid, now));
                }

                // Checked for every visited player whatever branch ran. The entry is removed
                // before the kick so the kick fires once.
                if (_helloDue.TryGetValue(uid, out var due) && now > due)
                {
                    _helloDue.Remove(uid);
                    if (!_unlocked.Contains(uid)) Kick(player, "belvarex:gmpass-kick-nogate");
                }
            }
        }

        /// <summary>
        /// Drops GM and unlock status, then clears the freeze. If the privilege comes back later,
        /// the tick treats the player as newly gained and challenges again.
        /// </summary>
        void Release(string uid, IServerPlayer player)
        {
            _gms.Remove(uid);
            _unlocked.Remove(uid);
            ClearFreeze(player);
        }

        /// <summary>
        /// A missing role counts as privilege level 0. GmPassRules.IsGm decides from that level,
        /// the player's privilege list and the policy.
        /// </summary>
        bool EvaluateGm(IServerPlayer player) => GmPassRules.IsGm(
            player.Role?.PrivilegeLevel ?? 0, player.Privileges, _policy);

        // ------------------------------------------------------------------ freeze

        void ApplyFreeze(IServerPlayer player)
        {
            // Idempotent. The first call saves speed, closes inventories, writes the marker and
            // logs. Every call zeroes speed and pushes data. Speed must be saved before it is
            // zeroed, or ClearFreeze would restore 0.
            var uid = player.PlayerUID;
            if (_frozen.Add(uid))
            {
                _savedSpeed[uid] = player.WorldData.MoveSpeedMultiplier;
                CloseInventories(player);

                // Written to player mod data so a crash before release leaves evidence that
                // HealStaleFreeze finds on the next join.
                player.SetModdata(FreezeMarker, new byte[] { 1 });

                _api.Logger.Notification("[GmPass] {0} ({1}) is locked until they enter the GM password.", player.PlayerName, uid);
            }
            player.WorldData.MoveSpeedMultiplier = 0f;
            PushPrivileges(player);
        }

        /// <summary>
        /// Removes the marker, then returns early if the player was not frozen, leaving speed
        /// untouched. Example: a saved speed of 1.2 is restored as 1.2, and a missing entry
        /// restores 1.
        /// </summary>
        void ClearFreeze(IServerPlayer player)
        {
            var uid = player.PlayerUID;

            // Remove unconditionally, so a marker is cleared even when the player
            // is no longer in the frozen set.
            player.RemoveModdata(FreezeMarker);

            if (!_frozen.Remove(uid)) return;
            player.WorldData.MoveSpeedMultiplier = _savedSpeed.TryGetValue(uid, out var speed) ? speed : 1f;
            _savedSpeed.Remove(uid);
            PushPrivileges(player);
        }

        /// <summary>
        /// Clears a freeze marker left behind by an earlier session and restores a
        /// movement speed that was left at zero.
        /// </summary>
        void HealStaleFreeze(IServerPlayer player)
        {
            // Acts only when the marker exists. Speed is reset only when it is 0 or below, so a
            // positive speed survives. The value 1 is used because saved speeds are not persisted
            // across sessions.
            if (player.GetModdata(FreezeMarker) == null) return;

            player.RemoveModdata(FreezeMarker);
            if (player.WorldData.MoveSpeedMultiplier <= 0f) player.WorldData.MoveSpeedMultiplier = 1f;
            _api.Logger.Notification("[GmPass] Cleared a freeze left in the savegame by an earlier session for {0}.", player.PlayerName);
        }

        /// <summary>
        /// Re-sends the player's own data so the client picks up the changed state.
        /// </summary>
        void PushPrivileges(IServerPlayer player)
        {
            // Players who are neither Playing nor Queued get no push here. OnPlayerNowPlaying
            // calls ApplyFreeze again, which pushes once the player is playing.
            if (player.ConnectionState != EnumClientState.Playing &&
                player.ConnectionState != EnumClientState.Queued) return;

            // Use the server's own implementation where it is available and fall
            // back to the player's own broadcast everywhere else.
            if (_api.World is ServerMain main)
            {
                main.SendOwnPlayerData(player, false, true);
                return;
            }
            player.BroadcastPlayerData(false);
        }

        // -------------------------------------------------------------- inventory

        /// <summary>
        /// Closes every inventory the player has open. Runs from the tick as well,
        /// so anything reopened while frozen is closed again.
        /// </summary>
        void CloseInventories(IServerPlayer player)
        {
            // InventoryManager may be null, and a null or empty list means there is nothing to
            // close.
            var opened = player.InventoryManager?.OpenedInventories;
            if (opened == null || opened.Count == 0) return;

            // Iterates a snapshot so the loop does not enumerate a collection that closing may
            // change.
            foreach (var inventory in opened.ToList())
            {
                player.InventoryManager.CloseInventoryAndSync(inventory);
            }
        }

        // ----------------------------------------------------------- world events

        bool OnCanPlaceOrBreak(IServerPlayer byPlayer, BlockSelection blockSel, out string claimant)
        {
            // Returning false denies the action. A null player gives a null UID, which no set
            // contains, so the action is allowed.
            claimant = null;
            return !IsFrozen(byPlayer?.PlayerUID);
        }

        bool OnCanUse(IServerPlayer byPlayer, BlockSelection blockSel) => !IsFrozen(byPlayer?.PlayerUID);

        void OnHandInteract(IServerPlayer player, EnumHandInteractNw handInteract, float secondsPassed, ref EnumHandling handling)
        {
            // PreventDefault cancels the hand interaction for locked players only.
            if (IsFrozen(player?.PlayerUID)) handling = EnumHandling.PreventDefault;
        }

        void OnInteractEntity(Entity entity, IPlayer byPlayer, ItemSlot slot, Vec3d hitPosition, int mode, ref EnumHandling handling)
        {
            if (IsFrozen(byPlayer?.PlayerUID)) handling = EnumHandling.PreventDefault;
        }

        void OnPlayerChat(IServerPlayer byPlayer, int channelId, ref string message, ref string data, BoolRef consumed)
        {
            // Marking the message consumed drops it for locked players.
            if (IsFrozen(byPlayer?.PlayerUID)) consumed.value = true;
        }

        EnumHandling OnBeforeActiveSlotChanged(IServerPlayer player, ActiveSlotChangeEventArgs args)
        {
            // PreventDefault keeps the held slot fixed while locked.
            return IsFrozen(player?.PlayerUID) ? EnumHandling.PreventDefault : EnumHandling.PassThrough;
        }

        // ------------------------------------------------------------- handshake

        public void OnHello(IServerPlayer player, GmPassHelloPacket packet)
        {
            // The deadline is removed before any check, so any hello stops the kick timer, even
            // from a non-GM or while inactive.
            var uid = player.PlayerUID;
            _helloDue.Remove(uid);

            _api.Logger.Notification(
                "[GmPass] Hello from {0} with client {1} (active={2}, gm={3}, unlocked={4}).",
                player.PlayerName,
                string.IsNullOrEmpty(packet?.ClientVersion) ? "?" : packet.ClientVersion,
                Active, _gms.Contains(uid), _unlocked.Contains(uid));
            if (!Active) return;
            if (!_gms.Contains(uid)) return;
            if (_unlocked.Contains(uid)) return;    // already accepted
            // Each hello produces a new challenge and nonce, so an envelope sealed for an earlier
            // challenge no longer opens.
            SendChallenge(player, CurrentMode(uid, Now()));
        }

        /// <summary>
        /// An unreadable store gives LockedOut, a missing account gives Enroll, and otherwise
        /// GmPassRules.ModeOf decides from the account and the time.
        /// </summary>
        GmPassMode CurrentMode(string uid, long now)
        {
            if (_store.Unavailable) return GmPassMode.LockedOut;
            var account = _store.Find(uid);
            if (account != null) return GmPassRules.ModeOf(account, now);
            return GmPassMode.Enroll;
        }

        /// <summary>
        /// Every call issues a new nonce that replaces the previous one, and records the mode so
        /// OnAttempt knows which path to take. With no account, the packet reports the policy
        /// maximum of attempts and zero locked minutes.
        /// </summary>
        void SendChallenge(IServerPlayer player, GmPassMode mode)
        {
            var uid = player.PlayerUID;
            var now = Now();
            var account = _store.Find(uid);

            var nonce = GmPassCrypto.NewNonce();
            _nonces[uid] = nonce;
            _modes[uid] = mode;

            Channel.SendPacket(
                new GmPassChallengePacket
                {
                    Mode = mode,
                    Nonce = nonce,
                    PublicKey = _store.PublicKeyBase64,
                    AttemptsLeft = account == null ? _policy.MaxAttempts : GmPassRules.AttemptsLeft(account, _policy),
                    LockedMinutesLeft = account == null ? 0 : GmPassRules.LockedMinutesLeft(account, now),
                    MinPasswordLength = _policy.MinPasswordLength,
                    MaxPasswordLength = _policy.MaxPasswordLength,
                    StoreUnavailable = _store.Unavailable
                },
                player);
        }

        /// <summary>
        /// Opens a rotation window for a GM who is already unlocked. `/gmpass
        /// rotate` runs this.
        /// </summary>
        public void BeginRotation(IServerPlayer player)
        {
            if (!Active) return;
            if (!_gms.Contains(player.PlayerUID)) return;
            if (!_unlocked.Contains(player.PlayerUID)) return;
            SendChallenge(player, GmPassMode.Rotate);
        }

        public void OnAttempt(IServerPlayer player, GmPassAttemptPacket packet)
        {
            var uid = player.PlayerUID;
            if (!Active) return;

            // Log every attempt so the console shows whether replies reach the server.
            _api.Logger.Notification("[GmPass] Attempt from {0}: empty={1}, mode={2}.",
                player.PlayerName,
                string.IsNullOrEmpty(packet?.ProposedEncryptedKey),
                _modes.TryGetValue(uid, out var mode) ? mode.ToString() : "none");

            // An attempt without a pending mode, for example after Unlock removed it, is ignored
            // without an answer.
            if (!_modes.TryGetValue(uid, out var currentMode) || currentMode == GmPassMode.Off) return; // a stray retry
            if (!_nonces.TryGetValue(uid, out var nonce)) return;

            // An empty envelope in any mode returns without an answer. Only in Rotate mode is the
            // pending mode dropped.
            if (string.IsNullOrEmpty(packet.ProposedEncryptedKey))
            {
                // The client cancelled a rotation by sending an empty envelope. Clear
                // the expectation without counting it as an attempt.
                if (currentMode == GmPassMode.Rotate) _modes.Remove(uid);
                return;
            }

            var now = Now();
            // Creates the account if needed, so an enrolment attempt has a record to write into.
            var account = _store.GetOrCreate(uid, player.PlayerName);

            // Rotation skips the throttle and lockout checks. They apply only to unlock and enrol
            // attempts.
            if (currentMode != GmPassMode.Rotate && GmPassRules.IsThrottled(account, _policy, now))
            {
                Answer(player, GmPassOutcome.Throttled, "gmpass-err-throttled", nonce);
                return;
            }
            if (currentMode != GmPassMode.Rotate && GmPassRules.IsLockedOut(account, now))
            {
                Answer(player, GmPassOutcome.LockedOut, "gmpass-err-locked", nonce);
                // The kick follows the answer immediately, unlike the delayed kick in
                // RegisterFailure.
                Kick(player, "belvarex:gmpass-kick-lockout", GmPassRules.LockedMinutesLeft(account, now));
                return;
            }
            // Covers a challenge sent while the store was unreadable. The answer is Rejected and
            // no failure is counted.
            if (currentMode == GmPassMode.LockedOut || _store.Unavailable)
            {
                Answer(player, GmPassOutcome.Rejected, "gmpass-err-store", nonce);
                return;
            }

            // The proposed half carries the typed password for unlock and enrolment, and the new
            // password for rotation.
            if (!GmPassCrypto.TryOpenEnvelope(_store.PrivateKey, nonce, ToEnvelope(packet, proposed: true), out var proposed))
            {
                // Stale nonce or a tampered packet. No counter: a client cannot
                // burn an attempt by sending envelopes it never saw.
                var freshNonce = GmPassCrypto.NewNonce();
                _nonces[uid] = freshNonce;
                Answer(player, GmPassOutcome.Rejected, "gmpass-err-rejected", freshNonce);
                return;
            }

            if (currentMode == GmPassMode.Rotate)
            {
                HandleRotation(player, account, packet, nonce, proposed, now);
                return;
            }

            if (currentMode == GmPassMode.Enroll)
            {
                // Validates the new password against the policy, passing the player name and the
                // server name to the rules.
                var reason = GmPassRules.ValidatePassword(proposed, player.PlayerName, _api.Server.Config.ServerName, _policy);
                if (reason != null)
                {
                    Answer(player, GmPassOutcome.Policy, reason, nonce);
                    return;                      // freely retryable, client keeps its nonce
                }
                Enroll(player, account, proposed, now);
                return;
            }

            // Compares against the stored salt and hash. A mismatch goes through RegisterFailure,
            // which may lock the account out.
            if (!GmPassCrypto.Verify(proposed, account.Salt, account.Hash))
            {
                RegisterFailure(player, account, now);
                return;
            }

            // The account is updated and saved before the player is unlocked. The Save result is
            // not checked on this path.
            GmPassRules.RegisterSuccess(account, now);
            _store.Save();
            Unlock(player);
        }

        /// <summary>
        /// Opens the current-password half with the same nonce. The current password is verified
        /// before the new one is validated, so a wrong current password counts as a failure even if
        /// the new one would also fail the policy.
        /// </summary>
        void HandleRotation(IServerPlayer player, GmPassAccount account, GmPassAttemptPacket packet, string nonce, string proposed, long now)
        {
            if (!GmPassCrypto.TryOpenEnvelope(_store.PrivateKey, nonce, ToEnvelope(packet, proposed: false), out var current))
            {
                // This path answers with the unchanged nonce, unlike the rejected-envelope path in
                // OnAttempt.
                Answer(player, GmPassOutcome.Rejected, "gmpass-err-rejected", nonce);
                return;
            }
            if (!GmPassCrypto.Verify(current, account.Salt, account.Hash))
            {
                // A failure here can lock out and kick a player who was already unlocked.
                RegisterFailure(player, account, now);
                return;
            }
            var reason = GmPassRules.ValidatePassword(proposed, player.PlayerName, _api.Server.Config.ServerName, _policy);
            if (reason != null)
            {
                Answer(player, GmPassOutcome.Policy, reason, nonce);
                return;
            }
            Enroll(player, account, proposed, now);
        }

        /// <summary>
        /// Uses a new salt for every password. Salt and hash are stored as Base64. A failed save is
        /// only logged, and the player is still unlocked for this session.
        /// </summary>
        void Enroll(IServerPlayer player, GmPassAccount account, string password, long now)
        {
            var salt = GmPassCrypto.NewSalt();
            var hash = GmPassCrypto.HashPassword(password, salt);
            GmPassRules.ApplyNewPassword(account, Convert.ToBase64String(salt), Convert.ToBase64String(hash), player.PlayerName, now);
            if (!_store.Save()) _api.Logger.Error("[GmPass] Could not write the store after {0} set a password.", player.PlayerName);
            _api.Logger.Notification("[GmPass] {0} set a GM password.", player.PlayerName);
            Unlock(player);
        }

        /// <summary>
        /// Removing the mode and nonce makes any later attempt a no-op until the next challenge.
        /// The accepted answer carries an empty message key and an empty nonce.
        /// </summary>
        void Unlock(IServerPlayer player)
        {
            var uid = player.PlayerUID;
            _unlocked.Add(uid);
            _modes.Remove(uid);
            _nonces.Remove(uid);
            _helloDue.Remove(uid);
            ClearFreeze(player);
            Answer(player, GmPassOutcome.Accepted, "", "");
        }

        /// <summary>
        /// Counts the failure, saves, logs and alerts root players. It then either sends a fresh
        /// nonce with the attempts left, or sends a lockout answer followed by a delayed kick.
        /// </summary>
        void RegisterFailure(IServerPlayer player, GmPassAccount account, long now)
        {
            var failure = GmPassRules.RegisterFailure(account, _policy, now);
            _store.Save();

            _api.Logger.Warning(
                "[GmPass] Wrong GM password from {0} ({1}). Attempts left: {2}.",
                player.PlayerName, player.PlayerUID, failure.AttemptsLeft);

            NotifyRoot(player, failure);

            if (!failure.Kick)
            {
                // The client needs a fresh nonce for the retry.
                var nonce = GmPassCrypto.NewNonce();
                _nonces[player.PlayerUID] = nonce;
                Answer(player, GmPassOutcome.WrongPassword, "gmpass-err-wrong", nonce, failure.AttemptsLeft);
                return;
            }

            Answer(player, GmPassOutcome.LockedOut, "gmpass-err-locked", "", 0, failure.LockoutMinutes);

            // Let the client render the result before the connection goes.
            _api.Event.RegisterCallback(_ => Kick(player, "belvarex:gmpass-kick-lockout", failure.LockoutMinutes), 1500);
        }

        void Answer(IServerPlayer player, GmPassOutcome outcome, string messageKey, string nonce, int? attemptsLeft = null, int? lockedMinutesLeft = null)
        {
            // An answer that names no counters carries the account's own, so the screen keeps the true numbers.
            var account = _store.Find(player.PlayerUID);
            // An empty message key is logged as "ok".
            _api.Logger.Notification("[GmPass] Answer to {0}: {1} ({2}).", player.PlayerName, outcome, string.IsNullOrEmpty(messageKey) ? "ok" : messageKey);
            Channel.SendPacket(
                new GmPassResultPacket
                {
                    Outcome = outcome,
                    MessageKey = messageKey,
                    AttemptsLeft = attemptsLeft ?? (account == null ? _policy.MaxAttempts : GmPassRules.AttemptsLeft(account, _policy)),
                    LockedMinutesLeft = lockedMinutesLeft ?? (account == null ? 0 : GmPassRules.LockedMinutesLeft(account, Now())),
                    Nonce = nonce
                },
                player);
        }

        // ----------------------------------------------------------- notification

        void NotifyRoot(IServerPlayer offender, GmPassFailureOutcome outcome)
        {
            // Only runs when NotifyRootOnFailure is set. Recipients are online players whose role
            // includes the root privilege, never the offender.
            if (!_config.NotifyRootOnFailure) return;

            // Each recipient sees the line in their own language.
            foreach (var player in _api.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                if (player.PlayerUID == offender.PlayerUID) continue;
                if (player.Role?.Privileges == null || !player.Role.Privileges.Contains(Privilege.root)) continue;

                if (outcome.Kick)
                {
                    player.SendLocalisedMessage(GlobalConstants.GeneralChatGroup,
                        "belvarex:gmpass-alert-lockout",
                        offender.PlayerName, outcome.LockoutMinutes);
                }
                else
                {
                    player.SendLocalisedMessage(GlobalConstants.GeneralChatGroup,
                        "belvarex:gmpass-alert",
                        offender.PlayerName, outcome.AttemptsLeft);
                }
            }
        }

        // --------------------------------------------------------------- kicking

        void Kick(IServerPlayer player, string langKey, params object[] args)
        {
            // The text is localised in the server's language. ServerMain.DisconnectPlayer is used
            // when the client is found by ClientId, with a "[GmPass]" prefix on the first text,
            // and player.Disconnect is used otherwise.
            var message = Lang.Get(langKey, args);
            _api.Logger.Notification("[GmPass] Disconnecting {0}: {1}", player.PlayerName, message);

            if (_api.World is ServerMain main
                && main.Clients.TryGetValue(player.ClientId, out var client))
            {
                main.DisconnectPlayer(client, $"[GmPass] {message}", message);
                return;
            }
            player.Disconnect(message);
        }

        // --------------------------------------------------------------- commands

        void RegisterCommands()
        {
            // The base command needs the chat privilege. Rotate needs a player caller, status
            // needs nothing more, and clear and repair need root.
            _api.ChatCommands
                .Create("gmpass")
                .WithDescription("GM gate: rotate your own password, or clear and repair from the console")
                .RequiresPrivilege(Privilege.chat)

                .BeginSubCommand("rotate")
                    .WithDescription("Replace your own GM password")
                    .RequiresPlayer()
                    .HandleWith(OnRotateCommand)
                .EndSubCommand()

                .BeginSubCommand("status")
                    .WithDescription("Report the gate state")
                    .HandleWith(OnStatusCommand)
                .EndSubCommand()

                .BeginSubCommand("clear")
                    .WithDescription("Delete a player's GM password and lockout, so they enrol again")
                    .WithArgs(_api.ChatCommands.Parsers.Word("playername"))
                    .RequiresPrivilege(Privilege.root)
                    .HandleWith(OnClearCommand)
                .EndSubCommand()

                .BeginSubCommand("repair")
                    .WithDescription("Recover an unreadable gate store from its backup")
                    .RequiresPrivilege(Privilege.root)
                    .HandleWith(OnRepairCommand)
                .EndSubCommand();
        }

        TextCommandResult OnRotateCommand(TextCommandCallingArgs args)
        {
            // A caller that is not a server player gets an error; otherwise the same checks as
            // BeginRotation run first, so the caller is told why nothing opened.
            if (!(args.Caller.Player is IServerPlayer player)) return TextCommandResult.Error(Lang.Get("belvarex:gmpass-cmd-console-only"));
            if (!Active || !_gms.Contains(player.PlayerUID)) return TextCommandResult.Error(Lang.Get("belvarex:gmpass-cmd-notgm"));
            if (!_unlocked.Contains(player.PlayerUID)) return TextCommandResult.Error(Lang.Get("belvarex:gmpass-cmd-locked"));

            BeginRotation(player);
            return TextCommandResult.Success(Lang.Get("belvarex:gmpass-cmd-rotate-open"));
        }

        /// <summary>
        /// Reports only online players in _gms. Each line uses the first matching state: unlocked,
        /// locked out, has a password, or waiting to enrol.
        /// </summary>
        TextCommandResult OnStatusCommand(TextCommandCallingArgs args)
        {
            if (!Active) return TextCommandResult.Success("GmPass: disabled on this world.");
            if (_store.Unavailable) return TextCommandResult.Error("GmPass: store unreadable. Run /gmpass repair.");

            var now = Now();
            var lines = _api.World.AllOnlinePlayers.OfType<IServerPlayer>()
                .Where(p => _gms.Contains(p.PlayerUID))
                .Select(p =>
                {
                    var account = _store.Find(p.PlayerUID);
                    if (_unlocked.Contains(p.PlayerUID)) return "  " + p.PlayerName + ": unlocked";
                    if (account != null && GmPassRules.IsLockedOut(account, now)) return $"  {p.PlayerName}: locked out, {GmPassRules.LockedMinutesLeft(account, now)} min left, {account.Lockouts} lockouts served";
                    if (account != null && GmPassRules.HasPassword(account)) return $"  {p.PlayerName}: waiting for password, {GmPassRules.AttemptsLeft(account, _policy)} attempts left";
                    return "  " + p.PlayerName + ": waiting to enrol";
                })
                .ToList();

            return lines.Count == 0
                ? TextCommandResult.Success("GmPass: no GM is online.")
                : TextCommandResult.Success("GmPass:\n" + string.Join("\n", lines));
        }

        TextCommandResult OnClearCommand(TextCommandCallingArgs args)
        {
            // Looks the player up by last known name. If there is no stored account, the command
            // succeeds without touching live state.
            var name = args.Parsers[0].GetValue() as string;
            if (string.IsNullOrWhiteSpace(name)) return TextCommandResult.Error("Specify a player name.");

            var data = _api.PlayerData.GetPlayerDataByLastKnownName(name);
            if (data == null) return TextCommandResult.Error($"Player '{name}' was not found.");

            if (!_store.Remove(data.PlayerUID))
            {
                return TextCommandResult.Success($"'{name}' had no GM password on record.");
            }

            // If they are online, put the gate back at its first step.
            if (_api.World.PlayerByUid(data.PlayerUID) is IServerPlayer target)
            {
                _unlocked.Remove(data.PlayerUID);
                _gms.Remove(data.PlayerUID);
                _modes.Remove(data.PlayerUID);
                _nonces.Remove(data.PlayerUID);
                ClearFreeze(target);
                if (EvaluateGm(target))
                {
                    _gms.Add(data.PlayerUID);
                    ApplyFreeze(target);
                    SendChallenge(target, GmPassMode.Enroll);
                }
            }

            _api.Logger.Notification("[GmPass] Cleared the GM password of {0}.", name);
            return TextCommandResult.Success($"Cleared '{name}'. They enrol again on next join.");
        }

        TextCommandResult OnRepairCommand(TextCommandCallingArgs args)
        {
            // Repair runs only while the store is unreadable.
            if (!_store.Unavailable) return TextCommandResult.Success("The store is readable. Nothing to repair.");
            if (!_store.Repair()) return TextCommandResult.Error("Repair could not write the store. Check the data folder.");

            // After a successful repair, the log is relayed through GmPassModSystem.RelayLog.
            GmPassModSystem.RelayLog(_api, _store);

            // Every GM who is not unlocked yet enrols again.
            foreach (var player in _api.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                _gms.Remove(player.PlayerUID);
                if (EvaluateGm(player))
                {
                    _gms.Add(player.PlayerUID);
                    if (!_unlocked.Contains(player.PlayerUID))
                    {
                        ApplyFreeze(player);
                        SendChallenge(player, GmPassMode.Enroll);
                    }
                }
            }

            return TextCommandResult.Success("Repaired. Every GM enrols again.");
        }

        /// <summary>
        /// UTC Unix milliseconds, the unit of every deadline and of the time passed to GmPassRules.
        /// </summary>
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Chooses between the two field sets of an attempt. The proposed set holds the typed or
        /// new password, and the current set holds the existing password during rotation.
        /// </summary>
        static GmPassEnvelope ToEnvelope(GmPassAttemptPacket packet, bool proposed) => new GmPassEnvelope
        {
            EncryptedKey = proposed ? packet.ProposedEncryptedKey : packet.CurrentEncryptedKey,
            Nonce = proposed ? packet.ProposedNonce : packet.CurrentNonce,
            Ciphertext = proposed ? packet.ProposedCiphertext : packet.CurrentCiphertext,
            Tag = proposed ? packet.ProposedTag : packet.CurrentTag
        };

        /// <summary>
        /// The channel is looked up by name on every use.
        /// </summary>
        IServerNetworkChannel Channel => _api.Network.GetChannel("belvarex-gmpass");

        /// <summary>
        /// Unhooks the tick and every handler added in Start, then clears all per-player state.
        /// </summary>
        public void Dispose()
        {
            _api.Event.UnregisterGameTickListener(_tickListener);
            _api.Event.PlayerJoin -= OnPlayerJoin;
            _api.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            _api.Event.PlayerDisconnect -= OnPlayerDisconnect;
            _api.Event.CanPlaceOrBreakBlock -= OnCanPlaceOrBreak;
            _api.Event.CanUseBlock -= OnCanUse;
            _api.Event.HandInteract -= OnHandInteract;
            _api.Event.OnPlayerInteractEntity -= OnInteractEntity;
            _api.Event.PlayerChat -= OnPlayerChat;
            _api.Event.BeforeActiveSlotChanged -= OnBeforeActiveSlotChanged;

            _unlocked.Clear();
            _gms.Clear();
            _frozen.Clear();
            _nonces.Clear();
            _modes.Clear();
            _helloDue.Clear();
            _savedSpeed.Clear();
        }
    }
}
