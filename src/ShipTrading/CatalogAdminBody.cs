/*
 * Shows the server-sent catalog snapshot as a list of trade entries beside an editor for one
 * selected entry, and turns every operator action into a command packet. CatalogAdminBody holds
 * the immutable snapshot, and its state keeps only the selected code, the list scroll position and
 * the entry animation. The selected entry goes to CatalogEntryEditor under a key built from its
 * values, so the editor's text fields are seeded again whenever the entry or its values change.
 * The editor checks the price and saturation locally and sends an Update command only when both
 * pass. Reload and Save are sent directly from the header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

/// <summary>
/// Admin view of the trading catalog. It lists every entry, lets the
/// operator reload or save the catalog, and edits the selected entry.
/// </summary>
internal class CatalogAdminBody : StatefulWidget
{
    public CatalogAdminBody(ICoreClientAPI capi, CatalogAdminStatePacket state)
    {
        Capi = capi;
        Snapshot = state;
    }

    public ICoreClientAPI Capi { get; }

    public CatalogAdminStatePacket Snapshot { get; }

    public override State CreateState() => new CatalogAdminBodyState();

    /// <summary>
    /// Every command goes out on the same named client channel. Nothing here changes Snapshot after
    /// sending, so the screen shows a result only when a new CatalogAdminBody is built with a new
    /// state packet.
    /// </summary>
    internal static void Send(ICoreClientAPI capi, CatalogAdminCommandPacket packet)
        => capi.Network.GetChannel("belvarex-shiptrading").SendPacket(packet);

    /// <summary>
    /// A code without a domain prefix is looked up in the game domain, items first and then blocks.
    /// If neither exists, the raw code is shown, so an unknown code still gets a readable label.
    /// </summary>
    internal static string DisplayName(ICoreClientAPI capi, string code)
    {
        var asset = AssetLocation.Create(code, "game");
        return (capi.World.GetItem(asset) ?? (CollectibleObject?)capi.World.GetBlock(asset))
            is { } collectible
                ? new ItemStack(collectible).GetName()
                : code;
    }

    private sealed class CatalogAdminBodyState : State<CatalogAdminBody>
    {
        /// <summary>
        /// Created in InitState and disposed in Dispose, so it must not be used before the first or
        /// after the last of these.
        /// </summary>
        private ScrollController _listScroll = null!;

        /// <summary>
        /// A 520 ms controller that is played forward once on mount. Its progress drives the
        /// staggered entrance of the list rows.
        /// </summary>
        private AnimationController _reveal = null!;

        /// <summary>
        /// Stored as a code, not an index, and looked up again on every build. If that code is
        /// absent from the current snapshot, the view falls back to the first entry. Null means the
        /// operator has not clicked a row yet.
        /// </summary>
        private string? _selected;

        public override void InitState()
        {
            base.InitState();
            _listScroll = new();
            _reveal = new AnimationController(TimeSpan.FromMilliseconds(520),
                Element.Owner.GetTickerProvider());
            _reveal.Forward();
        }

        public override void Dispose()
        {
            _listScroll.Dispose();
            _reveal.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Linear search for the stored code. With no match or no selection it returns the first
        /// entry, so the result is null only when the catalog is empty. Example: _selected "x" with
        /// entries [a, b] returns a.
        /// </summary>
        private CatalogEntryDto? Selected()
        {
            var entries = Widget.Snapshot.Entries;
            foreach (var entry in entries)
            {
                if (entry.Code == _selected) return entry;
            }
            return entries.Count > 0 ? entries[0] : null;
        }

        /// <summary>
        /// The header and currency section sit above a row where the list and the editor share the
        /// width 3:2. With an empty catalog the editor pane shows the same empty-state text as the
        /// list.
        /// </summary>
        public override Widget Build(BuildContext context)
        {
            var selected = Selected();
            return new Container(
                new BoxStyle { Color = AtlasPalette.NightBase },
                new Padding(EdgeInsets.All(16), new Column(16, MainAxisAlignment.Start,
                    CrossAxisAlignment.Stretch, MainAxisSize.Max, children:
                [
                    BuildHeader(),
                    new CurrencyAdminSection(Widget.Capi, Widget.Snapshot),
                    new Expanded(new Row(16, MainAxisAlignment.Start,
                        CrossAxisAlignment.Stretch, MainAxisSize.Max, children:
                    [
                        new Expanded(BuildList(selected), 3),
                        new Expanded(selected == null
                            ? AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-catalog-empty"))
                            : new CatalogEntryEditor(Widget.Capi, selected,
                                Widget.Snapshot.GlobalSaturationVolume,
                                new ValueKey<string>(EditorKey(selected))), 2),
                    ]), 1),
                ])));
        }

        // A different entry or changed values give a different key,
        // so the editor is rebuilt with fresh text controllers.
        private static string EditorKey(CatalogEntryDto e)
            => string.Create(CultureInfo.InvariantCulture,
                $"{e.Code}|{e.BasePrice}|{e.HasSaturation}|{e.SaturationVolume}|{e.Available}");

        /// <summary>
        /// The global saturation is formatted with "0.##" in the invariant culture: 3 shows as "3",
        /// 12.5 as "12.5" and 1.234 as "1.23". The badge and the card border both follow Dirty:
        /// warning and gold while there are unsaved changes, green once saved.
        /// </summary>
        private Widget BuildHeader()
        {
            var state = Widget.Snapshot;
            var capi = Widget.Capi;
            List<Widget> details =
            [
                new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                    MainAxisSize.Min, children:
                [
                    new Text(Lang.Get("belvarex:shiptrading-catalog-header",
                        state.Entries.Count), AtlasUi.Title),
                    new AtlasBadge(Lang.Get(state.Dirty
                        ? "belvarex:shiptrading-catalog-dirty"
                        : "belvarex:shiptrading-catalog-saved"),
                        state.Dirty ? BadgeTone.Warning : BadgeTone.Good),
                ]),
                new Text(Lang.Get("belvarex:shiptrading-catalog-global-saturation",
                    state.GlobalSaturationVolume.ToString("0.##",
                        CultureInfo.InvariantCulture)), AtlasUi.Caption),
            ];
            // MessageKey is read through Length, so it must be non-null. An empty key means the
            // server has no message to show. Otherwise the message is red or green depending on
            // MessageIsError.
            if (state.MessageKey.Length > 0)
            {
                details.Add(new Text(Lang.Get(state.MessageKey, state.MessageArg),
                    AtlasUi.Caption with
                    {
                        Color = state.MessageIsError
                            ? AtlasPalette.SignalRed
                            : AtlasPalette.SignalGreen,
                        SoftWrap = true,
                        MaxLines = 0,
                    }));
            }

            // Reload is a plain button and is sent on a single press. Save is a hold action
            // enabled only while Dirty, and it shows a reason when there is nothing to save.
            return new AtlasCard(
                new Row(16, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                    MainAxisSize.Max, children:
                [
                    new Expanded(new Column(4, MainAxisAlignment.Start,
                        CrossAxisAlignment.Start, MainAxisSize.Min, children: details), 1),
                    new AtlasActionButton(Lang.Get("belvarex:shiptrading-catalog-reload"), () =>
                        Send(capi, new CatalogAdminCommandPacket
                        { Action = CatalogAdminAction.Reload })),
                    new AtlasHoldAction(Lang.Get("belvarex:shiptrading-catalog-save"), () =>
                        Send(capi, new CatalogAdminCommandPacket
                        { Action = CatalogAdminAction.Save }),
                        enabled: state.Dirty,
                        emphasis: ActionEmphasis.Primary,
                        disabledReason: Lang.Get("belvarex:shiptrading-catalog-save-nothing")),
                ]),
                accent: state.Dirty
                    ? AtlasPalette.BurnishedGold
                    : AtlasPalette.SignalGreen,
                padding: EdgeInsets.Symmetric(12, 16));
        }

        /// <summary>
        /// Builds one card per entry in snapshot order. The row index feeds the staggered reveal,
        /// so rows appear top to bottom.
        /// </summary>
        private Widget BuildList(CatalogEntryDto? selected)
        {
            var entries = Widget.Snapshot.Entries;
            var rows = new List<Widget>(entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // With no selection both sides can be null. In practice selected is null only when
                // there are no entries, so the loop does not run.
                var isSelected = entry.Code == (selected?.Code);
                // Entries without their own volume show a localized label for the global value
                // instead of a number.
                var saturation = entry.HasSaturation
                    ? entry.SaturationVolume.ToString("0.##", CultureInfo.InvariantCulture)
                    : Lang.Get("belvarex:shiptrading-catalog-saturation-global");
                // The unresolved badge comes before the availability badge.
                List<Widget> markers = [];
                if (!entry.Resolved)
                {
                    markers.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-catalog-unresolved"),
                        BadgeTone.Danger));
                }
                markers.Add(new AtlasBadge(Lang.Get(entry.Available
                        ? "belvarex:shiptrading-catalog-available"
                        : "belvarex:shiptrading-catalog-unavailable"),
                    entry.Available ? BadgeTone.Good : BadgeTone.Info));

                // The selected row gets no tap handler, so clicking it again does nothing. Tapping
                // another row sets _selected and rebuilds. The editor then receives a new key, and
                // any unapplied edits are discarded. Unavailable entries are dimmed and given a
                // muted border.
                rows.Add(AtlasUi.StaggeredReveal(_reveal, i, new AtlasCard(
                    new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                        MainAxisSize.Max, children:
                    [
                        new Expanded(new Column(4, MainAxisAlignment.Start,
                            CrossAxisAlignment.Start, MainAxisSize.Min, children:
                        [
                            new Text(DisplayName(Widget.Capi, entry.Code), AtlasUi.Subtitle),
                            new Text(Lang.Get("belvarex:shiptrading-catalog-row",
                                entry.Code, entry.BasePrice, saturation),
                                AtlasUi.Caption),
                        ])),
                        new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                            MainAxisSize.Min, children: markers),
                    ]),
                    isSelected ? null : () => SetState(() => _selected = entry.Code),
                    isSelected
                        ? AtlasPalette.BurnishedGold
                        : entry.Available
                            ? AtlasPalette.SignalGreen
                            : AtlasPalette.VellumMuted,
                    isSelected,
                    dimmed: !entry.Available)));
            }

            // The empty state replaces the scroll view when the catalog has no entries.
            return new Column(12, MainAxisAlignment.Start, CrossAxisAlignment.Stretch,
                MainAxisSize.Max, children:
            [
                AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-catalog-list")),
                new Expanded(rows.Count == 0
                    ? AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-catalog-empty"))
                    : AtlasUi.Scroll(_listScroll, new Column(8, MainAxisAlignment.Start,
                        CrossAxisAlignment.Stretch, MainAxisSize.Min, children: rows))),
            ]);
        }
    }
}

/// <summary>
/// Editor for the values of one catalog entry. Mounted under a key
/// that includes the values, so a reload rebuilds it fresh.
/// </summary>
internal class CatalogEntryEditor : StatefulWidget
{
    /// <summary>
    /// The key is forwarded to the base widget. Because it encodes the entry's values, any change
    /// in them makes a new editor state rather than reusing the old text controllers.
    /// </summary>
    public CatalogEntryEditor(
        ICoreClientAPI capi,
        CatalogEntryDto entry,
        double globalSaturation,
        Key key)
        : base(key)
    {
        Capi = capi;
        Entry = entry;
        GlobalSaturation = globalSaturation;
    }

    public ICoreClientAPI Capi { get; }

    public CatalogEntryDto Entry { get; }

    /// <summary>
    /// Used only to tell the operator which value applies when the saturation field is left empty.
    /// </summary>
    public double GlobalSaturation { get; }

    public override State CreateState() => new CatalogEntryEditorState();

    private sealed class CatalogEntryEditorState : State<CatalogEntryEditor>
    {
        private TextEditingController _price = null!;

        private TextEditingController _saturation = null!;

        private ScrollController _scroll = null!;

        /// <summary>
        /// A local copy of the checkbox. It is sent only when Apply runs, not when the box is
        /// toggled.
        /// </summary>
        private bool _available;

        /// <summary>
        /// The localized message from the last failed Apply. It is cleared when validation passes
        /// and shown above the Apply button.
        /// </summary>
        private string? _error;

        /// <summary>
        /// Fields are seeded once per state. An entry without its own saturation starts with an
        /// empty field, and empty is what Apply reads as "use the global volume".
        /// </summary>
        public override void InitState()
        {
            base.InitState();
            var entry = Widget.Entry;
            _price = new TextEditingController(
                entry.BasePrice.ToString(CultureInfo.InvariantCulture));
            _saturation = new TextEditingController(entry.HasSaturation
                ? entry.SaturationVolume.ToString("0.##", CultureInfo.InvariantCulture)
                : "");
            _scroll = new();
            _available = entry.Available;
        }

        public override void Dispose()
        {
            _price.Dispose();
            _saturation.Dispose();
            _scroll.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Validates both fields, reports the first failure and stops. The packet is sent only when
        /// everything passes.
        /// </summary>
        private void Apply()
        {
            // NumberStyles.None accepts digits only: "-5", " 5" after trimming inner spaces,
            // "1,000" and "1.5" all fail. Values above int.MaxValue fail TryParse, and "0" parses
            // but is rejected by the positive check.
            if (!int.TryParse(_price.Text.Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var price)
                || price <= 0)
            {
                SetState(() => _error = Lang.Get("belvarex:shiptrading-catalog-err-price"));
                return;
            }

            // A comma is treated as the decimal point, so "2,5" becomes "2.5". An empty field
            // means the entry falls back to the global volume.
            var saturationText = _saturation.Text.Trim().Replace(',', '.');
            var hasSaturation = saturationText.Length > 0;
            // Stays 0 and is sent that way when hasSaturation is false.
            double saturation = 0;
            // AllowDecimalPoint rejects signs and exponents. The "> 0" test written as !(x > 0)
            // also rejects NaN, and IsFinite rejects a very long digit string that parses to
            // infinity.
            if (hasSaturation
                && (!double.TryParse(saturationText, NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out saturation)
                    || !(saturation > 0) || !double.IsFinite(saturation)))
            {
                SetState(() => _error =
                    Lang.Get("belvarex:shiptrading-catalog-err-saturation"));
                return;
            }

            // The error is cleared before sending, and the editor does not wait for a reply. The
            // result appears when the server sends a new snapshot.
            SetState(() => _error = null);
            CatalogAdminBody.Send(Widget.Capi, new CatalogAdminCommandPacket
            {
                Action = CatalogAdminAction.Update,
                Code = Widget.Entry.Code,
                BasePrice = price,
                HasSaturation = hasSaturation,
                SaturationVolume = saturation,
                Available = _available,
            });
        }

        /// <summary>
        /// The error line is appended after the fields and before the right-aligned Apply row, so
        /// it sits directly above the button.
        /// </summary>
        public override Widget Build(BuildContext context)
        {
            var entry = Widget.Entry;
            List<Widget> details =
            [
                AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-catalog-edit")),
                new Text(CatalogAdminBody.DisplayName(Widget.Capi, entry.Code),
                    AtlasUi.Title),
                new Text(entry.Code, AtlasUi.Caption),
                new Text(Lang.Get("belvarex:shiptrading-catalog-price"), AtlasUi.Label),
                new TextField(_price),
                new Text(Lang.Get("belvarex:shiptrading-catalog-saturation"), AtlasUi.Label),
                new TextField(_saturation),
                new Text(Lang.Get("belvarex:shiptrading-catalog-saturation-hint",
                        Widget.GlobalSaturation.ToString("0.##",
                            CultureInfo.InvariantCulture)),
                    AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 }),
                new Checkbox(_available, value => SetState(() => _available = value),
                    Lang.Get("belvarex:shiptrading-catalog-available-toggle")),
                new Text(Lang.Get("belvarex:shiptrading-catalog-available-hint"),
                    AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 }),
            ];
            if (_error != null)
            {
                details.Add(new Text(_error, AtlasUi.Caption with
                {
                    Color = AtlasPalette.SignalRed,
                    SoftWrap = true,
                    MaxLines = 0,
                }));
            }
            details.Add(new Row(0, MainAxisAlignment.End, CrossAxisAlignment.Center,
                MainAxisSize.Max, children:
            [
                new AtlasActionButton(Lang.Get("belvarex:shiptrading-catalog-apply"), Apply,
                    emphasis: ActionEmphasis.Primary),
            ]));

            return new AtlasCard(
                AtlasUi.Scroll(_scroll, new Column(8, MainAxisAlignment.Start,
                    CrossAxisAlignment.Stretch, MainAxisSize.Min, children: details)),
                padding: EdgeInsets.All(16));
        }
    }
}
