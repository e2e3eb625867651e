/*
 * Builds the staff screen that saves a container's items as a kit: a code field beside a category
 * dropdown, a scrolling preview grid of the inventory's slots, and a save button. The widget holds
 * the client API, block position, inventory and close callback. Its state owns the text, scroll
 * and slot controllers and disposes them. Saving checks the trimmed code, passes a fresh read of
 * the slots to KitIconCapture, then sends one packet with position, code, category and icons
 * before calling the close callback.
 */
using System.Text.RegularExpressions;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace belvarex.KitCapture;

/// <summary>
/// Capture GUI body: kit-code field, category dropdown, preview slot grid and save button. Built on
/// SlotController. Save hands the inventory to KitIconCapture, which renders each distinct item to a PNG,
/// then sends the save packet.
/// </summary>
internal class KitCaptureBody : StatefulWidget
{
    public KitCaptureBody(ICoreClientAPI capi, BlockPos pos, InventoryBase inventory, Action onClose) : base(null)
    {
        Capi = capi;
        Pos = pos;
        Inventory = inventory;
        OnClose = onClose;
    }

    public ICoreClientAPI Capi { get; }
    public BlockPos Pos { get; }
    public InventoryBase Inventory { get; }
    public Action OnClose { get; }

    public override State CreateState() => new KitCaptureBodyState();

    internal const int GridColumns = 12;
    internal const float SlotSize = 44;

    /// <summary>
    /// Anchored at both ends, so the whole code must be lowercase ASCII letters, digits or hyphens;
    /// "iron-kit" passes, while "Iron Kit" fails on the capital and the space.
    /// </summary>
    private static readonly Regex CodeRegex = new("^[a-z0-9-]+$", RegexOptions.Compiled);

    /// <summary>
    /// Used both as the dropdown's width and as the menu's minimum width, so the open menu is never
    /// narrower than its button.
    /// </summary>
    private const float CategoryDropdownWidth = 190;

