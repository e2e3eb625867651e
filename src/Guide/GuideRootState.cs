/*
 * Builds the server menu screen: a fixed-width sidebar of navigation entries beside an expanded
 * content pane that shows the selected section. It also holds static helpers that turn parsed
 * Markdig blocks and inlines into widgets. The state's first selection depends on which mod
 * systems report content, and it rebuilds whenever their models change. Sidebar taps go through
 * Select, which swaps the page that BuildContent returns. Markdown runs through BlockToWidget,
 * which recurses through lists and quotes and hands inline runs to BuildSpan and InlineToSpan;
 * .png links become images sized from a shared cache of bitmap dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Spans;
using belvarex.DailyRewards;
using belvarex.Mail;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;

namespace belvarex.Guide;

public class GuideRootState : State<GuideRoot>
{
    /// <summary>
    /// Null means no section is chosen, which BuildContent renders as the empty state.
    /// </summary>
    private MenuSection? _selected;
    private AnimationController _reveal;
    private ScrollController _navScroll;

    /// <summary>
    /// Each access reads the static instance again, so a missing system reports no content:
    /// HasEvents and HasMail are false when the instance is null.
    /// </summary>
    private DailyRewardModSystem? Events => DailyRewardModSystem.Instance;
    private bool HasEvents => Events?.Model.HasEvent ?? false;
    private MailModSystem? Mail => MailModSystem.Instance;
    private bool HasMail => Mail?.Model.HasMail ?? false;

    public override void InitState()
    {
        base.InitState();
        // Events wins over Mail when both have content; with neither, the selection stays null.
        _selected = HasEvents ? MenuSection.Events : HasMail ? MenuSection.Mail : null;
        _navScroll = new ScrollController();
        // One 600 ms controller drives the staggered reveal of every sidebar entry; it is started
        // forward once here, and Select never restarts it.
        _reveal = new AnimationController(TimeSpan.FromMilliseconds(600), Element.Owner.GetTickerProvider());
        _reveal.Forward();
        // Listeners are attached only to systems present at init; Dispose looks the instances up
        // again to remove the same handlers.
        if (Events is { } e) e.Model.AddListener(OnEventsChanged);
        if (Mail is { } m) m.Model.AddListener(OnMailChanged);
    }

    public override void Dispose()
    {
        if (Events is { } e) e.Model.RemoveListener(OnEventsChanged);
        if (Mail is { } m) m.Model.RemoveListener(OnMailChanged);
        _reveal.Dispose();
        _navScroll.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The empty SetState callback only forces a rebuild, so entry visibility and badge counts
    /// follow the models.
    /// </summary>
    private void OnEventsChanged() => SetState(() => { });
    private void OnMailChanged() => SetState(() => { });

    public override Widget Build(BuildContext context)
    {
        // A 1-wide gold divider at 22% alpha separates the 248-wide sidebar from the expanded
        // content pane; _selected is handed to AtlasEnter together with the built page.
        return new Container(
            new BoxStyle { Color = AtlasPalette.NightDeep },
            new Row(
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children: new Widget[]
                {
                    BuildSidebar(),
                    new Container(new BoxStyle { Width = 1f, Color = AtlasPalette.BurnishedGold.WithAlpha(0.22f) }),
                    new Expanded(
                        new Container(
                            new BoxStyle { Color = AtlasPalette.NightBase },
                            new Padding(
                                EdgeInsets.Ltrb(24f, 16f, 16f, 16f),
                                new AtlasEnter(BuildContent(), _selected, 18f))))
                }));
    }

    private Widget BuildContent()
    {
        // The when guards re-check each mod system, so a selected section whose system is gone
        // falls through to the empty state instead of using a null instance.
        return _selected switch
        {
            MenuSection.Events when Events is { } e => new DailyRewardsPage(Widget.Capi, e),
            MenuSection.Mail when Mail is { } m => new MailPage(Widget.Capi, m),
            _ => AtlasUi.EmptyState(Lang.Get("belvarex:servermenu-empty-title"), Lang.Get("belvarex:servermenu-empty-body"))
        };
    }

    private Widget BuildSidebar()
    {
        var items = new List<Widget>();
        // index advances only for entries actually added, which keeps the stagger order
        // contiguous: with mail but no events, mail gets 0 and the wiki 1.
        var index = 0;
        // The trailing number on each entry is the model's Available or Unread count, or 0 when
        // the system is missing.
        if (HasEvents)
            items.Add(Reveal(index++, new MenuNavItem(Lang.Get("belvarex:servermenu-section-events"), "textures/icons/circle-dot.svg",
                _selected == MenuSection.Events, () => Select(MenuSection.Events), Events?.Model.Available ?? 0)));
        if (HasMail)
            items.Add(Reveal(index++, new MenuNavItem(Lang.Get("belvarex:servermenu-section-mail"), "textures/icons/envelope.svg",
                _selected == MenuSection.Mail, () => Select(MenuSection.Mail), Mail?.Model.Unread ?? 0)));
        // The wiki entry is always present and never marked selected; tapping it opens the
        // external page and leaves _selected unchanged.
        items.Add(Reveal(index++, new MenuNavItem(Lang.Get("belvarex:servermenu-section-wiki"), "textures/icons/help.svg",
            false, () => GuideScreen.OpenUrl(Widget.Capi, "https://guidebook.example/wiki"))));

        return new SizedBox(GuideRoot.SidebarWidth, null, new Padding(
            EdgeInsets.Ltrb(GuideRoot.SidebarPadLeft, 16f, GuideRoot.SidebarPadRight, 16f),
            new Column(
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children: new[]
                {
                    new Expanded(AtlasUi.Scroll(_navScroll, new Padding(
                        EdgeInsets.Only(top: 4f),
                        new Column(spacing: 4f, crossAxisAlignment: CrossAxisAlignment.Stretch, children: items))))
                })));
    }

    private Widget Reveal(int index, Widget child) => AtlasUi.StaggeredReveal(_reveal, index, child);

    private void Select(MenuSection selection)
    {
        // Reselecting the current section returns before SetState, so no rebuild happens.
        if (_selected == selection)
            return;

        SetState(() => _selected = selection);
    }

    // ------------------------------------------------------------------
    //  Markdown rendering
    // ------------------------------------------------------------------

    internal static Widget? BlockToWidget(Block block, Action<string>? onLink)
    {
        // Returns null for block types with no case here. BuildList and BuildQuote drop nulls and
        // call back into this method, so nested content renders at any depth.
        switch (block)
        {
            case HeadingBlock heading:
            {
                // Levels 1–2 get 16 of top space and deeper levels 8. Sizes run 22, 19, 17, then
                // 16 for level 4 and beyond, and levels up to 3 are gold while deeper ones use
                // Vellum. For example, a level-3 heading is 17 and gold with 8 above.
                var inset = EdgeInsets.Only(top: heading.Level <= 2 ? 16f : 8f);
                var span = BuildSpan(heading.Inline, onLink);
                var fontSize = heading.Level switch { 1 => 22f, 2 => 19f, 3 => 17f, _ => 16f };
                var style = new TextStyle
                {
                    FontSize = fontSize, FontFamily = "EB Garamond", Weight = FontWeight.SemiBold,
                    Color = heading.Level <= 3 ? AtlasPalette.BurnishedGold : AtlasPalette.Vellum, SoftWrap = true
                };
                return new Padding(inset, new RichText(span, style));
            }

            case ParagraphBlock paragraph:
                // If the paragraph holds any .png link, the whole paragraph becomes that image and
                // its other text is not rendered.
                return TryImage(paragraph.Inline)
                       ?? (Widget)new RichText(BuildSpan(paragraph.Inline, onLink), BodyStyle());

            case ListBlock list:
                return BuildList(list, onLink);

            case QuoteBlock quote:
                return BuildQuote(quote, onLink);

            case ThematicBreakBlock:
                return new Padding(EdgeInsets.Symmetric(vertical: 8f),
                    new Container(new BoxStyle { Height = 1f, Color = AtlasPalette.BurnishedGold.WithAlpha(0.35f) }));

            case CodeBlock code:
                return BuildCode(code);

            default:
                return null;
        }
    }

    private static Widget? BuildCode(CodeBlock code)
    {
        var text = code.Lines.ToString();
        // Empty code blocks yield null, so callers skip them.
        if (string.IsNullOrEmpty(text))
            return null;
        return new Container(
            new BoxStyle
            {
                Color = AtlasPalette.NightDeep,
                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.25f),
                BorderThickness = 1f,
                CornerRadius = new Vector4(3f),
                Padding = EdgeInsets.All(12f),
                ClipBehavior = ClipBehavior.AntiAlias
            },
            new Text(text, new TextStyle
            {
                FontFamily = "monospace", FontSize = 14f, Color = AtlasPalette.GoldBright,
                SoftWrap = true, MaxLines = 0
            }));
    }

    private static TextStyle BodyStyle()
    {
        // Starts from AtlasUi.Body and overrides the size, boldness and wrapping for guide body
        // text.
        var body = AtlasUi.Body;
        body.FontSize = 16f;
        body.Boldness = 0f;
        body.SoftWrap = true;
        return body;
    }

    private static Widget? BuildList(ListBlock list, Action<string>? onLink)
    {
        var items = new List<Widget>();
        var ordered = list.IsOrdered;
        var number = 0;
        foreach (var child in list)
        {
            if (child is not ListItemBlock item)
                continue;
            // number counts only ListItemBlock children, so ordered items are numbered 1, 2, 3 in
            // order of appearance.
            number++;
            var body = new List<Widget>();
            foreach (var itemChild in item)
            {
                var w = BlockToWidget(itemChild, onLink);
                if (w != null)
                    body.Add(w);
            }
            // Ordered items get a marker such as "3. ", unordered ones a bullet and two spaces;
            // the marker stays on one unwrapped line beside the expanded body.
            var bullet = ordered ? $"{number}. " : "•  ";
            items.Add(new Row(
                children: new Widget[]
                {
                    new Text(bullet, new TextStyle { FontSize = 16f, Color = AtlasPalette.BurnishedGold, SoftWrap = false, MaxLines = 1 }),
                    new Expanded(new Column(spacing: 4f, crossAxisAlignment: CrossAxisAlignment.Stretch, children: body))
                }));
        }
        return new Padding(EdgeInsets.Only(left: 12f),
            new Column(spacing: 8f, crossAxisAlignment: CrossAxisAlignment.Stretch, children: items));
    }

    private static Widget? BuildQuote(QuoteBlock quote, Action<string>? onLink)
    {
        var body = new List<Widget>();
        foreach (var child in quote)
        {
            var w = BlockToWidget(child, onLink);
            if (w != null)
                body.Add(w);
        }
        // Quote children are stacked 8 apart inside a panel with a 3-wide gold left border.
        return new Container(
            new BoxStyle
            {
                Color = AtlasPalette.Panel,
                Border = Border.Only(left: new BorderSide(3f, AtlasPalette.BurnishedGold.WithAlpha(0.75f))),
                CornerRadius = new Vector4(3f),
                Padding = EdgeInsets.All(12f),
                ClipBehavior = ClipBehavior.AntiAlias
            },
            new Column(spacing: 8f, crossAxisAlignment: CrossAxisAlignment.Stretch, children: body));
    }

    // ----- Inline runs -----

    private static InlineSpan BuildSpan(ContainerInline? container, Action<string>? onLink)
    {
        // A null container yields an empty-text span, so RichText always receives a span.
        if (container == null)
            return new TextSpan("");
        var children = ChildrenOf(container, onLink);
        // The parent span has no text or style of its own; ChildrenOf maps each inline one-to-one
        // to a child span.
        return new TextSpan(text: null, style: null, children: children);
    }

    private static IReadOnlyList<InlineSpan> ChildrenOf(ContainerInline container, Action<string>? onLink)
    {
        var spans = new List<InlineSpan>();
        foreach (var inline in container)
            spans.Add(InlineToSpan(inline, onLink));
        return spans;
    }

    private static InlineSpan InlineToSpan(Inline inline, Action<string>? onLink)
    {
        switch (inline)
        {
            case LiteralInline literal:
                return new TextSpan(literal.Content.ToString());
            // Any link whose URL contains .png becomes an inline image at most 420 wide, resolved
            // under textures/. This case comes before the general link case, so such links are
            // never tappable.
            case LinkInline { Url: not null } link when link.Url.Contains(".png"):
            {
                var (domain, path) = SplitAsset(link.Url);
                return new WidgetSpan(GuideImage(domain, "textures/" + path, 420f), PlaceholderAlignment.Middle);
            }
            case LinkInline link:
            {
                var href = link.Url;
                // TextOf flattens the label to plain text, so emphasis or code inside it only gets
                // the link's gold underlined style.
                var label = TextOf(link);
                TapGestureRecognizer? recognizer = null;
                // Links without a URL get no recognizer; with a URL, a tap passes it to onLink,
                // and nothing happens when onLink is null.
                if (!string.IsNullOrEmpty(href))
                {
                    recognizer = new TapGestureRecognizer
                        { OnTap = () => onLink?.Invoke(href!) };
                }
                return new TextSpan(label,
                    style: new SpanStyle { Color = AtlasPalette.BurnishedGold, Decoration = TextDecoration.Underline },
                    recognizer: recognizer);
            }
            case EmphasisInline emphasis:
                // Two or more delimiters, as in **bold**, give Bold; a single delimiter gives
                // Italic.
                return new TextSpan(null,
                    style: new SpanStyle
                    {
                        Weight = emphasis.DelimiterCount >= 2 ? FontWeight.Bold : FontWeight.Italic
                    },
                    children: ChildrenOf(emphasis, onLink));
            case CodeInline code:
                return new TextSpan(code.Content,
                    style: new SpanStyle { FontFamily = "monospace", Color = AtlasPalette.GoldBright });
            case LineBreakInline:
                return new TextSpan("\n");
            case ContainerInline nested:
                return BuildSpan(nested, onLink);
            default:
                // Unhandled inline kinds render as a single space rather than being dropped.
                return new TextSpan(" ");
        }
    }

    /// A paragraph containing an image link → a centred, natural-size
    /// picture + caption.
    private static Widget? TryImage(ContainerInline? inline)
    {
        if (inline == null) return null;
        // Only the first .png link is used; its title, when not blank, becomes a caption under the
        // centred image, which is at most 440 wide.
        var img = inline.OfType<LinkInline>().FirstOrDefault(l => l.Url != null && l.Url.Contains(".png"));
        if (img == null) return null;

        var (domain, path) = SplitAsset(img.Url);
        var children = new List<Widget> { GuideImage(domain, "textures/" + path, 440f) };
        if (!string.IsNullOrWhiteSpace(img.Title))
        {
            var caption = AtlasUi.Caption;
            caption.SoftWrap = true;
            caption.MaxLines = 0;
            children.Add(new Text(img.Title, caption));
        }

        return new Padding(EdgeInsets.Symmetric(vertical: 4f),
            new Column(spacing: 4f, crossAxisAlignment: CrossAxisAlignment.Center, children: children));
    }

    /// <summary>
    /// Recursively concatenates the text of an inline and its children; line breaks become newlines
    /// and unknown inlines contribute nothing.
    /// </summary>
    private static string TextOf(Inline inline) => inline switch
    {
        LiteralInline literal                      => literal.Content.ToString(),
        LinkInline link                            => string.Concat(link.Select(TextOf)),
        EmphasisInline emph                        => string.Concat(emph.Select(TextOf)),
        ContainerInline container                  => string.Concat(container.Select(TextOf)),
        CodeInline code                            => code.Content,
        LineBreakInline _                          => "\n",
        _                                          => ""
    };

    /// Cache of decoded pixel sizes keyed by `domain:path`, so a guide image can be
    /// laid out at its natural size without decoding it twice.
    private static readonly Dictionary<string, Vector2> ImageSizes = new();

    /// `domain:path` or a bare path; bare paths belong to this mod.
    private static (string Domain, string Path) SplitAsset(string url)
    {
        // Empty input maps to this mod's domain with an empty path.
        if (string.IsNullOrEmpty(url))
            return ("belvarex", "");
        var colon = url.IndexOf(':');
        // A prefix counts as a domain only if the colon is not first and the prefix has no slash:
        // "game:textures/x.png" splits into ("game", "textures/x.png"), while "textures/a.png"
        // stays with this mod.
        if (colon > 0 && !url.Substring(0, colon).Contains('/'))
            return (url.Substring(0, colon), url.Substring(colon + 1));
        return ("belvarex", url);
    }

    /// A guide image at the size it was authored: never wider than [maxWidth], never
    /// upscaled, height following the intrinsic aspect. Falls back to plain contain-fitting
    /// if the bitmap can't be probed.
    private static Widget GuideImage(string domain, string path, float maxWidth)
    {
        var size = NativeSize(domain, path);
        // A bitmap that could not be probed, or one with zero size, falls back to an image
        // maxWidth wide with no height given.
        if (size.X <= 0f || size.Y <= 0f)
            return new Image(domain, path, BoxFit.Contain, width: maxWidth);

        // Width is capped at maxWidth without upscaling, and height keeps the aspect ratio:
        // 800×600 with max 440 gives 440×330, while 200×100 stays 200×100.
        var w = MathF.Min(maxWidth, size.X);
        return new Image(domain, path, BoxFit.Contain,
            width: w, height: w * size.Y / size.X);
    }

    private static Vector2 NativeSize(string domain, string path)
    {
        var key = domain + ":" + path;
        if (ImageSizes.TryGetValue(key, out var cached))
            return cached;

        Vector2 result;
        // The bitmap is loaded only to read its size and is disposed at once. When there is no
        // loader or no bitmap comes back, Zero is stored, so later calls for that key return Zero
        // without loading again.
        using (var bitmap = GuiModSystem.Instance?.SkiaAssetLoader?.LoadBitmap(domain, path))
            result = bitmap == null ? Vector2.Zero : new Vector2(bitmap.Width, bitmap.Height);
        return ImageSizes[key] = result;
    }
}
