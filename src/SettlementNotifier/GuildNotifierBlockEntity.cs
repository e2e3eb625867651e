/*
 * Guild marker block entity that, on the server, checks every 700 ms which players stand inside
 * its zone and sends enter and exit messages through SettlementNotifierMod. The zone size comes
 * from the block's zone_x, zone_z and zone_y attributes, and each tick's set of player uids is
 * compared with the previous one. It registers with the mod's guild registry on both sides at
 * startup. It unregisters and stops its ticker when broken, unloaded or removed. Name and owner
 * uid persist in tree attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace belvarex.SettlementNotifier {
    // Нотификатор гильдии: зона вычисляется через GuildZone, при входе и выходе
    // игрока из зоны отправляется сообщение.
    public class GuildNotifierBlockEntity : BlockEntity {
        /// <summary>
        /// Player uids found inside on the previous tick. It starts empty, so anyone already inside
        /// when the block loads gets an enter message on the first tick.
        /// </summary>
        private HashSet<string> _insidePlayers = [];

        /// <summary>
        /// Zero means no tick listener is registered.
        /// </summary>
        private long _listenerId;

        public string Name {
            get; set;
        } = "Гильдия";

        public string? OwnerUid {
            get; set;
        }

        /// <summary>
        /// A missing block or attribute falls back to 20, 16 and 42 for zone_x, zone_z and zone_y.
        /// </summary>
        public int ZoneX => Block?.Attributes?["zone_x"].AsInt(20) ?? 20;
        public int ZoneZ => Block?.Attributes?["zone_z"].AsInt(16) ?? 16;
        public int ZoneY => Block?.Attributes?["zone_y"].AsInt(42) ?? 42;

        private SettlementNotifierMod Mod => Api.ModLoader.GetModSystem<SettlementNotifierMod>();

        public override void Initialize(ICoreAPI api) {
            base.Initialize(api);
            Mod.Guilds.Register(this);
            if (api.Side == EnumAppSide.Server) {
                RegisterTicker();
            }
        }

        private void RegisterTicker() {
            // Drops any existing listener first so a repeated call cannot leave two tickers
            // firing.
            if (_listenerId != 0) {
                UnregisterGameTickListener(_listenerId);
            }
            _listenerId = RegisterGameTickListener(OnTick, 700, 0);
        }

        private void OnTick(float dt) {
            HashSet<string> now = GetPlayersInside();
            foreach (var uid in now) {
                if (!_insidePlayers.Contains(uid) &&
                    Api.World.PlayerByUid(uid) is IServerPlayer sp) {
                    Mod.SendEnter(sp, Name, TexturePath, isSuz: false, SettlementTier.Guild, Pos);
                }
            }
            foreach (var uid in _insidePlayers) {
                if (!now.Contains(uid) &&
                    Api.World.PlayerByUid(uid) is IServerPlayer sp) {
                    Mod.SendExit(sp, Name, Pos);
                }
            }
            // The new set replaces the old one even for uids that did not resolve to a server
            // player, so such a player is dropped without an exit message.
            _insidePlayers = now;
        }

        private string TexturePath {
            get {
                var attrs = Block.Attributes;
                return attrs is null || !attrs["gui-texture-path"].Exists ? string.Empty : attrs["gui-texture-path"].AsString();
            }
        }

        public HashSet<string> GetPlayersInside() {
            // Only the server world can query players, so on the client the set is always empty.
            if (Api.World is not IServerWorldAccessor sw) {
                return [];
            }
            // A coarse square query around the block's horizontal centre comes first. Only players
            // whose entity position passes GuildZone.Inside are kept, and players without an
            // entity are skipped.
            var center = Pos.ToVec3d().AddCopy(0.5, 0.0, 0.5);
            var around = sw.GetPlayersAroundSquare(center, GuildZone.QueryRange(ZoneX, ZoneZ), ZoneY);
            var set = new HashSet<string>();
            foreach (var plr in around) {
                var pos = plr.Entity?.Pos;
                if (pos is not null && GuildZone.Inside(pos.X, pos.Y, pos.Z,
                    Pos.X, Pos.Y, Pos.Z, ZoneX, ZoneZ, ZoneY)) {
                    set.Add(plr.PlayerUID);
                }
            }
            return set;
        }

        public override void OnBlockBroken(IPlayer? byPlayer = null) {
            base.OnBlockBroken(byPlayer);
            Leave();
        }

        public override void OnBlockUnloaded() {
            base.OnBlockUnloaded();
            Leave();
        }

        public override void OnBlockRemoved() {
            base.OnBlockRemoved();
            Leave();
        }

        private void Leave() {
            Mod.Guilds.Unregister(this);
            UnregisterGameTickListener(_listenerId);
            _listenerId = 0;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A missing name restores the default "Гильдия", while the owner may come back null.
            Name = tree.GetString("name", "Гильдия");
            OwnerUid = tree.GetString("owner");
        }

        public override void ToTreeAttributes(ITreeAttribute tree) {
            base.ToTreeAttributes(tree);
            tree.SetString("name", Name);
            tree.SetString("owner", OwnerUid);
        }
    }
}
