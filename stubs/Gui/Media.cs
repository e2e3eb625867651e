// Gui framework stand-in: icons, images, nine-slice boxes and tooltips; they keep their sources and sizes (an icon's or image's file is looked up when it is built), nothing is drawn.
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using SkiaSharp;

namespace Gui.Widgets.Basic
{
    /// <summary>A widget that shows an image file: the framework loads it from the client's assets when the widget is built.</summary>
    internal interface IAssetImage { string Domain { get; } string File { get; } }

    public class Icon : Widget, IAssetImage
    {
        public string Domain { get; }
        public string Path { get; }
        public float Size { get; }
        public Vector4 Color { get; }
        public Icon(string domain, string path, float size = 16, Vector4? color = null) : base(null)
        { Domain = domain; Path = path; Size = size; Color = color ?? Vector4.One; }
        string IAssetImage.File => Path;
    }

    public class Image : Widget, IAssetImage
    {
        public string Domain { get; }
        public string Name { get; }
        public BoxFit Fit { get; }
        public Alignment? Alignment { get; }
        public float? Width { get; }
        public float? Height { get; }
        public Vector4? Color { get; }
        public SKBlendMode BlendMode { get; }
        public Image(string domain, string name, BoxFit fit = BoxFit.Contain, Alignment? alignment = null, float? width = null, float? height = null, Vector4? color = null, SKBlendMode blendMode = SKBlendMode.SrcOver) : base(null)
        { Domain = domain; Name = name; Fit = fit; Alignment = alignment; Width = width; Height = height; Color = color; BlendMode = blendMode; }
        string IAssetImage.File => Name;
    }
}

namespace Gui.Widgets.Painting
{
    public enum ImageDrawMode { Stretch, Tile }

    public class NineSliceBox : WrapperWidget
    {
        public SKBitmap Bitmap { get; }
        public EdgeInsets Slices { get; }
        public float Scale { get; }
        public ImageDrawMode Mode { get; }
        public float? Width { get; }
        public float? Height { get; }
        public Vector4? Tint { get; }
        public NineSliceBox(SKBitmap bitmap, EdgeInsets slices, float scale = 1, ImageDrawMode mode = ImageDrawMode.Stretch, Vector4? tint = null, float? width = null, float? height = null, Widget child = null) : base(child)
        { Bitmap = bitmap; Slices = slices; Scale = scale; Mode = mode; Width = width; Height = height; Tint = tint; }
    }
}

namespace Gui.Widgets.Overlay
{
    /// <summary>Shows its tooltip while the child is hovered; the host never hovers, so only the child is read.</summary>
    public class Tooltip : WrapperWidget
    {
        public Widget TooltipContent { get; }
        public Tooltip(Widget child, Widget tooltip) : base(child) { TooltipContent = tooltip; }
    }
}

namespace Gui
{
    /// <summary>The framework's own client mod system: holds the asset loader and the item stack renderer; there is no GPU context.</summary>
    public class GuiModSystem : Vintagestory.API.Common.ModSystem
    {
        public static GuiModSystem Instance { get; private set; }
        public SkiaRenderer SkiaRenderer { get; }
        public Gui.Rendering.SkiaAssetLoader SkiaAssetLoader { get; private set; }
        public ItemStackRenderer ItemStackRenderer { get; } = new();
        public override bool ShouldLoad(Vintagestory.API.Common.EnumAppSide forSide) => forSide == Vintagestory.API.Common.EnumAppSide.Client;
        public override void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api)
        {
            Instance = this;
            SkiaAssetLoader = new Gui.Rendering.SkiaAssetLoader(api);
        }
        public override void Dispose() { if (Instance == this) Instance = null; }
    }

    /// <summary>Renders item stacks to images; nothing is drawn, so each is a blank image of the asked size.</summary>
    public class ItemStackRenderer
    {
        public SKImage GetOrQueue(Vintagestory.API.Common.ItemStack stack, int size)
        {
            using var bitmap = new SKBitmap(size, size);
            return SKImage.FromBitmap(bitmap);
        }
    }

    public class SkiaRenderer
    {
        public GRContext GrContext { get; }
    }
}

namespace Gui.Widgets.Basic
{
    /// <summary>A window's frame: a title bar over the content; the close button calls onClose.</summary>
    public class WindowFrame : Widget
    {
        public string Title { get; }
        public Widget Child { get; }
        public Action OnClose { get; }
        public float TitleBarHeight { get; }
        public Vector4? TitleBarColor { get; }
        public Vector4? TitleBarTextColor { get; }
        public float TitleFontSize { get; }
        public float CornerRadius { get; }
        public Vector4? BodyColor { get; }
        public Vector4? BorderColor { get; }
        public WindowFrame(string title, Widget child, Action onClose = null, float titleBarHeight = 30, Vector4? titleBarColor = null, Vector4? titleBarTextColor = null, float titleFontSize = 14, float cornerRadius = 0, Vector4? bodyColor = null, Vector4? borderColor = null) : base(null)
        {
            Title = title; Child = child; OnClose = onClose; TitleBarHeight = titleBarHeight; TitleBarColor = titleBarColor;
            TitleBarTextColor = titleBarTextColor; TitleFontSize = titleFontSize; CornerRadius = cornerRadius;
            BodyColor = bodyColor; BorderColor = borderColor;
        }
        protected internal override IEnumerable<Widget> HostChildren() => [new Text(Title), Child];
    }
}
