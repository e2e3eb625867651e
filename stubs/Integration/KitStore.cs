// Stand-in of the kit server: keeps each captured kit (code, category, the grid's items by slot) in a JSON file and its icons as PNG files.
using belvarex.KitCapture;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Integration
{
    public class KitStore(ICoreServerAPI api, string path) : IKitCaptureBackend
    {
        public class KitItem
        {
            public int Slot;
            public string Code;
            public int StackSize;
            public string Icon;
        }

        public class Kit
        {
            public string Code;
            public string Category;
            public string CapturedBy;
            public List<KitItem> Items = [];
        }

        private readonly object fileLock = new();

        public async Task<(bool ok, string feedback)> CaptureAsync(IServerPlayer player, BlockPos pos, string code, string category, IReadOnlyList<(int[] slots, byte[] png)> icons)
        {
            // The grid is read on the main thread, where the world lives.
            var read = new TaskCompletionSource<List<KitItem>>();
            api.Event.EnqueueMainThreadTask(() => read.SetResult(ReadGrid(pos)), "kitstore-read");
            var items = await read.Task;
            if (items == null) return (false, $"No kit capture block at {pos}.");

            var iconDir = Path.Combine(Path.GetDirectoryName(path)!, "kits", code);
            lock (fileLock)
            {
                if (Directory.Exists(iconDir)) Directory.Delete(iconDir, true);
                Directory.CreateDirectory(iconDir);
                for (int i = 0; i < icons.Count; i++)
                {
                    var file = Path.Combine(iconDir, i + ".png");
                    File.WriteAllBytes(file, icons[i].png);
                    foreach (var item in items.Where(it => icons[i].slots.Contains(it.Slot))) item.Icon = Path.GetRelativePath(Path.GetDirectoryName(path)!, file);
                }
                var kits = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, Kit>>(File.ReadAllText(path)) ?? new() : new();
                kits[code] = new Kit { Code = code, Category = category, CapturedBy = player.PlayerUID, Items = items };
                File.WriteAllText(path, JsonConvert.SerializeObject(kits, Formatting.Indented));
            }
            return (true, $"Kit {code} ({category}) saved with {items.Count} items.");
        }

        private List<KitItem> ReadGrid(BlockPos pos)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityKitCapture be) return null;
            var items = new List<KitItem>();
            for (int i = 0; i < be.Inventory.Count; i++)
                if (be.Inventory[i].Itemstack is { } stack) items.Add(new KitItem { Slot = i, Code = stack.Collectible.Code.ToString(), StackSize = stack.StackSize });
            return items;
        }
    }
}
