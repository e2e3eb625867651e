/*
 * Shows one card per trade denomination from the admin state snapshot. Tapping a card's pick
 * button swaps the list for a picker of the item codes in the player's hotbar and backpack. The
 * state's _pickingFor field chooses between the two views, and tapping a held item sends its code
 * to the server and returns to the list. HeldStacks gathers the inventory stacks, GroupHeld merges
 * them per code, and BuildPicker turns each merged row into a tappable card.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Rendering;
using Gui.Widgets.Gestures;
using Gui.Widgets.Inventory;
using Gui.Core.Layout;
using belvarex.ShipWidgets.Atlas;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace belvarex.ShipTrading;

/// <summary>
/// The catalog editor's trade-currency section: each denomination is shown as the currency's
/// item with its name, and can be picked from what the admin holds right now.
/// </summary>
public class CurrencyAdminSection : StatefulWidget
{
    public CurrencyAdminSection(ICoreClientAPI capi, CatalogAdminStatePacket state) : base()
    {
        Capi = capi;
        Snapshot = state;
    }

    public ICoreClientAPI Capi { get; }
    /// <summary>
    /// The snapshot is only read here; picking a currency sends a packet but leaves this object as
    /// it was, so the rows keep showing the code it holds.
    /// </summary>
    public CatalogAdminStatePacket Snapshot { get; }

    public override State CreateState() => new CurrencyAdminSectionState();

    /// <summary>
    /// Sums held stacks of the same code into one row per code, ordered by code — kept apart
    /// from the State so it needs no client.
    /// </summary>
    public static List<(string Code, int Held)> GroupHeld(IEnumerable<(string Code, int Size)> stacks)
    {
        // Stacks with an empty code or a size of zero or less are dropped before grouping.
        // Grouping and sorting both use ordinal comparison, so codes that differ only in case stay
        // separate rows. Example: (a,3), (b,1), (a,2) gives (a,5), (b,1).
        return stacks
            .Where(s => s.Code.Length > 0 && s.Size > 0)
            .GroupBy(s => s.Code, System.StringComparer.Ordinal)
            .Select(g => (g.Key, g.Sum(s => s.Size)))
            .OrderBy(t => t.Key, System.StringComparer.Ordinal)
            .ToList();
    }

    private class CurrencyAdminSectionState : State<CurrencyAdminSection>
    {
        /// <summary>
        /// Null while the denomination list is shown; otherwise it holds the denomination whose
        /// picker is open.
        /// </summary>
        private string? _pickingFor;
        /// <summary>
        /// Created in InitState and disposed in Dispose, so the picker's scroll position survives
        /// rebuilds while the state lives.
        /// </summary>
        private ScrollController _pickScroll = null!;

        public override void InitState()
        {
            base.InitState();
            _pickScroll = new ScrollController();
        }

        public override void Dispose()
        {
            _pickScroll.Dispose();
            base.Dispose();
        }

        private List<(string Code, ItemStack Stack, int Held)> HeldStacks()
        {
            // With no player yet, an empty list is returned and the picker shows its empty state.
            IPlayerInventoryManager? manager = Widget.Capi.World.Player?.InventoryManager;
            if (manager == null)
            {
                return new List<(string, ItemStack, int)>();
            }

            Dictionary<string, ItemStack> sample = new Dictionary<string, ItemStack>(System.StringComparer.Ordinal);
            Dictionary<string, int> counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Only the hotbar and the backpack inventory are scanned; either may be absent and is
            // then skipped.
            IInventory?[] inventories = { manager.GetHotbarInventory(), manager.GetOwnInventory(GlobalConstants.backpackInvClassName) };
            foreach (IInventory? inv in inventories)
            {
                if (inv == null)
                {
                    continue;
                }
                foreach (ItemSlot? slot in inv)
                {
                    ItemStack? stack = slot?.Itemstack;
                    string? code = stack?.Collectible?.Code?.ToString();
                    if (stack == null || string.IsNullOrEmpty(code))
                    {
                        continue;
                    }
                    // The first stack seen for a code supplies the icon and name the picker shows;
                    // later stacks only add to the count.
                    sample.TryAdd(code, stack);
                    counts[code] = counts.GetValueOrDefault(code) + stack.StackSize;
                }
            }

            // Every code in counts also has a sample, so the lookup by code can't miss. GroupHeld
            // drops codes whose total is zero and orders the rows by code.
            return GroupHeld(counts.Select(kv => (kv.Key, kv.Value))).Select(row => (row.Code, sample[row.Code], row.Held)).ToList();
        }

        private void Pick(string denomination, string code)
        {
            // The server receives the denomination and the item code on the mod's channel, and the
            // picker closes at once without waiting for a reply.
            Widget.Capi.Network
                .GetChannel("belvarex-shiptrading")
                .SendPacket(new CurrencySetPacket { Denomination = denomination, Code = code });
            SetState(() => _pickingFor = null);
        }

        public override Widget Build(BuildContext context)
        {
            List<Widget> body = new List<Widget> { AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-currency-section")) };
            // The picker replaces the whole denomination list rather than sitting beside it; the
            // tax hint is added in both views.
            if (_pickingFor != null)
            {
                body.Add(BuildPicker(_pickingFor));
            }
            else
            {
                foreach (CurrencyDto currency in Widget.Snapshot.Currencies)
                {
                    body.Add(BuildRow(currency));
                }
            }

            body.Add(new Text(Lang.Get("belvarex:shiptrading-currency-tax-hint"), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 }));
            return new Column(8.0f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, body);
        }

        private static string DenominationName(string denomination)
        {
            return Lang.Get("belvarex:shiptrading-currency-" + denomination);
        }

        private Widget BuildRow(CurrencyDto currency)
        {
            List<Widget> warnings = new List<Widget>();
            // An unset currency gets only the not-set badge. The unresolved and collapsed badges
            // are checked only once a code is set, and both may show together.
            if (currency.Code.Length == 0)
            {
                warnings.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-currency-not-set"), BadgeTone.Info));
            }
            else
            {
                if (!currency.Resolved)
                {
                    warnings.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-catalog-unresolved"), BadgeTone.Danger));
                }

                if (currency.Collapsed)
                {
                    warnings.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-currency-collapsed"), BadgeTone.Warning));
                }
            }

            // The denomination column has a fixed width of 64, so names line up across cards, and
            // an unset code shows a dash as its name. The pick button stores this card's
            // denomination, so the next build shows the picker for it.
            Row card = new Row(12.0f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, new Widget[]
            {
                new SizedBox(width: 64, child: new Text(DenominationName(currency.Denomination), AtlasUi.Subtitle)),
                new Expanded(new Column(0.0f, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, new Widget[]
                {
                    new Text(currency.Code.Length > 0 ? CatalogAdminBody.DisplayName(Widget.Capi, currency.Code) : "—", AtlasUi.Label),
                    new Text(currency.Code, AtlasUi.Caption)
                })),
                new Row(8.0f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, warnings),
                new AtlasActionButton(Lang.Get("belvarex:shiptrading-currency-pick"), () => SetState(() => _pickingFor = currency.Denomination), emphasis: ActionEmphasis.Ghost)
            });
            return new AtlasCard(card, padding: EdgeInsets.Symmetric(8.0f, 12.0f));
        }

        private Widget BuildPicker(string denomination)
        {
            Row header = new Row(8.0f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, new Widget[]
            {
                new Expanded(new Text(Lang.Get("belvarex:shiptrading-currency-picker-title", DenominationName(denomination)), AtlasUi.Label with { SoftWrap = true, MaxLines = 0 })),
                new AtlasActionButton(Lang.Get("belvarex:shiptrading-currency-picker-close"), () => SetState(() => _pickingFor = null), emphasis: ActionEmphasis.Ghost)
            });
            // Read again on every build, so the list reflects the inventory as of the latest
            // rebuild, not as of when the picker opened.
            List<(string Code, ItemStack Stack, int Held)> held = HeldStacks();
            if (held.Count == 0)
            {
                return new Column(8.0f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
                {
                    header,
                    AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-currency-picker-empty"))
                });
            }

            List<Widget> rows = held.Select(row =>
            {
                // The code is copied into a local so each card's tap handler sends its own row's
                // code.
                string code = row.Code;
                return (Widget)new AtlasCard(
                    new Row(12.0f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, new Widget[]
                    {
                        new ItemStackDisplay(row.Stack, width: 30, height: 30),
                        new Expanded(new Column(0.0f, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, new Widget[]
                        {
                            new Text(row.Stack.GetName(), AtlasUi.Label),
                            new Text($"{code} · ×{row.Held}", AtlasUi.Caption)
                        }))
                    }),
                    onTap: () => Pick(denomination, code),
                    padding: EdgeInsets.Symmetric(8.0f, 12.0f));
            }).ToList();
            // The list sits in a box 220 high and scrolls with the shared controller when the rows
            // are taller than that.
            return new Column(8.0f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
            {
                header,
                new SizedBox(height: 220, child: AtlasUi.Scroll(_pickScroll, new Column(4.0f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, rows)))
            });
        }
    }
}
