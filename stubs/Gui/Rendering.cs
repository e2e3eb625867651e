// Gui framework stand-in: text styles, gradients, themes, colour helpers, fonts and sounds.
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Rendering.Text
{
    public enum FontWeight { Regular, Medium, SemiBold, Bold, Italic }
    public enum TextOverflow { Clip, Ellipsis, Visible }

    public record TextStyle
    {
        public float FontSize { get; set; } = 14;
        public string FontFamily { get; set; }
        public FontWeight Weight { get; set; }
        public Vector4 Color { get; set; } = Vector4.One;
        public bool SoftWrap { get; set; }
        public int MaxLines { get; set; }
        public TextOverflow Overflow { get; set; }
        public TextAlignment Align { get; set; }
        public float Boldness { get; set; }
        public float OutlineWidth { get; set; }
        public Vector4 OutlineColor { get; set; }
        public float GlowWidth { get; set; }
        public Vector4 GlowColor { get; set; }

        /// <summary>A copy with the changes made by <paramref name="change"/>.</summary>
        public TextStyle With(Action<TextStyle> change) { var copy = this with { }; change(copy); return copy; }
    }

    public static class TextLayoutHelper
    {
        /// <summary>No fonts are measured: an even advance of half the font size per character, plus the letter spacing.</summary>
        public static Vector2 MeasureText(string text, string fontFamily, float fontSize, FontWeight weight, float letterSpacing = 0)
        {
            int n = text?.Length ?? 0;
            return new Vector2(n * (fontSize * 0.5f + letterSpacing), fontSize * 1.2f);
        }
    }
}

namespace Gui.Rendering
{
    public enum TextAlignment { Start, Center, Right, End }

    public abstract class Gradient
    {
        public IReadOnlyList<GradientStop> Stops { get; }
        protected Gradient(IEnumerable<GradientStop> stops) { Stops = stops?.ToList() ?? []; }
        public SkiaSharp.SKShader CreateShader(Vector2 size) =>
            SkiaSharp.SKShader.CreateLinearGradient(new(0, 0), new(0, size.Y),
                Stops.Select(s => s.Color.ToSkColor()).ToArray(), Stops.Select(s => s.Position).ToArray(), SkiaSharp.SKShaderTileMode.Clamp);
    }

    /// <summary>Fonts registered by family and weight; text is never shaped with them here.</summary>
    public static class FontRegistry
    {
        private static readonly Dictionary<(string, Gui.Rendering.Text.FontWeight), SkiaSharp.SKTypeface> Fonts = new();
        public static void RegisterCustomFont(string family, Gui.Rendering.Text.FontWeight weight, SkiaSharp.SKTypeface typeface) { lock (Fonts) Fonts[(family, weight)] = typeface; }
    }

    /// <summary>Reads fonts and bitmaps from the client's assets; an image goes through the game's lookup of textures, images
    /// and sounds, which logs one it cannot find.</summary>
    public class SkiaAssetLoader(ICoreClientAPI capi)
    {
        internal static byte[] ReadImage(ICoreClientAPI capi, string domain, string path) =>
            (capi?.Assets as Vintagestory.Common.AssetManagerImpl)?.TryGetMedia(new AssetLocation(domain, path))?.Data;
        public SkiaSharp.SKTypeface LoadFont(string domain, string path) { var d = capi?.Assets?.TryGet(new AssetLocation(domain, path))?.Data; return d == null ? null : SkiaSharp.SKTypeface.FromData(SkiaSharp.SKData.CreateCopy(d)); }
        public SkiaSharp.SKBitmap LoadBitmap(string domain, string path) { var d = ReadImage(capi, domain, path); return d == null ? null : SkiaSharp.SKBitmap.Decode(d); }
    }

    public class ColorScheme
    {
        public Vector4 Primary { get; init; } = new(0.85f, 0.65f, 0.3f, 1);
        public Vector4 OnPrimary { get; init; } = new(0.1f, 0.08f, 0.05f, 1);
        public Vector4 SurfaceHigh { get; init; } = new(0.2f, 0.18f, 0.16f, 1);
        public Vector4 SurfaceLow { get; init; } = new(0.1f, 0.09f, 0.08f, 1);
        public Vector4 OnSurface { get; init; } = new(0.92f, 0.9f, 0.85f, 1);
        public Vector4 Background { get; init; } = new(0.08f, 0.07f, 0.06f, 1);
    }

    public class Theme
    {
        public ColorScheme ColorScheme { get; init; } = new();
        private static readonly Theme Default = new();
        public static Theme Of(Gui.Widgets.Framework.BuildContext context) => Default;
    }

    public static class SkiaExtensions
    {
        public static Vector4 WithAlpha(this Vector4 color, float alpha) => new(color.X, color.Y, color.Z, alpha);
        public static Vector4 Lighten(this Vector4 color, float amount) =>
            new(Math.Min(1, color.X + amount), Math.Min(1, color.Y + amount), Math.Min(1, color.Z + amount), color.W);
        public static Vector4 Darken(this Vector4 color, float amount) =>
            new(Math.Max(0, color.X - amount), Math.Max(0, color.Y - amount), Math.Max(0, color.Z - amount), color.W);
        public static SkiaSharp.SKColor ToSkColor(this Vector4 c) =>
            new((byte)(Math.Clamp(c.X, 0, 1) * 255), (byte)(Math.Clamp(c.Y, 0, 1) * 255), (byte)(Math.Clamp(c.Z, 0, 1) * 255), (byte)(Math.Clamp(c.W, 0, 1) * 255));
    }
}

namespace Gui.Sound
{
    public readonly struct Pitch
    {
        public float Base { get; }
        public float Variation { get; }
        private Pitch(float pitch, float variation) { Base = pitch; Variation = variation; }
        public static Pitch Varied(float pitch, float variation = 0) => new(pitch, variation);
    }

    public interface ISoundPlayer
    {
        void Play(string name, Pitch pitch = default, float volume = 1f);
    }

    /// <summary>Plays the framework's interface sounds through the client.</summary>
    public class SoundPlayer : ISoundPlayer
    {
        private readonly ICoreClientAPI _capi;
        internal SoundPlayer(ICoreClientAPI capi) { _capi = capi; }
        public void Play(string name, Pitch pitch = default, float volume = 1f) =>
            _capi?.Gui?.PlaySound(new AssetLocation("sounds/" + name), pitch.Variation > 0, volume);
    }
}
