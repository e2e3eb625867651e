/*
 * Combines a mine's loaded config with its saved progression state and works out, without any game
 * API, what one use of the mine gives. The current tier comes from State.CurrentGradeId, and
 * active add-ons are looked up by State.ActiveAddonIds in Config.Addons, with unknown ids skipped
 * in every calculation. Cooldown, quantity multiplier, combined drops and ore grade are recomputed
 * from the tier and active add-ons on every read, so changes made through SetGrade or the add-on
 * methods apply at once. Repair resets dangling saved ids and returns diagnostics for broken
 * config references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace belvarex.Mine;

/// <summary>
/// Загруженный конфиг шахты + сохранённое состояние. Чистая логика, без Vintagestory-API.
/// </summary>
public sealed class MineRuntime
{
    /// <summary>
    /// Нижний предел кулдауна при аддитивной скидке: ниже него игрок успевал бы натаскать руду
    /// фактически подряд.
    /// </summary>
    public const double MinCooldownSeconds = 600;

    /// <summary>
    /// A null state is replaced by a fresh MineProgressionData, so State is never null and later
    /// members use it without checks; the config may still be null, which the ?. accesses guard
    /// against.
    /// </summary>
    public MineRuntime(string id, MineProgressionConfig config, MineProgressionData state)
    {
        this.Id = id;
        this.Config = config;
        this.State = state ?? new MineProgressionData();
    }

    public string Id { get; }

    public MineProgressionConfig Config { get; }

    public MineProgressionData State { get; }

    /// <summary>
    /// Falls back to the id when the config or its DisplayName is null, empty or whitespace.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(this.Config?.DisplayName)
        ? this.Config.DisplayName
        : this.Id;

    /// <summary>
    /// A null config or an IsEnable that is not true both read as disabled.
    /// </summary>
    public bool Enabled => this.Config?.IsEnable == true;

    /// <summary>
    /// With a null config or null Tiers the comparison is null &gt; 0, which is false.
    /// </summary>
    public bool HasTiers => this.Config?.Tiers?.Count > 0;

    /// <summary>Тир, с которого шахта начинает игроку: явный startTierId либо первый в словаре.</summary>
    public string StartGradeId
    {
        get
        {
            // An empty or unknown StartTierId falls back to the first key in the dictionary's
            // enumeration order; null means there are no tiers at all.
            var tiers = this.Config?.Tiers;
            if (tiers == null || tiers.Count == 0) return null;
            return
                !string.IsNullOrEmpty(this.Config.StartTierId) &&
                tiers.ContainsKey(this.Config.StartTierId)
                    ? this.Config.StartTierId
                    : tiers.Keys.First();
        }
    }

    /// <summary>
    /// Not checked against the config; until Repair resets it, it can name a missing tier, and
    /// CurrentTier is then null.
    /// </summary>
    public string CurrentGradeId => this.State.CurrentGradeId;

    public MineTierConfig CurrentTier => this.GetTier(this.CurrentGradeId);

    public MineTierConfig GetTier(string tierId)
    {
        // A null id or missing Tiers gives null instead of throwing; TryGetValue leaves tier null
        // on a miss.
        if (tierId == null || this.Config?.Tiers == null) return null;
        this.Config.Tiers.TryGetValue(tierId, out var tier);
        return tier;
    }

    public MineAddonConfig GetAddon(string addonId)
    {
        if (addonId == null || this.Config?.Addons == null) return null;
        this.Config.Addons.TryGetValue(addonId, out var addon);
        return addon;
    }

    /// <summary>Перейти на тир разрешено только по ребру nextUpgrades текущего.</summary>
    public bool IsNextGrade(string tierId) =>
        tierId != null && this.CurrentTier?.NextUpgrades?.Contains(tierId) == true;

    /// <summary>
    /// Итоговый кулдаун одного использования. Мультипликативный бонус не двигает нижний предел;
    /// аддитивная скидка предел держит (<see cref="MinCooldownSeconds"/>), чтобы шахту нельзя
    /// было довести до выдачи с каждого клика.
    /// </summary>
    public double EffectiveCooldown
    {
        get
        {
            // Without a current tier the cooldown is a fixed 10 seconds.
            if (this.CurrentTier is not { } tier) return 10;

            var cooldown = tier.CooldownSeconds;
            var buff = 0.0;
            // Multipliers compound and deltas add up across add-ons, e.g. a 3600 s tier with two
            // add-ons at multiplier 0.5 gives 900 s before deltas.
            foreach (var addon in this.ActiveAddons())
            {
                cooldown *= addon.CooldownMultiplier;
                buff += addon.CooldownSecondsDelta;
            }

            // A total delta of zero or more is added with no floor and no cap.
            if (buff >= 0) return cooldown + buff;

            var withBuff = cooldown + buff;
            // The floor is the smaller of 600 and the multiplied cooldown. For example, 1800 s
            // with a −1500 delta gives 300, clamped to 600; 400 s with a −100 delta gives 300,
            // clamped to 400, so deltas never cut below what the multipliers already reached.
            var floor = Math.Min(MinCooldownSeconds, cooldown);
            return withBuff < floor ? floor : withBuff;
        }
    }

    /// <summary>Множитель штучности выдачи: аддоны перемножаются.</summary>
    public float QuantityMultiplier
    {
        get
        {
            // With no active add-ons the result is 1; an add-on with multiplier 0 zeroes it.
            var multiplier = 1f;
            foreach (var addon in this.ActiveAddons()) multiplier *= addon.QuantityMultiplier;
            return multiplier;
        }
    }

    /// <summary>
    /// Весь лут одного использования: <c>tier.Drops</c> + <c>addon.ExtraDrops</c> всех активных
    /// аддонов, каждый переписанный на итоговый сорт богатости, если такой задан
    /// (<see cref="ActiveOreGrade"/> / <see cref="WithOreGrade"/>).
    /// </summary>
    public List<MineDrop> CombinedDrops
    {
        get
        {
            // Computed once, so every drop in the list is raised to the same grade.
            var grade = this.ActiveOreGrade;
            var drops = new List<MineDrop>();
            // Tier drops come first, then each add-on's extra drops in ActiveAddonIds order; null
            // lists and null entries are skipped in AddDrops.
            if (this.CurrentTier?.Drops is { } tierDrops) AddDrops(drops, tierDrops, grade);
            foreach (var addon in this.ActiveAddons())
                AddDrops(drops, addon.ExtraDrops, grade);
            return drops;
        }
    }

    /// <summary>
    /// Сорт богатости руды, выданной при следующем использовании, - самый «премиальный» из всех
    /// активных на этот момент аддонов, у которых задан <c>oreGrade</c>. Ни один не задан -
    /// <c>null</c>: лут берётся как есть.
    /// </summary>
    public string ActiveOreGrade
    {
        get
        {
            string best = null;
            foreach (var addon in this.ActiveAddons())
            {
                var grade = addon.OreGrade;
                // Empty grades and names outside the poor..bountiful list are skipped, so an
                // unknown grade can never win.
                if (string.IsNullOrEmpty(grade) || GradeRank(grade) < 0) continue;
                // The highest rank wins and on equal rank the earlier add-on stays, e.g. active
                // "medium" and "rich" give "rich".
                if (best == null || GradeRank(grade) > GradeRank(best)) best = grade;
            }

            return best;
        }
    }

    /// <summary>
    /// With a null grade the drops are added by reference; otherwise each goes through
    /// WithOreGrade, which returns the same instance when it changes nothing.
    /// </summary>
    private static void AddDrops(List<MineDrop> target, List<MineDrop> drops, string grade)
    {
        if (drops == null) return;
        foreach (var drop in drops)
        {
            if (drop == null) continue;
            target.Add(grade == null ? drop : WithOreGrade(drop, grade));
        }
    }

    /// <summary>Ранг сорта (poor..bountiful), или -1 - не руда.</summary>
    private static int GradeRank(string grade) => Array.IndexOf(OreGrades, grade);

    /// <summary>
    /// Копия дропа, переписанная на <paramref name="grade"/> по соглашению блоков VS:
    /// <c>domain:ore-{poor|medium|rich|bountiful}-{metal}-{rock}</c>. Сорт уже не ниже
    /// <paramref name="grade"/> не трогается - только вверх, никогда не вниз; не руда
    /// (самоцвет, камень) - без изменений.
    /// </summary>
    public static MineDrop WithOreGrade(MineDrop drop, string grade)
    {
        // The namespace prefix up to the first colon is set aside so only the path is checked, and
        // it is put back on the rewritten code.
        var prefixed = drop.Code ?? "";
        var colon = prefixed.IndexOf(':');
        var prefix = colon >= 0 ? prefixed[..(colon + 1)] : "";
        var code = colon >= 0 ? prefixed[(colon + 1)..] : prefixed;
        if (!code.StartsWith("ore-", StringComparison.Ordinal)) return drop;

        // The path needs at least three dash-separated parts, and part 1 must be a known grade.
        var parts = code.Split('-');
        if (parts.Length < 3) return drop;

        var dropRank = GradeRank(parts[1]);
        // Only raises the grade: "domain:ore-poor-copper-granite" with "rich" becomes
        // "domain:ore-rich-copper-granite", while a bountiful ore stays. An unknown target grade
        // ranks −1, so every drop comes back unchanged.
        if (dropRank < 0 || dropRank >= GradeRank(grade)) return drop;

        parts[1] = grade;
        // A new MineDrop is built so the config's drop is not mutated; Attributes is shared by
        // reference with the original.
        return new MineDrop
        {
            Code = prefix + string.Join("-", parts),
            Type = drop.Type,
            Weight = drop.Weight,
            Min = drop.Min,
            Max = drop.Max,
            Attributes = drop.Attributes,
        };
    }

    /// <summary>
    /// Array order sets the rank, from poor at 0 to bountiful at 3.
    /// </summary>
    private static readonly string[] OreGrades = new[] { "poor", "medium", "rich", "bountiful" };

    private IEnumerable<MineAddonConfig> ActiveAddons()
    {
        // The order of ActiveAddonIds decides the order of multiplication, of extra drops and the
        // winner of grade ties.
        foreach (var id in this.State.ActiveAddonIds)
        {
            var addon = this.GetAddon(id);
            if (addon != null) yield return addon;
        }
    }

    /// <summary>
    /// Перейти на произвольный тир из конфига - без привязки к <c>nextUpgrades</c> текущего.
    /// </summary>
    public bool SetGrade(string tierId)
    {
        // Any tier in the config is accepted regardless of IsNextGrade, and active add-ons are
        // left as they are.
        if (this.GetTier(tierId) == null) return false;

        this.State.CurrentGradeId = tierId;
        return true;
    }

    /// <summary>Вкл/выкл аддон, сохраняя порядок прокачки. Неизвестные id не принимаются.</summary>
    public bool ToggleAddon(string addonId)
    {
        if (this.GetAddon(addonId) == null) return false;

        // Remove returns false when the id is absent, and the id is then appended; switching an
        // add-on off and on again moves it to the end of the order.
        if (!this.State.ActiveAddonIds.Remove(addonId))
            this.State.ActiveAddonIds.Add(addonId);
        return true;
    }

    /// <summary>Добавить аддон, если его ещё нет; идемпотентно, <c>false</c> неизвестный id.</summary>
    public bool AddAddon(string addonId)
    {
        // Duplicates are refused so an add-on is never applied twice to multipliers or drops.
        if (this.GetAddon(addonId) == null || this.State.ActiveAddonIds.Contains(addonId))
            return false;

        this.State.ActiveAddonIds.Add(addonId);
        return true;
    }

    /// <summary>
    /// Снять аддон, если он есть; <c>true</c> - убрал, <c>false</c> - неизвестный id или его
    /// и не было.
    /// </summary>
    public bool RemoveAddon(string addonId)
    {
        // An id missing from Config.Addons gives false even if it is still in the saved list;
        // Repair is what clears such ids.
        return this.GetAddon(addonId) != null && this.State.ActiveAddonIds.Remove(addonId);
    }

    /// <summary>
    /// Приводит сохранённое состояние и конфиг к однозначному порядку: тупиковый сохранённый
    /// грейд - на старт, тупиковые активные аддоны - выключить, «висячие» ссылки в конфиге -
    /// набор диагностик (они не чинятся насильно, но админ должен их увидеть, а не гадать).
    /// </summary>
    public List<string> Repair()
    {
        var problems = new List<string>();

        // With no tiers nothing else is checked and the state is left untouched.
        if (!this.HasTiers)
        {
            problems.Add($"{this.Id}: в конфиге нет ни одного тира, шахта не выдаёт руду.");
            return problems;
        }

        // The message names StartGradeId, which has already fallen back to the first tier.
        if (!string.IsNullOrEmpty(this.Config.StartTierId) &&
            this.GetTier(this.Config.StartTierId) == null)
            problems.Add($"{this.Id}: startTierId \"{this.Config.StartTierId}\" не найден в Tiers, старт с {this.StartGradeId}.");

        // An empty saved grade is filled in without a diagnostic, as for a mine that has not
        // started yet.
        if (string.IsNullOrEmpty(this.State.CurrentGradeId))
            this.State.CurrentGradeId = this.StartGradeId;
        else if (this.GetTier(this.State.CurrentGradeId) == null)
        {
            problems.Add(
                $"{this.Id}: сохранённый грейд \"{this.State.CurrentGradeId}\" не найден в Tiers, сброс на {this.StartGradeId}.");
            this.State.CurrentGradeId = this.StartGradeId;
        }

        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (var i = this.State.ActiveAddonIds.Count - 1; i >= 0; i--)
        {
            var addonId = this.State.ActiveAddonIds[i];
            if (this.GetAddon(addonId) == null)
            {
                problems.Add($"{this.Id}: активный аддон \"{addonId}\" не найден в Addons, выключен.");
                this.State.ActiveAddonIds.RemoveAt(i);
            }
        }

        // A null Addons dictionary is treated as empty.
        foreach (var (addonId, addon) in this.Config.Addons ?? new Dictionary<string, MineAddonConfig>())
        {
            if (addon == null || string.IsNullOrEmpty(addon.OreGrade)) continue;
            // Unknown grades are only reported; ActiveOreGrade already ignores them.
            if (GradeRank(addon.OreGrade) >= 0) continue;

            problems.Add($"{this.Id}: аддон \"{addonId}\" задаёт неизвестную богатость \"{addon.OreGrade}\", руду он не меняет.");
        }

        // Dangling nextUpgrades edges are reported but the config is not changed.
        foreach (var (tierId, tier) in this.Config.Tiers)
        {
            if (tier?.NextUpgrades == null) continue;
            foreach (var next in tier.NextUpgrades)
            {
                if (this.GetTier(next) == null)
                    problems.Add($"{this.Id}: тир \"{tierId}\" ссылается на несуществующий \"{next}\".");
            }
        }

        // An empty list means no problems were found.
        return problems;
    }
}
