/*
 * Builds the logbook page: a header with a category selector, an optional ship-name chip and a
 * service toggle, above a scrolling list of log rows. Three pieces of state filter the log in
 * turn: category, ship name, and whether fleet entries of the kinds node, register and reset are
 * shown. The service toggle starts from the client config and writes back to it. The ship filter
 * is read once from the mod system's pending name, which is then cleared. One 600 ms eased
 * animation drives a staggered fade-in of the first eight rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using belvarex.ShipTrading;
using belvarex.ShipWidgets.Atlas.Widgets;

namespace belvarex.ShipWidgets.Atlas.Pages;

/// <summary>
/// The company logbook: every voyage with its loads, stowage, finance and course, filterable.
/// </summary>
public class LogPage : StatefulWidget
{
    /// <summary>
    /// Only rows 0 to 7 are animated; later rows are shown at full opacity straight away.
    /// </summary>
    private const int StaggerCount = 8;

    public LogPage(AtlasViewData data) : base() { Data = data; }
    public AtlasViewData Data { get; }

    public override State CreateState() => new LogPageState();

    private sealed class LogPageState : State<LogPage>
    {
        private AnimationController? _enter;
        private CurvedAnimation? _enterCurved;
        private ShipLogCategory? _filter;
        private bool _showService;
        private string? _shipFilter;

        /// <summary>
        /// A null category means no category filter; the array order is the segment order.
        /// </summary>
        private static readonly (ShipLogCategory?, string)[] Filters =
        {
            (null, "belvarex:shiptrading-gui-log-filter-all"),
            (ShipLogCategory.Voyage, "belvarex:shiptrading-gui-log-filter-voyages"),
            (ShipLogCategory.Fleet, "belvarex:shiptrading-gui-log-filter-fleet"),
        };

        /// <summary>
        /// Fleet kinds counted as routine service, hidden while _showService is false.
        /// </summary>
        private static readonly string[] ServiceKinds = { "node", "register", "reset" };

        public override void InitState()
        {
            base.InitState();
            _showService = AtlasGuiModSystem.Instance?.ClientConfig.LogShowService ?? false;
            _shipFilter = AtlasGuiModSystem.Instance?.PendingLogShipName;
            // Cleared after reading, so the name filters only this page state and a later one
            // starts unfiltered unless a new name is set.
            if (AtlasGuiModSystem.Instance != null) AtlasGuiModSystem.Instance.PendingLogShipName = null;
            _enter = new AnimationController(TimeSpan.FromMilliseconds(600), Element.Owner.GetTickerProvider());
            // Rows read this eased value rather than the controller's linear one.
            _enterCurved = new CurvedAnimation(_enter, Curves.EaseOutCubic);
            _enter.Forward();
        }

        public override void Dispose()
        {
            _enter!.Dispose();
            base.Dispose();
        }

        internal static string FleetKind(AtlasLogEntryVm entry)
        {
            // Only Fleet entries whose route starts with "fleet:" have a kind; others give an
            // empty string, which matches no service kind. "fleet:register:x" gives "register".
            if (entry.Category != ShipLogCategory.Fleet || !entry.RouteName.StartsWith("fleet:", StringComparison.Ordinal)) return "";
            return entry.RouteName.Substring("fleet:".Length).Split(':')[0];
        }

        public override Widget Build(BuildContext context)
        {
            List<AtlasLogEntryVm> log = Widget.Data.Log;
            // A wholly empty log returns only the empty state, without the header, whereas a log
            // emptied by the filters keeps the header so they can be changed.
            if (log.Count == 0)
                return AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-log-empty"),
                    Lang.Get("belvarex:shiptrading-gui-log-empty-hint"));

            var visible = log.Where(e => _filter == null || e.Category == _filter.Value)
                .Where(e => _shipFilter == null || e.ShipName == _shipFilter)
                .Where(e => _showService || e.Category != ShipLogCategory.Fleet || !ServiceKinds.Contains(FleetKind(e)))
                .ToList();

            Widget results;
            if (visible.Count == 0)
            {
                results = AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-log-empty"));
            }
            else
            {
                // AnimatedBuilder rebuilds the column on each tick with the current eased value.
                results = new SingleChildScrollView(child: new AnimatedBuilder(_enter!, _ =>
                {
                    float v = (float)_enterCurved!.Value;
                    return new Column(8, crossAxisAlignment: CrossAxisAlignment.Stretch, mainAxisSize: MainAxisSize.Max, children: visible.Select(
                        (entry, i) => Reveal(new LogRow(entry), v, i)).ToList());
                }));
            }

            return new Column(12, crossAxisAlignment: CrossAxisAlignment.Stretch, mainAxisSize: MainAxisSize.Max, children: new Widget[]
            {
                BuildHeader(),
                new Expanded(new AtlasEnter(results, (_filter, _showService))),
            });
        }

        private Widget BuildHeader()
        {
            return new Row(16, crossAxisAlignment: CrossAxisAlignment.Center, mainAxisSize: MainAxisSize.Max, children: new Widget[]
            {
                new AtlasSegmented<ShipLogCategory?>(
                    Filters.Select(f => (f.Item1, Lang.Get(f.Item2))).ToList(),
                    _filter, value => SetState(() => _filter = value), 76, 28),
                new Expanded(AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-gui-tab-log"), null)),
                _shipFilter != null
                    ? new GestureDetector(new Text("■ " + _shipFilter, AtlasUi.Label.With(l => l.Color = AtlasPalette.BurnishedGold)),
                        _ => SetState(() => _shipFilter = null))
                    : new SizedBox(0, 0),
                new GestureDetector(new Text((_showService ? "■ " : "□ ")
                    + Lang.Get("belvarex:shiptrading-gui-log-show-service"),
                    AtlasUi.Label.With(l => l.Color = AtlasPalette.VellumMuted)), _ =>
                {
                    // The sound and the config save run inside the SetState callback; the save
                    // happens only when the mod system and its config exist.
                    SetState(() =>
                    {
                        _showService = !_showService;
                        AtlasSounds.Play("ui_toggle", 0.22f);
                        AtlasClientConfig? config = AtlasGuiModSystem.Instance?.ClientConfig;
                        if (config != null)
                        {
                            config.LogShowService = _showService;
                            AtlasGuiModSystem.Instance?.SaveClientConfig();
                        }
                    });
                }),
            });
        }

        private static Widget Reveal(Widget row, float v, int index)
        {
            if (index >= StaggerCount) return row;
            // Row i fades over its own eighth of the eased value: at v = 0.3, row 2 gets t =
            // clamp(2.4 - 2) = 0.4, so opacity 0.4 and top padding (1 - 0.4) * 8 = 4.8, while row
            // 3 still has t = 0.
            float t = Math.Clamp(v * StaggerCount - index, 0, 1);
            return new Padding(EdgeInsets.Only(top: (1 - t) * 8),
                new Opacity(t, row));
        }

    }
}
