// Mod stand-in: Searchable: a player asks to search another; with consent the searcher sees the other's inventories and can take items.
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

[assembly: ModInfo("Searchable", "searchable")]

namespace Searchable
{
    [ProtoContract]
    public class SearchRequestPacket { [ProtoMember(1)] public string TargetUid; }

    [ProtoContract]
    public class SearchResponsePacket { [ProtoMember(1)] public string TargetUid; [ProtoMember(2)] public bool Consented; }

    [ProtoContract]
    public class SlotInteractPacket { [ProtoMember(1)] public string TargetUid; [ProtoMember(2)] public string InventoryType; [ProtoMember(3)] public int SlotId; }

    /// <summary>What the search dialog shows of the searched player.</summary>
    public class PlayerData
    {
        public string Uid;
        public string Name;
        public Dictionary<string, IInventory> Inventories = new();
    }

    public class SearchableModSystem : ModSystem
    {
        /// <summary>How close the searched player must stand to consent.</summary>
        public const double ConsentRange = 3;
        private ICoreClientAPI capi;
        private ICoreServerAPI sapi;

        public override void Start(ICoreAPI api) =>
            api.Network.RegisterChannel("searchable").RegisterMessageType<SearchRequestPacket>().RegisterMessageType<SearchResponsePacket>().RegisterMessageType<SlotInteractPacket>();

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.ChatCommands.Create("search").WithDescription("Ask a player to let you search them").WithArgs(api.ChatCommands.Parsers.Word("player")).HandleWith(OnSearchPlayerCommand);
            api.Network.GetChannel("searchable").SetMessageHandler<SearchResponsePacket>(p => { if (p.Consented) OnSearchConsented(p); else OnSearchRejected(p); });
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            var channel = api.Network.GetChannel("searchable");
            channel.SetMessageHandler<SearchRequestPacket>((from, p) =>
            {
                var target = api.World.PlayerByUid(p.TargetUid);
                bool near = target?.Entity != null && target.Entity.Pos.DistanceTo(from.Entity.Pos) <= ConsentRange;
                channel.SendPacket(new SearchResponsePacket { TargetUid = p.TargetUid, Consented = near }, from);
            });
            channel.SetMessageHandler<SlotInteractPacket>((from, p) =>
            {
                var slot = api.World.PlayerByUid(p.TargetUid)?.InventoryManager.GetOwnInventory(p.InventoryType)?[p.SlotId];
                if (slot?.Itemstack == null) return;
                var stack = slot.TakeOutWhole();
                from.SendMessage(GlobalConstants.GeneralChatGroup, "You took " + stack, EnumChatType.Notification);
                from.InventoryManager.TryGiveItemstack(stack);
            });
        }

        public TextCommandResult OnSearchPlayerCommand(TextCommandCallingArgs args)
        {
            var target = capi.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerName.Equals((string)args[0], StringComparison.OrdinalIgnoreCase));
            if (target?.Entity == null) return TextCommandResult.Error("No such player online");
            capi.Network.GetChannel("searchable").SendPacket(new SearchRequestPacket { TargetUid = target.PlayerUID });
            return TextCommandResult.Success("Asking " + target.Entity.GetName() + " to let you search them");
        }

        public void OnSearchConsented(SearchResponsePacket packet)
        {
            var target = capi.World.PlayerByUid(packet.TargetUid).Entity;
            capi.ShowChatMessage(target.GetName() + " lets you search them");
            new GuiDialogPlayerInventoryContents(capi, this, BuildPlayerData(target)).TryOpen();
        }

        public void OnSearchRejected(SearchResponsePacket packet)
        {
            var target = capi.World.PlayerByUid(packet.TargetUid).Entity;
            capi.ShowChatMessage(target.GetName() + " does not let you search them");
        }

        public PlayerData BuildPlayerData(EntityPlayer target)
        {
            var data = new PlayerData { Uid = target.PlayerUID, Name = target.GetName() };
            foreach (var cls in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
                data.Inventories[cls] = target.Player.InventoryManager.GetOwnInventory(cls);
            return data;
        }

        /// <summary>A slot interaction from the search dialog, sent on to the server.</summary>
        public void OnSlotInteractPacket(SlotInteractPacket packet) => capi.Network.GetChannel("searchable").SendPacket(packet);
    }

    /// <summary>The searched player's inventories: click a slot to take what is in it, or take everything.</summary>
    public class GuiDialogPlayerInventoryContents(ICoreClientAPI capi, SearchableModSystem system, PlayerData data) : GuiDialog(capi)
    {
        public CanClickSlotDelegate ClickHandler(string invType) => slotid => true;

        public override void Describe(List<string> lines)
        {
            lines.Add("Inventory of " + data.Name);
            foreach (var (cls, inv) in data.Inventories)
                for (int i = 0; i < inv.Count; i++) if (!inv[i].Empty) lines.Add($"slot {cls} {i}: {inv[i].Itemstack}");
            lines.Add("button: Take all");
        }

        public override bool HostClick(string text)
        {
            if (text == "Take all")
            {
                foreach (var (cls, inv) in data.Inventories)
                    for (int i = 0; i < inv.Count; i++) if (!inv[i].Empty) system.OnSlotInteractPacket(new SlotInteractPacket { TargetUid = data.Uid, InventoryType = cls, SlotId = i });
                return true;
            }
            var parts = text.Split(' ');
            if (parts.Length != 3 || parts[0] != "slot" || !data.Inventories.ContainsKey(parts[1]) || !int.TryParse(parts[2].TrimEnd(':'), out int slot)) return false;
            if (!ClickHandler(parts[1])(slot)) { capi.ShowChatMessage("You cannot take from that slot"); return true; }
            system.OnSlotInteractPacket(new SlotInteractPacket { TargetUid = data.Uid, InventoryType = parts[1], SlotId = slot });
            return true;
        }
    }
}
