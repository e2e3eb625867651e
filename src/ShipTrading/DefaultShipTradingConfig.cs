/*
 * Builds the complete default ShipTradingConfig in one call. Create fills the scalar limits and
 * tuning values, the route list, named policies, weighted events, imperial ship offers, per-tier
 * repair costs and the market table, and takes its upgrade nodes from BuildUpgradeTree. Every item
 * stack is written through S, which turns (item code, count) tuples into StackDef lists.
 * BuildUpgradeTree lists 74 nodes through Node, which fills a neutral value for every effect a
 * node does not name. Each node is placed with Q, which turns a branch and grid steps into signed
 * integer coordinates from four constants. Nothing is kept between calls, so every call returns
 * newly built objects.
 */
using System.Collections.Generic;
using System.Linq;

namespace belvarex.ShipTrading;

/// <summary>
/// Only Create is public, and every other member is a private helper for it. The class reads
/// nothing but its own constants and holds no mutable fields, so Create can be called any number of
/// times and each call gives an independent config.
/// </summary>
public static class DefaultShipTradingConfig
{
    /// <summary>
    /// Chooses which quadrant Q places an upgrade node in; Q is the only code that reads it. Each
    /// node passes a Leaf to Q and also passes a specializationGroup string ("rigging", "crew",
    /// "hull", "center") to Node. The two are given separately for every node, so changing one
    /// never changes the other, and a node can be drawn in one quadrant while belonging to another
    /// group.
    /// </summary>
    private enum Leaf
    {
        /// <summary>
        /// Q gives this branch a negative x sign and a positive y sign, so its nodes sit at x below
        /// zero and y above zero.
        /// </summary>
        Rigging,
        /// <summary>
        /// Q gives this branch positive signs on both axes, mirroring Rigging across the y axis.
        /// </summary>
        Crew,
        /// <summary>
        /// Q gives this branch negative signs on both axes, mirroring Rigging across the x axis.
        /// </summary>
        Hull,
        /// <summary>
        /// Q gives this branch a positive x sign and a negative y sign. It is also the discard arm
        /// of Q's switch, so any Leaf value not matched by the other three arms lands in this
        /// quadrant.
        /// </summary>
        Center,
    }

    /// <summary>
    /// The distance from the y axis of a node with d = 0, before the sign is applied. Because it is
    /// above zero and d is never negative in the tree, no node ever sits on or across the y axis;
    /// the smallest |x| used is 130.
    /// </summary>
    private const int RootX = 130;
    /// <summary>
    /// The distance from the x axis at v = 0. It must stay larger than the most negative v times
    /// StepV, or nodes would cross into the neighbouring quadrant. The lowest v used is -2, which
    /// gives 230 - 2 * 78 = 74, still positive. Raising StepV above 115 with RootY unchanged would
    /// make that 0 or less.
    /// </summary>
    private const int RootY = 230;
    /// <summary>
    /// The added x distance per unit of d. The tree uses d from 0 to 5, so |x| runs from 130 to 130
    /// + 5 * 106 = 660. Half steps such as d = 2.5 give 130 + 265 = 395.
    /// </summary>
    private const float StepD = 106f;
    /// <summary>
    /// The added y distance per unit of v. The tree uses v from -2 to 4, so |y| runs from 230 - 156
    /// = 74 up to 230 + 312 = 542.
    /// </summary>
    private const float StepV = 78f;

    /// <summary>
    /// Turns each (type, count) tuple into one StackDef, keeping the order of the arguments.
    /// Repeated item codes are not merged and counts are not checked. A call with no arguments
    /// returns an empty list. Each call builds a new list, so no two routes, nodes or repair tiers
    /// share one list object.
    /// </summary>
    private static List<StackDef> S(params (string type, int count)[] stacks)
    {
        var list = new List<StackDef>();
        // Deconstructing the tuple in the loop header keeps the caller's order, so the first stack
        // written stays first in the list.
        foreach (var (type, count) in stacks)
            list.Add(new StackDef(type, count));
        return list;
    }

