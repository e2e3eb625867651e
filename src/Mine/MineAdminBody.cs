/*
 * Renders the admin panel from a shared model and sends the admin's commands to the server. When
 * at least one mine exists, it shows a mine list beside the selected mine's detail, which is a
 * header above tier and add-on columns. Tapping a mine only changes the selection in the model.
 * Tier, add-on, toggle and reset actions each send one packet carrying the currently selected
 * mine's id. The state owns three scroll controllers and one reveal animation from InitState to
 * Dispose, and all row lists are built through one shared column builder.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Client;

namespace belvarex.Mine;


internal class MineAdminBody(ICoreClientAPI capi, MineAdminModel model) : StatefulWidget
{
    public ICoreClientAPI Capi { get; } = capi;
    public MineAdminModel Model { get; } = model;

    public override State CreateState() => new MineAdminBodyState();

    /// <summary>
    /// Each branch truncates toward zero except the first, whose "0" format rounds; 59.6 gives "60
    /// сек", 90 gives "1 мин", and 3725 gives 1 hour plus 125 / 60 = 2, so "1 ч 2 мин". Negative
    /// input falls into the first branch.
    /// </summary>
    internal static string FormatDuration(double seconds)
    {
        if (seconds < 60) return $"{seconds:0} сек";
        if (seconds < 3600) return $"{(int)(seconds / 60)} мин";
        return $"{(int)(seconds / 3600)} ч {(int)((seconds % 3600) / 60)} мин";
    }

    /// <summary>
    /// Unknown grades pass through unchanged and null becomes an empty string, so the result is
    /// never null.
    /// </summary>
    internal static string GradeWord(string grade) => grade switch
    {
        "poor" => "бедная",
        "medium" => "средняя",
        "rich" => "богатая",
        "bountiful" => "изобильная",
        _ => grade ?? ""
    };

    // Что аддон меняет у шахты; если ничего — «без эффекта».
    internal static string AddonCaption(MineAddonDto addon)
    {
        // Each effect is added only when it differs from neutral: multipliers by more than 0.001
        // from 1, the cooldown delta by more than half a second, a non-empty grade, and positive
        // extra drops. For example, a delta of -90 adds "откат −1 мин".
        var parts = new List<string>(4);
        if (Math.Abs(addon.CooldownMultiplier - 1f) > 0.001f) parts.Add($"откат ×{addon.CooldownMultiplier:0.##}");
        // The sign is written here and FormatDuration gets the absolute value, because
        // FormatDuration puts any negative input into its seconds branch.
        if (Math.Abs(addon.CooldownSecondsDelta) > 0.5) parts.Add("откат " + (addon.CooldownSecondsDelta < 0 ? "−" : "+") + FormatDuration(Math.Abs(addon.CooldownSecondsDelta)));
        if (Math.Abs(addon.QuantityMultiplier - 1f) > 0.001f) parts.Add($"кол-во ×{addon.QuantityMultiplier:0.##}");
        if (!string.IsNullOrEmpty(addon.OreGrade)) parts.Add("руда: " + GradeWord(addon.OreGrade));
        if (addon.ExtraDrops > 0) parts.Add($"+{addon.ExtraDrops} дропа");
        return parts.Count > 0 ? string.Join("   ·   ", parts) : "без эффекта";
    }

    private sealed class MineAdminBodyState : State<MineAdminBody>
    {
        private ScrollController _mineScroll = null!;
        private ScrollController _tierScroll = null!;
        private ScrollController _addonScroll = null!;
        /// <summary>
        /// This single controller is shared by both the tier and add-on rows and is started only in
        /// InitState, so later rebuilds reuse its current progress.
        /// </summary>
        private AnimationController _reveal = null!;

        public override void InitState()
        {
            base.InitState();
            _mineScroll = new ScrollController();
            _tierScroll = new ScrollController();
            _addonScroll = new ScrollController();
            // Поднятие строк с задержкой каскадом.
            _reveal = new AnimationController(TimeSpan.FromMilliseconds(520), Element.Owner.GetTickerProvider());
            _reveal.Forward();
        }

        public override void Dispose()
        {
            // Every controller created in InitState is disposed here before the base state, so the
            // state keeps sole ownership of them.
            _mineScroll.Dispose();
            _tierScroll.Dispose();
            _addonScroll.Dispose();
            _reveal.Dispose();
            base.Dispose();
        }

        private MineAdminModel Model => Widget.Model;
        /// <summary>
        /// This is read again on each access, so it always reflects the model's current selection.
        /// </summary>
        private MineAdminMineDto? Mine => Model.SelectedMine();

        /// <summary>
        /// The mine id is taken when Send runs, not when the button was built, so a tap targets
        /// whatever mine is selected at that moment. With no selection, nothing is sent.
        /// </summary>
        private void Send(MineAdminAction action, string id = "")
        {
            var mine = Mine;
            if (mine == null) return;
            // The channel name must match the one the mine channel was registered under, or no
            // packet goes out. Id is empty for actions that need no tier or add-on.
            Widget.Capi.Network.GetChannel("belvarex-mine").SendPacket(new MineAdminCommandPacket
            {
                Action = action,
                MineId = mine.MineId,
                Id = id
            });
        }

        public override Widget Build(BuildContext context)
        {
            // An empty mine list replaces the whole two-pane layout with one message, and
            // otherwise the width splits 2:5 between the list and the detail.
            return new Container(
                new BoxStyle { Color = AtlasPalette.NightBase },
                new Padding(
                    EdgeInsets.All(16f),
                    Model.State.Mines.Count == 0
                        ? AtlasUi.EmptyState("Шахты не найдены")
                        : new Row(16f,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            children:
                            [
                                new Expanded(BuildMineList(), flex: 2),
                                new Expanded(BuildDetail(), flex: 5)
                            ])));
        }

        private Widget BuildMineList()
        {
            var children = new List<Widget>(Model.State.Mines.Count);
            for (int i = 0; i < Model.State.Mines.Count; i++)
            {
                var mine = Model.State.Mines[i];
                // Selection is compared by id, so the highlight survives the mine objects being
                // replaced as long as the id stays the same.
                bool selected = mine.MineId == Model.SelectedMineId;
                // The accent goes by priority: a selected mine gets gold whatever its state, an
                // unselected enabled mine gets muted, and an unselected disabled mine gets red.
                children.Add(new AtlasCard(
                    new Column(4f, crossAxisAlignment: CrossAxisAlignment.Stretch,
                        children:
                        [
                            new Row(8f,
                                children:
                                [
                                    new Expanded(new Text(mine.DisplayName, AtlasUi.Subtitle)),
                                    new AtlasBadge(mine.Enabled ? "включена" : "выключена",
                                        mine.Enabled ? BadgeTone.Good : BadgeTone.Danger)
                                ]),
                            new Text($"{mine.MineId}   ·   блоков: {mine.OreBlocks}", AtlasUi.Caption)
                        ]),
                    onTap: () => Model.Select(mine.MineId),
                    accent: selected ? AtlasPalette.BurnishedGold
                        : mine.Enabled ? AtlasPalette.VellumMuted : AtlasPalette.SignalRed,
                    selected: selected));
            }
            return BuildColumn("Шахты", _mineScroll, children, "Шахты не найдены");
        }

        private Widget BuildDetail()
        {
            // A selected id that matches no mine yields null here, which is shown as "no mine
            // selected" rather than an error.
            var mine = Mine;
            if (mine == null) return AtlasUi.EmptyState("Шахта не выбрана");

            return new Column(16f,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children:
                [
                    BuildHeader(mine),
                    new Expanded(new Row(16f,
                        crossAxisAlignment: CrossAxisAlignment.Stretch,
                        children:
                        [
                            new Expanded(BuildTiers(mine), flex: 3),
                            new Expanded(BuildAddons(mine), flex: 2)
                        ]))
                ]);
        }

        private Widget BuildHeader(MineAdminMineDto mine)
        {
            // The grade segment is appended only for a non-empty grade, so the caption never ends
            // with a dangling separator.
            string stats = $"Откат: {MineAdminBody.FormatDuration(mine.EffectiveCooldownSeconds)}   ·   " +
                           $"Количество: ×{mine.QuantityMultiplier:0.##}   ·   " +
                           $"Блоков: {mine.OreBlocks}" +
                           (string.IsNullOrEmpty(mine.OreGrade) ? "" : "   ·   Руда: " + GradeWord(mine.OreGrade));
            return new AtlasCard(
                new Row(16f,
                    crossAxisAlignment: CrossAxisAlignment.Center,
                    children:
                    [
                        new Expanded(new Column(4f,
                            children:
                            [
                                new Row(8f, mainAxisSize: MainAxisSize.Min, children:
                                [
                                    new Text(mine.DisplayName, AtlasUi.Title),
                                    new AtlasBadge(mine.CurrentGradeId, BadgeTone.Warning)
                                ]),
                                new Text(stats, AtlasUi.Caption)
                            ])),
                        new AtlasActionButton(mine.Enabled ? "Выключить" : "Включить",
                            () => Send(MineAdminAction.ToggleEnable), emphasis: mine.Enabled
                                ? ActionEmphasis.Danger
                                : ActionEmphasis.Primary),
                        new AtlasHoldAction("Сбросить таймеры", () => Send(MineAdminAction.ResetTimers),
                            emphasis: ActionEmphasis.Ghost)
                    ]),
                accent: mine.Enabled ? AtlasPalette.SignalGreen : AtlasPalette.SignalRed,
                padding: EdgeInsets.Symmetric(12f, 16f));
        }

        private Widget BuildTiers(MineAdminMineDto mine)
        {
            var children = new List<Widget>(mine.Tiers.Count);
            for (int i = 0; i < mine.Tiers.Count; i++)
            {
                var tier = mine.Tiers[i];
                // A tier counts as current when its id equals the mine's CurrentGradeId. If none
                // match, no row gets the current badge.
                bool current = tier.Id == mine.CurrentGradeId;
                // The row index i is passed along with the shared reveal controller, so rows in
                // each column are keyed by their position.
                children.Add(AtlasUi.StaggeredReveal(_reveal, i,
                    new AtlasCard(
                        new Row(12f,
                            crossAxisAlignment: CrossAxisAlignment.Center,
                            children:
                            [
                                new Expanded(new Column(4f, children:
                                [
                                    new Text(tier.Name, AtlasUi.Subtitle),
                                    new Text($"{tier.Id}   ·   откат {MineAdminBody.FormatDuration(tier.CooldownSeconds)}   ·   дропов: {tier.DropCount}", AtlasUi.Caption)
                                ])),
                                current
                                    ? new AtlasBadge("текущий", BadgeTone.Good)
                                    : tier.IsNext ? new AtlasBadge("следующий", BadgeTone.Warning) : new SizedBox()
                            ]),
                        onTap: current ? null : () => Send(MineAdminAction.SetGrade, tier.Id),
                        accent: current ? AtlasPalette.BurnishedGold
                            : tier.IsNext ? AtlasPalette.SignalGreen : AtlasPalette.VellumMuted,
                        selected: current)));
            }
            return BuildColumn("Грейды", _tierScroll, children, "Грейды не загружены");
        }

        private Widget BuildAddons(MineAdminMineDto mine)
        {
            var children = new List<Widget>(mine.Addons.Count);
            for (int i = 0; i < mine.Addons.Count; i++)
            {
                var addon = mine.Addons[i];
                children.Add(AtlasUi.StaggeredReveal(_reveal, i,
                    new AtlasCard(
                        new Column(4f,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            children:
                            [
                                new Row(8f,
                                    children:
                                    [
                                        new Expanded(new Text(addon.Name, AtlasUi.Subtitle)),
                                        addon.Active ? new AtlasBadge("активен", BadgeTone.Good) : new SizedBox()
                                    ]),
                                new Text(AddonCaption(addon), AtlasUi.Caption)
                            ]),
                        onTap: () => Send(MineAdminAction.ToggleAddon, addon.Id),
                        accent: addon.Active ? AtlasPalette.BurnishedGold : AtlasPalette.VellumMuted,
                        selected: addon.Active)));
            }
            return BuildColumn("Аддоны", _addonScroll, children, "Аддоны не настроены");
        }

        /// <summary>
        /// This is shared by all three lists. The header stays fixed, and Expanded gives the body
        /// the remaining height. An empty row list shows emptyLine instead of a scroll view.
        /// </summary>
        private static Widget BuildColumn(string header, ScrollController controller, List<Widget> rows, string emptyLine)
        {
            return new Column(12f,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children:
                [
                    AtlasUi.SectionHeader(header),
                    new Expanded(rows.Count == 0
                        ? AtlasUi.EmptyState(emptyLine)
                        : AtlasUi.Scroll(controller, new Column(8f,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            children: rows)))
                ]);
        }
    }
}
