/*
 * Builds the ships tab by splitting the ship list into own ships, other players' ships and
 * imperial (rentable) ships, then laying out each group as a heading followed by rows of manifest
 * sheets sized to the available width. One animation controller, started when the state is
 * created, drives a staggered reveal of the sheets. Each sheet carries a status stamp and hanging
 * tags that jump to the shipyard or the journal through the mod system instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Pages;

public class ShipsPage : StatefulWidget
{
    private const float SheetWidth = 500;

    public ShipsPage(AtlasViewData data, IAtlasActions actions) : base(null)
    {
        Data = data;
        Actions = actions;
    }

    public AtlasViewData Data { get; }
    public IAtlasActions Actions { get; }

    public override State CreateState() => new ShipsPageState();

    private class ShipsPageState : State<ShipsPage>
    {
        /// <summary>
        /// Created in InitState and disposed in Dispose, and shared by every sheet's staggered
        /// reveal; Forward is called once, so later rebuilds reuse the running or finished
        /// animation rather than restarting it.
        /// </summary>
        private AnimationController _reveal = null!;

        public override void InitState()
        {
            base.InitState();
            _reveal = new AnimationController(TimeSpan.FromMilliseconds(520), Element.Owner.GetTickerProvider());
            _reveal.Forward();
        }

        public override void Dispose()
        {
            _reveal.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            var ships = Widget.Data.Ships;
            // With no ships the empty state replaces the whole page, so neither the header nor any
            // section is built.
            if (ships.Count == 0)
                return AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-ships-empty"), Lang.Get("belvarex:shiptrading-gui-ships-empty-hint"));

            // Each key serves both as the section heading's text and as its lookup key. The
            // players' filter excludes both flags, but the other two filters test only one flag
            // each, so a ship marked both mine and imperial would appear in both of those
            // sections.
            var sections = new[]
            {
                ("belvarex:shiptrading-gui-ships-section-mine", ships.Where(s => s.IsMine).ToList()),
                ("belvarex:shiptrading-gui-ships-section-players", ships.Where(s => !s.IsMine && !s.IsImperial).ToList()),
                ("belvarex:shiptrading-gui-ships-section-imperial", ships.Where(s => s.IsImperial).ToList())
            };

            return new SingleChildScrollView(new Padding(
                EdgeInsets.Symmetric(16, 12),
                new LayoutBuilder((_, constraints) =>
                {
                    // An unbounded or near-zero maximum width falls back to 1220 so the column
                    // arithmetic in Section always works with a usable positive width.
                    var width = float.IsFinite(constraints.MaxWidth) && constraints.MaxWidth > 1 ? constraints.MaxWidth : 1220f;
                    return new Column(
                        spacing: 12,
                        crossAxisAlignment: CrossAxisAlignment.Stretch,
                        children: BuildHeader(sections, width)
                            .Concat(sections.SelectMany(s => Section(s, width)))
                            .ToList());
                })));
        }

        private List<Widget> BuildHeader((string, List<AtlasShipVm>)[] sections, float width)
        {
            // Relies on the fixed order of the sections array: index 0 is own ships and index 2 is
            // imperial ships. The players' count is never shown in the header.
            var mine = sections[0].Item2.Count;
            var imperial = sections[2].Item2.Count;
            var figures = new List<Widget>();
            // A figure is added only for a non-empty group, and the section's own key is reused
            // with the count as its format argument.
            if (mine > 0)
                figures.Add(AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-ships-section-mine", mine), AtlasUi.Caption));
            if (imperial > 0)
                figures.Add(AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-ships-section-imperial", imperial), AtlasUi.Caption));
            return new List<Widget>(3)
            {
                new AtlasEnter(new Text(Lang.Get("belvarex:shiptrading-gui-tab-ships").ToUpperInvariant(),
                    AtlasUi.Stamped(AtlasUi.Headline, AtlasPalette.BurnishedGold)), rise: 14),
                new Wrap(
                    spacing: 12,
                    runSpacing: 4,
                    children: figures),
                new Container(new BoxStyle
                {
                    Height = 1.5f,
                    Color = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                    CornerRadius = new OpenTK.Mathematics.Vector4(1)
                })
            };
        }

        private IEnumerable<Widget> Section((string Key, List<AtlasShipVm> Ships) section, float width)
        {
            // An empty group yields nothing, not even its heading.
            if (section.Ships.Count == 0) yield break;
            yield return AtlasUi.SectionHeader(Lang.Get(section.Key, section.Ships.Count));
            const float gap = 12;
            // Fits as many 500-wide sheets plus gaps as the width allows, with at least one
            // column. For a width of 1220, (1232)/(512) floors to 2 columns, and each sheet gets
            // (1220-12)/2 = 604, which is capped at 560. For a width of 400 the division floors to
            // 0, so one column of width 400 is used.
            var columns = Math.Max(1, (int)Math.Floor((width + gap) / (SheetWidth + gap)));
            var sheetWidth = Math.Min((width - gap * (columns - 1)) / columns, 560);
            var reveal = 0;
            // Sorts by highest tier first, then by name. The stagger index counts up as ToList
            // runs, so reveal order follows this sort. Because the counter starts at 0 in every
            // section, each section's sheets are staggered from the same starting index.
            var sheets = section.Ships
                .OrderByDescending(s => s.Tier).ThenBy(s => s.Name)
                .Select(ship => AtlasUi.StaggeredReveal(_reveal, reveal++, Sheet(ship))).ToList();
            for (var start = 0; start < sheets.Count; start += columns)
            {
                // Chunks the sheets into rows of up to the column count, so the last row may hold
                // fewer sheets.
                var row = sheets.GetRange(start, Math.Min(columns, sheets.Count - start));
                yield return new Row(gap, children: row.Select(w => (Widget)new Flexible(new SizedBox(sheetWidth, child: w), 1)).ToList());
            }
        }

        private Widget Sheet(AtlasShipVm ship)
        {
            var imperial = ship.IsImperial;
            // Imperial ships always show the imperial status, whatever their Status value. Other
            // ships map InTransit and Damaged to their own texts, and any other value reads as in
            // port.
            var statusText = imperial ? Lang.Get("belvarex:shiptrading-gui-ships-status-imperial")
                : ship.Status switch
                {
                    AtlasShipStatus.InTransit => Lang.Get("belvarex:shiptrading-gui-ships-status-transit"),
                    AtlasShipStatus.Damaged => Lang.Get("belvarex:shiptrading-gui-ships-status-damaged"),
                    _ => Lang.Get("belvarex:shiptrading-gui-ships-status-port")
                };
            // Uses the same precedence as the status text, so the stamp colour always matches the
            // label.
            var stampColor = imperial ? AtlasMaterialsPalette.Iron
                : ship.Status switch
                {
                    AtlasShipStatus.InTransit => AtlasMaterialsPalette.Water,
                    AtlasShipStatus.Damaged => AtlasPalette.FromHex("#8A3A2E"),
                    _ => AtlasPalette.SignalGreen
                };
            var tags = new List<Widget>();
            // Imperial ships get no upgrades tag. For other ships the tag passes the ship id and
            // !IsMine to the shipyard navigation.
            if (!imperial)
                tags.Add(new AtlasHangingTag(Lang.Get("belvarex:shiptrading-gui-ships-upgrades"),
                    () => AtlasGuiModSystem.Instance?.NavigateToShipyard(ship.Id, !ship.IsMine)));
            tags.Add(new AtlasHangingTag(Lang.Get("belvarex:shiptrading-gui-ships-journal"),
                () => AtlasGuiModSystem.Instance?.NavigateToLog(ship.Name)));
            return new AtlasManifestSheet(ship.Name, Meta(ship), statusText.ToUpperInvariant(), stampColor, ship.Hull, ship.Tier, actions: tags);
        }

        /// <summary>
        /// Imperial ships list their rent as "Name ×Quantity" entries joined by commas. Other ships
        /// show their purchased-node count against the shared maximum, plus the owner's name.
        /// </summary>
        private string Meta(AtlasShipVm ship)
            => ship.IsImperial
                ? Lang.Get("belvarex:shiptrading-gui-ships-rent", string.Join(", ", ship.Rent.Select(r => $"{r.Name} ×{r.Quantity}")))
                : Lang.Get("belvarex:shiptrading-gui-ships-nodes", ship.PurchasedNodes.Count, Widget.Data.MaxPurchasedNodes, ship.OwnerName);
    }
}
