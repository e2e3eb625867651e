// Game stand-in: what the server sends its client about the world (blocks, block entities, players, entities).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public static class WorldSync
    {
        public const string Channel = "__world";
        public const string ChatChannel = "__chat";
        public const string LeftChannel = "__left";
        public const string SlotChannel = "__slot";

        private static string Key(BlockPos p) => p.X + "," + p.Y + "," + p.Z;

        /// <summary>
        /// Unlike the game, which sends its client chunks and separate entity packets as things
        /// change, this stub packs every block, block entity, player and non-player, non-item
        /// entity into one tree each time it is called.
        /// </summary>
        public static byte[] Snapshot(GameSide server)
        {
            var w = server.World;
            var root = new TreeAttribute();
            var blocks = root.GetOrAddTreeAttribute("blocks");
            foreach (var (pos, id) in w.BlockIds) blocks.SetString(Key(pos), w.GetBlock(id).Code.ToString());
            var bes = root.GetOrAddTreeAttribute("be");
            foreach (var (pos, be) in w.BlockEntities)
            {
                var t = new TreeAttribute();
                be.ToTreeAttributes(t);
                bes.SetBytes(Key(pos), t.ToBytes());
            }
            var players = root.GetOrAddTreeAttribute("players");
            foreach (var p in server.Players)
            {
                var t = players.GetOrAddTreeAttribute(p.PlayerUID);
                t.SetString("name", p.PlayerName);
                t.SetBool("online", p.Online);
                t.SetString("role", p.Role.Code);
                t.SetStringArray("privs", p.Privileges);
                t.SetInt("mode", (int)p.WorldData.CurrentGameMode);
                t.SetFloat("speed", p.WorldData.MoveSpeedMultiplier);
                p.Inventory.ToTree(t.GetOrAddTreeAttribute("inv"));
                if (p.Entity != null)
                {
                    t.SetBytes("watched", p.Entity.WatchedAttributes.ToBytes());
                    t.SetDouble("x", p.Entity.Pos.X); t.SetDouble("y", p.Entity.Pos.Y); t.SetDouble("z", p.Entity.Pos.Z);
                    t.SetBool("alive", p.Entity.Alive);
                }
            }
            var entities = root.GetOrAddTreeAttribute("entities");
            foreach (var e in w.Entities.Values.Where(e => e is not EntityPlayer && e is not EntityItem))
            {
                var t = entities.GetOrAddTreeAttribute(e.EntityId.ToString());
                t.SetString("code", e.Code.ToString());
                t.SetBytes("watched", e.WatchedAttributes.ToBytes());
                t.SetDouble("x", e.Pos.X); t.SetDouble("y", e.Pos.Y); t.SetDouble("z", e.Pos.Z);
            }
            return root.ToBytes();
        }

        /// <summary>
        /// Each call gets the whole snapshot again; last holds the previous bytes under a prefix
        /// plus position, uid or id, so unchanged block entities, inventories and watched
        /// attributes are not reloaded.
        /// </summary>
        public static void Apply(GameSide client, byte[] data, Func<string, string, PlayerBase> newPlayer, Dictionary<string, byte[]> last)
        {
            var w = client.World;
            var api = client.CoreApi;
            var root = TreeAttribute.CreateFromBytes(data);
            bool Changed(string key, byte[] bytes)
            {
                if (last.TryGetValue(key, out var old) && old.AsSpan().SequenceEqual(bytes)) return false;
                last[key] = bytes;
                return true;
            }
            // A grid or a watcher that shows an inventory hears of the slots the server changed.
            void Load(IEnumerable<IInventory> invs, Action load)
            {
                var before = invs.Select(inv => (inv, stacks: inv.Select(s => s.Itemstack?.ToString()).ToArray())).ToList();
                load();
                foreach (var (inv, stacks) in before)
                    for (int i = 0; i < stacks.Length; i++)
                        if (stacks[i] != inv[i].Itemstack?.ToString()) inv.MarkSlotDirty(i);
            }

            var blocks = root.GetTreeAttribute("blocks");
            var seen = new HashSet<BlockPos>();
            foreach (var (key, attr) in blocks)
            {
                var pos = Vintagestory.Server.ServerSide.ParsePos(key);
                seen.Add(pos);
                var block = w.GetBlock(new AssetLocation((string)attr.GetValue()));
                if (block == null || w.BlockIds.GetValueOrDefault(pos) == block.Id) continue;
                w.BlockIds[pos] = block.Id;
                w.BlockEntities.Remove(pos);
                if (block.EntityClass != null && client.Registry.CreateBlockEntity(block.EntityClass) is { } be)
                {
                    be.Pos = pos; be.Block = block;
                    w.BlockEntities[pos] = be;
                    // Dropping the stored bytes makes the next block entity pass load this new
                    // object even when the server's bytes match the last sync.
                    last.Remove("be" + key);
                }
            }
            // Blocks the snapshot no longer lists are removed, and any block entity there is told
            // through OnBlockRemoved.
            foreach (var pos in w.BlockIds.Keys.Where(p => !seen.Contains(p)).ToList()) { w.BlockIds.Remove(pos); if (w.BlockEntities.Remove(pos, out var be)) be.OnBlockRemoved(); }

            foreach (var (key, attr) in root.GetTreeAttribute("be"))
            {
                var bytes = (byte[])attr.GetValue();
                if (!w.BlockEntities.TryGetValue(Vintagestory.Server.ServerSide.ParsePos(key), out var be) || !Changed("be" + key, bytes)) continue;
                bool fresh = be.Api == null;
                Load(be is Vintagestory.GameContent.BlockEntityContainer c ? [c.Inventory] : [], () => be.FromTreeAttributes(TreeAttribute.CreateFromBytes(bytes), api.World));
                // A block entity made during this sync has no Api yet, so it is initialized only
                // after its saved state is loaded.
                if (fresh) be.Initialize(api);
            }

            foreach (var (uid, attr) in root.GetTreeAttribute("players"))
            {
                var t = (ITreeAttribute)attr;
                var p = client.PlayerByUid(uid);
                if (p == null)
                {
                    p = newPlayer(uid, t.GetString("name"));
                    p.Inventory.CreateInventories(api);
                    client.Players.Add(p);
                }
                p.Online = t.GetBool("online");
                p.Role = new PlayerRole { Code = t.GetString("role"), Privileges = t.GetStringArray("privs").ToList() };
                p.WorldDataImpl.CurrentGameMode = (EnumGameMode)t.GetInt("mode");
                p.WorldDataImpl.MoveSpeedMultiplier = t.GetFloat("speed");
                var inv = (TreeAttribute)t.GetTreeAttribute("inv");
                if (Changed("inv" + uid, inv.ToBytes()))
                {
                    Load(p.Inventory.Inventories.Values, () => p.Inventory.FromTree(inv));
                    // What a player wears is part of the player's shape.
                    if (inv.GetTreeAttribute(GlobalConstants.characterInvClassName) is TreeAttribute gear && Changed("gear" + uid, gear.ToBytes())) p.Entity?.MarkShapeModified();
                }
                if (t.GetBytes("watched") is { } watched)
                {
                    if (p.Entity == null) { p.Entity = client.CreatePlayerEntity(p); ((EventApiBase)api.Event).TriggerEntityLoaded(p.Entity); }
                    if (Changed("pw" + uid, watched)) { p.Entity.WatchedAttributes.FromBytes(watched); p.Entity.WatchedAttributes.MarkAllDirty(); }
                    p.Entity.SetPos(t.GetDouble("x"), t.GetDouble("y"), t.GetDouble("z"));
                    p.Entity.Alive = t.GetBool("alive", true);
                }
            }

            var ents = root.GetTreeAttribute("entities");
            foreach (var (id, attr) in ents)
            {
                var t = (ITreeAttribute)attr;
                long eid = long.Parse(id);
                if (!w.Entities.TryGetValue(eid, out var e))
                {
                    var type = w.EntityTypes.FirstOrDefault(x => x.Code == new AssetLocation(t.GetString("code")));
                    if (type == null) continue;
                    e = client.CreateEntity(type);
                    e.EntityId = eid;
                    w.Entities[eid] = e;
                    e.WatchedAttributes.FromBytes(t.GetBytes("watched"));
                    e.SetPos(t.GetDouble("x"), t.GetDouble("y"), t.GetDouble("z"));
                    e.OnEntitySpawn();
                    ((EventApiBase)api.Event).TriggerEntitySpawn(e);
                    continue;
                }
                if (Changed("ew" + id, t.GetBytes("watched"))) e.WatchedAttributes.FromBytes(t.GetBytes("watched"));
                e.SetPos(t.GetDouble("x"), t.GetDouble("y"), t.GetDouble("z"));
            }
            // Non-player entities the snapshot no longer lists are despawned here with reason
            // Removed, whatever ended them on the server.
            foreach (var e in w.Entities.Values.Where(e => e is not EntityPlayer && ents.GetTreeAttribute(e.EntityId.ToString()) == null).ToList())
            {
                w.Entities.Remove(e.EntityId);
                e.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Removed });
            }
        }
    }
}
