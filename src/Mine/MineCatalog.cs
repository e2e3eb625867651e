/*
 * Builds the runtime set of mines from configs and saved progress, both keyed by mine id, and
 * records every mismatch as a warning line. Each config produces one mine paired with its saved
 * progress if there is any. Ids come from config file names through a prefix-plus-extension
 * convention, and the two static helpers convert in both directions. After Build, the mine list
 * and the lookup dictionary hold the same mines, in ascending ordinal id order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace belvarex.Mine;

/// <summary>
/// Набор шахт, собранный из конфигов и сохранённого прогресса; id шахты выводится из имени файла конфига.
/// </summary>
public sealed class MineCatalog
{
    public const string ConfigPrefix = "mine-progression-";
    public const string ConfigExtension = ".json";

    /// <summary>
    /// The keys are compared ordinally and are case-sensitive, even though file-name parsing
    /// ignores case.
    /// </summary>
    private readonly Dictionary<string, MineRuntime> _byId;

    private MineCatalog(List<MineRuntime> mines, List<string> warnings, Dictionary<string, MineRuntime> byId)
    {
        Mines = mines;
        Warnings = warnings;
        _byId = byId;
    }

    public IReadOnlyList<MineRuntime> Mines { get; }

    /// <summary>
    /// Что в наборе не сошлось — отсутствующий конфиг или прогресс без конфига; пусто, если всё штатно.
    /// Каждая строка однозначно называет объект проблемы.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>Шахта по id (т.е. по имени её конфига без префикса/расширения) или null.</summary>
    public MineRuntime? Find(string? mineId)
    {
        // A null id returns null here, because a Dictionary lookup with a null key would throw.
        if (mineId == null) return null;
        _byId.TryGetValue(mineId, out var mine);
        return mine;
    }

    /// <summary>Имя файла конфига шахты: префикс + id + расширение. Обратная <see cref="MineIdFromConfigFileName"/>.</summary>
    public static string ConfigFileName(string mineId) => ConfigPrefix + mineId + ConfigExtension;

    /// <summary>
    /// id шахты по имени файла конфига (содержимое не читается). Null, если имя не подходит под конвенцию.
    /// </summary>
    public static string? MineIdFromConfigFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // Path.GetFileName strips directories, so a full path is accepted too.
        string name = Path.GetFileName(fileName);
        if (!name.StartsWith(ConfigPrefix, System.StringComparison.OrdinalIgnoreCase)) return null;
        if (!name.EndsWith(ConfigExtension, System.StringComparison.OrdinalIgnoreCase)) return null;

        // For "mine-progression-iron.json" (26 characters), this is Substring(17, 26 − 17 − 5) =
        // "iron". A matching name is at least 22 characters long, so the length is never negative.
        string id = name.Substring(ConfigPrefix.Length, name.Length - ConfigPrefix.Length - ConfigExtension.Length);
        // "mine-progression-.json" has an empty id and is rejected.
        return id.Length == 0 ? null : id;
    }

    /// <summary>
    /// Собирает набор: по одной <see cref="MineRuntime"/> на каждый конфиг (id из ключа словаря), с его
    /// сохранённым прогрессом, если есть; прогресс, для которого конфига нет, остаётся в предупреждении и не
    /// загружается. Порядок шахт — по id, чтобы список был стабильным.
    /// </summary>
    public static MineCatalog Build(
        IDictionary<string, MineProgressionConfig?>? configs,
        IDictionary<string, MineProgressionData?>? savedStates)
    {
        var warnings = new List<string>();
        var mines = new List<MineRuntime>();
        var byId = new Dictionary<string, MineRuntime>(System.StringComparer.Ordinal);

        // Ordinal sorting gives the same mine order on every run, whatever order the dictionary
        // enumerates in.
        foreach (string id in (configs?.Keys ?? System.Linq.Enumerable.Empty<string>())
                     .OrderBy(id => id, System.StringComparer.Ordinal))
        {
            // The loop has items only when configs is non-null, which is why the null-forgiving
            // operator here holds.
            configs!.TryGetValue(id, out var config);
            // A key with a null config produces no mine and is left out of byId, so its saved
            // progress is also reported by the orphan loop below.
            if (config == null)
            {
                warnings.Add($"{id}: конфиг не загружен, шахта не выдаёт руду.");
                continue;
            }

            MineProgressionData? saved = null;
            // saved stays null when there is no saved-state dictionary or no entry for this id.
            savedStates?.TryGetValue(id, out saved);

            var mine = new MineRuntime(id, config, saved);
            // Lines returned by Repair are added before the mine is stored, so the warnings keep
            // the per-id order.
            warnings.AddRange(mine.Repair());

            mines.Add(mine);
            byId[id] = mine;
        }

        // Progress is reported only when no mine was built for its id, sorted the same way as the
        // mines.
        foreach (string id in (savedStates?.Keys ?? System.Linq.Enumerable.Empty<string>())
                     .Where(id => !byId.ContainsKey(id))
                     .OrderBy(id => id, System.StringComparer.Ordinal))
        {
            warnings.Add($"{id}: в сейве есть прогресс, но конфига шахты нет, прогресс не используется.");
        }

        return new MineCatalog(mines, warnings, byId);
    }
}
