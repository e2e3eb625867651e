// Stand-in of the mail server: mailboxes per player uid in a JSON file; marks read, expires, and gives claimed items.
using belvarex.Mail;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Integration
{
    public class MailBackend(ICoreServerAPI api, string path) : IMailBackend
    {
        /// <summary>The file's contents: each player's mails, and the coins they claimed.</summary>
        public class State
        {
            public Dictionary<string, List<MailEntryPacket>> Mailboxes = new();
            public Dictionary<string, int> Coins = new();
        }

        private readonly object fileLock = new();

        private State Load() => File.Exists(path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(path)) ?? new State() : new State();
        private void Store(State s) => File.WriteAllText(path, JsonConvert.SerializeObject(s, Formatting.Indented));
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Runs a change on the file's state under the lock and writes it back.</summary>
        private T Change<T>(Func<State, T> change)
        {
            lock (fileLock)
            {
                var s = Load();
                var result = change(s);
                Store(s);
                return result;
            }
        }

        private static List<MailEntryPacket> Box(State s, string uid) => s.Mailboxes.TryGetValue(uid, out var box) ? box : s.Mailboxes[uid] = [];

        private static void Expire(List<MailEntryPacket> box)
        {
            foreach (var m in box)
                if (m.ExpiresAtUnix > 0 && m.ExpiresAtUnix < Now && m.State is (int)MailEntryState.Unread or (int)MailEntryState.Read)
                    m.State = (int)MailEntryState.Expired;
        }

        public Task<MailListPacket> GetMailAsync(IServerPlayer player) => Task.FromResult(Change(s =>
        {
            var box = Box(s, player.PlayerUID);
            Expire(box);
            return new MailListPacket { Entries = box.OrderByDescending(m => m.CreatedAtUnix).ToList() };
        }));

        public Task<MailStatus> MarkReadAsync(IServerPlayer player, string mailId) => Task.FromResult(Change(s =>
        {
            var mail = Box(s, player.PlayerUID).FirstOrDefault(m => m.Id == mailId);
            if (mail == null) return MailStatus.Unavailable;
            if (mail.State == (int)MailEntryState.Unread) mail.State = (int)MailEntryState.Read;
            return MailStatus.Read;
        }));

        public async Task<MailStatus> ClaimAsync(IServerPlayer player, string mailId)
        {
            MailAttachmentPacket attachment = null;
            var status = Change(s =>
            {
                var box = Box(s, player.PlayerUID);
                Expire(box);
                var mail = box.FirstOrDefault(m => m.Id == mailId);
                if (mail == null || mail.Attachment == null || mail.Attachment.IsEmpty) return MailStatus.Unavailable;
                switch ((MailEntryState)mail.State)
                {
                    case MailEntryState.Claimed: return MailStatus.AlreadyClaimed;
                    case MailEntryState.Expired: return MailStatus.Expired;
                    case MailEntryState.Revoked: return MailStatus.Revoked;
                }
                mail.State = (int)MailEntryState.Claimed;
                s.Coins[player.PlayerUID] = s.Coins.GetValueOrDefault(player.PlayerUID) + Math.Max(0, mail.Attachment.Coins);
                attachment = mail.Attachment;
                return MailStatus.Granted;
            });
            if (attachment != null) await Give(player, attachment.Items);
            return status;
        }

        /// <summary>Items go into the player's inventory on the server's main thread; what does not fit drops at their feet.</summary>
        private Task Give(IServerPlayer player, List<MailItemPacket> items)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            api.Event.EnqueueMainThreadTask(() =>
            {
                foreach (var item in items)
                {
                    var code = new AssetLocation(item.Code);
                    CollectibleObject c = item.Type == MailItemPacket.BlockType ? api.World.GetBlock(code) : api.World.GetItem(code);
                    if (c == null || item.Quantity <= 0) { api.Logger.Warning("Mail: unknown item {0} in a claimed mail, skipped", item.Code); continue; }
                    var stack = new ItemStack(c, item.Quantity);
                    if (!player.InventoryManager.TryGiveItemstack(stack, true)) api.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
                }
                done.SetResult();
            }, "mail-claim-give");
            return done.Task;
        }

        public Task<bool> SendAsync(string playerUid, string playerName, MailEntryPacket entry) => Task.FromResult(Change(s =>
        {
            if (string.IsNullOrEmpty(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            if (entry.CreatedAtUnix <= 0) entry.CreatedAtUnix = Now;
            Box(s, playerUid).Add(entry);
            return true;
        }));
    }
}
