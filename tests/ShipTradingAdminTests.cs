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
}
