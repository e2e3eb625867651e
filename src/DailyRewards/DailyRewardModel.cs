/*
 * Shapes for a daily login reward event: per-day coins and items, a server config with a check of
 * its contents, and a client model. The model caches the latest state packet and notifies
 * listeners when the packet or a refusal changes. Validate reports every problem it finds rather
 * than stopping at the first, except when Days is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using ProtoBuf;
using Newtonsoft.Json.Linq;

namespace belvarex.DailyRewards;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DailyRewardItem
{
        public const string ItemType = "item";
        public const string BlockType = "block";

        public string Code { get; set; } = "";
        /// <summary>
        /// Validate accepts only the exact strings in ItemType and BlockType; the comparison is
        /// case-sensitive, so "Item" is reported.
        /// </summary>
        public string Type { get; set; } = ItemType;
        public int Quantity { get; set; } = 1;
        [ProtoIgnore]
        public JToken? Attributes { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
public class DailyRewardDay
{
        public int Coins { get; set; }
        public List<DailyRewardItem> Items { get; set; } = new();
}

public class DailyRewardConfig
{
    public bool Enabled { get; set; } = true;

    public int DayResetUtcHour { get; set; } = 1;

    public List<DailyRewardDay> Days { get; set; } = new();

    /// <summary>
    /// Reasons the config as it stands would fail at runtime: an empty code, an
    /// unknown type, a negative coin count and the like.
    /// Empty list means the config is safe to use.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if (Days == null || Days.Count == 0)
        {
            problems.Add("Days is empty: the event has no rewards and cannot start.");
            return problems;
        }

        for (int i = 0; i < Days.Count; i++)
        {
            DailyRewardDay day = Days[i];
            string where = $"Days[{i}] (day {i + 1})";

            if (day == null)
            {
                problems.Add(where + ": entry is null.");
                continue;
            }

            // Example: Coins of -5 with no items gives only this message, since the empty-card
            // check below needs exactly zero coins.
            if (day.Coins < 0)
            {
                problems.Add($"{where}: Coins must be >= 0, got {day.Coins}.");
            }

            // Null Items is treated as an empty list, so a day with zero coins and null items is
            // reported as an empty card.
            var items = day.Items ?? new List<DailyRewardItem>();

            if (day.Coins == 0 && items.Count == 0)
            {
                problems.Add(where + ": no coins and no items — an empty card in the UI.");
            }

            for (int j = 0; j < items.Count; j++)
            {
                DailyRewardItem item = items[j];
                string at = $"{where}.Items[{j}]";

                if (item == null)
                {
                    problems.Add(at + ": entry is null.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.Code))
                {
                    problems.Add(at + ": Code is empty.");
                }

                if (item.Quantity <= 0)
                {
                    problems.Add($"{at}: Quantity must be > 0, got {item.Quantity}.");
                }

                if (item.Type != DailyRewardItem.ItemType && item.Type != DailyRewardItem.BlockType)
                {
                    problems.Add(at + ": Type must be \"" + DailyRewardItem.ItemType + "\" or \"" + DailyRewardItem.BlockType + "\", got \"" + item.Type + "\".");
                }
            }
        }

        return problems;
    }
}

public class DailyRewardModel : ChangeNotifier
{
        private DailyStatePacket? _snapshot;
        private DateTime _receivedUtc;

        public DailyStatePacket? Snapshot => _snapshot;
        public bool HasEvent => _snapshot != null;
        /// <summary>
        /// Counts the cards whose State equals 1; zero when there is no snapshot.
        /// </summary>
        public int Available => _snapshot?.Cards.Count(c => c.State == (int)DailyCardState.Available) ?? 0;
        public int AttendedDays => _snapshot?.AttendedDays ?? 0;
        public bool EventActive => _snapshot?.EventActive ?? false;

        /// <summary>
        /// With no snapshot an empty array is returned, so callers need no null check.
        /// </summary>
        public IReadOnlyList<DailyCardPacket> Cards => (IReadOnlyList<DailyCardPacket>?)_snapshot?.Cards ?? Array.Empty<DailyCardPacket>();

        /// <summary>Time until the server calendar rolls over. Measured locally, because the
        /// seconds in the packet were true when it was sent.</summary>
        public TimeSpan UntilNextBoundary
        {
            get
            {
                if (_snapshot == null) return TimeSpan.Zero;
                // Example: a packet saying 3600 seconds, received 600 seconds ago, gives 3000
                // seconds; once that time has passed the result stays at zero.
                var remaining = TimeSpan.FromSeconds(_snapshot.SecondsToNextBoundary) - (DateTime.UtcNow - _receivedUtc);
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public DailyClaimStatus? LastRefusal { get; private set; }

        public void Apply(DailyStatePacket packet)
        {
            _snapshot = packet;
            _receivedUtc = DateTime.UtcNow;
            // A new snapshot clears any earlier refusal, and the timestamp above restarts the
            // local clock for UntilNextBoundary.
            LastRefusal = null;
            NotifyListeners();
        }

        /// <summary>
        /// Keeps the current snapshot; only the refusal changes, until the next Apply clears it.
        /// </summary>
        public void ApplyRefusal(DailyClaimStatus status)
        {
            LastRefusal = status;
            NotifyListeners();
        }
}
