// Gui framework stand-in: block-entity dialogs, widget transformers, buttons, slides and the hotbar HUD.
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Gui
{
    /// <summary>A widget window that belongs to the block entity at a position.</summary>
    public abstract class GuiDialogBlockEntityBase : GuiBase
    {
        public BlockPos BlockEntityPos { get; }
        public Vintagestory.API.Common.InventoryBase Inventory { get; }
        protected GuiDialogBlockEntityBase(BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi) { BlockEntityPos = blockEntityPos; }
        protected GuiDialogBlockEntityBase(BlockPos blockEntityPos, Vintagestory.API.Common.InventoryBase inventory, ICoreClientAPI capi) : this(blockEntityPos, capi) { Inventory = inventory; }
    }
}

namespace Gui.Widgets.Framework
{
    /// <summary>Rewrites a widget that carries a given key wherever it is built.</summary>
    public interface IWidgetTransformer
    {
        Widget Transform(Widget widget);
    }

    public static class WidgetTransformerRegistry
    {
        private static readonly List<(Key key, IWidgetTransformer transformer, int priority)> entries = [];

        public static void Register(Key key, IWidgetTransformer transformer, int priority) => entries.Add((key, transformer, priority));

        /// <summary>The widget after every transformer registered for its key, in priority order.</summary>
        internal static Widget Apply(Widget widget)
        {
            if (widget?.Key == null) return widget;
            foreach (var (_, t, _) in entries.Where(e => Equals(e.key, widget.Key)).OrderBy(e => e.priority).ToList()) widget = t.Transform(widget);
            return widget;
        }
    }
}

namespace Gui.Widgets.Input
{
    public enum ButtonVariant { Primary, Secondary, Ghost, Danger }

    public class Button : StatelessWidget
    {
        public Widget Child { get; }
        public ButtonVariant Variant { get; }
        public Action<PointerEvent> OnPressed { get; }
        public Button(Widget child, ButtonVariant variant = ButtonVariant.Primary, Action<PointerEvent> onPressed = null) : base(null) { Child = child; Variant = variant; OnPressed = onPressed; }
        public override Widget Build(BuildContext context) => new GestureDetector(Child, onTap: OnPressed);
    }
}

namespace Gui.Widgets.Animations
{
    public class AnimatedSlide(Vector2 targetOffset, TimeSpan duration, Curve curve = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, null, child)
    {
        public Vector2 TargetOffset { get; } = targetOffset;
    }
}

namespace Gui
{
    /// <summary>
    /// The framework's own HUD: the hotbar column, whose key lets mods insert widgets above the hotbar and
    /// the status bars (neither of which the stand-in draws).
    /// </summary>
    public class HotbarHud(ICoreClientAPI capi) : GuiBase(capi)
    {
        public override EnumDialogType DialogType => EnumDialogType.HUD;
        protected override Widget Build() => new Column(key: new ValueKey<string>("hud.hotbar.column"), children: [new SizedBox(), new SizedBox()]);
    }

    public class GuiHudSystem : Vintagestory.API.Common.ModSystem
    {
        public override bool ShouldLoad(Vintagestory.API.Common.EnumAppSide forSide) => forSide == Vintagestory.API.Common.EnumAppSide.Client;
        public override double ExecuteOrder() => 1;
        public override void StartClientSide(ICoreClientAPI api) => new HotbarHud(api).TryOpen();
    }
}
