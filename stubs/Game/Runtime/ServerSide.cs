// Game stand-in: the server side the host drives: start, run phases, joins, the save game and the host's verbs.
using System.Globalization;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    /// <summary>The server's world; mods reach it as api.World.</summary>
    public class ServerMain(ServerSide side) : WorldAccessorBase(side), IServerWorldAccessor
    {
        public readonly ServerSide Game = side;
        public Dictionary<int, ConnectedClient> Clients { get; } = new();
        private int nextClientId = 1;
        public Dictionary<long, Entity> LoadedEntities => Game.World.Entities;
        public override List<LandClaim> All => Game.Save.LandClaims;
        private readonly Dictionary<string, WorldChunk> loadedChunks = side.World.Chunks;
        public readonly ServerWorldMap WorldMap = new(side);

        public void DespawnEntity(Entity entity, EntityDespawnData reason)
        {
            entity.OnEntityDespawn(reason);
            Game.World.Entities.Remove(entity.EntityId);
            ((ServerChunk)Game.World.ChunkAt(entity.Pos.AsBlockPos)).RemoveEntity(entity.EntityId);
            Game.Print($"server: entity {entity.Code} despawned");
        }

        /// <summary>A client identifies itself; the player joins.</summary>
        public void HandlePlayerIdentification(Packet_Client p, ConnectedClient client)
        {
            var id = p.Identification;
            if (!Game.PlayerData.TryGetValue(id.PlayerUID, out var data))
                Game.PlayerData[id.PlayerUID] = data = new ServerPlayerData { PlayerUID = id.PlayerUID, LastKnownPlayername = id.Playername, RoleCode = "suplayer" };
            data.LastKnownPlayername = id.Playername;
            var player = Game.Players.OfType<ServerPlayer>().FirstOrDefault(pl => pl.PlayerUID == id.PlayerUID);
            bool isNew = player == null;
            if (isNew)
            {
                player = new ServerPlayer(Game, data);
                player.Inventory.CreateInventories(Game.Api);
                Game.Players.Add(player);
            }
            player.Online = true;
            player.client = client;
            client.Player = player;
            if (client.IsLocal) Game.LocalPlayer = player;
            player.ConnectionState = EnumClientState.Connected;
            var watched = player.Entity?.WatchedAttributes.ToBytes() ?? (data.Watched != null ? Convert.FromBase64String(data.Watched) : null);
            player.Entity = Game.CreatePlayerEntity(player);
            player.Entity.WatchedAttributes.SetString("characterClass", "commoner");
            if (watched != null) player.Entity.WatchedAttributes.FromBytes(watched);
            if (data.Inventory != null) player.Inventory.FromTree(TreeAttribute.CreateFromBytes(Convert.FromBase64String(data.Inventory)));
            if (data.Position != null) player.Entity.SetPos(data.Position[0], data.Position[1], data.Position[2]);
            player.Entity.OnEntitySpawn();
            Game.Events.TriggerEntitySpawn(player.Entity);
            Clients[client.Id] = client;
            if (client.IsLocal) Game.LocalPlayer = player;
            if (isNew) Game.Events.OnPlayerCreate(player);
            Game.Print($"server: {player.PlayerName} joins");
            Game.Events.OnPlayerJoin(player);
            player.ConnectionState = EnumClientState.Playing;
            Game.Events.OnPlayerNowPlaying(player);
        }

        public ConnectedClient Connect(string name, bool isLocal)
        {
            var client = new ConnectedClient { Id = nextClientId++, SentPlayerName = name, IsLocal = isLocal };
            HandlePlayerIdentification(new Packet_Client { Id = 1, Identification = new Packet_ClientIdentification { Playername = name, PlayerUID = ServerSide.UidOf(name) } }, client);
            return client;
        }

        public void DisconnectPlayer(ConnectedClient client, string othersKickmessage, string hisKickMessage)
        {
            if (client == null) return;
            if (client.Player == null)
            {
                Game.Print($"server: {client.SentPlayerName} was refused" + (string.IsNullOrEmpty(hisKickMessage) ? "" : ": " + hisKickMessage));
                if (client.IsLocal) Game.Print("client: disconnected" + (string.IsNullOrEmpty(hisKickMessage) ? "" : ": " + hisKickMessage));
                return;
            }
            var player = client.Player;
            Clients.Remove(client.Id);
            Game.StorePlayer(player);
            player.Online = false;
            player.ConnectionState = EnumClientState.Offline;
            Game.Events.OnPlayerLeave(player);
            if (player.Entity != null) Game.World.Entities.Remove(player.Entity.EntityId);
            player.client = null;
            Game.Print($"server: {player.PlayerName} left" + (string.IsNullOrEmpty(hisKickMessage) ? "" : ": " + hisKickMessage));
            if (client.IsLocal) Game.Print("client: disconnected" + (string.IsNullOrEmpty(hisKickMessage) ? "" : ": " + hisKickMessage));
            if (client.IsLocal) Game.Link.Send(WorldSync.LeftChannel, []);
        }

        /// <summary>A player's world data by uid, online or not; an offline player's entity is read from the save.</summary>
        public IWorldPlayerData GetWorldPlayerData(string playerUid)
        {
            var player = Game.Players.OfType<ServerPlayer>().FirstOrDefault(p => p.PlayerUID == playerUid);
            if (player == null && Game.PlayerData.TryGetValue(playerUid, out var data))
            {
                player = new ServerPlayer(Game, data) { Online = false, ConnectionState = EnumClientState.Offline };
                player.Inventory.CreateInventories(Game.Api);
                if (data.Inventory != null) player.Inventory.FromTree(TreeAttribute.CreateFromBytes(Convert.FromBase64String(data.Inventory)));
                Game.Players.Add(player);
                player.Entity = Game.CreatePlayerEntity(player);
                Game.World.Entities.Remove(player.Entity.EntityId);
                if (data.Watched != null) player.Entity.WatchedAttributes.FromBytes(Convert.FromBase64String(data.Watched));
            }
            return player?.WorldDataImpl;
        }

        /// <summary>
        /// In this stub the body is empty, so nothing is sent. The game's ServerMain sends the
        /// player's own data to that player's client, including inventory and privileges when the
        /// flags ask for them.
        /// </summary>
        public void SendOwnPlayerData(IServerPlayer player, bool sendInventory, bool sendPrivileges) { }

        /// <summary>Online players whose entity stands within horRange on X and on Z and within vertRange on Y.</summary>
        public IPlayer[] GetPlayersAroundSquare(Vec3d position, float horRange, float vertRange, ActionConsumable<IPlayer> matches = null) =>
            AllOnlinePlayers.Where(p => p.Entity is { } e && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(p))).ToArray();
    }

    /// <summary>A chunk on the server; what marks it for saving.</summary>
    public class ServerChunk(GameWorld world, string key) : WorldChunk(world, key)
    {
        public readonly HashSet<long> EntityIds = [];
        public override void MarkModified() => base.MarkModified();
        /// <summary>Brings a chunk read from the save up to this version; nothing to change here.</summary>
        public void UpdateForVersion() { }
        public void AddEntity(Entity entity) { if (EntityIds.Add(entity.EntityId)) MarkModified(); }
        public void RemoveEntity(long entityId) { if (EntityIds.Remove(entityId)) MarkModified(); }
    }

    public class ServerWorldMap(ServerSide side)
    {
        public void MarkBlockModified(BlockPos pos) => side.World.ChunkAt(pos).MarkModified();
        public void MarkChunksDirty(BlockPos pos) => side.World.ChunkAt(pos).MarkModified();
    }

    public class ServerSide : GameSide
    {
        public ServerMain Main;
        public ServerCoreAPI Api;
        public ServerEventAPI Events;
        public ServerNetworkAPI Net;
        public ChatCommandApi Commands;
        public SaveGame Save = new();
        public readonly Dictionary<string, ServerPlayerData> PlayerData = new();
        public ServerPlayer LocalPlayer;
        public override EnumAppSide Side => EnumAppSide.Server;
        public override ICoreAPI CoreApi => Api;
        private string SavePath => Path.Combine(Setup.DataPath, "Saves", "world.json");

        /// <summary>
        /// In this stub the uid is built from the lowercased name, so names that differ only in
        /// case share one uid. In the game a player's uid comes from their account, not from their
        /// name.
        /// </summary>
        public static string UidOf(string name) => "uid-" + name.ToLowerInvariant();

        public ServerSide()
        {
            Main = new ServerMain(this);
            Api = new ServerCoreAPI(this);
            Events = new ServerEventAPI(this);
            Net = new ServerNetworkAPI(this);
            Commands = new ChatCommandApi(name => Players.FirstOrDefault(p => p.Online && p.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            World.NewChunk = key => new ServerChunk(World, key);
        }

        protected override void StartSide(List<ModSystem> systems)
        {
            // The save game (its mod data) is there when the mods start; the world in it is loaded after.
            var file = File.Exists(SavePath) ? JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(SavePath))! : null;
            if (file != null) { Save = file.Game; Save.IsNew = false; }
            foreach (var s in systems) s.StartServerSide(Api);
            Events.EnterPhase(EnumServerRunPhase.ModsAndConfigReady);
            Events.EnterPhase(EnumServerRunPhase.LoadGamePre);
            bool isNew = !LoadSave(file);
            Events.OnSaveGameLoaded(isNew);
            Events.EnterPhase(EnumServerRunPhase.GameReady);
            Events.EnterPhase(EnumServerRunPhase.WorldReady);
            Events.EnterPhase(EnumServerRunPhase.RunGame);
            Clock.Register(TickEntities, 100, 0, false);
            Clock.RunQueued();
            LocalPlayer = Main.Connect(Setup.PlayerName, true).Player;
        }

        // ---- the save game ----
        private class SaveFile
        {
            public SaveGame Game;
            public long ElapsedMilliseconds;
            public Dictionary<string, string> Blocks = new();
            public Dictionary<string, string> BlockEntities = new();
            public Dictionary<string, Dictionary<string, byte[]>> ChunkModData = new();
            public List<ServerPlayerData> Players = [];
        }

        private static string Key(BlockPos p) => p.X + "," + p.Y + "," + p.Z;
        public static BlockPos ParsePos(string key) { var a = key.Split(','); return new BlockPos(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])); }

        private bool LoadSave(SaveFile f)
        {
            if (f == null) return false;
            Clock.ElapsedMilliseconds = f.ElapsedMilliseconds;
            foreach (var d in f.Players) PlayerData[d.PlayerUID] = d;
            foreach (var (key, data) in f.ChunkModData) { var c = new ServerChunk(World, key) { ModData = data }; World.Chunks[key] = c; c.UpdateForVersion(); }
            foreach (var (key, code) in f.Blocks)
            {
                var block = World.GetBlock(new AssetLocation(code));
                if (block == null) { Logger.Warning("Saved block {0} is no longer known", code); continue; }
                var pos = ParsePos(key);
                World.BlockIds[pos] = block.Id;
                if (block.EntityClass == null) continue;
                var be = Registry.CreateBlockEntity(block.EntityClass);
                if (be == null) continue;
                be.Pos = pos; be.Block = block;
                World.BlockEntities[pos] = be;
                if (f.BlockEntities.TryGetValue(key, out var tree)) be.FromTreeAttributes(TreeAttribute.CreateFromBytes(Convert.FromBase64String(tree)), Main);
                be.Initialize(Api);
            }
            return true;
        }

        public void StorePlayer(ServerPlayer p)
        {
            var tree = new TreeAttribute();
            p.Inventory.ToTree(tree);
            p.serverdata.Inventory = Convert.ToBase64String(tree.ToBytes());
            p.serverdata.GameMode = p.WorldData.CurrentGameMode;
            if (p.Entity != null) p.serverdata.Position = [p.Entity.Pos.X, p.Entity.Pos.Y, p.Entity.Pos.Z];
            if (p.Entity != null) p.serverdata.Watched = Convert.ToBase64String(p.Entity.WatchedAttributes.ToBytes());
        }

        /// <summary>Saves the game: mods store their data first, then every modified chunk is written.</summary>
        public void SaveGame()
        {
            Events.OnGameWorldSave();
            foreach (var p in Players.OfType<ServerPlayer>()) StorePlayer(p);
            var f = new SaveFile { Game = Save, ElapsedMilliseconds = Clock.ElapsedMilliseconds, Players = PlayerData.Values.ToList() };
            foreach (var (pos, id) in World.BlockIds) f.Blocks[Key(pos)] = World.GetBlock(id).Code.ToString();
            foreach (var (pos, be) in World.BlockEntities)
            {
                var tree = new TreeAttribute();
                be.ToTreeAttributes(tree);
                f.BlockEntities[Key(pos)] = Convert.ToBase64String(tree.ToBytes());
            }
            int chunks = 0;
            foreach (var c in World.Chunks.Values)
            {
                if (c.ModData.Count > 0) f.ChunkModData[c.Key] = c.ModData;
                if (c.Dirty) { chunks++; c.Dirty = false; }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            // In this stub the whole save is one indented JSON file, rewritten in full each time.
            // The reported chunk count only counts dirty chunks. The game keeps its save in a
            // SQLite database file.
            File.WriteAllText(SavePath, JsonConvert.SerializeObject(f, Formatting.Indented));
            Print($"server: game saved ({chunks} chunks written)");
        }

        // ---- commands and verbs ----
        public void RunCommand(ServerPlayer player, string line)
        {
            var caller = player == null
                ? new Caller { Type = EnumCallerType.Console, CallerPrivileges = ["*"], CallerRole = "admin" }
                : new Caller { Type = EnumCallerType.Player, Player = player, Entity = player.Entity, Pos = player.Entity?.Pos.XYZ };
            var result = Commands.Dispatch(line, caller);
            if (result == null || string.IsNullOrEmpty(result.StatusMessage)) return;
            var to = player?.PlayerName ?? "console";
            Print(result.Status == EnumCommandStatus.Success ? $"chat to {to}: {result.StatusMessage}" : $"chat to {to}: error: {result.StatusMessage}");
        }

        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        private static BlockPos Pos(string[] a, int i) => new((int)D(a[i]), (int)D(a[i + 1]), (int)D(a[i + 2]));
        public ServerPlayer Named(string name) => (ServerPlayer)PlayerByName(name) ?? throw new ArgumentException("no player " + name);
        private BlockSelection Sel(BlockPos pos) => new(pos, BlockFacing.UP, Main.BlockAccessor.GetBlock(pos));

        public override void Handle(string verb, string[] a, string raw)
        {
            var me = LocalPlayer;
            switch (verb)
            {
                case "/":
                    if (me?.client == null) { Print("client: not connected"); break; }
                    RunCommand(me, raw[1..]);
                    break;
                case "say":
                    var msg = raw.Length > 4 ? raw[4..] : "";
                    if (!me.HasPrivilege(Privilege.chat)) { me.SendIngameError("noprivilege", "No privilege to chat"); break; }
                    if (!Events.OnPlayerChat(me, ref msg)) Print($"chat to all: {me.PlayerName}: {msg}");
                    break;
                case "join":
                    if (PlayerByName(a[0]) is ServerPlayer { Online: true }) { Print($"server: {a[0]} is already online"); break; }
                    Main.Connect(a[0], false);
                    break;
                case "leave":
                    Main.DisconnectPlayer(Named(a[0]).client, null, null);
                    break;
                case "role":
                {
                    var p = Named(a[0]);
                    if (PlayerRole.ByCode(a[1]) == null) { Print($"server: no role {a[1]}"); break; }
                    p.SetRole(a[1]);
                    Print($"server: {p.PlayerName} is now {a[1]}");
                    break;
                }
                case "mode":
                {
                    var p = Named(a[0]);
                    p.WorldDataImpl.CurrentGameMode = a[1].StartsWith("c") ? EnumGameMode.Creative : EnumGameMode.Survival;
                    Print($"server: {p.PlayerName} is in {p.WorldData.CurrentGameMode} mode");
                    break;
                }
                case "tp":
                {
                    var p = Named(a[0]);
                    p.Entity.TeleportToDouble(D(a[1]), D(a[2]), D(a[3]));
                    break;
                }
                case "kill":
                {
                    var p = Named(a[0]);
                    var killer = a.Length > 1 ? Named(a[1]) : null;
                    var ds = new DamageSource { Source = killer != null ? EnumDamageSource.Player : EnumDamageSource.Unknown, Type = EnumDamageType.BluntAttack, SourceEntity = killer?.Entity, CauseEntity = killer?.Entity };
                    if (!p.Entity.ShouldReceiveDamage(ds, float.MaxValue)) { Print($"server: {p.PlayerName} takes no damage"); break; }
                    p.Entity.Die(EnumDespawnReason.Death, ds);
                    Events.OnPlayerDeath(p, ds);
                    Print($"server: {p.PlayerName} died" + (killer != null ? " by " + killer.PlayerName : ""));
                    p.Entity.Revive();
                    Events.OnPlayerRespawn(p);
                    break;
                }
                case "give":
                {
                    var code = new AssetLocation(a[0]);
                    CollectibleObject c = World.GetItem(code) ?? (CollectibleObject)World.GetBlock(code);
                    if (c == null) { Print($"server: no item or block {code}"); break; }
                    var slot = me.InventoryManager.ActiveHotbarSlot;
                    int n = a.Length > 1 ? int.Parse(a[1]) : 1;
                    if (slot.Itemstack?.Collectible == c) slot.Itemstack.StackSize += n; else slot.Itemstack = new ItemStack(c, n);
                    slot.MarkDirty();
                    Print($"server: {me.PlayerName} holds {slot.Itemstack}");
                    break;
                }
                case "place":
                {
                    var block = World.GetBlock(new AssetLocation(a[0]));
                    if (block == null) { Print($"server: no block {a[0]}"); break; }
                    var sel = Sel(Pos(a, 1));
                    if (!me.HasPrivilege(Privilege.build)) { me.SendIngameError("noprivilege", "No privilege to build"); break; }
                    if (!Events.OnCanPlaceOrBreak(me, sel, out var claimant)) { me.SendIngameError("claimed", "Claimed by " + claimant); break; }
                    string failure = null;
                    // The held stack is placed when it is this block (and used up in survival); otherwise a new one.
                    var hand = me.InventoryManager.ActiveHotbarSlot;
                    bool fromHand = hand.Itemstack?.Collectible == block;
                    var stack = fromHand ? hand.Itemstack : new ItemStack(block);
                    if (block.TryPlaceBlock(Main, me, stack, sel, ref failure))
                    {
                        if (fromHand && me.WorldData.CurrentGameMode != EnumGameMode.Creative) { hand.TakeOut(1); hand.MarkDirty(); }
                        Events.OnDidPlace(me, 0, sel, stack);
                        Print($"server: placed {block.Code} at {sel.Position}");
                    }
                    else me.SendIngameError(failure ?? "cantplace", failure == null ? "Cannot place there" : null);
                    break;
                }
                case "break":
                {
                    var sel = Sel(Pos(a, 0));
                    var block = sel.Block;
                    if (block == null || block.Id == 0) { Print("server: nothing to break there"); break; }
                    if (!me.HasPrivilege(Privilege.build)) { me.SendIngameError("noprivilege", "No privilege to build"); break; }
                    if (!Events.OnCanPlaceOrBreak(me, sel, out var claimant)) { me.SendIngameError("claimed", "Claimed by " + claimant); break; }
                    // The player holds the attack: the held item wears the block's resistance down step by step.
                    var slot = me.InventoryManager.ActiveHotbarSlot;
                    var held = slot.Itemstack?.Collectible;
                    var hh = EnumHandHandling.NotHandled;
                    held?.OnHeldAttackStart(slot, me.Entity, sel, null, ref hh);
                    float left = block.Resistance, step = 0.05f;
                    int counter = 0;
                    for (; left > 0 && counter < 1200; counter++)
                    {
                        (me.Entity.AnimManager as AnimationManager)?.OnFrame(step);
                        left = held != null ? held.OnBlockBreaking(me, sel, slot, left, step, counter) : left - step;
                    }
                    held?.OnHeldAttackStop(counter * step, slot, me.Entity, sel, null);
                    if (left > 0) { Print($"server: could not break {block.Code} at {sel.Position}"); break; }
                    Print($"server: {me.PlayerName} mined {block.Code} for {counter * step:0.00} s");
                    float mul = 1; var handling = EnumHandling.PassThrough;
                    Events.OnBreakBlock(me, sel, ref mul, ref handling);
                    if (handling == EnumHandling.PreventDefault) break;
                    if (held != null) held.OnBlockBrokenWith(Main, me.Entity, slot, sel, mul); else block.OnBlockBroken(Main, sel.Position, me, mul);
                    if (slot.Itemstack?.Attributes.HasAttribute("durability") == true) Print($"server: {me.PlayerName} holds {slot.Itemstack}");
                    if (Main.BlockAccessor.GetBlockId(sel.Position) == block.Id) { Print($"server: {block.Code} at {sel.Position} holds"); break; }
                    Events.OnDidBreak(me, block.Id, sel);
                    Print($"server: broke {block.Code} at {sel.Position}");
                    break;
                }
                case "look" when a.Length >= 3:
                    me.CurrentBlockSelection = Sel(Pos(a, 0));
                    break;
                case "use":
                {
                    var sel = Sel(Pos(a, 0));
                    me.CurrentBlockSelection = sel;
                    if (sel.Block == null || sel.Block.Id == 0) break;
                    if (!me.HasPrivilege(Privilege.useblock)) { me.SendIngameError("noprivilege", "No privilege to use blocks"); break; }
                    if (!Events.OnCanUse(me, sel)) { me.SendIngameError("useblockdenied", "You may not use this block"); break; }
                    sel.Block.OnBlockInteractStart(Main, me, sel);
                    break;
                }
                case "useitem":
                {
                    var slot = me.InventoryManager.ActiveHotbarSlot;
                    if (slot.Itemstack == null) break;
                    if (Events.OnHandInteract(me, EnumHandInteractNw.StartHeldItemUse) == EnumHandling.PreventDefault) break;
                    var sel = a.Length >= 3 ? Sel(Pos(a, 0)) : null;
                    var handling = EnumHandHandling.NotHandled;
                    slot.Itemstack.Collectible.OnHeldInteractStart(slot, me.Entity, sel, null, true, ref handling);
                    if (slot.Itemstack != null && handling != EnumHandHandling.NotHandled)
                    {
                        if (slot.Itemstack.Collectible.OnHeldInteractStep(1, slot, me.Entity, sel, null)) { }
                        slot.Itemstack?.Collectible.OnHeldInteractStop(1, slot, me.Entity, sel, null);
                    }
                    break;
                }
                case "spawn":
                {
                    var type = World.EntityTypes.FirstOrDefault(t => t.Code == new AssetLocation(a[0]));
                    if (type == null) { Print($"server: no entity type {a[0]}"); break; }
                    var e = CreateEntity(type);
                    e.SetPos(D(a[1]), D(a[2]), D(a[3]));
                    Main.SpawnEntity(e);
                    break;
                }
                case "wait":
                    Clock.Advance((long)(D(a[0]) * 1000));
                    break;
                case "save":
                    SaveGame();
                    break;
            }
        }

        private byte[] lastSync;

        public override void Stop()
        {
            Events.EnterPhase(EnumServerRunPhase.Shutdown);
            base.Stop();
        }

        /// <summary>Runs queued tasks, then sends the client what changed in the world.</summary>
        public override bool Pump()
        {
            bool any = base.Pump();
            if (LocalPlayer?.client == null) return any;
            var snapshot = WorldSync.Snapshot(this);
            if (lastSync != null && lastSync.AsSpan().SequenceEqual(snapshot)) return any;
            lastSync = snapshot;
            Link.Send(WorldSync.Channel, snapshot);
            return true;
        }

        public override void Receive(string channel, byte[] data)
        {
            if (channel == WorldSync.ChatChannel) { var text = System.Text.Encoding.UTF8.GetString(data); Clock.Enqueue(() => Handle(text.StartsWith('/') ? "/" : "say", [], text.StartsWith('/') ? text : "say " + text)); return; }
            if (LocalPlayer?.client == null) return;
            if (channel == WorldSync.SlotChannel) { Clock.Enqueue(() => ActivateSlot(TreeAttribute.CreateFromBytes(data))); return; }
            if (Channels.TryGetValue(channel, out var ch)) Clock.Enqueue(() => ch.Dispatch(data, LocalPlayer));
        }

        /// <summary>The local player's click on a slot of an inventory of theirs or one they have opened.</summary>
        private void ActivateSlot(ITreeAttribute packet)
        {
            var inventories = LocalPlayer.InventoryManager;
            var target = inventories.OpenedInventories.Concat(inventories.Inventories.Values).FirstOrDefault(i => i.InventoryID == packet.GetString("inv")) as InventoryBase;
            var source = inventories.GetInventory(packet.GetString("sourceinv"))?[packet.GetInt("sourceslot")];
            if (target != null && source != null) target.ActivateSlot(packet.GetInt("slot"), source);
        }

        /// <summary>Advances every entity by one game tick.</summary>
        public void TickEntities(float dt)
        {
            foreach (var e in World.Entities.Values.ToArray()) e.OnGameTick(dt);
            // Things that are not creatures (thrown and dropped things) go away once they die.
            foreach (var e in World.Entities.Values.Where(e => !e.Alive && e is not EntityAgent).ToArray())
                Main.DespawnEntity(e, new EntityDespawnData { Reason = EnumDespawnReason.Death });
        }
    }
}
