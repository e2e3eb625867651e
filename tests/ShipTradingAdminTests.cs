using Newtonsoft.Json.Linq;
using Xunit;

namespace belvarex.Tests;

public class ShipTradingAdminTests
{
    [Fact]
    public void ShipTradingNeedsControlServer()
    {
        using var h = new HostRun();
        Assert.Contains(h.Run("/shiptrading status"), l => l.StartsWith("chat to Player: error:") && l.Contains("privilege"));
    }

    [Fact]
    public void GiveDocSetsTheVariantAndRoutes()
    {
        using var h = new HostRun();
        h.Run("role Player admin");
        Assert.Contains(h.Run("/shiptrading givedoc royal"), l => l.StartsWith("chat to Player: error:"));
        h.Run("/shiptrading givedoc merchant grain-run,copper-coast");
        var tip = h.Run("look");
        Assert.Contains("client hud: Merchant trade document", tip);
        Assert.Contains("client hud: Unlocks routes: grain-run, copper-coast", tip);
        Assert.Contains("client hud: Uses left: 10 of 10", tip);
    }

    [Fact]
    public void SeedReloadAndABrokenConfig()
    {
        using var h = new HostRun();
        Assert.True(File.Exists(h.File("ModConfig/shiptrading.json")));
        h.Run("role Player admin");
        Assert.Contains(h.Run("/shiptrading seed"), l => l.StartsWith("chat to Player: Конфиг пересоздан: 22 маршрутов, 8 событий, 2 имперских судов."));
        File.WriteAllText(h.File("ModConfig/shiptrading.json"), "{ \"Routes\": [ broken");
        Assert.Contains(h.Run("/shiptrading reload"), l => l.StartsWith("chat to Player: error: shiptrading.json не перечитан, действует прежний конфиг"));
        Assert.Contains(h.Run("/shiptrading status"), l => l.StartsWith("chat to Player: Судов: 2 (имперских: 2)"));
        h.Restart();
        Assert.True(File.Exists(h.File("ModConfig/shiptrading.json.broken")));
        Assert.StartsWith("{ \"Routes\": [ broken", File.ReadAllText(h.File("ModConfig/shiptrading.json")));
        Assert.Contains(h.Run("role Player admin", "/shiptrading status"), l => l.StartsWith("chat to Player: Судов: 2 (имперских: 2)"));
    }

    [Fact]
    public void StatusAndCurrency()
    {
        using var h = new HostRun();
        h.Run("role Player admin");
        Assert.Contains("chat to Player: Судов: 2 (имперских: 2), заказов: 0, записей журнала: 0.", h.Run("/shiptrading status"));
        var currency = h.Run("/shiptrading currency");
        var text = Assert.Single(currency, l => l.StartsWith("chat to Player: copper: game:gear-rusty (есть в игре)"));
        Assert.Contains("\ngold: game:gear-temporal (есть в игре)", text);
        Assert.Contains("(gold=silver)", text);
    }

    [Fact]
    public void CatalogEditorChangesSavesAndReloads()
    {
        using var h = new HostRun();
        h.Run("role Player admin");
        Assert.Contains("client log [Notification] dialog opened: CatalogAdminScreen", h.Run("/shiptrading catalog"));
        h.Run("click Rice game:grain-rice", "type 7", "click Available", "click Apply");
        var applied = h.Run("gui");
        Assert.Contains("client gui:   label: Updated game:grain-rice (not saved yet).", applied);
        Assert.Contains("client gui:   label: game:grain-rice: price 7, saturation global", applied);
        Assert.Contains("client gui:   label: UNAVAILABLE", applied);
        Assert.Contains("client gui:   label: Catalog saved to shiptrading.json.", h.Run("click Save", "gui"));
        var saved = JObject.Parse(File.ReadAllText(h.File("ModConfig/shiptrading.json")))["Market"]!["Resources"]!["game:grain-rice"]!;
        Assert.Equal(7, (int)saved["BasePrice"]!);
        Assert.False((bool)saved["Available"]!);
        saved["BasePrice"] = 9;
        File.WriteAllText(h.File("ModConfig/shiptrading.json"), saved.Root.ToString());
        var reloaded = h.Run("click Reload", "gui");
        Assert.Contains("client gui:   label: Catalog reloaded from shiptrading.json.", reloaded);
        Assert.Contains("client gui:   label: game:grain-rice: price 9, saturation global", reloaded);
    }

    [Fact]
    public void CurrencyPickedFromTheInventoryIsSaved()
    {
        using var h = new HostRun();
        h.Run("role Player admin", "give game:charcoal 3", "/shiptrading catalog", "click Pick from inventory");
        var picked = h.Run("click Charcoal", "gui");
        Assert.Contains("client gui:   label: Currency set, but denominations share an item: gold=silver. Payouts collapse into fewer denominations.", picked);
        h.Run("click Save");
        var market = JObject.Parse(File.ReadAllText(h.File("ModConfig/shiptrading.json")))["Market"]!;
        Assert.Equal("game:charcoal", (string)market["CurrencyCopper"]!);
        Assert.Contains(h.Run("/shiptrading currency"), l => l.StartsWith("chat to Player: copper: game:charcoal (есть в игре)"));
    }
}
