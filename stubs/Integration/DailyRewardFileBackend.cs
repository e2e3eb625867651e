// Stand-in of the daily-reward server: attendance, calendar and claims on the project's own rules; config in ModConfig, state in a JSON file.
using belvarex.DailyRewards;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Integration
{
    public class DailyRewardFileBackend : IDailyRewardBackend
    {
        public const string ConfigFile = "dailyrewards.json";

        /// <summary>One player's standing: attendance, the days claimed and the coins credited.</summary>
        public class PlayerRecord
        {
            public int AttendedDays;
            public long LastDayBucket;
            public List<int> ClaimedDays = new();
            public int Coins;
        }

        private readonly ICoreServerAPI sapi;
        private readonly DailyRewardConfig config;
        private readonly string statePath;
        private readonly object gate = new();

        public DailyRewardFileBackend(ICoreServerAPI sapi, string statePath)
        {
            this.sapi = sapi;
            config = sapi.LoadModConfig<DailyRewardConfig>(ConfigFile);
            if (config == null)
            {
                config = DefaultConfig();
                sapi.StoreModConfig(config, ConfigFile);
            }
            foreach (var problem in config.Validate()) sapi.Logger.Warning("DailyRewards config: " + problem);
            this.statePath = statePath;
        }

        private static DailyRewardConfig DefaultConfig() => new()
        {
            Days =
            [
                new() { Coins = 10 },
                new() { Coins = 5, Items = [new() { Code = "game:flaxfibers", Quantity = 8 }] },
                new() { Coins = 15 },
                new() { Coins = 5, Items = [new() { Code = "game:flaxtwine", Quantity = 4 }] },
                new() { Coins = 20 },
                new() { Items = [new() { Code = "game:cloth-plain", Quantity = 2 }] },
                new() { Coins = 50, Items = [new() { Code = "game:flaxtwine", Quantity = 16 }] },
            ],
        };

        private bool EventActive => config.Enabled && config.Validate().Count == 0;

        private Dictionary<string, PlayerRecord> Load() => File.Exists(statePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, PlayerRecord>>(File.ReadAllText(statePath)) ?? new()
            : new();

        private void Store(Dictionary<string, PlayerRecord> records) =>
            File.WriteAllText(statePath, JsonConvert.SerializeObject(records, Formatting.Indented));

        public Task NotePlayerVisitAsync(IServerPlayer player)
        {
            if (!EventActive) return Task.CompletedTask;
            lock (gate)
            {
                var records = Load();
                long bucket = DailyRewardClock.DayBucket(DateTime.UtcNow, config.DayResetUtcHour);
                var attendance = records.TryGetValue(player.PlayerUID, out var record)
                    ? new DailyAttendance(record.AttendedDays, record.LastDayBucket).Visit(bucket, config.Days.Count)
                    : DailyAttendance.FirstVisit(bucket);
                record ??= records[player.PlayerUID] = new PlayerRecord();
                record.AttendedDays = attendance.AttendedDays;
                record.LastDayBucket = attendance.LastDayBucket;
                Store(records);
            }
            return Task.CompletedTask;
        }

        public Task<DailyStatePacket> GetStateAsync(IServerPlayer player)
        {
            PlayerRecord record;
            lock (gate) record = Load().GetValueOrDefault(player.PlayerUID) ?? new PlayerRecord();
            bool active = EventActive;
            var state = new DailyStatePacket
            {
                EventActive = active,
                AttendedDays = record.AttendedDays,
                SecondsToNextBoundary = (int)DailyRewardClock.UntilNextBoundary(DateTime.UtcNow, config.DayResetUtcHour).TotalSeconds,
            };
            for (int day = 1; day <= config.Days.Count; day++)
            {
                var cardState = DailyCardStates.Resolve(day, record.AttendedDays, record.ClaimedDays.Contains(day), active);
                var card = new DailyCardPacket { DayIndex = day, State = (int)cardState };
                // A locked day is shown without its rewards.
                if (cardState != DailyCardState.Locked)
                {
                    card.Coins = config.Days[day - 1].Coins;
                    card.Items = config.Days[day - 1].Items;
                }
                state.Cards.Add(card);
            }
            return Task.FromResult(state);
        }

        public Task<DailyClaimStatus> ClaimAsync(IServerPlayer player, int dayIndex)
        {
            if (!EventActive) return Task.FromResult(DailyClaimStatus.EventClosed);
            if (dayIndex < 1 || dayIndex > config.Days.Count) return Task.FromResult(DailyClaimStatus.Unavailable);
            DailyRewardDay day = config.Days[dayIndex - 1];
            lock (gate)
            {
                var records = Load();
                var record = records.GetValueOrDefault(player.PlayerUID) ?? new PlayerRecord();
                if (record.ClaimedDays.Contains(dayIndex)) return Task.FromResult(DailyClaimStatus.AlreadyClaimed);
                if (DailyCardStates.Resolve(dayIndex, record.AttendedDays, false, true) != DailyCardState.Available)
                    return Task.FromResult(DailyClaimStatus.NotUnlocked);
                record.ClaimedDays.Add(dayIndex);
                record.Coins += day.Coins;
                records[player.PlayerUID] = record;
                Store(records);
            }
            sapi.Event.EnqueueMainThreadTask(() => Give(player, day.Items), "dailyrewards-give");
            return Task.FromResult(DailyClaimStatus.Granted);
        }

        /// <summary>Gives the day's items; what does not fit falls at the player's feet.</summary>
        private void Give(IServerPlayer player, List<DailyRewardItem> items)
        {
            foreach (var item in items)
            {
                var location = new AssetLocation(item.Code);
                CollectibleObject collectible = item.Type == DailyRewardItem.BlockType ? sapi.World.GetBlock(location) : sapi.World.GetItem(location);
                if (collectible == null)
                {
                    sapi.Logger.Warning("DailyRewards: no {0} {1} to give", item.Type, item.Code);
                    continue;
                }
                var stack = new ItemStack(collectible, item.Quantity);
                if (item.Attributes != null) stack.Attributes.MergeTree(new Vintagestory.API.Datastructures.JsonObject(item.Attributes).ToAttribute());
                if (!player.InventoryManager.TryGiveItemstack(stack) && stack.StackSize > 0)
                    sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
                sapi.Logger.Notification("DailyRewards: gave {0} {1}x {2}", player.PlayerName, item.Quantity, item.Code);
            }
        }
    }
}
