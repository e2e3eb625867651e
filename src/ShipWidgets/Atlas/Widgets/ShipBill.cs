/*
 * Turns a bill of item amounts into compact icon-and-count lines, each with a hover card that
 * names what the code matched. BillStacks resolves a code to ItemStacks: a plain code becomes one
 * registry item or block, and a group code becomes every collectible that ItemGroups matches,
 * cached per world. ShipBill makes the widget-free choices. It decides whether an entry reads as
 * text, a single icon or a slideshow, how many names the card lists, and how wide the entry is.
 * ShipBillEntry builds the widget from those choices, and Measure runs the same resolution so the
 * width check agrees with what Build draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using OpenTK.Mathematics;
using belvarex.ShipTrading;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// Pure decisions about how a bill entry is presented, kept apart from every widget call.
internal static class ShipBill
{
    /// <summary>
    /// Measure always assumes this icon size, even when an entry is built with a different one.
    /// </summary>
    internal const float IconSize = 26f;

    /// <summary>
    /// Caps the names a hover card lists; anything past this count is shown only as a "+N" line.
    /// </summary>
    internal const int NameCap = 12;

    /// How an entry reads. Text is the fallback when nothing resolved.
    internal static BillForm FormOf(string code, int resolved) =>
        resolved <= 0 ? BillForm.Text
        : string.IsNullOrEmpty(code) ? BillForm.Single
        : ItemGroups.IsGroup(code) ? BillForm.Slideshow
        : BillForm.Single;

    /// The amount as it prints.
    internal static string Quantity(int quantity) => "×" + quantity;

    /// The borderless fallback.
    internal static string Text(AtlasItemAmount entry) => entry.Name + " " + Quantity(entry.Quantity);

    /// What the card leads with. A group's `name` is a lang key, so this resolves it; a literal
    /// item's `name` is already the in-game name and is shown verbatim.
    internal static string Heading(AtlasItemAmount entry) =>
        ItemGroups.IsGroup(entry.Code) ? Lang.Get(ItemGroups.NameKey(entry.Code)) :
        string.IsNullOrEmpty(entry.Name) ? entry.Code : entry.Name;

    /// The first twelve names and how many were dropped past them.
    internal static (IReadOnlyList<string> Names, int Hidden) Cap(IReadOnlyList<string> names)
    {
        // When the list is within the cap, it is returned as-is and not copied. For example, 15
        // names give 12 shown and 3 hidden.
        if (names.Count <= NameCap)
            return (names, 0);

        var capped = new List<string>();
        capped.AddRange(names.Take(NameCap));
        return (capped, names.Count - NameCap);
    }

    /// The "+N more" line for a capped card.
    internal static string More(int hidden) => "+" + hidden;

    /// The card's body, minus the heading when it alone would print the same words twice.
    /// More than one name means distinct variants, and those are kept whole.
    internal static IReadOnlyList<string> Body(string heading, IReadOnlyList<string> names) =>
        names.Count == 1 && string.Equals(names[0], heading, StringComparison.Ordinal)
            ? Array.Empty<string>()
            : names;

    /// Width an entry needs, for the fit check only. Never exact: an overestimate just shows the
    /// alternative presentation slightly early, which is cosmetic.
    internal static float Measure(AtlasItemAmount entry, IWorldAccessor world)
    {
        const float gap = 4f;
        // Uses the same form decision as Build: an unresolved code is measured as its full text
        // line, and anything else as the icon, the gap and the count.
        if (FormOf(entry.Code, BillStacks.For(entry.Code, world).Count) == BillForm.Text)
            return TextLayoutHelper.MeasureText(Text(entry), "EB Garamond", 15f, FontWeight.Regular, 0.03f).X;

        return IconSize + gap + TextLayoutHelper.MeasureText(Quantity(entry.Quantity), "EB Garamond", 15f, FontWeight.Medium, 0f).X;
    }

    internal static float Measure(List<AtlasItemAmount> bill, IWorldAccessor world)
    {
        const float gap = 8f;
        // Adds an 8-unit gap between entries only, so three entries add 16; an empty bill is 0.
        return bill.Count == 0 ? 0f : bill.Sum(entry => Measure(entry, world)) + gap * (bill.Count - 1);
    }
}

/// Resolves an entry's `code` to the ItemStacks it stands for. Groups are cached per world
/// because the registry is enumerated once rather than per cell per repaint.
internal static class BillStacks
{
    /// <summary>
    /// Keyed by the group code and shared by all callers. Only group lookups are cached; plain
    /// codes are resolved on every call.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<ItemStack>> Groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the world the cache belongs to and is compared by reference, not by value.
    /// </summary>
    private static IWorldAccessor? _world;

    internal static IReadOnlyList<ItemStack> For(string code, IWorldAccessor world)
    {
        // A null world or an empty code resolves to nothing, which FormOf then turns into the text
        // fallback.
        if (world is null || string.IsNullOrEmpty(code)) return Array.Empty<ItemStack>();
        // Passing a different world instance clears every cached group, so stacks from an earlier
        // world are never reused.
        if (!ReferenceEquals(world, _world)) { _world = world; Groups.Clear(); }
        return ItemGroups.IsGroup(code) ? Group(world, code) : Concrete(world, code);
    }

    /// Just the names, filtered to non-empty. No de-duplication: distinct registry entries
    /// can share a displayed name, and collapsing them would misreport the capped count.
    internal static IReadOnlyList<string> NamesOf(IReadOnlyList<ItemStack> stacks)
    {
        var names = new List<string>(stacks.Count);
        foreach (var stack in stacks)
        {
            var name = stack.GetName();
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }
        return names;
    }

    private static IReadOnlyList<ItemStack> Concrete(IWorldAccessor world, string code)
    {
        var collectible = CollectibleOf(world, code);
        // Returns at most one stack, with the item lookup tried before the block lookup.
        return collectible is null ? Array.Empty<ItemStack>() : new[] { new ItemStack(collectible) };
    }

    private static IReadOnlyList<ItemStack> Group(IWorldAccessor world, string group)
    {
        // An empty result is cached too, so a group that matches nothing does not scan the
        // registry again.
        if (Groups.TryGetValue(group, out var cached)) return cached;

        var stacks = new List<ItemStack>();
        foreach (var collectible in world.Collectibles)
        {
            // Collectibles without a code are skipped, because the sort below and the match both
            // rely on it.
            if (collectible?.Code is null) continue;
            var stack = new ItemStack(collectible);
            if (ItemGroups.Matches(world, group, stack)) stacks.Add(stack);
        }
        // Sorted by code so the order does not depend on registration order.
        stacks.Sort((a, b) => string.CompareOrdinal(a.Collectible.Code?.ToString(), b.Collectible.Code?.ToString()));
        // The sorted list is stored and also returned, so later callers receive the same list
        // instance.
        Groups[group] = stacks;
        return stacks;
    }

    private static CollectibleObject? CollectibleOf(IWorldAccessor world, string code)
    {
        var location = AssetLocation.Create(code, "game");
        return (CollectibleObject?)world.GetItem(location) ?? world.GetBlock(location);
    }
}

/// One bill line: the icon and its figure, with a hover card of every name the count resolved.
internal sealed class ShipBillEntry : StatelessWidget
{
    private readonly AtlasItemAmount _entry;
    private readonly float _iconSize;
    private readonly Vector4 _ink;
    private readonly IWorldAccessor _world;

    internal ShipBillEntry(AtlasItemAmount entry, Vector4 ink, IWorldAccessor world, float iconSize = ShipBill.IconSize)
        : base()
    {
        _entry = entry;
        _ink = ink;
        _world = world;
        _iconSize = iconSize;
    }

    /// <summary>
    /// The text form returns plain wrapping text with no hover card. Every other form has at least
    /// one stack, which keeps stacks[0] in range for the single icon.
    /// </summary>
    public override Widget Build(BuildContext context)
    {
        var stacks = BillStacks.For(_entry.Code, _world);
        var form = ShipBill.FormOf(_entry.Code, stacks.Count);
        if (form == BillForm.Text)
        {
            return new Text(ShipBill.Text(_entry), AtlasUi.Caption with
            {
                FontSize = 15f,
                Color = _ink,
                SoftWrap = true,
                MaxLines = 0,
            });
        }

        Widget icon = form == BillForm.Slideshow
            ? new ItemStackSlideshow(stacks, _iconSize)
            : new ItemStackDisplay(stacks[0], _iconSize, _iconSize, (int)(_iconSize * 2f), false);

        // The hover card is built from the same stacks as the icon, so it names exactly what the
        // icon cycles through.
        return new Tooltip(new Row(
            spacing: 4f,
            mainAxisAlignment: MainAxisAlignment.Start,
            crossAxisAlignment: CrossAxisAlignment.Center,
            mainAxisSize: Gui.Core.Layout.MainAxisSize.Min,
            children: new Widget[]
            {
                icon,
                new Text(ShipBill.Quantity(_entry.Quantity), AtlasUi.Label with
                {
                    FontSize = 15f,
                    FontFamily = "EB Garamond",
                    Weight = FontWeight.Medium,
                    Color = _ink,
                }),
            }),
            Card(stacks));
    }

    private Widget Card(IReadOnlyList<ItemStack> stacks)
    {
        // Heading first, then the names the entry resolved to.
        string heading = ShipBill.Heading(_entry);
        // Names are capped after they are collected, so the hidden count includes duplicate
        // display names.
        var (names, hidden) = ShipBill.Cap(BillStacks.NamesOf(stacks));
        var body = ShipBill.Body(heading, names);
        var children = new List<Widget> { new Text(heading, AtlasUi.Label with { Color = AtlasPalette.Vellum }) };
        foreach (var name in body)
            children.Add(new Text(name, AtlasUi.Caption with { Color = AtlasPalette.VellumMuted }));
        if (hidden > 0)
            children.Add(new Text(ShipBill.More(hidden), AtlasUi.Caption with { Color = AtlasPalette.VellumMuted }));
        return new Column(
            spacing: 2f,
            mainAxisAlignment: MainAxisAlignment.Start,
            crossAxisAlignment: CrossAxisAlignment.Start,
            mainAxisSize: Gui.Core.Layout.MainAxisSize.Min,
            children: children);
    }
}
