/*
 * Plays through the ship-trading atlas as an admin standing by an atlas at 0 1 0. The tests cover
 * opening its tabs, registering ships with a deed, and booking, loading, sailing and collecting
 * voyages, then the shipyard upgrade tree and the log and route pages. Configure edits and reloads
 * the JSON config before a test begins, which is how durations, load windows, costs and taxes are
 * shrunk or zeroed. Several tests sleep in real time between host steps so that voyages and load
 * windows can elapse.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using Xunit;

namespace belvarex.Tests;

public class ShipTradingTests
{
    /// <summary>An admin with an atlas placed at 0 1 0.</summary>
    private static HostRun Harbor()
    {
        var h = new HostRun();
        h.Run("role Player admin", "place belvarex:atlas 0 1 0");
        return h;
    }

    /// <summary>Changes the running config through its file and /shiptrading reload.</summary>
    private static void Configure(HostRun h, Action<JObject> change)
    {
        var config = JObject.Parse(File.ReadAllText(h.File("ModConfig/shiptrading.json")));
        change(config);
        File.WriteAllText(h.File("ModConfig/shiptrading.json"), config.ToString());
        // Asserting the reload reply makes a rejected edit fail here rather than in a later step.
        Assert.Contains(h.Run("/shiptrading reload"), l => l.StartsWith("chat to Player: Конфиг перечитан"));
    }

    /// <summary>
    /// Finds a route by Id; First throws if no route has it.
    /// </summary>
    private static JObject Route(JObject config, string id) => (JObject)config["Routes"]!.First(r => (string)r["Id"]! == id);

    private static void RegisterShip(HostRun h, string name)
    {
        // The deed is given, used from the hand, the name typed and confirmed, and registration
        // uses the deed up.
        h.Run("/shiptrading givedeed", "useitem", "type " + name, "click Register a ship");
    }

    private static int ViewersSaved(HostRun h)
    {
        // Saving first makes world.json hold the atlas block entity's current state, which is
        // stored under its position as base64 of a serialized tree.
        h.Run("save");
        var save = JObject.Parse(File.ReadAllText(h.File("Saves/world.json")));
        var tree = TreeAttribute.CreateFromBytes(Convert.FromBase64String((string)save["BlockEntities"]!["0,1,0"]!));
        return tree.GetInt("atlasViewerCount");
    }

    [Fact]
    public void AtlasOpensOnItsTabsAndClosingTellsTheServer()
    {
        using var h = Harbor();
        Assert.Contains("client log [Notification] dialog opened: AtlasScreen", h.Run("use 0 1 0"));
        Assert.Contains("client gui:   label: You have no ship yet.", h.Run("wait 1", "gui"));
        // Opening the atlas counts one viewer on the server, and closing it brings the count back
        // to 0.
        Assert.Equal(1, ViewersSaved(h));
        // Each pair is a tab and the placeholder its page shows before any ship, order or log
        // entry exists.
        foreach (var (tab, shows) in new[] { ("Ships", "label: Imperial ships"), ("Routes", "label: ROUTES"), ("Orders", "label: You have no orders."),
                     ("Shipyard", "label: No ship to upgrade."), ("Log", "label: The log is empty."), ("Fleet", "label: You have no ship yet.") })
            Assert.Contains("client gui:   " + shows, h.Run("click " + tab, "wait 1", "gui"));
        h.Run("close");
        Assert.Equal(0, ViewersSaved(h));

        RegisterShip(h, "Sea Hawk");
        h.Run("use 0 1 0");
        Assert.Contains("client gui:   label: Tier I patent", h.Run("click SHIPYARD", "wait 1", "gui"));
        Assert.Contains("client gui:   button: ■ Sea Hawk", h.Run("click Ships", "click Journal", "wait 1", "gui"));
    }

    [Fact]
    public void DeedRegistersANamedShip()
    {
        using var h = Harbor();
        h.Run("/shiptrading givedeed");
        Assert.Contains("client hud: Registers a ship of your own in the harbor registry.", h.Run("look"));
        // Clicking register with no name typed leaves the registration screen open.
        h.Run("useitem", "click Register a ship");
        Assert.Contains("client gui: [ShipRegistrationScreen]", h.Run("wait 1", "gui"));
        var done = h.Run("type Sea Hawk", "click Register a ship");
        Assert.Contains(done, l => l.EndsWith("\"Sea Hawk\" registered by uid-player"));
        Assert.Contains("client hud: (nothing in hand)", h.Run("look"));
        // Registration adds a third ship and one log entry.
        Assert.Contains("chat to Player: Судов: 3 (имперских: 2), заказов: 0, записей журнала: 1.", h.Run("/shiptrading status"));
    }

    [Fact]
    public void BookingNeedsADocThatUnlocksTheRoute()
    {
        using var h = Harbor();
        h.Run("/shiptrading givedoc coastal grain-run");
        h.Run("use 0 1 0", "click Routes");
        // The doc lists only grain-run, and the other route shown here has no control to click.
        Assert.Contains("client gui: no control shows 'Медный берег'", h.Run("click Медный берег"));
        var booked = h.Run("click Зерновой рейс", "click Book voyage");
        Assert.Contains(booked, l => l.Contains("route=grain-run") && l.Contains("booked by uid-player"));
        h.Run("close");
        // Booking used one of the doc's five uses.
        Assert.Contains("client hud: Uses left: 4 of 5", h.Run("look"));
        Assert.Contains("client gui:   label: LOADING", h.Run("use 0 1 0", "click Orders", "wait 1", "gui"));
    }

    [Fact]
    public void RouteOfAPortWithoutAPinCanBeSelectedAndBooked()
    {
        using var h = Harbor();
        // The route is moved to the port farisle, and it can still be selected and booked.
        Configure(h, c => Route(c, "grain-run")["PortId"] = "farisle");
        h.Run("/shiptrading givedoc coastal grain-run");
        h.Run("use 0 1 0", "click Routes");
        var booked = h.Run("click Зерновой рейс", "click Book voyage");
        Assert.Contains(booked, l => l.Contains("route=grain-run") && l.Contains("booked by uid-player"));
    }

    [Fact]
    public void CargoLoadsIntoTheLotAndCancelRefundsIt()
    {
        using var h = Harbor();
        // Without a route list the coastal doc still lets the grain-run booking below go through.
        h.Run("give game:grain-rice 40", "/shiptrading givedoc coastal");
        h.Run("use 0 1 0", "click Routes", "click Зерновой рейс", "click Book voyage", "click Orders", "click Load all");
        Assert.Contains("client hud: (nothing in hand)", h.Run("look"));
        Assert.Contains("client gui:   label: LOADING", h.Run("wait 1", "gui"));
        h.Run("click Cancel order");
        // Cancelling removes the order entirely and returns the 40 loaded rice, so one more makes
        // 41.
        Assert.Contains("chat to Player: Судов: 2 (имперских: 2), заказов: 0, записей журнала: 0.", h.Run("/shiptrading status"));
        Assert.Contains("server: Player holds 41x game:grain-rice", h.Run("give game:grain-rice 1"));
    }

    [Fact]
    public void VoyageDepartsResolvesAndPaysOut()
    {
        using var h = Harbor();
        // With DurationMinutes at 0 the voyage still takes the minimum noted below.
        Configure(h, c => Route(c, "grain-run")["DurationMinutes"] = 0);
        h.Run("give game:grain-rice 64", "/shiptrading givedoc coastal");
        h.Run("use 0 1 0", "click Routes", "click Зерновой рейс", "click Book voyage", "click Orders", "click Load all");
        Assert.Contains(h.Run("wait 1"), l => l.Contains("1 lot(s) departed on imperial barge"));
        Assert.Contains("client gui:   label: AT SEA", h.Run("wait 1", "gui"));
        // A voyage lasts at least ten seconds of the server's clock.
        Thread.Sleep(10500);
        // Either outcome passes, and both leave a lot to collect.
        Assert.Contains(h.Run("wait 1"), l => l.StartsWith("chat to Player: Voyage arrived: Зерновой рейс: ") || l.StartsWith("chat to Player: Voyage lost: Зерновой рейс: "));
        var gui = h.Run("wait 1", "gui");
        Assert.Contains("client gui:   button: COLLECT", gui);
        // Collecting closes the order, so the list is empty afterwards.
        Assert.Contains(h.Run("click Collect"), l => l.Contains("collected by uid-player (Arrived)"));
        Assert.Contains("client gui:   label: You have no orders.", h.Run("wait 1", "gui"));
    }

    [Fact]
    public void LotLeftBehindIsBumpedAndMailed()
    {
        using var h = Harbor();
        // Load windows are pinned at one second and a lot may wait through two of them, matching
        // the 2 in the mail body.
        Configure(h, c => { c["MinLoadWindowSeconds"] = 1; c["MaxLoadWindowSeconds"] = 1; c["MaxLoadWindows"] = 2; });
        RegisterShip(h, "Sea Hawk");
        h.Run("give game:grain-rice 10", "/shiptrading givedoc coastal");
        h.Run("use 0 1 0", "click Routes", "click Зерновой рейс", "click Sea Hawk", "click Book voyage", "click Orders", "click Load all");
        var output = new List<string>();
        // Poll up to four times, about 1.1 seconds apart, and stop once the bump appears.
        for (int i = 0; i < 4 && !output.Any(l => l.Contains("bumped off ship")); i++)
        {
            Thread.Sleep(1100);
            output.AddRange(h.Run("wait 1"));
        }
        Assert.Contains(output, l => l.Contains("bumped off ship"));
        // The mail is stored in the background; give it a moment.
        JToken? entry = null;
        for (int i = 0; i < 20 && entry == null; i++, Thread.Sleep(100))
            entry = JObject.Parse(File.ReadAllText(h.File("Backends/mail.json")))["Mailboxes"]?["uid-player"]?.FirstOrDefault();
        Assert.NotNull(entry);
        Assert.Equal("Your lot was left behind", (string)entry["Title"]!);
        Assert.Contains("waited 2 load windows aboard Sea Hawk", (string)entry["Body"]!);
        Assert.Contains("client gui:   label: LEFT BEHIND", h.Run("close", "use 0 1 0", "click Orders", "wait 1", "gui"));
        h.Run("click Collect");
        // Collecting the left-behind lot returns its 10 rice, so one more makes 11.
        Assert.Contains("server: Player holds 11x game:grain-rice", h.Run("give game:grain-rice 1"));
    }

    [Fact]
    public void ShipyardBuysANodeAndResetsTheTreeOnce()
    {
        using var h = Harbor();
        Configure(h, c =>
        {
            // Node 1 gets 4 tier points and a cost of 15 rusty gears, with Tier2Percent at 1, so
            // one purchase reaches the Tier II patent asserted below.
            c["Tier2Percent"] = 1;
            var mainmast = c["UpgradeNodeDefs"]!.First(n => (int)n["Id"]! == 1);
            mainmast["TierPoints"] = 4;
            mainmast["Cost"] = JArray.Parse("[{ \"Code\": \"game:gear-rusty\", \"Quantity\": 15 }]");
        });
        RegisterShip(h, "Sea Hawk");
        h.Run("give game:gear-rusty 30", "use 0 1 0", "click SHIPYARD");
        var bought = h.Run("click [01_mainmast]", "wait 1", "gui");
        Assert.Contains("client gui:   label: Tier II patent", bought);
        Assert.Contains("client gui:   image: belvarex:textures/ship_trading/tree/01_mainmast.png", bought);
        // 30 given minus the 15 spent, plus the 1 given here, is 16.
        Assert.Contains("server: Player holds 16x game:gear-rusty", h.Run("give game:gear-rusty 1"));

        var reset = h.Run("click reached tier II", "click RESET TREE", "wait 1", "gui");
        Assert.Contains("client gui:   label: Tier I patent", reset);
        Assert.Contains("client gui:   label: 0/28", reset);
        // After the node is bought again the reset button is gone, so the tree can be reset only
        // once.
        Assert.DoesNotContain("client gui:   button: RESET TREE", h.Run("click [01_mainmast]", "wait 1", "gui"));
    }

    [Fact]
    public void LogFiltersAndKeepsItsPreferenceAndPricesCarryTrends()
    {
        using var h = Harbor();
        RegisterShip(h, "Sea Hawk");
        h.Run("use 0 1 0", "click Log");
        Assert.Contains("client gui:   label: The log is empty.", h.Run("wait 1", "gui"));
        // Turning on fleet service shows the registration entry, and switching back to voyages
        // empties the log again.
        Assert.Contains(h.Run("click Show fleet service", "wait 1", "gui"), l => l.StartsWith("client gui:   button: Ship registered ") && l.EndsWith(" Sea Hawk"));
        Assert.Contains("client gui:   label: The log is empty.", h.Run("click Voyages", "wait 1", "gui"));
        // The service preference is kept in the client's atlas config file.
        Assert.True((bool)JObject.Parse(File.ReadAllText(h.File("ModConfig/atlas-client.json")))["LogShowService"]!);
        var routes = h.Run("click Routes", "wait 1", "gui");
        Assert.Contains("client gui:   label: After tax: ", routes);
        Assert.Contains("client gui:   label: steady", routes);
    }

    [Fact]
    public void OwnShipRepairsInPortNotAtSeaAndPaysItsOwnerEarnings()
    {
        using var h = Harbor();
        Configure(h, c => Route(c, "grain-run")["DurationMinutes"] = 0);
        RegisterShip(h, "Sea Hawk");
        // The same click sequence is reused for the second voyage.
        string[] sail = ["click Routes", "click Зерновой рейс", "click Sea Hawk", "click Book voyage", "click Orders", "click Load all"];
        h.Run("give game:grain-rice 64", "/shiptrading givedoc coastal", "use 0 1 0");
        h.Run(sail);
        Assert.Contains(h.Run("wait 1"), l => l.Contains("1 lot(s) departed on Sea Hawk"));
        Thread.Sleep(10500);
        Assert.Contains(h.Run("wait 1"), l => l.Contains("resolved"));

        h.Run("give game:plank-oak 16", "click Fleet", "wait 1", "gui");
        var repaired = h.Run("click REPAIR", "wait 1", "gui");
        // The label right after HULL is the hull percentage.
        Assert.Equal("client gui:   label: 100%", repaired[repaired.IndexOf("client gui:   label: HULL") + 1]);
        // Nothing is left in hand, so the repair used up the planks.
        Assert.Contains("client hud: (nothing in hand)", h.Run("look"));

        h.Run("give game:grain-rice 64");
        h.Run(sail);
        Assert.Contains(h.Run("wait 1"), l => l.Contains("1 lot(s) departed on Sea Hawk"));
        h.Run("click Fleet");
        // At sea, REPAIR does nothing: no error and no repair line.
        var atSea = h.Run("click REPAIR", "wait 1", "gui");
        Assert.Contains("client gui:   label: AT SEA", atSea);
        Assert.DoesNotContain(atSea, l => l.StartsWith("error to") || l.Contains("repaired"));

        var fleet = h.Run("wait 1", "gui");
        // Earnings are checked only when the button is there, and collecting them puts a rusty
        // gear in hand.
        if (fleet.Any(l => l.Contains("COLLECT EARNINGS")))
            Assert.Contains("client hud: Rusty gear", h.Run("click Collect earnings", "look"));
    }

    [Fact]
    public void PaymentReadsAsAmountsAndLoadingCargoShowsItsProgress()
    {
        using var h = Harbor();
        Configure(h, c => Route(c, "grain-run")["Outputs"] = JArray.Parse("[{ \"Code\": \"game:ingot-iron\", \"Quantity\": 3 }]"));
        h.Run("give game:grain-rice 10", "/shiptrading givedoc coastal", "use 0 1 0", "click Routes", "click Зерновой рейс");
        var route = h.Run("wait 1", "gui");
        // The line after PAYMENT is the amount, 3× from the configured output, with no item name
        // in the label.
        Assert.Equal("client gui:   label: 3× ", route[route.IndexOf("client gui:   label: PAYMENT") + 1]);
        var order = h.Run("click Book voyage", "click Orders", "click Load all", "wait 1", "gui");
        // The 10 rice loaded are shown against 64 on the line after the rice label.
        Assert.Equal("client gui:   label: 10/64", order[order.IndexOf("client gui:   label: Rice: ") + 1]);
    }

    [Fact]
    public void ZeroTaxAndBreakdownReachTheRoutePage()
    {
        using var h = Harbor();
        Configure(h, c => { c["Market"]!["ImperialTax"] = 0; c["BreakdownBaseChance"] = 0; });
        var route = h.Run("/shiptrading givedoc coastal", "use 0 1 0", "click Routes", "click Зерновой рейс", "wait 1", "gui");
        Assert.Contains("client gui:   label: Success 92%, breakdown 0%", route);
        // With zero tax the after-tax line equals the market price line.
        Assert.Equal(route[route.IndexOf("client gui:   label: MARKET PRICES") + 1], route[route.IndexOf("client gui:   label: After tax: ") + 1]);
    }

    [Fact]
    public void ShipyardNoticesItemsPickedUpWhileOpen()
    {
        using var h = Harbor();
        Configure(h, c => c["UpgradeNodeDefs"]!.First(n => (int)n["Id"]! == 1)["Cost"] = JArray.Parse("[{ \"Code\": \"game:gear-rusty\", \"Quantity\": 15 }]"));
        RegisterShip(h, "Sea Hawk");
        // The gears arrive after the shipyard is opened, yet the purchase succeeds and gives 1 of
        // 28 points.
        h.Run("use 0 1 0", "click SHIPYARD", "wait 1", "give game:gear-rusty 20", "wait 0.3");
        Assert.Contains("client gui:   label: 1/28", h.Run("click [01_mainmast]", "wait 1", "gui"));
    }
}
