/*
 * Builds the mail page from the model's snapshot, showing either the inbox list or one open mail's
 * detail, and rebuilds whenever the model notifies. InitState creates two scroll controllers and
 * the row reveal animation, subscribes to the model and asks Widget.System for state; Dispose
 * undoes this. Build picks loading, empty, detail or list, and _openMailId is the only local
 * state: OpenMail sets it (marking unread mail read) and the back link clears it. Claims go
 * straight to Widget.System, and any refused result comes back as Model.LastRefusal in the header.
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
using Gui.Widgets.Gestures;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.Mail;

/// <summary>
///     The mail page. Inbox rows and the open mail are plain built subtrees of one
///     State owning its one mutable concern: which mail is open. It reads the
///     projected <see cref="MailModel" />; the system is called for state
///     requests, reads and claims.
/// </summary>
public class MailPageState : State<MailPage> {
    // Which mail is open: null = the inbox list, set = that mail's detail.
    private string? _openMailId;

    /// <summary>
    /// Two controllers, so the inbox keeps its scroll position while a mail is open; OpenMail
    /// resets only the detail one. Both are null! until InitState assigns them.
    /// </summary>
    private ScrollController _listScroll = null!;
    private ScrollController _detailScroll = null!;

    /// <summary>
    /// One controller shared by every inbox row; each row offsets its entrance by its index, and
    /// InitState plays it forward once.
    /// </summary>
    private AnimationController _reveal = null!;

    private MailModel Model => Widget.System.Model;

    public override void InitState() {
        base.InitState();
        _listScroll = new ScrollController();
        _detailScroll = new ScrollController();
        // The ticker comes from the mounted element's owner, so this must run in InitState after
        // base.InitState, not in a field initializer.
        _reveal = new AnimationController(TimeSpan.FromMilliseconds(620),
            Element.Owner.GetTickerProvider());
        _reveal.Forward();

        // Subscribing before RequestState means a model update caused by the request still reaches
        // OnModelChanged and triggers a rebuild.
        Model.AddListener(OnModelChanged);
        Widget.System.RequestState();
    }

    public override void Dispose() {
        // The listener is removed first, so a late model notification cannot call SetState on a
        // disposed state.
        Model.RemoveListener(OnModelChanged);
        _reveal.Dispose();
        _listScroll.Dispose();
        _detailScroll.Dispose();
        base.Dispose();
    }

    private void OnModelChanged() {
        // The empty callback only marks the state dirty; all mail data is read from Model during
        // Build, so nothing local needs updating.
        SetState(static () => { });
    }

    public override Widget Build(BuildContext context) {
        // A null snapshot means no state has arrived yet since RequestState, which is different
        // from an inbox with zero entries.
        if (Model.Snapshot == null) {
            return AtlasUi.EmptyState(Lang.Get("belvarex:mail-loading"), Lang.Get("belvarex:mail-loading-hint"));
        }

        IReadOnlyList<MailEntryPacket> entries = Model.Entries;
        if (entries.Count == 0) {
            return AtlasUi.EmptyState(Lang.Get("belvarex:mail-empty"), Lang.Get("belvarex:mail-empty-hint"));
        }

        // An open mail takes priority over the list, but only while its id is still among the
        // current entries.
        if (_openMailId != null) {
            MailEntryPacket? open = entries.FirstOrDefault(e => e.Id == _openMailId);
            if (open != null) {
                return new AtlasEnter(BuildDetail(open), _openMailId, 12f, true);
            }

            // This is assigned without SetState because this same Build goes on to return the
            // list; the next rebuild then starts from the inbox.
            _openMailId = null; // stale id (mail revoked). Fall back to the list.
        }

        return BuildList(entries);
    }

    // ---- inbox ----------------------------------------------------------

    private Widget BuildList(IReadOnlyList<MailEntryPacket> entries) {
        // Index i staggers the reveal: the first row gets 0, the third gets 2, and so on.
        var rows = new List<Widget>(entries.Count);
        for (var i = 0; i < entries.Count; i++) {
            rows.Add(AtlasUi.StaggeredReveal(_reveal, i, BuildRow(entries[i])));
        }

        // Only the rows sit inside the Expanded scroll area; the header stays fixed above them.
        return new Column(12f, mainAxisSize: MainAxisSize.Max, children: new Widget[] {
            BuildHeader(),
            new Expanded(
                AtlasUi.Scroll(_listScroll,
                    new Padding(EdgeInsets.Only(0f, 8f, 12f, 16f),
                        new Column(8f, children: rows)))),
        });
    }

    /// <summary>
    /// Headline, the unread/refusal counts on a wrapping line, and the gold
    /// rule under the header. The refusal caption surfaces the last refused
    /// mutation.
    /// </summary>
    private Widget BuildHeader() {
        // The unread count is always shown, even when it is zero; the refusal caption appears only
        // while Model.LastRefusal holds a value.
        var counts = new List<Widget>();
        counts.Add(new Text(Lang.Get("belvarex:mail-unread", Model.Unread), AtlasUi.Caption));
        if (Model.LastRefusal is { } refusal) {
            TextStyle danger = AtlasUi.Caption;
            danger.Color = AtlasPalette.SignalRed;
            counts.Add(new Text(Lang.Get(RefusalKey(refusal)), danger));
        }

        return new Column(8f, children: new Widget[] {
            new Text(Lang.Get("belvarex:mail-title"), AtlasUi.Headline),
            new Wrap(spacing: 16f, runSpacing: 4f, children: counts),
            new Container(new BoxStyle { Height = 1f, Color = AtlasPalette.BurnishedGold.WithAlpha(0.35f) }),
        });
    }

    private Widget BuildRow(MailEntryPacket entry) {
        // The packet stores the state as an int; any value outside the enum falls through to the
        // default arms of the switches below.
        var state = (MailEntryState)entry.State;
        bool unread = state == MailEntryState.Unread;
        // Expired / Revoked rows are history: muted so the live mail carries the page.
        bool muted = state is MailEntryState.Expired or MailEntryState.Revoked;

        TextStyle titleStyle = AtlasUi.Title;
        // Only unread mail keeps the Title weight; read, claimed, expired and revoked titles drop
        // to normal.
        if (!unread) {
            titleStyle.Weight = FontWeight.Regular;
        }

        var texts = new List<Widget>();
        texts.Add(new Text(entry.Title, titleStyle with {
            FontSize = 16f,
            Color = unread ? AtlasPalette.GoldBright : AtlasPalette.Vellum,
            SoftWrap = true,
            MaxLines = 2,
            Overflow = TextOverflow.Ellipsis,
        }));
        texts.Add(BuildMeta(entry));
        // BuildAttachRow returns null for an empty attachment, so mail without coins or items gets
        // no third line.
        if (BuildAttachRow(entry.Attachment) is { } attach) {
            texts.Add(attach);
        }

        // A gold dot leads an unread mail; other rows stay flat.
        var rowParts = new List<Widget>();
        if (unread) {
            rowParts.Add(new Padding(EdgeInsets.Only(0f, 5f, 0f, 0f),
                new Container(new BoxStyle {
                    Width = 8f,
                    Height = 8f,
                    Color = AtlasPalette.GoldBright,
                    CornerRadius = new Vector4(4f),
                })));
        }

        rowParts.Add(new Expanded(new Column(4f, children: texts)));
        Widget row = new Row(8f, crossAxisAlignment: CrossAxisAlignment.Start, mainAxisSize: MainAxisSize.Max,
            children: rowParts);

        // The whole card opens the mail; the closure captures this build's entry, which is enough
        // because OpenMail needs only its Id and State.
        Action open = () => OpenMail(entry);
        // Read, Expired, Revoked and any unknown state all share the muted accent; only Unread and
        // Claimed are colored.
        Vector4 accent = state switch {
            MailEntryState.Unread => AtlasPalette.GoldBright,
            MailEntryState.Claimed => AtlasPalette.SignalGreen,
            _ => AtlasPalette.VellumMuted,
        };
        // Only Expired and Revoked rows are muted; Read and Claimed rows render at full strength.
        return new AtlasCard(row, open, accent, dimmed: muted, padding: EdgeInsets.All(8f));
    }

    private Widget BuildMeta(MailEntryPacket entry) {
        var state = (MailEntryState)entry.State;
        var parts = new List<Widget> {
            new AtlasBadge(Lang.Get(StateKey(state)), StateTone(state)),
        };
        if (!string.IsNullOrWhiteSpace(entry.Sender)) {
            parts.Add(new Text(entry.Sender!, AtlasUi.Caption));
        }

        // FormatDate gives no date for a non-positive timestamp, but the Text is still added to
        // the wrap.
        parts.Add(new Text(FormatDate(entry.CreatedAtUnix), AtlasUi.Caption));
        if (entry.Broadcast) {
            parts.Add(new AtlasBadge(Lang.Get("belvarex:mail-broadcast"), BadgeTone.Info));
        }

        // An expiry of zero or less means the mail never expires, so no countdown is shown.
        if (entry.ExpiresAtUnix > 0) {
            // The expiry turns red either from the server state or from this client's clock, so it
            // turns red once the time passes even before the state says Expired, but only on the
            // next rebuild.
            bool expired = state == MailEntryState.Expired || IsExpired(entry.ExpiresAtUnix);
            parts.Add(new Text("⏳ " + FormatExpiry(entry.ExpiresAtUnix), AtlasUi.Caption with {
                Color = expired ? AtlasPalette.SignalRed : AtlasPalette.VellumMuted,
            }));
        }

        return new Wrap(spacing: 12f, runSpacing: 4f, children: parts);
    }

    /// <summary>The attached coins + item stacks row; null when the mail has none.</summary>
    private Widget? BuildAttachRow(MailAttachmentPacket attachment) {
        if (attachment.IsEmpty) {
            return null;
        }

        var items = new List<Widget>();
        // Coins appear only when positive; items are listed in packet order after them.
        if (attachment.Coins > 0) {
            items.Add(new Row(4f, crossAxisAlignment: CrossAxisAlignment.Center, children: new Widget[] {
                new Image("belvarex", "textures/splinter-of-spark.png", width: 18f, height: 18f, blendMode: SKBlendMode.Modulate),
                new Text($"{attachment.Coins}", AtlasUi.Label with {
                    Color = AtlasPalette.BurnishedGold, Weight = FontWeight.Bold,
                }),
            }));
        }

        foreach (MailItemPacket item in attachment.Items) {
            // An item whose asset can't be resolved keeps its row but shows a placeholder icon
            // instead of the stack.
            ItemStack? stack = ResolveStack(item);
            items.Add(new Row(4f, crossAxisAlignment: CrossAxisAlignment.Center, children: new Widget[] {
                stack == null
                    ? new Icon("belvarex", "textures/icons/circle-dot.svg", size: 16f, color: AtlasPalette.VellumMuted)
                    : new ItemStackDisplay(stack, width: 22f, height: 22f),
                new Text("×" + item.Quantity, AtlasUi.Caption with { Color = AtlasPalette.Vellum }),
            }));
        }

        return new Wrap(spacing: 12f, runSpacing: 4f, children: items);
    }

    private Widget BuildDetail(MailEntryPacket entry) {
        var body = new List<Widget> {
            new Text(entry.Body, AtlasUi.Body with { SoftWrap = true, MaxLines = 0 }),
        };
        if (BuildAttachPanel(entry.Attachment) is { } panel) {
            body.Add(panel);
        }

        // Back link, title, meta, rule and footer stay fixed; only the body and attachment panel
        // scroll, so the claim button is always in view.
        return new Column(12f, mainAxisSize: MainAxisSize.Max, children: new Widget[] {
            BuildBackLink(),
            new Text(entry.Title, AtlasUi.Headline with { SoftWrap = true, MaxLines = 2 }),
            BuildMeta(entry),
            new Container(new BoxStyle { Height = 1f, Color = AtlasPalette.BurnishedGold.WithAlpha(0.35f) }),
            new Expanded(
                AtlasUi.Scroll(_detailScroll,
                    new Padding(EdgeInsets.Only(0f, 0f, 16f, 16f),
                        AtlasUi.ReadingMeasure(new Column(12f, children: body))))),
            BuildFooter(entry),
        });
    }

    /// <summary>A text back-link to the inbox.</summary>
    private Widget BuildBackLink() {
        return new MailLink(Lang.Get("belvarex:mail-back"), () => {
            // Clearing the id returns to the list, and _listScroll still holds the earlier offset,
            // so the inbox reopens where it was left.
            SetState(() => { _openMailId = null; });
        });
    }

    /// <summary>
    /// Same data as BuildAttachRow but laid out as full rows with larger icons and names, for the
    /// detail view.
    /// </summary>
    private Widget? BuildAttachPanel(MailAttachmentPacket attachment) {
        if (attachment.IsEmpty) {
            return null;
        }

        var rows = new List<Widget>();
        if (attachment.Coins > 0) {
            rows.Add(new Row(8f, crossAxisAlignment: CrossAxisAlignment.Center, mainAxisSize: MainAxisSize.Max, children: new Widget[] {
                new Image("belvarex", "textures/splinter-of-spark.png", width: 22f, height: 22f, blendMode: SKBlendMode.Modulate),
                new Expanded(new Text(Lang.Get("belvarex:mail-coins"), AtlasUi.Body with {
                    Color = AtlasPalette.BurnishedGold,
                })),
                new Text("×" + attachment.Coins, AtlasUi.Label with { Color = AtlasPalette.Vellum }),
            }));
        }

        foreach (MailItemPacket item in attachment.Items) {
            ItemStack? stack = ResolveStack(item);
            rows.Add(new Row(8f, crossAxisAlignment: CrossAxisAlignment.Center, mainAxisSize: MainAxisSize.Max, children: new Widget[] {
                stack == null
                    ? new Icon("belvarex", "textures/icons/circle-dot.svg", size: 18f, color: AtlasPalette.VellumMuted)
                    : new ItemStackDisplay(stack, width: 24f, height: 24f),
                new Expanded(new Text(stack?.GetName() ?? item.Code,
                    AtlasUi.Body with { SoftWrap = true, MaxLines = 2 })),
                new Text("×" + item.Quantity, AtlasUi.Label with { Color = AtlasPalette.Vellum }),
            }));
        }

        return new Container(new BoxStyle {
            Color = AtlasPalette.Panel,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.25f),
            BorderThickness = 1f,
            CornerRadius = new Vector4(4f),
            Padding = EdgeInsets.All(12f),
        }, new Column(8f, children: rows));
    }

    private Widget BuildFooter(MailEntryPacket entry) {
        var state = (MailEntryState)entry.State;
        // The pattern binds first, so this reads (Unread or Read) and non-empty. The button calls
        // Claim directly and stays enabled, because the result arrives later through the model.
        if (state is MailEntryState.Unread or MailEntryState.Read && !entry.Attachment.IsEmpty) {
            return new AtlasActionButton(Lang.Get("belvarex:mail-claim"),
                () => Widget.System.Claim(entry.Id), enabled: true,
                emphasis: ActionEmphasis.Primary);
        }

        // A claimed or gone mail carries a state badge instead — there is nothing
        // left to act on.
        return state switch {
            MailEntryState.Claimed => new AtlasBadge(Lang.Get("belvarex:mail-state-claimed"), BadgeTone.Good),
            MailEntryState.Expired => new AtlasBadge(Lang.Get("belvarex:mail-state-expired"), BadgeTone.Danger),
            MailEntryState.Revoked => new AtlasBadge(Lang.Get("belvarex:mail-state-revoked"), BadgeTone.Danger),
            _ => new SizedBox(),
        };
    }

    // ---- mutations ------------------------------------------------------

    /// <summary>Opens a mail, marking an unread one as read.</summary>
    private void OpenMail(MailEntryPacket entry) {
        // Only unread mail is marked read; the row's badge changes when the model notifies, not
        // here.
        if (entry.State == (int)MailEntryState.Unread) {
            Widget.System.MarkRead(entry.Id);
        }

        // Resetting before SetState makes a newly opened mail start at the top instead of at the
        // previous mail's scroll offset.
        _detailScroll.JumpTo(0f);
        SetState(() => { _openMailId = entry.Id; });
    }

    // ---- resolution + presentation helpers ------------------------------

    /// <summary>Resolves a packet item to a live stack, or null if the asset is gone.</summary>
    private ItemStack? ResolveStack(MailItemPacket item) {
        // A null or whitespace code yields null, the same result as a missing asset.
        if (string.IsNullOrWhiteSpace(item.Code)) {
            return null;
        }

        var location = new AssetLocation(item.Code);
        // Only the exact string "block" is looked up as a block; any other Type, including null,
        // is looked up as an item.
        if (item.Type == "block") {
            Block? block = Widget.Capi.World.GetBlock(location);
            // The stack size is at least 1, so a quantity of 0 or a negative quantity becomes a
            // one-item stack for display.
            return block == null ? null : new ItemStack(block, Math.Max(1, item.Quantity));
        }

        Item? found = Widget.Capi.World.GetItem(location);
        return found == null ? null : new ItemStack(found, Math.Max(1, item.Quantity));
    }

    /// <summary>
    /// The comparison includes the exact expiry second, matching FormatExpiry, which treats zero
    /// time left as expired.
    /// </summary>
    private static bool IsExpired(long expiresAtUnix) =>
        DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix) <= DateTimeOffset.UtcNow;

    /// <summary>Local-time date of a unix second, ISO yyyy-MM-dd.</summary>
    private static string FormatDate(long unix) {
        if (unix <= 0) {
            return "";
        }

        // The conversion uses the client's time zone, so a timestamp just before midnight UTC can
        // show a different day locally.
        return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd");
    }

    /// <summary>A coarse "time left" — days, else hours, else minutes.</summary>
    private static string FormatExpiry(long expiresAtUnix) {
        // This is measured against UTC now and only when the page builds, so the text stays as it
        // is until the next rebuild.
        TimeSpan left = DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix) - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero) {
            return Lang.Get("belvarex:mail-state-expired");
        }

        // Each unit is truncated: 47 hours gives 1 day, 90 minutes gives 1 hour, and 30 seconds
        // gives 1 minute through the Math.Max floor.
        if (left.TotalDays >= 1) {
            return Lang.Get("belvarex:mail-expiry-days", (int)left.TotalDays);
        }

        if (left.TotalHours >= 1) {
            return Lang.Get("belvarex:mail-expiry-hours", (int)left.TotalHours);
        }

        return Lang.Get("belvarex:mail-expiry-minutes", Math.Max(1, (int)left.TotalMinutes));
    }

    /// <summary>
    /// The default arm covers Revoked and also any unknown state value.
    /// </summary>
    private static string StateKey(MailEntryState state) =>
        state switch {
            MailEntryState.Unread => "belvarex:mail-state-unread",
            MailEntryState.Read => "belvarex:mail-state-read",
            MailEntryState.Claimed => "belvarex:mail-state-claimed",
            MailEntryState.Expired => "belvarex:mail-state-expired",
            _ => "belvarex:mail-state-revoked",
        };

    /// <summary>
    /// Read has no arm of its own and takes Info through the default arm.
    /// </summary>
    private static BadgeTone StateTone(MailEntryState state) =>
        state switch {
            MailEntryState.Unread => BadgeTone.Warning,
            MailEntryState.Claimed => BadgeTone.Good,
            MailEntryState.Expired => BadgeTone.Danger,
            MailEntryState.Revoked => BadgeTone.Danger,
            _ => BadgeTone.Info,
        };

    /// <summary>Translation key for a non-OK mutation result.</summary>
    internal static string RefusalKey(MailStatus status) =>
        status switch {
            MailStatus.AlreadyClaimed => "belvarex:mail-refuse-alreadyclaimed",
            MailStatus.Expired => "belvarex:mail-refuse-expired",
            MailStatus.Revoked => "belvarex:mail-refuse-revoked",
            _ => "belvarex:mail-refuse-unavailable",
        };
}