    /// <summary>
    /// An expression-bodied method, so every call evaluates the whole initializer again and returns
    /// new lists and dictionaries that are safe to mutate per caller. Every route pays a single
    /// "market:coin" as its only output. The "balanced" policy is created with no values set, so it
    /// carries whatever PolicyDef defaults to, while "cautious" and "risky" change all four
    /// multipliers in opposite directions. Event texts contain {ship} and {route} tokens. Repair
    /// costs have three tiers per part and use "group:" codes. The market's silver and gold
    /// currencies both name the same item code.
    /// </summary>
    public static ShipTradingConfig Create() => new()
    {
        MaxActiveOrdersPerPlayer = 2,
        MaxShipsPerPlayer = 1,
        MaxPurchasedNodes = 28,
        MaxLoadWindowSeconds = 600,
        MinLoadFraction = 0.5f,
        MaxLoadWindows = 2,
        ContractBonusPercent = 25f,
        Tier2Percent = 15f,
        Tier3Percent = 60f,
        BreakdownBaseChance = 0.1f,
        MaxLogEntriesPerPlayer = 30,
        WreckChanceOnFail = 0.01f,
        InsuranceCostPercent = 0.2f,
        OwnerSharePercent = 0.08f,
        HullMinSailable = 0.25f,
        HullWearPerVoyage = 0.06f,
        SailsWearPerVoyage = 0.05f,
        CrewWearPerVoyage = 0.07f,
        BreakdownWearHit = 0.35f,
        WearBreakdownScale = 0.6f,
        WearWreckScale = 0.15f,
        WearLossScale = 0.3f,
        WearFailScale = 0.25f,
        WearDurationScale = 0.5f,
        Routes = new List<RouteDef>
        {
            new() { Id = "grain-run", Name = "Зерновой рейс", Destination = "Порт Св. Катберта", PortId = "stcuthbert", Tier = 0, DurationMinutes = 15, Inputs = S(("game:grain-rice", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.08f },
            new() { Id = "timber-contract", Name = "Лесной контракт", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 0, DurationMinutes = 20, Inputs = S(("game:charcoal", 32), ("game:resin", 16)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.10f },
            new() { Id = "wax-and-honey", Name = "Воск и мёд", Destination = "Порт Св. Катберта", PortId = "stcuthbert", Tier = 1, DurationMinutes = 25, Inputs = S(("game:beeswax", 32)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.12f },
            new() { Id = "copper-coast", Name = "Медный берег", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 1, DurationMinutes = 30, Inputs = S(("game:ingot-copper", 32)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.15f },
            new() { Id = "hide-caravan", Name = "Кожевенный караван", Destination = "Южный Предел", PortId = "southreach", Tier = 1, DurationMinutes = 40, Inputs = S(("game:hide-raw-large", 24), ("game:flaxtwine", 16)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.18f },
            new() { Id = "iron-tribute", Name = "Железная подать", Destination = "Империя", PortId = "empire", Tier = 2, DurationMinutes = 60, Inputs = S(("game:ingot-iron", 48)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.20f },
            new() { Id = "silk-road", Name = "Шёлковый путь", Destination = "Империя", PortId = "empire", Tier = 2, DurationMinutes = 90, Inputs = S(("game:flaxtwine", 128)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.25f },
            new() { Id = "smugglers-run", Name = "Контрабандный рейс", Destination = "Далёкие отмели", PortId = "atlantis", Tier = 1, DurationMinutes = 45, Inputs = S(("game:hide-raw-large", 16)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.30f },
            new() { Id = "hide-trade-threewinds", Name = "Шкурный торг", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 1, DurationMinutes = 25, Inputs = S(("game:hide-ready", 24)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.12f },
            new() { Id = "garden-run-threewinds", Name = "Овощной рейс", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 0, DurationMinutes = 20, Inputs = S(("game:vegetable-carrot", 64), ("game:vegetable-turnip", 64), ("game:vegetable-onion", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.09f },
            new() { Id = "peat-and-brush", Name = "Торф и хворост", Destination = "Южный Предел", PortId = "southreach", Tier = 0, DurationMinutes = 20, Inputs = S(("game:peat-none", 32), ("game:stick", 64), ("game:drygrass", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.10f },
            new() { Id = "pottery-cargo", Name = "Гончарный груз", Destination = "Порт Св. Катберта", PortId = "stcuthbert", Tier = 0, DurationMinutes = 25, Inputs = S(("game:clay-red", 64), ("game:mortar", 64), ("game:rock-chalk", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.10f },
            new() { Id = "dairy-fair", Name = "Сырная ярмарка", Destination = "Южный Предел", PortId = "southreach", Tier = 1, DurationMinutes = 30, Inputs = S(("game:cheese", 4), ("game:fat", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.12f },
            new() { Id = "timber-market-threewinds", Name = "Лесной торг", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 1, DurationMinutes = 30, Inputs = S(("game:charcoal", 64), ("game:plank-oak", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.12f },
            new() { Id = "flax-route", Name = "Льняной путь", Destination = "Порт Св. Катберта", PortId = "stcuthbert", Tier = 1, DurationMinutes = 35, Inputs = S(("game:flaxtwine", 32), ("game:flaxfibers", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.14f },
            new() { Id = "chromite-run", Name = "Хромитовый рейс", Destination = "Южный Предел", PortId = "southreach", Tier = 2, DurationMinutes = 55, Inputs = S(("game:crushed-chromite", 64), ("game:metalbit-chromium", 128)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.22f },
            new() { Id = "acid-freight", Name = "Кислотный груз", Destination = "Гавань Трёх Ветров", PortId = "threewinds", Tier = 2, DurationMinutes = 60, Inputs = S(("game:acid-full-sulfuric", 50), ("game:sulfate-full-chromite", 50)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.24f },
            new() { Id = "steel-contract-empire", Name = "Стальной контракт", Destination = "Империя", PortId = "empire", Tier = 2, DurationMinutes = 75, Inputs = S(("game:ingot-steel", 8), ("game:arrow-steel", 64)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.22f },
            new() { Id = "meteor-caravan-empire", Name = "Метеоритный караван", Destination = "Империя", PortId = "empire", Tier = 2, DurationMinutes = 90, Inputs = S(("game:ingot-meteoriciron", 8), ("game:metalplate-meteoriciron", 8)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.28f },
            new() { Id = "instrument-passage", Name = "Пассаж инструментов", Destination = "Южный Предел", PortId = "southreach", Tier = 3, DurationMinutes = 120, Inputs = S(("game:plumbandsquare", 8), ("game:candle", 32), ("game:cheese", 16)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.28f },
            new() { Id = "gold-convoy", Name = "Золотой конвой", Destination = "Империя", PortId = "empire", Tier = 3, DurationMinutes = 150, Inputs = S(("game:ingot-gold", 8), ("game:ingot-steel", 24)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.30f },
            new() { Id = "meteor-escort", Name = "Эскорт метеоритного железа", Destination = "Далёкие отмели", PortId = "atlantis", Tier = 3, DurationMinutes = 180, Inputs = S(("game:metalplate-meteoriciron", 12), ("game:rope", 16)), Outputs = S(("market:coin", 1)), BaseFailChance = 0.35f },
        },
        Policies = new Dictionary<string, PolicyDef>
        {
            ["cautious"] = new() { FailChanceMult = 0.6f, PayoutMult = 0.85f, BreakdownChanceMult = 0.7f, DurationMult = 1.25f },
            ["balanced"] = new(),
            ["risky"] = new() { FailChanceMult = 1.6f, PayoutMult = 1.35f, BreakdownChanceMult = 1.4f, DurationMult = 0.75f },
        },
        Events = new List<MicroEventDef>
        {
            new() { Id = "storm",      Weight = 1.5f, Title = "Шторм у Разбитых скал", SuccessBody = "«{ship}» попала в шторм на подходе к цели, но капитан увёл судно под прикрытие скал и переждал непогоду. Груз цел, команда вымотана.", FailBody = "Шторм догнал «{ship}» в открытой воде. Корпус дал течь, часть груза смыло за борт, остальное пришлось выбросить, чтобы дойти до берега." },
            new() { Id = "pirates",    Weight = 1.0f, Title = "Паруса на горизонте", SuccessBody = "За «{ship}» увязались пираты, но команда ушла в полосу тумана и оторвалась. Рейс {route} завершён с опозданием, зато без потерь.", FailBody = "Пираты взяли «{ship}» на абордаж у самого порта. Команду отпустили в шлюпке, груз ушёл вместе с кораблём чужим курсом." },
            new() { Id = "fog",        Weight = 1.0f, Title = "Молочный туман", SuccessBody = "Трое суток «{ship}» шла в сплошном тумане по счислению. Штурман не ошибся ни на румб — порт открылся прямо по носу.", FailBody = "В тумане «{ship}» села на неотмеченную мель. Пока стаскивались, прилив подмочил трюм — груз испорчен безвозвратно." },
            new() { Id = "fairwind",   Weight = 1.2f, Title = "Попутный ветер", SuccessBody = "Ровный попутный ветер всю дорогу. Боцман клянётся, что {route} ещё никогда не давался так легко.", FailBody = "Ветер, что казался подарком, перерос в шквал. Мачта выдержала, но сорванный такелаж утянул палубный груз в море." },
            new() { Id = "inspection", Weight = 0.8f, Title = "Портовый досмотр", SuccessBody = "Имперский досмотр в порту назначения: бумаги в порядке, печати целы. Смотритель отметил образцовую укладку груза «{ship}».", FailBody = "Досмотр закончился скверно: смотритель нашёл расхождение в описи и конфисковал часть груза до выяснения. Выяснение не в нашу пользу." },
            new() { Id = "quarrel",    Weight = 0.7f, Title = "Ссора в кубрике", SuccessBody = "Половина команды переругалась ещё на выходе из гавани, но работа мирит: к концу рейса {route} гребли как один.", FailBody = "Ссора в кубрике переросла в поножовщину. Пока наводили порядок, проглядели течь в трюме — часть груза погиб." },
            new() { Id = "serpent",    Weight = 0.4f, Title = "Тень под килем", SuccessBody = "Вахтенный божится, что видел под килем тень длиной с саму «{ship}». Что бы это ни было, оно дало пройти.", FailBody = "Что-то ударило в днище трижды — и ушло. Пробоину заткнули парусиной, но часть груза с трюмом пришлось отдать морю." },
            new() { Id = "doldrums",   Weight = 0.9f, Title = "Мёртвый штиль", SuccessBody = "Неделя штиля вымотала команду сильнее шторма. Дошли на вёслах и упрямстве — {route} закрыт.", FailBody = "Штиль держал «{ship}» посреди моря, пока не кончилась пресная вода. Часть груза пришлось выменять встречному судну за буксир до берега." },
        },
        ImperialShips = new List<ImperialShipDef>
        {
            new() { Name = "Имперский когг «Столп»", Tier = 2, Rent = S(("game:gear-rusty", 10)) },
            new() { Name = "Имперская шхуна «Перо»", Tier = 1, Rent = S(("game:gear-rusty", 5)) },
        },
        UpgradeNodeDefs = BuildUpgradeTree(),
        HullRepairCostPerTier = new List<List<StackDef>>
        {
            S(("group:plank", 16)),
            S(("group:plank", 32)),
            S(("group:plank", 64), ("game:charcoal", 16)),
        },
        SailsRepairCostPerTier = new List<List<StackDef>>
        {
            S(("game:flaxtwine", 8)),
            S(("game:flaxtwine", 16)),
            S(("game:flaxtwine", 32)),
        },
        CrewRepairCostPerTier = new List<List<StackDef>>
        {
            S(("group:food", 8)),
            S(("group:food", 16)),
            S(("group:food", 32)),
        },
        Market = new MarketDef
        {
            HalfLifeHours = 18, SaturationVolume = 512, ImperialTax = 0.15, DemandBonus = 0.25, DemandMaxMult = 2.0, FloorDivisor = 64,
            Resources = new Dictionary<string, MarketResourceDef>
            {
                ["game:ingot-gold"] = new() { BasePrice = 1000 },
                ["game:ingot-steel"] = new() { BasePrice = 800 },
                ["game:metalplate-meteoriciron"] = new() { BasePrice = 400 },
                ["game:ingot-meteoriciron"] = new() { BasePrice = 200 },
                ["game:ingot-tin"] = new() { BasePrice = 200 },
                ["game:ingot-iron"] = new() { BasePrice = 170 },
                ["game:ingot-lead"] = new() { BasePrice = 150 },
                ["game:ingot-bismuth"] = new() { BasePrice = 140 },
                ["game:ingot-zinc"] = new() { BasePrice = 120 },
                ["game:ingot-brass"] = new() { BasePrice = 110 },
                ["game:ingot-copper"] = new() { BasePrice = 100 },
                ["game:metalbit-chromium"] = new() { BasePrice = 12 },
                ["game:metalbit-tin"] = new() { BasePrice = 9 },
                ["game:metalbit-lead"] = new() { BasePrice = 7 },
                ["game:metalbit-copper"] = new() { BasePrice = 4 },
                ["game:sulfate-full-chromite"] = new() { BasePrice = 152 },
                ["game:acid-full-sulfuric"] = new() { BasePrice = 36 },
                ["game:crushed-chromite"] = new() { BasePrice = 37 },
                ["game:ore-borax"] = new() { BasePrice = 15 },
                ["game:ore-bituminouscoal"] = new() { BasePrice = 7 },
                ["game:clearquartz"] = new() { BasePrice = 4 },
                ["game:soil-high-none"] = new() { BasePrice = 208 },
                ["game:clay-red"] = new() { BasePrice = 2 },
                ["game:rock-chalk"] = new() { BasePrice = 1 },
                ["game:mortar"] = new() { BasePrice = 1 },
                ["game:flint"] = new() { BasePrice = 1 },
                ["game:peat-none"] = new() { BasePrice = 2 },
                ["game:compost"] = new() { BasePrice = 8 },
                ["game:candle"] = new() { BasePrice = 99 },
                ["game:arrow-steel"] = new() { BasePrice = 90 },
                ["game:arrow-iron"] = new() { BasePrice = 20 },
                ["game:plumbandsquare"] = new() { BasePrice = 37 },
                ["game:rope"] = new() { BasePrice = 38 },
                ["game:flaxtwine"] = new() { BasePrice = 35 },
                ["game:flaxfibers"] = new() { BasePrice = 9 },
                ["game:dye-white"] = new() { BasePrice = 4 },
                ["game:leather-normal-plain"] = new() { BasePrice = 41 },
                ["game:hide-raw-large"] = new() { BasePrice = 90 },
                ["game:charcoal"] = new() { BasePrice = 10 },
                ["game:stick"] = new() { BasePrice = 1 },
                ["game:cheese"] = new() { BasePrice = 64 },
                ["game:beeswax"] = new() { BasePrice = 30 },
                ["game:resin"] = new() { BasePrice = 20 },
                ["game:fat"] = new() { BasePrice = 12 },
                ["game:oilportion-olive"] = new() { BasePrice = 6 },
                ["game:vegetable-cabbage"] = new() { BasePrice = 10 },
                ["game:pickledvegetable-bellpepper"] = new() { BasePrice = 4 },
                ["game:vegetable-carrot"] = new() { BasePrice = 3 },
                ["game:vegetable-onion"] = new() { BasePrice = 3 },
                ["game:vegetable-turnip"] = new() { BasePrice = 3 },
                ["game:grain-rice"] = new() { BasePrice = 4 },
                ["game:grain-spelt"] = new() { BasePrice = 3 },
                ["game:grain-rye"] = new() { BasePrice = 2 },
                ["game:grain-amaranth"] = new() { BasePrice = 2 },
                ["game:grain-flax"] = new() { BasePrice = 1 },
                ["game:legume-soybean"] = new() { BasePrice = 2 },
                ["game:brineportion"] = new() { BasePrice = 1 },
                ["game:vinegarportion"] = new() { BasePrice = 1 },
                ["game:feather"] = new() { BasePrice = 1 },
                ["game:drygrass"] = new() { BasePrice = 2 },
                ["game:clay"] = new() { BasePrice = 50 },
                ["game:hide-ready"] = new() { BasePrice = 20 },
                ["game:cattail"] = new() { BasePrice = 3 },
                ["game:coal"] = new() { BasePrice = 3 },
                ["game:horsetail"] = new() { BasePrice = 2 },
                ["game:plank-oak"] = new() { BasePrice = 1 },
            },
            CurrencyCopper = "game:gear-rusty",
            CurrencySilver = "game:gear-temporal",
            CurrencyGold = "game:gear-temporal",
        },
    };

    /// <summary>
    /// Places one upgrade node. d counts steps outward along x and v counts steps along y, both
    /// starting from the root offsets. The offsets are added before the quadrant sign is applied,
    /// so a negative v moves a node toward the x axis rather than across it. Example:
    /// Q(Leaf.Rigging, 1, 1) gives x = -(130 + 106) = -236 and y = 230 + 78 = 308. Q(Leaf.Rigging,
    /// 2.5, -1) gives x = -(130 + 265) = -395 and y = 230 - 78 = 152.
    /// </summary>
    private static NodePosition Q(Leaf leaf, float d, float v)
    {
        // Picks the sign pair for the branch. The final arm is a discard, so Center and any
        // unlisted value share (1, -1).
        var (sx, sy) = leaf switch
        {
            Leaf.Rigging => (-1, 1),
            Leaf.Crew => (1, 1),
            Leaf.Hull => (-1, -1),
            _ => (1, -1),
        };
        // Multiplies the signed sum and casts to int, which truncates toward zero. Every d and v
        // the tree uses is a whole number or a half, and 106 and 78 are even, so every product is
        // already whole and nothing is lost. A d like 0.3 would give 130 + 31.8 = 161.8, and the
        // cast would cut it to 161 (or -161).
        return new NodePosition((int)(sx * (RootX + d * StepD)), (int)(sy * (RootY + v * StepV)));
    }

    /// <summary>
    /// Returns the full upgrade tree as one flat list of 74 nodes, ids 1 to 74, in id order. The
    /// roots 1, 11, 21 and 31 have no prerequisites. Other nodes list prerequisite ids that may
    /// belong to another branch: 7 needs 26 from hull, 13 needs 4 from rigging, 25 needs 12 from
    /// crew, and 33 needs 44 and 68. A prerequisite can also appear later in the list than the node
    /// needing it (7 before 26). The list order therefore does not follow the dependency order.
    /// </summary>
    private static List<UpgradeNodeDef> BuildUpgradeTree()
    {
        // Built fresh on every call, so the tree that Create stores is never shared between two
        // configs.
        var nodes = new List<UpgradeNodeDef>();

        // Connections and prerequisites are separate lists and do not always match. Node 45
        // connects to 10 but requires 2, node 52 connects to 36 but requires 12, and node 59
        // connects to 30 but requires 25. The specialization nodes 10, 20 and 30 each require five
        // nodes of their own branch. The keystones 9, 19, 29 and 33 require 5 voyages, as does the
        // non-keystone 70. Several nodes reuse the same icon file, for example 3 and 45. Create
        // caps purchases at MaxPurchasedNodes = 28, well under the 74 listed.
        nodes.AddRange(new[]
        {
            Node(1, "rigging-mainmast", "01_mainmast.png", tierPoints: 0, cost: S(("game:gear-rusty", 15), ("game:flaxtwine", 12)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 0f, 0f),
                durationMult: 0.97f),
            Node(2, "rigging-foremast", "02_foremast.png", tierPoints: 0, cost: S(("game:gear-rusty", 20), ("game:flaxtwine", 16)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 1f, 1f), connections: new[] { 1 }, prereqs: new[] { 1 },
                failDelta: 0.01f, durationMult: 0.97f),
            Node(3, "rigging-royal", "03_royal_sail.png", tierPoints: 1, cost: S(("game:gear-rusty", 35), ("game:flaxtwine", 28)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 1f, -1f), connections: new[] { 1 }, prereqs: new[] { 1 },
                durationMult: 0.97f, conditionLossMult: 1.06f),
            Node(4, "rigging-topsail", "04_topsail.png", tierPoints: 0, cost: S(("game:gear-rusty", 25), ("game:flaxtwine", 20)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 2f, 1f), connections: new[] { 2 }, prereqs: new[] { 2 },
                failDelta: 0.01f, durationMult: 0.97f),
            Node(5, "rigging-studding", "05_studding_sail.png", tierPoints: 1, cost: S(("game:gear-rusty", 30), ("game:flaxtwine", 24)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 2.5f, -1f), connections: new[] { 3 }, prereqs: new[] { 3 },
                durationMult: 0.97f, conditionLossMult: 1.06f),
            Node(6, "rigging-spinnaker", "06_spinnaker.png", tierPoints: 1, cost: S(("game:gear-rusty", 60), ("game:flaxtwine", 40)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 3f, 1f), connections: new[] { 4 }, prereqs: new[] { 4 },
                failDelta: 0.02f, durationMult: 0.96f),
            Node(7, "rigging-storm-sails", "07_storm_sail.png", tierPoints: 1, cost: S(("game:gear-rusty", 70), ("game:flaxtwine", 48)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 4f, -1f), connections: new[] { 5 }, prereqs: new[] { 5, 26 },
                failDelta: -0.02f, repairCostMult: 1.1f),
            Node(8, "rigging-running-rigging", "11_running_rigging.png", tierPoints: 1, cost: S(("game:gear-rusty", 80), ("game:flaxtwine", 56)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 4f, 1f), connections: new[] { 6 }, prereqs: new[] { 6 },
                durationMult: 0.96f, conditionLossMult: 1.1f),
            Node(9, "rigging-flying-dutchman", "15_ghost_ship.png", tierPoints: 2, cost: S(("game:gear-rusty", 200), ("game:flaxtwine", 128), ("game:gear-temporal", 2)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 5f, 0f), connections: new[] { 8, 7 }, prereqs: new[] { 8, 7 }, requiredVoyages: 5,
                durationMult: 0.85f, conditionLossMult: 1.25f, minFailFloor: 0.25f, keystone: true),
            Node(10, "spec-rigger", "09_rope_coil.png", tierPoints: 1, cost: S(("game:gear-rusty", 80), ("game:flaxtwine", 40)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 1.5f, 2f), connections: new[] { 4 }, prereqs: new[] { 1, 2, 4, 3, 5 },
                failDelta: 0.04f, durationMult: 0.93f, specialization: true),

            Node(11, "crew-quarters", "28_bunk.png", tierPoints: 0, cost: S(("game:gear-rusty", 18)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 0f, 0f),
                failDelta: -0.02f),
            Node(12, "crew-rations", "29_barrel.png", tierPoints: 0, cost: S(("game:gear-rusty", 22)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 1f, 1f), connections: new[] { 11 }, prereqs: new[] { 11 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(13, "crew-navigator", "32_sextant.png", tierPoints: 1, cost: S(("game:gear-rusty", 30)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 1f, -1f), connections: new[] { 11 }, prereqs: new[] { 11, 4 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(14, "crew-lookout", "33_spyglass.png", tierPoints: 1, cost: S(("game:gear-rusty", 26)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 2f, 1f), connections: new[] { 12 }, prereqs: new[] { 12 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(15, "crew-boatswain", "34_boatswain_whistle.png", tierPoints: 1, cost: S(("game:gear-rusty", 34)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 2.5f, -1f), connections: new[] { 13 }, prereqs: new[] { 13 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(16, "crew-gunners", "35_cannon.png", tierPoints: 1, cost: S(("game:gear-rusty", 55)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 3f, 1f), connections: new[] { 14 }, prereqs: new[] { 14 },
                failDelta: -0.03f, payoutMult: 0.97f),
            Node(17, "crew-surgeon", "37_medic_bag.png", tierPoints: 1, cost: S(("game:gear-rusty", 65)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 4f, -1f), connections: new[] { 15 }, prereqs: new[] { 15 },
                failDelta: -0.03f, payoutMult: 0.97f),
            Node(18, "crew-purser", "38_coin_ledger.png", tierPoints: 1, cost: S(("game:gear-rusty", 75)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 4f, 1f), connections: new[] { 16 }, prereqs: new[] { 16 },
                failDelta: -0.03f, payoutMult: 0.97f),
            Node(19, "crew-mercenaries", "36_cutlass.png", tierPoints: 2, cost: S(("game:gear-rusty", 180), ("game:gear-temporal", 2)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 5f, 0f), connections: new[] { 18, 17 }, prereqs: new[] { 18, 17 }, requiredVoyages: 5,
                payoutMult: 1.18f, disableCrewFailReduction: true, keystone: true),
            Node(20, "spec-boatswain", "39_rope_bundle.png", tierPoints: 1, cost: S(("game:gear-rusty", 90)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 3f, -2f), connections: new[] { 15 }, prereqs: new[] { 11, 12, 14, 13, 15 },
                failDelta: -0.04f, payoutMult: 0.96f, repairCostMult: 0.8f, specialization: true),

            Node(21, "hull-plating", "19_hull_plating.png", tierPoints: 0, cost: S(("game:gear-rusty", 15), ("game:ingot-copper", 6)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 0f, 0f),
                breakdownDelta: -0.02f),
            Node(22, "hull-frames", "18_hull_ribs.png", tierPoints: 0, cost: S(("game:gear-rusty", 20), ("game:ingot-copper", 8)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 1f, 1f), connections: new[] { 21 }, prereqs: new[] { 21 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(23, "hull-bracing", "45_stringers.png", tierPoints: 1, cost: S(("game:gear-rusty", 30), ("game:ingot-copper", 12)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 1f, -1f), connections: new[] { 21 }, prereqs: new[] { 21 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(24, "hull-caulking", "22_caulking.png", tierPoints: 0, cost: S(("game:gear-rusty", 25), ("game:ingot-copper", 10)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2f, 1f), connections: new[] { 22 }, prereqs: new[] { 22 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(25, "hull-cargo-hold", "24_cargo_hold.png", tierPoints: 1, cost: S(("game:gear-rusty", 35), ("game:ingot-copper", 14)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2.5f, -1f), connections: new[] { 23 }, prereqs: new[] { 23, 12 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(26, "hull-reinforced", "26_bulwark_shield.png", tierPoints: 1, cost: S(("game:gear-rusty", 60), ("game:ingot-copper", 24)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 3f, 1f), connections: new[] { 24 }, prereqs: new[] { 24 },
                breakdownDelta: -0.02f, durationMult: 1.03f, repairCostMult: 0.9f),
            Node(27, "hull-tempered", "23_tempered_plate.png", tierPoints: 1, cost: S(("game:gear-rusty", 70), ("game:ingot-copper", 28)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 4f, -1f), connections: new[] { 25 }, prereqs: new[] { 25 },
                durationMult: 1.03f, repairCostMult: 0.85f),
            Node(28, "hull-bilge", "25_bilge_pump.png", tierPoints: 1, cost: S(("game:gear-rusty", 80), ("game:ingot-copper", 32)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 4f, 1f), connections: new[] { 26 }, prereqs: new[] { 26 },
                durationMult: 1.04f, conditionLossMult: 0.85f),
            Node(29, "hull-indestructible", "16_anchor.png", tierPoints: 2, cost: S(("game:gear-rusty", 200), ("game:ingot-copper", 64), ("game:gear-temporal", 2)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 5f, 0f), connections: new[] { 28, 27 }, prereqs: new[] { 28, 27 }, requiredVoyages: 5,
                durationMult: 1.15f, repairCostMult: 2f, keystone: true, disableBreakdown: true),
            Node(30, "spec-master-builder", "27_builder_square.png", tierPoints: 1, cost: S(("game:gear-rusty", 80), ("game:ingot-copper", 24)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2.5f, 2f), connections: new[] { 24 }, prereqs: new[] { 21, 22, 24, 23, 25 },
                durationMult: 1.08f, conditionLossMult: 0.7f, repairCostMult: 0.8f, specialization: true),

            Node(31, "center-chart-room", "40_compass_rose.png", tierPoints: 1, cost: S(("game:gear-rusty", 40)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 1f, -1f),
                repairCostMult: 0.97f),
            Node(32, "center-ship-mascot", "44_figurehead.png", tierPoints: 1, cost: S(("game:gear-rusty", 50)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 3f, -1f), connections: new[] { 31 }, prereqs: new[] { 31 },
                payoutMult: 1.02f, repairCostMult: 1.08f),
            Node(33, "center-ships-bell", "43_ships_bell.png", tierPoints: 2, cost: S(("game:gear-rusty", 120), ("game:gear-temporal", 3)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 4f, 0f), connections: new[] { 32 }, prereqs: new[] { 32, 44, 68 }, requiredVoyages: 5,
                durationMult: 1.8f, repairCostMult: 1.3f, extraParallelOrders: 1, keystone: true),

            Node(34, "rigging-blocks", "10_block_tackle.png", tierPoints: 1, cost: S(("game:gear-rusty", 55), ("game:flaxtwine", 40)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 3.5f, 2f), connections: new[] { 6 }, prereqs: new[] { 6 },
                durationMult: 1.03f, repairCostMult: 0.85f),
            Node(35, "rigging-moonraker", "08_moonraker.png", tierPoints: 1, cost: S(("game:gear-rusty", 60), ("game:flaxtwine", 48)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 2.5f, 2f), connections: new[] { 6 }, prereqs: new[] { 6 },
                failDelta: 0.02f, durationMult: 0.96f),
            Node(36, "crew-cook", "30_ladle_pot.png", tierPoints: 0, cost: S(("game:gear-rusty", 22)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 1f, 2f), connections: new[] { 12 }, prereqs: new[] { 12 },
                payoutMult: 0.99f, conditionLossMult: 0.95f),
            Node(37, "crew-steward", "31_steward_tray.png", tierPoints: 1, cost: S(("game:gear-rusty", 28)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 2f, 2f), connections: new[] { 36 }, prereqs: new[] { 36 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(38, "crew-chaplin", "14_pennant.png", tierPoints: 1, cost: S(("game:gear-rusty", 55)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 3f, 2f), connections: new[] { 37 }, prereqs: new[] { 37 },
                failDelta: -0.03f, payoutMult: 0.97f),
            Node(39, "hull-keel", "17_keel.png", tierPoints: 0, cost: S(("game:gear-rusty", 18), ("game:ingot-copper", 6)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 1f, -2f), connections: new[] { 23 }, prereqs: new[] { 23 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(40, "hull-double-plank", "20_double_plank.png", tierPoints: 1, cost: S(("game:gear-rusty", 45), ("game:ingot-copper", 18)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2f, -2f), connections: new[] { 39 }, prereqs: new[] { 39 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(41, "hull-iron-strake", "21_iron_strake.png", tierPoints: 1, cost: S(("game:gear-rusty", 55), ("game:ingot-copper", 22)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 3f, -2f), connections: new[] { 40 }, prereqs: new[] { 40 },
                durationMult: 1.03f, repairCostMult: 0.85f),
            Node(42, "center-astrolabe", "41_astrolabe.png", tierPoints: 1, cost: S(("game:gear-rusty", 35)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 1f, 1f), connections: new[] { 31 }, prereqs: new[] { 31 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(43, "center-signal-flags", "13_signal_flags.png", tierPoints: 1, cost: S(("game:gear-rusty", 40)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 2f, 1f), connections: new[] { 42 }, prereqs: new[] { 42 },
                durationMult: 1.02f, repairCostMult: 0.9f),
            Node(44, "center-captains-table", "42_chart_table.png", tierPoints: 1, cost: S(("game:gear-rusty", 70)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 3f, 1f), connections: new[] { 43 }, prereqs: new[] { 43 },
                payoutMult: 1.03f, repairCostMult: 1.12f),

            Node(45, "rigging-dispatch-sails", "03_royal_sail.png", tierPoints: 0, cost: S(("game:flaxtwine", 32)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 1f, 3f), connections: new[] { 10 }, prereqs: new[] { 2 },
                failDelta: 0.02f, durationMult: 0.97f),
            Node(46, "rigging-relay-watch", "04_topsail.png", tierPoints: 0, cost: S(("game:flaxtwine", 40)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 2f, 3f), connections: new[] { 45 }, prereqs: new[] { 45 },
                durationMult: 0.97f, conditionLossMult: 1.08f),
            Node(47, "rigging-night-courier", "08_moonraker.png", tierPoints: 1, cost: S(("game:flaxtwine", 48)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 3f, 3f), connections: new[] { 46 }, prereqs: new[] { 46 },
                failDelta: 0.03f, durationMult: 0.95f),
            Node(48, "rigging-spare-lines", "09_rope_coil.png", tierPoints: 1, cost: S(("game:flaxtwine", 40), ("game:resin", 8)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 4f, 3f), connections: new[] { 47 }, prereqs: new[] { 47 },
                durationMult: 1.03f, repairCostMult: 0.85f),
            Node(49, "rigging-express-mail", "06_spinnaker.png", tierPoints: 1, cost: S(("game:flaxtwine", 64)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 5f, 3f), connections: new[] { 48 }, prereqs: new[] { 48 },
                failDelta: 0.04f, durationMult: 0.92f, conditionLossMult: 1.15f),
            Node(50, "rigging-trimmed-freighter", "10_block_tackle.png", tierPoints: 1, cost: S(("game:flaxtwine", 48), ("game:plank-oak", 24)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 2f, 4f), connections: new[] { 46 }, prereqs: new[] { 46 },
                durationMult: 0.95f, conditionLossMult: 1.12f),
            Node(51, "rigging-cargo-stays", "11_running_rigging.png", tierPoints: 1, cost: S(("game:flaxtwine", 56)),
                specializationGroup: "rigging",
                position: Q(Leaf.Rigging, 4f, 4f), connections: new[] { 48, 50 }, prereqs: new[] { 50, 48 },
                failDelta: 0.03f, durationMult: 0.94f, repairCostMult: 1.1f),

            Node(52, "crew-drills", "34_boatswain_whistle.png", tierPoints: 0, cost: S(("game:grain-rice", 32)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 1f, 3f), connections: new[] { 36 }, prereqs: new[] { 12 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(53, "crew-double-watch", "33_spyglass.png", tierPoints: 0, cost: S(("game:grain-rice", 40)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 2f, 3f), connections: new[] { 52 }, prereqs: new[] { 52 },
                failDelta: -0.02f, payoutMult: 0.98f),
            Node(54, "crew-weather-reader", "32_sextant.png", tierPoints: 1, cost: S(("game:grain-rice", 48)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 3f, 3f), connections: new[] { 53 }, prereqs: new[] { 53 },
                failDelta: -0.03f, payoutMult: 0.97f),
            Node(55, "crew-rescue-drill", "37_medic_bag.png", tierPoints: 1, cost: S(("game:grain-rice", 56)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 4f, 3f), connections: new[] { 54 }, prereqs: new[] { 54 },
                breakdownDelta: -0.03f, payoutMult: 0.98f),
            Node(56, "crew-safe-conduct", "14_pennant.png", tierPoints: 1, cost: S(("game:grain-rice", 64)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 5f, 3f), connections: new[] { 55 }, prereqs: new[] { 55 },
                failDelta: -0.04f, payoutMult: 0.96f),
            Node(57, "crew-cargo-inspection", "38_coin_ledger.png", tierPoints: 1, cost: S(("game:grain-rice", 48), ("game:flaxtwine", 24)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 2f, 4f), connections: new[] { 53 }, prereqs: new[] { 53 },
                failDelta: -0.02f, payoutMult: 0.98f, conditionLossMult: 0.9f),
            Node(58, "crew-secured-stowage", "39_rope_bundle.png", tierPoints: 1, cost: S(("game:grain-rice", 64), ("game:flaxtwine", 32)),
                specializationGroup: "crew",
                position: Q(Leaf.Crew, 4f, 4f), connections: new[] { 55, 57 }, prereqs: new[] { 57, 55 },
                failDelta: -0.02f, payoutMult: 0.98f, repairCostMult: 0.85f),

            Node(59, "hull-freight-deck", "24_cargo_hold.png", tierPoints: 0, cost: S(("game:plank-oak", 64), ("game:flaxtwine", 32)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 1f, 3f), connections: new[] { 30 }, prereqs: new[] { 25 }, holdLots: 1,
                durationMult: 2f, conditionLossMult: 1.2f),
            Node(60, "hull-load-bracing", "45_stringers.png", tierPoints: 0, cost: S(("game:plank-oak", 48), ("game:ingot-copper", 12)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2f, 3f), connections: new[] { 59 }, prereqs: new[] { 59 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(61, "hull-deep-freight", "20_double_plank.png", tierPoints: 1, cost: S(("game:plank-oak", 96), ("game:flaxtwine", 48)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 3f, 3f), connections: new[] { 60 }, prereqs: new[] { 60 }, holdLots: 1,
                failDelta: 0.03f, durationMult: 1.5f, conditionLossMult: 1.2f),
            Node(62, "hull-dunnage", "17_keel.png", tierPoints: 1, cost: S(("game:plank-oak", 56)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 4f, 3f), connections: new[] { 61 }, prereqs: new[] { 61 },
                durationMult: 1.02f, conditionLossMult: 0.9f),
            Node(63, "hull-cargo-bulkheads", "19_hull_plating.png", tierPoints: 1, cost: S(("game:plank-oak", 64), ("game:ingot-copper", 16)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 5f, 3f), connections: new[] { 62 }, prereqs: new[] { 62 },
                breakdownDelta: -0.04f, durationMult: 1.04f),
            Node(64, "hull-service-hatches", "25_bilge_pump.png", tierPoints: 1, cost: S(("game:plank-oak", 48), ("game:resin", 16)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 2f, 4f), connections: new[] { 60 }, prereqs: new[] { 60 },
                durationMult: 1.03f, repairCostMult: 0.85f),
            Node(65, "hull-reserve-timber", "22_caulking.png", tierPoints: 1, cost: S(("game:plank-oak", 64), ("game:resin", 24)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 4f, 4f), connections: new[] { 62, 64 }, prereqs: new[] { 62, 64 },
                durationMult: 1.03f, repairCostMult: 0.85f),

            Node(66, "center-private-contract", "38_coin_ledger.png", tierPoints: 0, cost: S(("game:gear-rusty", 40)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 1f, 3f), connections: new[] { 42 }, prereqs: new[] { 42 },
                failDelta: 0.02f, payoutMult: 1.03f, repairCostMult: 1.1f),
            Node(67, "center-hazard-pay", "36_cutlass.png", tierPoints: 0, cost: S(("game:gear-rusty", 48)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 2f, 3f), connections: new[] { 66 }, prereqs: new[] { 66 },
                failDelta: 0.02f, payoutMult: 1.03f, repairCostMult: 1.1f),
            Node(68, "center-unsealed-manifest", "42_chart_table.png", tierPoints: 1, cost: S(("game:gear-rusty", 56)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 3f, 3f), connections: new[] { 67 }, prereqs: new[] { 67 },
                failDelta: 0.02f, payoutMult: 1.04f, conditionLossMult: 1.15f),
            Node(69, "center-privateer-colors", "13_signal_flags.png", tierPoints: 1, cost: S(("game:gear-rusty", 64)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 4f, 3f), connections: new[] { 68 }, prereqs: new[] { 68 },
                failDelta: 0.02f, payoutMult: 1.04f, repairCostMult: 1.15f),
            Node(70, "center-letter-of-marque", "14_pennant.png", tierPoints: 1, cost: S(("game:gear-rusty", 72)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 5f, 3f), connections: new[] { 69 }, prereqs: new[] { 69 }, requiredVoyages: 5,
                durationMult: 1.08f, payoutMult: 1.1f, repairCostMult: 1.3f, minFailFloor: 0.3f),
            Node(71, "center-surplus-stores", "29_barrel.png", tierPoints: 1, cost: S(("game:plank-oak", 48), ("game:resin", 16)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 2f, 4f), connections: new[] { 67 }, prereqs: new[] { 67 },
                payoutMult: 0.97f, conditionLossMult: 0.85f),
            Node(72, "center-dock-contract", "27_builder_square.png", tierPoints: 1, cost: S(("game:gear-rusty", 64), ("game:plank-oak", 64)),
                specializationGroup: "center",
                position: Q(Leaf.Center, 4f, 4f), connections: new[] { 69, 71 }, prereqs: new[] { 69, 71 },
                payoutMult: 0.97f, repairCostMult: 0.8f),

            Node(73, "hull-hold-beams", "24_cargo_hold.png", tierPoints: 1, cost: S(("game:plank-oak", 80), ("game:ingot-copper", 24)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 4f, -2f), connections: new[] { 41 }, prereqs: new[] { 41 }, holdLots: 1,
                failDelta: 0.03f, conditionLossMult: 1.1f),
            Node(74, "hull-tween-deck", "20_double_plank.png", tierPoints: 1, cost: S(("game:plank-oak", 96), ("game:ingot-copper", 32), ("game:resin", 16)),
                specializationGroup: "hull",
                position: Q(Leaf.Hull, 5f, -2f), connections: new[] { 73 }, prereqs: new[] { 73 }, holdLots: 1,
                failDelta: 0.05f, conditionLossMult: 1.12f),
        });

        // The list holds exactly the nodes added above, because nothing is removed or reordered
        // after AddRange.
        return nodes;
    }

    /// <summary>
    /// Builds one UpgradeNodeDef from named arguments. Every effect a call does not name keeps a
    /// neutral value: deltas and floors 0, multipliers 1, flags false, counts 0, so a node only
    /// changes what it names. Null connection or prerequisite arrays become new empty lists, and
    /// given arrays are copied with ToList, so no node ever holds a null list. Example: Node(11,
    /// ...) with only failDelta: -0.02f gets FailChanceDelta -0.02, empty Connections and
    /// Prerequisites, and every multiplier at 1. Position stays null only when no position is
    /// passed; the tree always passes one.
    /// </summary>
    private static UpgradeNodeDef Node(
        int id, string codename, string iconPath, int tierPoints, List<StackDef> cost,
        string specializationGroup = "", NodePosition? position = null,
        int[]? connections = null, int[]? prereqs = null, int requiredVoyages = 0,
        float failDelta = 0f, float breakdownDelta = 0f, float durationMult = 1f, float payoutMult = 1f,
        float repairCostMult = 1f, float conditionLossMult = 1f, float rentIncomeMult = 1f, float minFailFloor = 0f,
        bool disableBreakdown = false, bool disableCrewFailReduction = false, int extraParallelOrders = 0, bool keystone = false, bool specialization = false, int holdLots = 0) => new()
    {
        Id = id, Codename = codename, IconPath = iconPath, SpecializationGroup = specializationGroup, TierPoints = tierPoints, Cost = cost,
        Position = position,
        Connections = connections is not null ? connections.ToList() : new List<int>(),
        RequiredVoyages = requiredVoyages,
        Prerequisites = prereqs is not null ? prereqs.ToList() : new List<int>(),
        Keystone = keystone,
        Specialization = specialization,
        FailChanceDelta = failDelta,
        BreakdownChanceDelta = breakdownDelta,
        DurationMultiplier = durationMult,
        PayoutMultiplier = payoutMult,
        RepairCostMultiplier = repairCostMult,
        ConditionLossMultiplier = conditionLossMult,
        RentIncomeMultiplier = rentIncomeMult,
        MinFailChanceFloor = minFailFloor,
        DisableBreakdown = disableBreakdown,
        DisableCrewFailReduction = disableCrewFailReduction,
        ExtraParallelOrders = extraParallelOrders,
        HoldLots = holdLots,
    };
}
