/*
 * Sends the whole trading-screen state from server to client as one protobuf-net message, so the
 * client rebuilds its lists and settings from each packet; some fields are numbered implicitly and
 * the rest carry fixed tags.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace belvarex.ShipTrading
{
    /// <summary>
    /// Fields without a ProtoMember attribute get implicit tags from protobuf-net, so renaming,
    /// adding or removing one can shift their numbers; the twelve implicit fields sit below 13,
    /// where explicit tags begin.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class AtlasStatePacket
    {
        public bool OpenScreen;
        public List<RouteDto> Routes = new();
        public List<ShipDto> Ships = new();
        public List<OrderDto> Orders = new();
        /// <summary>
        /// Explicit tags run from 13 to 25, so a new attributed field needs a tag above 25 to keep
        /// the existing layout.
        /// </summary>
        [ProtoMember(13)] public int ActiveOrderCount;
        [ProtoMember(14)] public List<PolicyDefDto> Policies = new();
        [ProtoMember(15)] [System.ComponentModel.DefaultValue(0.1f)] public float BreakdownBaseChance = 0.1f;
        [ProtoMember(16)] public float MinLoadFraction;
        [ProtoMember(17)] public int MaxLoadWindows;
        public bool HasTradeDoc;
        public List<LogDto> Log = new();
        public List<MarketPriceDto> MarketPrices = new();
        [System.ComponentModel.DefaultValue(0.15f)] public float ImperialTax = 0.15f;
        public List<NodeDefDto> UpgradeNodes = new();
        [ProtoMember(18)] public float ContractBonusPercent;
        [ProtoMember(19)] public List<string> TierUpShipIds = new();
        [ProtoMember(20)] public float OwnerSharePercent;
        [ProtoMember(21)] public int PointsForTier2;
        [ProtoMember(22)] public int PointsForTier3;
        [ProtoMember(23)] public float WearFailScale;
        [ProtoMember(24)] public float WearBreakdownScale;
        public float InsuranceCostPercent;
        public int MaxPurchasedNodes;
        [System.ComponentModel.DefaultValue(1)] public int MaxActiveOrders = 1;
        [ProtoMember(25)] public string CurrencyCopper = "";
    }
}