    private static readonly DropdownStyle CategoryDropdownStyle = new()
    {
        ButtonHeight = 40, ButtonColor = AtlasPalette.NightDeep,
        BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f), BorderThickness = 1,
        ButtonCornerRadius = 4, ButtonPadding = EdgeInsets.Symmetric(0, 10),
        MenuMinWidth = CategoryDropdownWidth, VisibleItemCount = 3, ItemSpacing = 2,
        MenuColor = AtlasPalette.NightDeep, MenuCornerRadius = 4, MenuPadding = EdgeInsets.All(4),
        ItemPadding = EdgeInsets.Symmetric(4, 10), ItemCornerRadius = 3,
        SelectionColor = AtlasPalette.StateSelected, HoverColor = AtlasPalette.StateHover,
        TextStyle = AtlasUi.Body, ChevronColor = AtlasPalette.BurnishedGold,
        MenuGap = 4, SelectionAccentColor = AtlasPalette.GoldBright,
    };

    private class KitCaptureBodyState : State<KitCaptureBody>
    {
        private ItemSlot[] _slots = [];
        private TextEditingController _code = null!;
        private ScrollController _gridScroll = null!;
        private SlotController _controller = null!;
        /// <summary>
        /// Starts at "kit", changes only through the dropdown callback, and is read when the save
        /// packet is built.
        /// </summary>
        private string _category = "kit";
        /// <summary>
        /// When non-null, a red caption appears under the code field; it is cleared once a save
        /// passes the code check.
        /// </summary>
        private string? _error;
        /// <summary>
        /// Set when a save starts and never cleared in this class; it blocks a second Save and
        /// disables the button until the screen closes.
        /// </summary>
        private bool _saving;

        public override void InitState()
        {
            base.InitState();
            _code = new TextEditingController("");
            _gridScroll = new ScrollController();
            _controller = new SlotController(Widget.Capi);
            // The array is taken once at open time and handed to the grid; the controller then
            // watches the same inventory.
            _slots = ReadSlots(Widget.Inventory);
            _controller.WatchInventory(Widget.Inventory);
        }

        public override void Dispose()
        {
            // Mirrors InitState in reverse: the watch is removed before the controller that holds
            // it is disposed.
            _controller.UnwatchInventory(Widget.Inventory);
            _controller.Dispose();
            _gridScroll.Dispose();
            base.Dispose();
        }

        private static ItemSlot[] ReadSlots(InventoryBase inventory)
        {
            // Copies slot objects by index into an array sized to the inventory's count; an empty
            // inventory gives an empty array.
            var slots = new ItemSlot[inventory.Count];
            for (int i = 0; i < inventory.Count; i++) slots[i] = inventory[i];
            return slots;
        }

        private void Save()
        {
            // Ignores repeat clicks while icons are still rendering.
            if (_saving) return;
            string code = _code.Text.Trim();
            // Surrounding spaces are trimmed away first, but inner spaces still fail the pattern.
            if (string.IsNullOrEmpty(code) || !CodeRegex.IsMatch(code))
            {
                SetState(() => _error = Lang.Get("belvarex:kitcapture-invalid-code"));
                return;
            }

            // Clears the old error and sets the saving flag in one rebuild, so the button shows as
            // disabled while rendering runs.
            SetState(() => { _error = null; _saving = true; });
            // Read the slots and render each distinct item to a PNG.
            ItemSlot[] slots = ReadSlots(Widget.Inventory);
            // The callback runs once, after every icon group has rendered, failed or timed out;
            // _saving is not reset because the screen closes.
            KitIconCapture.Capture(Widget.Capi, slots, (icons, failed) =>
            {
                // Missing icons only produce a chat warning; the kit is still sent with whatever
                // icons did render.
                if (failed > 0)
                    Widget.Capi.ShowChatMessage("⚠ " + Lang.Get("belvarex:kitcapture-icon-fail"));
                var packet = new KitCaptureSavePacket
                {
                    Pos = Widget.Pos,
                    Code = code,
                    Category = _category,
                };
                // Each icon lists every slot index it stands for, so repeated items share one PNG.
                foreach (var (indices, png) in icons)
                    packet.Icons.Add(new KitIconPacket { SlotIndices = new List<int>(indices), Png = png });
                // The channel name must match the one registered for KitCaptureSavePacket; the
                // screen closes only after the send.
                Widget.Capi.Network.GetChannel("belvarex-kitcapture")
                    .SendPacket<KitCaptureSavePacket>(packet);
                Widget.OnClose();
            });
        }

        /// <summary>
        /// Stacks the headline, identity row, preview header, grid and footer with 12 spacing;
        /// Expanded gives the grid all leftover height.
        /// </summary>
        public override Widget Build(BuildContext context)
        {
            Widget content = new Column(12, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, children:
            [
                new Text(Lang.Get("belvarex:kitcapture-title"), AtlasUi.Headline),
                BuildIdentityRow(),
                AtlasUi.SectionHeader(Lang.Get("belvarex:kitcapture-preview")),
                new Expanded(BuildGrid()),
                BuildFooter(),
            ]);
            return new Container(new BoxStyle { Color = AtlasPalette.NightBase },
                child: new Padding(EdgeInsets.All(16), child: new AtlasEnter(content)));
        }

        // Code and category share the row: the code field takes the remaining width, the category a fixed one.
        private Widget BuildIdentityRow() => new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.Start, children:
        [
            new Expanded(BuildCodeField()),
            BuildCategoryField(),
        ]);

        // Label stacked over the dropdown.
        private Widget BuildCategoryField() => new Column(4, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, children:
        [
            new Text(Lang.Get("belvarex:kitcapture-category"), AtlasUi.Label),
            new Dropdown<string>(_category, CategoryItems(),
                value => SetState(() => _category = value), width: CategoryDropdownWidth, style: CategoryDropdownStyle),
        ]);

        /// <summary>
        /// Adds one entry per KitCategory.All value, in that order, labelled through its
        /// localisation key; the raw category string is what goes into the packet.
        /// </summary>
        private static List<DropdownItem<string>> CategoryItems()
        {
            var items = new List<DropdownItem<string>>(KitCategory.All.Length);
            foreach (string category in KitCategory.All)
                items.Add(new DropdownItem<string> { Value = category, Label = Lang.Get(KitCategory.LabelKey(category)) });
            return items;
        }

        private Widget BuildCodeField()
        {
            var column = new List<Widget>
            {
                new Text(Lang.Get("belvarex:kitcapture-code"), AtlasUi.Label),
                new TextField(_code),
                new Text(Lang.Get("belvarex:kitcapture-code-hint"), AtlasUi.Caption
                    with { SoftWrap = true, MaxLines = 0 }),
            };
            // Adds the error caption only while _error is set, so the column grows by one line
            // after a bad code.
            if (_error is not null)
                column.Add(new Text(_error, AtlasUi.Caption with
                    { Color = AtlasPalette.SignalRed, SoftWrap = true, MaxLines = 0 }));
            return new Column(4, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, children: column);
        }

        // Gutter opens the right margin so the scrollbar thumb does not press against the edge.
        private Widget BuildGrid() => AtlasUi.Scroll(_gridScroll, new Padding(EdgeInsets.Only(0, 0, 12, 8),
            new SlotGrid(_slots, _controller, GridColumns, SlotSize)));

        /// <summary>
        /// Puts the save button at the right end; it is disabled once a save starts.
        /// </summary>
        private Widget BuildFooter() => new Row(0, MainAxisAlignment.End, CrossAxisAlignment.Center, children:
        [
            new AtlasActionButton(Lang.Get("belvarex:kitcapture-save"), Save, enabled: !_saving),
        ]);
    }
}
