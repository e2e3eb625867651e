/*
 * Declares the protobuf messages for the catalog and currency editor, and registers the server's
 * /shiptrading admin command tree. Most subcommands read or change state on the
 * ShipTradingModSystem passed to Register. Its Manager may still be null while the registry loads.
 * The catalog subcommand only pushes the editor state to the caller; the client and server then
 * exchange the packet types declared here. The item-giving commands share GiveItem, which drops
 * the stack on the ground when the inventory cannot take it.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace belvarex.ShipTrading;

/// <summary>Клиент просит открыть редактор каталога.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CatalogAdminRequestPacket
{
    public bool OpenScreen;
}

/// <summary>Команда редактора каталога.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CatalogAdminCommandPacket
{
    public CatalogAdminAction Action;
    public string Code = "";
    [System.ComponentModel.DefaultValue(true)]
    public bool Available = true;
    public int BasePrice;
    public bool HasSaturation;
    public double SaturationVolume;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CatalogEntryDto
{
    public string Code = "";
    public bool Resolved;
    [System.ComponentModel.DefaultValue(true)]
    public bool Available = true;
    public int BasePrice;
    public bool HasSaturation;
    public double SaturationVolume;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CurrencySetPacket
{
    public string Denomination = "";
    public string Code = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CurrencyDto
{
    public string Denomination = "";
    public string Code = "";
    public bool Resolved;
    public bool Collapsed;
}

/// <summary>
/// Ответ сервера редактору каталога.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CatalogAdminStatePacket
{
    public bool OpenScreen;
    public double GlobalSaturationVolume;
    public List<CatalogEntryDto> Entries = new();

    public bool Dirty;
    public bool MessageIsError;
    public string MessageKey = "";
    public string MessageArg = "";
    /// <summary>
    /// Currencies is pinned to tag 8, so a field added to this class must not take that tag.
    /// </summary>
    [ProtoMember(8)]
    public List<CurrencyDto> Currencies = new();
}

/// <summary>Админ-команды морской торговли.</summary>
public static class ShipTradingCommands
{
    public static void Register(ICoreServerAPI api, ShipTradingModSystem system)
    {
        var p = api.ChatCommands.Parsers;

        // Every subcommand below inherits the controlserver privilege set on the root command.
        api.ChatCommands.Create("shiptrading")
            .WithDescription("Морская торговля: админ-утилиты")
            .RequiresPrivilege(Privilege.controlserver)

            .BeginSubCommand("givedoc")
                .WithDescription("Выдать торговый лист: /shiptrading givedoc [coastal|merchant|imperial] [routeId,routeId]")
                .WithArgs(p.OptionalWord("variant"), p.OptionalWord("routes"))
                .HandleWith(args => GiveDoc(api, args))
            .EndSubCommand()

            .BeginSubCommand("givedeed")
                .WithDescription("Выдать корабельную грамоту (регистрация судна)")
                .HandleWith(args => GiveItem(api, args, "belvarex:shipdeed", null))
            .EndSubCommand()

            .BeginSubCommand("seed")
                .WithDescription("Перезаписать shiptrading.json тестовым набором данных")
                .HandleWith(a =>
                {
                    // The file is written before the reload. If the reload throws, the test data
                    // is already on disk and only the reload is reported as failed.
                    api.StoreModConfig(DefaultShipTradingConfig.Create(), "shiptrading.json");
                    try { system.ReloadConfig(); }
                    catch (System.Exception ex)
                    { return TextCommandResult.Error("Конфиг записан, но не перечитан: " + ex.Message); }
                    return TextCommandResult.Success(
                        $"Конфиг пересоздан: {system.Config.Routes.Count} маршрутов, {system.Config.Events.Count} событий, {system.Config.ImperialShips.Count} имперских судов.");
                })
            .EndSubCommand()

            .BeginSubCommand("reload")
                .WithDescription("Перечитать ModConfig/shiptrading.json с диска")
                .HandleWith(a =>
                {
                    try { system.ReloadConfig(); }
                    catch (System.Exception ex)
                    { return TextCommandResult.Error("shiptrading.json не перечитан, действует прежний конфиг: " + ex.Message); }
                    return TextCommandResult.Success($"Конфиг перечитан: {system.Config.Routes.Count} маршрутов.");
                })
            .EndSubCommand()

            .BeginSubCommand("setrent")
                .WithDescription("Аренда судна: /shiptrading setrent <имя судна> <код предмета> <кол-во> (0 = бесплатно)")
                .WithArgs(p.Word("ship"), p.Word("itemcode"), p.Int("quantity"))
                .HandleWith(args => SetRent(system, args))
            .EndSubCommand()

            .BeginSubCommand("catalog").WithAlias("admin")
                .WithDescription("Открыть редактор каталога рынка (цены, насыщение, доступность)")
                .HandleWith(args =>
                {
                    // Console and other non-player callers are rejected, because the editor state
                    // is sent to a player.
                    if (args.Caller.Player is not IServerPlayer player)
                        return TextCommandResult.Error("Только для игроков.");
                    system.SendCatalogState(player, true, "", "", false);
                    return TextCommandResult.Success("Редактор каталога открыт.");
                })
            .EndSubCommand()

            .BeginSubCommand("currency")
                .WithDescription("Платёжная валюта: текущие коды номиналов (назначение — в редакторе каталога)")
                .HandleWith(a => CurrencyStatus(system))
            .EndSubCommand()

            .BeginSubCommand("status")
                .WithDescription("Сводка реестра")
                .HandleWith(a =>
                {
                    // Manager is null until the registry loads, so both status and setrent refuse
                    // to run before then.
                    var m = system.Manager;
                    if (m == null)
                        return TextCommandResult.Error("Реестр ещё загружается.");
                    int imperial = m.AllShips.Count(s => s.IsImperial);
                    return TextCommandResult.Success(
                        $"Судов: {m.AllShips.Count} (имперских: {imperial}), " +
                        $"заказов: {m.AllOrders.Count}, записей журнала: {m.AllLogs.Count}.");
                })
            .EndSubCommand();
    }

    /// <summary>Выдача торгового листа выбранного варианта.</summary>
    private static TextCommandResult GiveDoc(ICoreServerAPI api, TextCommandCallingArgs args)
    {
        // A missing variant defaults to imperial. The check that follows rejects any other word
        // before an item code is built from it.
        string variant = args[0] as string ?? "imperial";
        if (variant != "coastal" && variant != "merchant" && variant != "imperial")
            return TextCommandResult.Error("Вариант: coastal | merchant | imperial");

        // The item code becomes belvarex:tradedoc-<variant>. allowedRoutes is added only when a
        // route list was given, and "a, ,b" becomes [a, b] because empty entries are dropped and
        // the rest trimmed.
        return GiveItem(api, args, "belvarex:tradedoc-" + variant, stack =>
        {
            string? routes = args[1] as string;
            if (string.IsNullOrEmpty(routes)) return;
            stack.Attributes["allowedRoutes"] = new StringArrayAttribute(
                routes.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
        });
    }

    private static TextCommandResult GiveItem(
        ICoreServerAPI api, TextCommandCallingArgs args, string code, System.Action<ItemStack>? customize)
    {
        if (args.Caller.Player is not IServerPlayer player)
            return TextCommandResult.Error("Только для игроков.");

        // The game domain applies only to codes without a domain prefix, and every code passed
        // here already carries belvarex:.
        var item = api.World.GetItem(AssetLocation.Create(code, "game"));
        if (item == null)
            return TextCommandResult.Error("Предмет " + code + " не найден.");

        var stack = new ItemStack(item, 1);
        // Customization runs before the hand-over, so the attributes are present whether the stack
        // lands in the inventory or on the ground.
        customize?.Invoke(stack);

        // When the inventory cannot take the stack, it is spawned as an item entity at the
        // player's position.
        if (!player.InventoryManager.TryGiveItemstack(stack, true))
            api.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);

        return TextCommandResult.Success("Выдано: " + stack.GetName());
    }

    private static TextCommandResult CurrencyStatus(ShipTradingModSystem system)
    {
        var currency = system.Config.Market;

        string Row(string name, string code)
        {
            // An empty code reports "not set" without a lookup; otherwise CodeResolves decides
            // whether the item exists in the game.
            if (code.Length == 0) return name + ": не задана";
            return system.CodeResolves(code)
                ? name + ": " + code + " (есть в игре)"
                : name + ": " + code + " (НЕ найден в игре)";
        }

        string rows = Row("copper", currency.CurrencyCopper) + "\n"
                    + Row("silver", currency.CurrencySilver) + "\n"
                    + Row("gold", currency.CurrencyGold);

        // Одинаковые коды у соседних номиналов схлопывают выплату в меньшее число монет.
        var duplicates = currency.CollapsedCurrencyPairs();
        // The warning line is added only when adjacent denominations share a code.
        if (duplicates.Count > 0)
        {
            rows += "\nВНИМАНИЕ: одинаковые коды (" + string.Join(", ", duplicates)
                  + ") — ConvertToCurrency пропускает золото при gold=silver и серебро при silver=copper, выплата схлопнется в меньшее число номиналов.";
        }

        return TextCommandResult.Success(rows + "\nЭти коды определяют монетную сторону выплат и то, к каким выходам маршрутов применяется пошлина (ADR-0016 §4). Назначить монету: /shiptrading catalog → раздел валюты → выбрать предмет из инвентаря.");
    }

    /// <summary>Аренда частного судна.</summary>
    private static TextCommandResult SetRent(ShipTradingModSystem system, TextCommandCallingArgs args)
    {
        var m = system.Manager;
        if (m == null)
            return TextCommandResult.Error("Реестр ещё загружается.");

        string name = (string)args[0];
        string code = (string)args[1];
        int qty = (int)args[2];

        // Only private ships are matched, by name with case ignored. If two ships share a name,
        // the first in AllShips is used.
        var ship = m.AllShips.FirstOrDefault(s =>
            s.IsImperial == false && s.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        if (ship == null)
            return TextCommandResult.Error("Судно «" + name + "» не найдено.");

        // Any quantity of zero or below gives an empty rent list, which the success message
        // reports as free.
        var rent = qty <= 0
            ? new List<StackDef>()
            : new List<StackDef> { new StackDef(code, qty) };

        // Проверка и запись — в ShipTradingManager.SetRent.
        string? error = m.SetRent(ship.OwnerUID, ship.Id, rent);
        // The rent is written under the ship owner's UID. A non-null string from the manager is
        // shown as the error.
        return error != null
            ? TextCommandResult.Error(error)
            : TextCommandResult.Success(qty > 0
                ? $"Аренда «{ship.Name}»: {qty}× {code} за рейс."
                : "«" + ship.Name + "» теперь сдаётся бесплатно.");
    }
}
