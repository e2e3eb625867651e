/*
 * Runs infinite ore mines on the server and mirrors them to an admin window on the client. Mine
 * settings come from per-mine mod config files, which are seeded from the mod's assets when
 * missing, and are merged with grade and addon state from the world save into a catalog. Chat
 * commands and window packets both work on that catalog. Window packets get a fresh state packet
 * back. Generator block entities register their positions here, so timers can be reset and blocks
 * counted per mine. Grade and addon state is written to the save on every world save and on
 * dispose, while the enable flag is written back to the mine's config file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.Mine;

/// <summary>
/// Точка входа модуля шахт.
///
/// Runtime-генератор: один тип блока BlockGeneratorOre и один тип блок-сущности
/// BlockEntityGeneratorOre. Какая шахта перед нами — решает атрибут варианта
/// «mine» в JSON-варианте блока. Конфиги шахт — отдельные файлы
/// ModConfig/mine-progression-&lt;mine&gt;.json. Состояние (грейд и аддоны по шахтам)
/// хранит сервер в savegame, клиенту оно приходит пакетом.
/// </summary>
public class MineProgressionSystem : ModSystem
{
    public const string Channel = "belvarex-mine";
    private const string ModDomain = "belvarex";
    private const string AssetConfigPrefix = "config/mine-progression-";
    private const string StateKey = "infiniteore.mines";
    private const string ConfigMissingError = "Конфиги шахт не загружены (mine-progression-*.json).";

    private ICoreServerAPI _sapi;
    private ICoreClientAPI _capi;

    /// <summary>
    /// Grade and addon state per mine id, persisted under StateKey. After each catalog build it
    /// holds the same state objects the catalog uses, so saving it captures changes made through
    /// the catalog. Entries for mines that disappear from the catalog are kept.
    /// </summary>
    private Dictionary<string, MineProgressionData> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as an empty catalog so lookups have a catalog to query before the server has loaded
    /// configs, and on the client, where configs are never loaded.
    /// </summary>
    private MineCatalog _catalog = MineCatalog.Build(
        new Dictionary<string, MineProgressionConfig>(StringComparer.Ordinal),
        new Dictionary<string, MineProgressionData>(StringComparer.Ordinal));

    /// <summary>Позиции блок-сущностей генератора по id шахты. Сервер.</summary>
    private readonly Dictionary<string, List<BlockPos>> _blockPositions = new(StringComparer.Ordinal);
    /// <summary>Шахты, про отсутствие конфига которых уже предупредили в логе.</summary>
    private readonly HashSet<string> _warnedMines = new(StringComparer.Ordinal);

    private MineAdminScreen _adminScreen;
    private readonly MineAdminModel _adminModel = new();

    public override void Start(ICoreAPI api)
    {
        // Runs on both sides. For build-or-break access to a generator block it answers Granted
        // whatever the land claim decided, so claims never stop mining these blocks. For other
        // flags or blocks the incoming response passes through unchanged.
        api.Event.OnTestBlockAccessClaim += (IPlayer player, BlockSelection sel, EnumBlockAccessFlags flags,
                ref string claimant, LandClaim claim, EnumWorldAccessResponse response) =>
            flags == EnumBlockAccessFlags.BuildOrBreak && api.World.BlockAccessor.GetBlock(sel.Position) is BlockGeneratorOre
                ? EnumWorldAccessResponse.Granted
                : response;
        base.Start(api);
        api.RegisterBlockClass("BlockGeneratorOre", typeof(BlockGeneratorOre));
        api.RegisterBlockEntityClass("BlockEntityGeneratorOre", typeof(BlockEntityGeneratorOre));
        // Start runs on both client and server, so the channel and both message types are
        // registered the same way on each side.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<MineAdminCommandPacket>()
            .RegisterMessageType<MineAdminStatePacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;

        var save = api.WorldManager.SaveGame;
        // A world with no saved data yet starts with an empty, ordinal-keyed dictionary.
        _states = save.GetData<Dictionary<string, MineProgressionData>>(StateKey)
                  ?? new Dictionary<string, MineProgressionData>(StringComparer.Ordinal);

        // State has to be loaded first, because the catalog build merges configs with it.
        LoadCatalog();

        // Stores the current dictionary instance each time. LoadCatalog refills this same
        // dictionary rather than replacing it, so the handler never holds a stale reference.
        api.Event.GameWorldSave += () =>
            save.StoreData(StateKey, _states);

        var parsers = api.ChatCommands.Parsers;
        api.ChatCommands
            .Create("minegrade")
            .WithAlias("mg")
            .WithDescription("Управление шахтами")
            .RequiresPrivilege(Privilege.root)
            .BeginSubCommand("gui")
                .WithDescription("Открыть админский интерфейс шахт")
                .WithArgs(parsers.OptionalWord("mineId"))
                .HandleWith(args =>
                {
                    if (args.Caller.Player is not IServerPlayer player)
                        return TextCommandResult.Error("Только для игроков.");
                    // The optional mineId only chooses which mine the window shows first. An
                    // unknown or missing id falls back to the first mine.
                    SendAdminState(player, true, args[0] as string);
                    return TextCommandResult.Success("Интерфейс шахт открыт.");
                })
            .EndSubCommand()
            .BeginSubCommand("list")
                .WithDescription("Список шахт сервера")
                .HandleWith(OnListCommand)
            .EndSubCommand()
            .BeginSubCommand("set")
                .WithDescription("Установить грейд шахты")
                .WithArgs(parsers.Word("mineId"), parsers.Word("gradeId"))
                .HandleWith(OnGradeCommand)
            .EndSubCommand()
            .BeginSubCommand("enable")
                .WithDescription("Включить или выключить шахту")
                .WithArgs(parsers.Word("mineId"))
                .HandleWith(OnEnableCommand)
            .EndSubCommand()
            .BeginSubCommand("reset")
                .WithDescription("Сбросить таймеры загруженных блоков шахты")
                .WithArgs(parsers.Word("mineId"))
                .HandleWith(OnResetCommand)
            .EndSubCommand()
            .BeginSubCommand("reload")
                .WithDescription("Перечитать конфиги шахт с диска")
                .HandleWith(OnReloadCommand)
            .EndSubCommand();

        api.ChatCommands
            .Create("mineaddon")
            .WithDescription("Управление аддонами шахты")
            .RequiresPrivilege(Privilege.root)
            .BeginSubCommand("add")
                .WithArgs(parsers.Word("mineId"), parsers.Word("addonId"))
                .HandleWith(args => ModifyAddon(args, add: true))
            .EndSubCommand()
            .BeginSubCommand("remove")
                .WithArgs(parsers.Word("mineId"), parsers.Word("addonId"))
                .HandleWith(args => ModifyAddon(args, add: false))
            .EndSubCommand();

        api.Network.GetChannel(Channel)
            .SetMessageHandler<MineAdminCommandPacket>(OnAdminCommand);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        api.Network.GetChannel(Channel)
            .SetMessageHandler<MineAdminStatePacket>(OnAdminState);
    }

    /// <summary>Шахта по id или null, если её нет в каталоге. Сервер.</summary>
    public MineRuntime GetMine(string mineId) => _catalog.Find(mineId);

    /// <summary>
    /// A null id is ignored. A List allows duplicates, so a position registered twice is counted
    /// twice by BlockCount and needs two unregister calls to disappear.
    /// </summary>
    public void RegisterBlock(string mineId, BlockPos pos)
    {
        if (mineId == null) return;
        PositionsOf(mineId).Add(pos);
    }

    public void UnregisterBlock(string mineId, BlockPos pos)
    {
        if (mineId == null) return;
        PositionsOf(mineId).Remove(pos);
    }

    /// <summary>Сколько блоков зарегистрировано у шахты. Сервер.</summary>
    public int BlockCount(string mineId) =>
        _blockPositions.TryGetValue(mineId ?? "", out var positions) ? positions.Count : 0;

    /// <summary>Шахте не нашлось конфига: говорим в лог один раз за сессию.</summary>
    public void WarnNoConfigOnce(string mineId)
    {
        // HashSet.Add returns false for an id already warned about, which makes the warning once
        // per session. Null and empty ids share the "" key, so they give one warning together. On
        // the client _sapi is null and nothing is logged.
        if (_sapi == null || !_warnedMines.Add(mineId ?? "")) return;
        _sapi.Logger.Warning(string.IsNullOrEmpty(mineId)
            ? $"[mine] Блок рудного генератора без варианта mine не работает: блок поставлен до трёх шахт, его надо переставить."
            : $"[mine] Блок шахты \"{mineId}\" не работает: конфига {MineCatalog.ConfigFileName(mineId)} нет.");
    }

    private List<BlockPos> PositionsOf(string mineId)
    {
        // Lists are created on first use and never removed, even when they become empty.
        if (!_blockPositions.TryGetValue(mineId, out var list))
        {
            list = new List<BlockPos>();
            _blockPositions[mineId] = list;
        }
        return list;
    }

    private void OnAdminState(MineAdminStatePacket packet)
    {
        // The model is updated by every packet, so an open window sees refreshed data. A new
        // window opens only when the packet asks for one and none is open. The close callback
        // clears the field so a later open request works again.
        _adminModel.Apply(packet);
        if (!packet.OpenScreen || _adminScreen != null) return;

        _adminScreen = new MineAdminScreen(_capi, _adminModel, () => _adminScreen = null);
        _adminScreen.TryOpen();
    }

    private void OnAdminCommand(IServerPlayer player, MineAdminCommandPacket packet)
    {
        // The client's window is not relied on for access: every packet checks the privilege
        // again, and packets for unknown mines are dropped silently.
        if (!player.HasPrivilege(Privilege.root)) return;

        var mine = _catalog.Find(packet.MineId);
        if (mine == null) return;

        switch (packet.Action)
        {
            case MineAdminAction.SetGrade:
                // A rejected grade or addon id returns without sending state back, so the client
                // gets no refresh.
                if (!mine.SetGrade(packet.Id)) return;
                break;
            case MineAdminAction.ToggleAddon:
                if (!mine.ToggleAddon(packet.Id)) return;
                break;
            case MineAdminAction.ToggleEnable:
                // The enable flag lives in the mine's config and not in the save state, so it is
                // persisted by rewriting the config file.
                mine.Config.IsEnable = !mine.Config.IsEnable;
                SaveMineConfig(mine);
                break;
            case MineAdminAction.ResetTimers:
                ResetTimers(mine.Id);
                break;
            default:
                return;
        }

        // Sends with openScreen false, so an open window refreshes and no new one opens.
        SendAdminState(player, false);
    }

    private void SendAdminState(IServerPlayer player, bool openScreen, string selectedMineId = null)
    {
        if (!player.HasPrivilege(Privilege.root)) return;

        var packet = new MineAdminStatePacket { OpenScreen = openScreen };
        foreach (var mine in _catalog.Mines)
        {
            var dto = new MineAdminMineDto
            {
                MineId = mine.Id,
                DisplayName = mine.DisplayName,
                Enabled = mine.Enabled,
                CurrentGradeId = mine.CurrentGradeId ?? "",
                CurrentGradeName = mine.CurrentTier?.Name ?? mine.CurrentGradeId ?? "",
                OreBlocks = BlockCount(mine.Id),
                EffectiveCooldownSeconds = mine.EffectiveCooldown,
                QuantityMultiplier = mine.QuantityMultiplier,
                OreGrade = mine.ActiveOreGrade ?? "",
            };
            // Tiers and addons with null values, which can come from hand-edited JSON, are
            // skipped. A missing dictionary counts as empty.
            foreach (var (id, tier) in mine.Config.Tiers ?? new Dictionary<string, MineTierConfig>())
            {
                if (tier == null) continue;
                dto.Tiers.Add(new MineTierDto
                {
                    Id = id,
                    Name = tier.Name ?? id,
                    CooldownSeconds = tier.CooldownSeconds,
                    DropCount = tier.Drops?.Count ?? 0,
                    IsNext = mine.IsNextGrade(id),
                });
            }
            foreach (var (id, addon) in mine.Config.Addons ?? new Dictionary<string, MineAddonConfig>())
            {
                if (addon == null) continue;
                dto.Addons.Add(new MineAddonDto
                {
                    Id = id,
                    Name = addon.Name ?? id,
                    Active = mine.State.ActiveAddonIds.Contains(id),
                    CooldownMultiplier = addon.CooldownMultiplier,
                    CooldownSecondsDelta = addon.CooldownSecondsDelta,
                    QuantityMultiplier = addon.QuantityMultiplier,
                    ExtraDrops = addon.ExtraDrops?.Count ?? 0,
                    OreGrade = addon.OreGrade ?? "",
                });
            }
            packet.Mines.Add(dto);
        }
        // Keeps the requested id only when it names a listed mine. For example, with mines a and b
        // and the request x, the selection becomes a. With no mines it is the empty string.
        packet.SelectedMineId = packet.Mines.Any(m => m.MineId == selectedMineId)
            ? selectedMineId
            : packet.Mines.FirstOrDefault()?.MineId ?? "";

        _sapi.Network.GetChannel(Channel).SendPacket(packet, player);
    }

    /// <summary>
    /// Сбрасывает таймер добычи у всех загруженных блоков шахты: можно копать сразу.
    /// Блоки в незагруженных чанках не трогаем.
    /// </summary>
    private int ResetTimers(string mineId)
    {
        // A mine whose blocks never registered resets nothing and reports 0.
        if (!_blockPositions.TryGetValue(mineId, out var positions)) return 0;

        var count = 0;
        foreach (var pos in positions)
        {
            // GetBlockEntity finds nothing for a position whose chunk is not loaded, so that
            // position is skipped and not counted.
            if (_sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityGeneratorOre be) continue;
            // A timestamp of 0 lets the block be mined at once. MarkDirty sends the change to
            // clients and flags it for saving.
            be.LastMinedTimestamp = 0;
            be.MarkDirty();
            count++;
        }
        return count;
    }

    // ===== Конфиги =====

    /// <summary>
    /// Перечитывает конфиги шахт с диска и пересобирает каталог.
    /// </summary>
    private void LoadCatalog()
    {
        // Seeding comes first, so a mine shipped in the assets has a file on disk before the
        // directory is scanned.
        SeedMissingConfigs();

        var configs = new Dictionary<string, MineProgressionConfig>(StringComparer.Ordinal);
        foreach (var fileName in FindConfigFiles())
        {
            var mineId = MineCatalog.MineIdFromConfigFileName(fileName);
            // Files matching the glob whose names still do not give a mine id are ignored.
            if (mineId == null) continue;
            try
            {
                configs[mineId] = _sapi.LoadModConfig<MineProgressionConfig>(fileName);
            }
            catch (Exception e)
            {
                _sapi.Logger.Error($"[mine] {fileName} не читается: {e.Message}");
                // An unreadable file is kept as a null config under its mine id instead of being
                // dropped, so the catalog build still sees that the mine exists.
                configs[mineId] = null;
            }
        }

        // Builds from the saved states. The loop below writes each mine's state object back into
        // _states, so mines first seen now, and states the build created, are saved from then on.
        _catalog = MineCatalog.Build(configs, _states);
        foreach (var mine in _catalog.Mines)
            _states[mine.Id] = mine.State;

        foreach (var warning in _catalog.Warnings)
            _sapi.Logger.Warning($"[mine] {warning}");
        // An empty catalog is only logged. Commands then report ConfigMissingError or that the
        // mine is not found.
        if (_catalog.Mines.Count == 0)
            _sapi.Logger.Warning($"[mine] Шахт не найдено: в {GamePaths.ModConfig} нет " +
                                 $"{MineCatalog.ConfigPrefix}*{MineCatalog.ConfigExtension}.");
    }

    private List<string> FindConfigFiles()
    {
        try
        {
            var directory = GamePaths.ModConfig;
            // A missing directory means no mines and is not an error. Only the top level is
            // searched, and only bare file names are returned, as LoadModConfig expects.
            if (!Directory.Exists(directory)) return new List<string>();
            return Directory.GetFiles(directory, MineCatalog.ConfigPrefix + "*" + MineCatalog.ConfigExtension,
                    SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .ToList();
        }
        catch (Exception e)
        {
            _sapi.Logger.Error($"[mine] Не прочитать {GamePaths.ModConfig}: {e.Message}");
            return new List<string>();
        }
    }

    /// <summary>
    /// Кладёт в ModConfig недостающие конфиги из ассетов мода (config/mine-progression-*.json).
    /// Уже лежащие в ModConfig конфиги не трогаем: игрок настраивает их сам.
    /// </summary>
    private void SeedMissingConfigs()
    {
        List<IAsset> assets;
        try
        {
            // Loads every asset under config/mine-progression- in the belvarex domain together
            // with its content.
            assets = _sapi.Assets.GetMany(AssetConfigPrefix, ModDomain, loadAssetContent: true);
        }
        catch (Exception e)
        {
            _sapi.Logger.Error($"[mine] Не прочитать shipped-конфиги шахт: {e.Message}");
            return;
        }

        foreach (var asset in assets ?? new List<IAsset>())
        {
            // Uses the same file-name check as the directory scan, so only assets that would later
            // load as mine configs are copied.
            var fileName = Path.GetFileName(asset?.Location?.Path);
            if (MineCatalog.MineIdFromConfigFileName(fileName) == null) continue;
            try
            {
                // A file already on disk is never overwritten. Each asset has its own try, so one
                // failing asset does not stop the others.
                if (File.Exists(Path.Combine(GamePaths.ModConfig, fileName))) continue;

                var config = asset.ToObject<MineProgressionConfig>();
                if (config == null)
                {
                    _sapi.Logger.Error($"[mine] {fileName} в ассетах не распознан как конфиг шахты.");
                    continue;
                }
                // Writes the parsed object and not the raw asset bytes, so the file is in
                // StoreModConfig's own JSON form.
                _sapi.StoreModConfig(config, fileName);
                _sapi.Logger.Notification($"[mine] Создан ModConfig/{fileName}");
            }
            catch (Exception e)
            {
                _sapi.Logger.Error($"[mine] Не создать ModConfig/{fileName}: {e.Message}");
            }
        }
    }

    private void SaveMineConfig(MineRuntime mine)
    {
        try
        {
            // Rewrites the whole config to the file name derived from the mine id. A failed write
            // is only logged, and the change stays in memory.
            _sapi.StoreModConfig(mine.Config, MineCatalog.ConfigFileName(mine.Id));
        }
        catch (Exception e)
        {
            _sapi.Logger.Error($"[mine] Не сохранить конфиг шахты {mine.Id}: {e.Message}");
        }
    }

    // ===== Команды =====

    private TextCommandResult OnListCommand(TextCommandCallingArgs args)
    {
        // Reports the missing-config error when the catalog has no mines.
        if (_catalog.Mines.Count == 0) return TextCommandResult.Error(ConfigMissingError);

        var lines = _catalog.Mines.Select(mine =>
            $"{mine.Id} · {mine.DisplayName} · {(mine.Enabled ? "включена" : "выключена")}" +
            $" · грейд {mine.CurrentGradeId ?? "-"} · блоков {BlockCount(mine.Id)}");
        return TextCommandResult.Success("Шахты:\n" + string.Join("\n", lines));
    }

    private TextCommandResult OnGradeCommand(TextCommandCallingArgs args)
    {
        if (!TryGetMine(args[0] as string, out var mine, out var error)) return error;

        var gradeId = args[1] as string;
        // SetGrade returning false is reported as a grade missing from this mine.
        if (!mine.SetGrade(gradeId))
            return TextCommandResult.Error($"Грейд \"{gradeId}\" не найден в шахте {mine.Id}.");
        return TextCommandResult.Success($"Шахта {mine.Id}: грейд {gradeId}.");
    }

    private TextCommandResult OnEnableCommand(TextCommandCallingArgs args)
    {
        if (!TryGetMine(args[0] as string, out var mine, out var error)) return error;

        // Flips the flag and does not set it, so calling twice returns the mine to its earlier
        // state. The reply reads the derived Enabled value after saving.
        mine.Config.IsEnable = !mine.Config.IsEnable;
        SaveMineConfig(mine);
        return TextCommandResult.Success(
            $"Шахта {mine.DisplayName} {(mine.Enabled ? "включена" : "выключена")}.");
    }

    private TextCommandResult OnResetCommand(TextCommandCallingArgs args)
    {
        if (!TryGetMine(args[0] as string, out var mine, out var error)) return error;

        // Only blocks in loaded chunks are reset, as the reply tells the admin.
        var count = ResetTimers(mine.Id);
        return TextCommandResult.Success(
            $"Шахта {mine.Id}: сброшено загруженных блоков — {count}. Блоки в незагруженных чанках не трогаем.");
    }

    private TextCommandResult OnReloadCommand(TextCommandCallingArgs args)
    {
        // Rebuilds the catalog from disk and saved states. Block positions are kept, because they
        // are indexed by mine id.
        LoadCatalog();
        // A player caller has an open window refreshed. The console gets only the text reply.
        if (args.Caller.Player is IServerPlayer player) SendAdminState(player, false);
        return TextCommandResult.Success($"Конфиги шахт перечитаны, шахт: {_catalog.Mines.Count}.");
    }

    private TextCommandResult ModifyAddon(TextCommandCallingArgs args, bool add)
    {
        if (!TryGetMine(args[0] as string, out var mine, out var error)) return error;

        var addonId = args[1] as string;
        // An unknown addon is checked for first, so it gives an error, while a valid addon already
        // in the requested state gives a plain success with no change.
        if (mine.GetAddon(addonId) == null)
            return TextCommandResult.Error($"Аддон \"{addonId}\" не найден в шахте {mine.Id}.");

        var changed = add ? mine.AddAddon(addonId) : mine.RemoveAddon(addonId);
        return changed
            ? TextCommandResult.Success($"Шахта {mine.Id}: аддон {addonId} {(add ? "активирован" : "деактивирован")}.")
            : TextCommandResult.Success("Ничего не изменилось.");
    }

    private bool TryGetMine(string mineId, out MineRuntime mine, out TextCommandResult error)
    {
        // On success error is set to null, and callers read it only when false is returned.
        mine = _catalog.Find(mineId);
        if (mine != null) { error = null; return true; }
        error = TextCommandResult.Error($"Шахта \"{mineId}\" не найдена.");
        return false;
    }

    public override void Dispose()
    {
        // Stores state once more on the server, so changes since the last world save are kept. On
        // the client _sapi is null and only the window and model are cleaned up.
        _sapi?.WorldManager.SaveGame.StoreData(StateKey, _states);
        _adminScreen?.TryClose();
        _adminScreen = null;
        _adminModel.Dispose();
        base.Dispose();
    }
}
