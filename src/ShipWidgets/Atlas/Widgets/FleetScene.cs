/*
 * Picks a harbour scene name from the flagship's tier, status and its orders, maps it to art that
 * exists, and draws that art so it covers the panel. The state widget owns a looping one-second
 * controller and a pump ticker. It polls the render object through the delegates of a shared
 * FleetSceneLoadGate and rebuilds or repaints. The render object reads asset bytes on the calling
 * thread and decodes them on a pool task into a Bundle. That bundle is handed over through
 * _pending under a lock and swapped in during paint with a fade. Painting uses a runtime SkSL
 * shader that blends zone frames over the base art, and falls back to plain image drawing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Common;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    public class FleetScene : StatefulWidget
    {
        /// <summary>
        /// Size of the art page in pixels; it is used when a bundle reports no page size of its
        /// own.
        /// </summary>
        public const int BaseW = 2440, BaseH = 1620;
        internal const float FadeSeconds = 0.30f;

        /// <summary>
        /// Only these states have their own art; ArtOf sends every other state to the hull's
        /// anchored art.
        /// </summary>
        internal static readonly string[] BakedStates = new[] { "anchored" };

        /// <summary>
        /// Example: "brig_cargo" gives i=4 and suffix "cargo", which is not baked, so the result is
        /// "brig_anchored". Names with no underscore, like "empty", and baked names return
        /// unchanged.
        /// </summary>
        internal static string ArtOf(string scene)
        {
            var i = scene.IndexOf('_');
            return i < 0 || Array.IndexOf(BakedStates, scene[(i + 1)..]) >= 0
                ? scene
                : string.Concat(scene.AsSpan(0, i), "_anchored");
        }

        /// <summary>
        /// Takes the text after the first underscore; a name without one counts as "anchored".
        /// </summary>
        internal static string StateOf(string scene)
        {
            var i = scene.IndexOf('_');
            return i >= 0 ? scene[(i + 1)..] : "anchored";
        }

        /// <summary>
        /// Takes the larger axis ratio so the page fills both dimensions and crops the other. A
        /// 1220x810 panel gives max(0.5, 0.5) = 0.5.
        /// </summary>
        internal static float CoverScaleFor(float w, float h) => Math.Max(w / BaseW, h / BaseH);

        /// <summary>
        /// Anchors the page's bottom edge to the panel's bottom; the value is negative when the
        /// scaled page is taller, which crops the top.
        /// </summary>
        internal static float CoverOffsetY(float w, float h) => h - BaseH * CoverScaleFor(w, h);

        internal static float CoverOffsetXFor(float w, float h, SKRect? zone) =>
            CoverOffsetXFor(w, h, zone, BaseW, BaseH);

        /// <summary>
        /// Here scaledW is the scaled page width. With slack ≥ 0 the page is centred. Otherwise the
        /// zone, in fractions of page width, is centred and clamped to [slack, 0] so no gap shows.
        /// Example: w=1000, scaled width 1500, zone centre 0.2 gives cx=300 and 500-300=200, which
        /// clamps to 0.
        /// </summary>
        internal static float CoverOffsetXFor(float w, float h, SKRect? zone, float pageW, float pageH)
        {
            float scaledW = pageW * Math.Max(w / pageW, h / pageH);
            var slack = w - scaledW;
            if (slack >= 0 || zone is null) return slack / 2;
            var cx = (zone.Value.Left + zone.Value.Right) / 2 * scaledW;
            return Math.Clamp(w / 2 - cx, slack, 0);
        }

        // Diagnostic for swallowed renderer exceptions; once per message.
        private static string _lastError;
        /// <summary>
        /// Only drops a message equal to the previous one, so two alternating messages both keep
        /// logging; the state is static and shared by all instances.
        /// </summary>
        internal static void LogOnce(string msg)
        {
            if (msg == _lastError) return;
            _lastError = msg;
            AtlasGuiModSystem.Instance?.Capi?.Logger.Warning(msg);
        }

        /// <summary>
        /// The test hook wins when set; otherwise the bytes come from the "belvarex" asset domain,
        /// and the result is null when the mod system, client API or asset is absent.
        /// </summary>
        internal static byte[] ReadAssetBytes(string path)
        {
            if (RenderFleetScene.AssetBytesOverride != null) return RenderFleetScene.AssetBytesOverride(path);
            var asset = AtlasGuiModSystem.Instance?.Capi?.Assets
                .TryGet(new AssetLocation("belvarex", path));
            return asset?.Data;
        }

        public FleetScene(AtlasShipVm flagship, IReadOnlyList<AtlasOrderVm> orders)
        {
            Flagship = flagship;
            Orders = orders;
        }

        public AtlasShipVm Flagship { get; }
        public IReadOnlyList<AtlasOrderVm> Orders { get; }

        public override State CreateState() => new FleetSceneState();

        /// <summary>
        /// Builds "&lt;hull&gt;_&lt;state&gt;". Transit and damage take precedence over orders; a
        /// Loading order for this ship, matched by name, beats ReadyToSend. Example: tier 2,
        /// docked, with a ReadyToSend order gives "brig_cargo". orders must be non-null whenever
        /// flagship is.
        /// </summary>
        public static string Pick(AtlasShipVm flagship, IReadOnlyList<AtlasOrderVm> orders)
        {
            if (flagship == null) return "empty";
            var hull = flagship.Tier switch
            {
                1 => "barge",
                2 => "brig",
                _ => "galleon",
            };
            var state = flagship.Status switch
            {
                AtlasShipStatus.InTransit => "at_sea",
                AtlasShipStatus.Damaged => "damaged",
                _ => orders.Any(o => o.ShipName == flagship.Name && o.Status == AtlasOrderStatus.Loading) ? "loading"
                    : orders.Any(o => o.ShipName == flagship.Name && o.Status == AtlasOrderStatus.ReadyToSend) ? "cargo"
                    : "anchored",
            };
            return hull + "_" + state;
        }

        /// <summary>
        /// A global switch. When off, there is no shader path and no frame playback, and masks and
        /// frames are not read; asset reads change only on the next load.
        /// </summary>
        public static bool AnimateFleetScene { get; set; } = true;

        private class FleetSceneState : State<FleetScene>
        {
            /// <summary>
            /// Its delegates are filled by the RenderFleetScene constructor, so they are null until
            /// the first render object exists; hence the ?. calls.
            /// </summary>
            private readonly FleetSceneLoadGate _gate = new();
            /// <summary>
            /// Art name in use, compared in UpdateWidget so that order or status changes mapping to
            /// the same art cause no reload.
            /// </summary>
            private string _scene = "";

            /// <summary>
            /// Restarted at 0 each time it completes, so it loops; its value is the Tick while
            /// looping.
            /// </summary>
            private AnimationController _loop;
            private global::Gui.Widgets.Animations.Ticker _pump;
            private double _pumpAccum;
            private int _pumpTick;   // bumps to re-enter the tree
            private bool _loopOn;
            private bool _needRebuild;

            /// <summary>
            /// Needs Element.Owner's ticker provider. The pump starts at once to watch the first
            /// load and fade.
            /// </summary>
            public override void InitState()
            {
                base.InitState();
                _scene = ArtOf(Pick(Widget.Flagship, Widget.Orders));
                _loop = new AnimationController(TimeSpan.FromSeconds(1),
                    Element.Owner.GetTickerProvider())!;
                _loop.OnStatusChanged += s =>
                {
                    if (s == AnimationStatus.Completed) _loop.Forward(0);
                };
                _pump = Element.Owner.GetTickerProvider().CreateTicker(OnPump)!;
                _pump.Start();
            }

            /// <summary>
            /// On while animation is enabled and the bundle loops or the load or fade is unsettled.
            /// Returns true only when the state flips, so the caller rebuilds to switch the Tick
            /// source.
            /// </summary>
            private bool SyncLoop()
            {
                var on = AnimateFleetScene &&
                         ((_gate.WantsLoop?.Invoke() ?? false) ||
                          !(_gate.IsSettled?.Invoke() ?? false));
                if (on == _loopOn) return false;
                _loopOn = on;
                if (on) _loop.Forward(0);
                else _loop.Stop();
                return true;
            }

            /// <summary>
            /// Runs every frame but acts only after at least 0.1 s have built up; the accumulator
            /// resets to 0 rather than carrying the remainder.
            /// </summary>
            private void OnPump(TimeSpan dt)
            {
                _pumpAccum += dt.TotalSeconds;
                if (_pumpAccum < 0.1) return;
                _pumpAccum = 0;
                var sync = SyncLoop();
                if (_needRebuild || sync)
                {
                    _needRebuild = false;
                    // A changed counter gives SceneView a new Tick, so the render object's
                    // property changes.
                    SetState(() => _pumpTick++);
                    _gate.Repaint?.Invoke();
                    return;
                }
                // Once settled the pump stops; UpdateWidget starts it again when the art changes.
                if (_gate.IsSettled?.Invoke() ?? false) { _pump?.Stop(); return; }
                // Bounded: one repaint per pump tick at most.
                _gate.Repaint?.Invoke();
            }

            public override void UpdateWidget(FleetScene oldWidget)
            {
                base.UpdateWidget(oldWidget);
                var scene = ArtOf(Pick(Widget.Flagship, Widget.Orders));
                if (scene == _scene) return;
                _scene = scene;
                _needRebuild = true;
                _pump?.Start();
            }

            public override void Dispose()
            {
                _loop?.Dispose();
                _pump?.Dispose();
                base.Dispose();
            }

            /// <summary>
            /// Falls back to 1220x810 when constraints are unbounded. AnimatedBuilder rebuilds on
            /// every loop tick; the repaint boundary keeps those repaints inside this view.
            /// </summary>
            public override Widget Build(BuildContext context)
            {
                return new LayoutBuilder((a, constraints) =>
                {
                    var w = float.IsFinite(constraints.MaxWidth) ? constraints.MaxWidth : 1220f;
                    var h = float.IsFinite(constraints.MaxHeight) ? constraints.MaxHeight : 810f;
                    var view = new AnimatedBuilder(_loop,
                        _ => new SceneView(_scene, Widget.Flagship,
                            _loopOn ? _loop.Value : _pumpTick, _gate));
                    return new SizedBox(w, h, new RepaintBoundary(view));
                });
            }
        }

        /// <summary>
        /// Gate is used only when the render object is created, since its constructor wires the
        /// delegates once; later updates copy only scene, flagship and tick.
        /// </summary>
        private sealed class SceneView : RenderObjectWidget
        {
            public SceneView(string scene, AtlasShipVm flagship, double tick, FleetSceneLoadGate gate)
            { Scene = scene; Flagship = flagship; Tick = tick; Gate = gate; }
            public string Scene { get; }
            public AtlasShipVm Flagship { get; }
            public double Tick { get; }
            public FleetSceneLoadGate Gate { get; }
            public override RenderObject CreateRenderObject() =>
                new RenderFleetScene(Gate) { Scene = Scene, Flagship = Flagship, Tick = Tick };
            public override void UpdateRenderObject(RenderObject ro)
            {
                var r = (RenderFleetScene)ro;
                r.Scene = Scene;
                r.Flagship = Flagship;
                r.Tick = Tick;
            }
        }

        internal sealed class RenderFleetScene : RenderBox
        {
            /// <summary>
            /// When set, ReadAssetBytes returns this hook's result instead of game assets.
            /// </summary>
            internal static Func<string, byte[]> AssetBytesOverride;

            /// <summary>
            /// Inside zoneRect (x, y, w, h in page pixels) it mixes two zone frames by f, and
            /// outside it uses base. It then moves colour up to 35% toward a darkened grey,
            /// weighted by the ship mask's red channel times wear.
            /// </summary>
            private const string WaterSksl = @"uniform float t;
uniform float f;
uniform float wear;
uniform float4 zoneRect;
uniform shader base;
uniform shader zoneA;
uniform shader zoneB;
uniform shader water;
uniform shader ship;

half4 scene(float2 q) {
  float4 z = zoneRect;
  if (q.x >= z.x && q.x <= z.x + z.z && q.y >= z.y && q.y <= z.y + z.w)
    return mix(zoneA.eval(q), zoneB.eval(q), f);
  return base.eval(q);
}

half4 main(float2 p) {
  half4 c = scene(p);
  float s = ship.eval(p).r * wear;
  float grey = dot(c.rgb, half3(0.30, 0.59, 0.11));
  c.rgb = mix(c.rgb, half3(grey) * 0.88, s * 0.35);
  return c;
}";

            private string _scene = "";
            private AtlasShipVm _flagship;
            private double _tick;
            /// <summary>
            /// _live is painted and owned by paint; the loader fills _pending, and PaintInternal
            /// takes it under _lock.
            /// </summary>
            private Bundle _live;
            private Bundle _pending;
            private CancellationTokenSource _load;
            /// <summary>
            /// Guards _pending, _load, _loadGen and the load flags between the UI thread and the
            /// load task; separate from the widget's load gate.
            /// </summary>
            private readonly object _lock = new object();
            private volatile bool _loading;
            private bool _laidOut, _needLoad;
            /// <summary>
            /// Each RestartLoad increments it; a load hands over its bundle and clears the flags
            /// only if its generation is still the current one.
            /// </summary>
            private int _loadGen;
            private float _scaleBucket = 1f;
            /// <summary>
            /// Clock seconds of the last swap; -1 means no fade, so full opacity.
            /// </summary>
            private float _fadeStart = -1f;
            private volatile bool _loadDone;

            /// <summary>
            /// Compiled once for all instances; _effectFailed stops retries after a compile error.
            /// </summary>
            private static SKRuntimeEffect _effect;
            private static bool _effectFailed;
            private readonly Stopwatch _paintWatch = new Stopwatch();
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private double _paintMs;
            private int _frames;
            /// <summary>
            /// True once every image of the live bundle is texture-backed; RestartLoad resets it.
            /// </summary>
            private bool _gpu;
            private const long FrameBudgetBytes = 110L * 1024 * 1024;

            public RenderFleetScene(FleetSceneLoadGate gate)
            {
                gate.IsSettled = () => Settled;
                gate.WantsLoop = () => Loops;
                gate.Repaint = MarkNeedsPaint;
            }

            internal bool Loops => _live is { FramesReady: true, FrameCount: > 1 };

            /// <summary>
            /// True when the latest load finished, nothing waits to be swapped, and any fade has
            /// run FadeSeconds; the pump stops on it.
            /// </summary>
            internal bool Settled
            {
                get
                {
                    lock (_lock)
                        return _loadDone && _pending == null &&
                               (_live == null || _fadeStart < 0 ||
                                _clock.Elapsed.TotalSeconds - _fadeStart >= FadeSeconds);
                }
            }

            public string Scene
            {
                get { return _scene; }
                set
                {
                    if (value == _scene) return;
                    _scene = value;
                    // Before the first layout the cover scale is unknown, so the load waits for
                    // PerformLayout.
                    if (_laidOut) RestartLoad(); else _needLoad = true;
                    MarkNeedsPaint();
                }
            }

            public AtlasShipVm Flagship
            {
                get { return _flagship; }
                set
                {
                    // Compared by reference: a new object with equal data still repaints; the
                    // flagship only feeds the wear uniform.
                    if (ReferenceEquals(value, _flagship)) return;
                    _flagship = value;
                    MarkNeedsPaint();
                }
            }

            public double Tick { get => _tick; set => SetProperty(ref _tick, value); }

            public override bool IsHitTestTarget => false;   // click falls through to the window

            /// <summary>
            /// Uses the largest allowed size, or 1220x810 when unbounded, then runs any load
            /// deferred by Scene or RestartLoad.
            /// </summary>
            protected override void PerformLayout()
            {
                var bm = Constraints.Biggest;
                Size = new Vector2(float.IsFinite(bm.X) ? bm.X : 1220f,
                                   float.IsFinite(bm.Y) ? bm.Y : 810f);
                _laidOut = true;
                if (_needLoad)
                {
                    _needLoad = false;
                    RestartLoad();
                }
            }

            private float CoverScale => FleetScene.CoverScaleFor(Size.X, Size.Y);

            private float CoverOffsetX() =>
                FleetScene.CoverOffsetXFor(Size.X, Size.Y,
                    FleetSceneManifest.NormalizedZone(_scene));

            /// <summary>
            /// Rounds up to quarter steps, capped at 1, so art is never decoded smaller than shown
            /// and small resizes reuse the bundle: 0.6 gives ceil(2.4)/4 = 0.75, and 1.3 gives 1.
            /// </summary>
            private float ScaleBucketFor(float cover) =>
                Math.Min(1f, MathF.Ceiling(cover * 4) / 4f);

            protected override void PaintInternal(PaintingContext context)
            {
                var canvas = context.Canvas;
                if (canvas == null) return;
                _paintWatch.Restart();
                var desired = ScaleBucketFor(CoverScale);
                // Starts a load when nothing is shown or loading, or when a resize moved the scale
                // bucket of the live bundle.
                if ((_live == null && _pending == null && !_loading) || (_live != null && _pending == null && !_loading && Math.Abs(desired - _scaleBucket) > 0.001f))
                    RestartLoad();
                Bundle swap;
                // Taken under the lock so the loader cannot replace it mid-swap; a bundle without
                // base art is discarded.
                lock (_lock) { swap = _pending; _pending = null; }
                if (swap?.Base != null)
                {
                    _live?.Dispose();
                    _live = swap;
                    _scaleBucket = swap.Scale;
                    _fadeStart = (float)_clock.Elapsed.TotalSeconds;
                }
                else swap?.Dispose();

                var b = _live;
                var now = (float)_clock.Elapsed.TotalSeconds;
                var paint = context.SharedPaint!;
                paint.Shader = null;

                // Nothing decoded yet, so the panel stays unpainted this frame.
                if (b?.Base == null)
                {
                    _paintWatch.Stop();
                    Log();
                    return;
                }

                // Uploads lazily, at most two images per paint, so a large bundle reaches the GPU
                // over several frames.
                if (!_gpu) TryUpload(b);

                // Fade alpha rises from 0 at the swap to 1 after FadeSeconds.
                var fadeAlpha = _fadeStart < 0 ? 1f : Math.Min(1f, (now - _fadeStart) / FadeSeconds);
                paint.Color = SKColors.White.WithAlpha((byte)(255 * fadeAlpha));

                var pageW = b.PageW > 0 ? b.PageW : BaseW;
                var pageH = b.PageH > 0 ? b.PageH : BaseH;
                var s = Math.Max(Size.X / pageW, Size.Y / pageH);
                // Maps page pixels to the panel: scale s, zone-aware x offset, bottom-anchored y.
                // A 1220x810 panel on a 2440x1620 page gives s=0.5 and offsets 0, 0.
                var m = SKMatrix.CreateScaleTranslation(s, s,
                    FleetScene.CoverOffsetXFor(Size.X, Size.Y,
                        FleetSceneManifest.NormalizedZone(_scene),
                        pageW, pageH),
                    Size.Y - pageH * s);

                canvas.Save();
                canvas.ClipRect(new SKRect(0, 0, Size.X, Size.Y));

                // Seconds, not ticks, at any size and refresh rate; loop ends match.
                var playing = AnimateFleetScene && b.FramesReady && b.FrameCount > 1;
                // Frame position comes from wall-clock seconds. With Period 4.8, 24 frames and
                // now=10: 10%4.8=0.4, and 0.4/4.8*24=2, so i=2, frac=0, and f1 is frame 3.
                var u = playing ? (now % b.Period) / b.Period * b.FrameCount : 0f;
                var i = playing ? (int)Math.Floor(u) % Math.Max(1, b.FrameCount) : 0;
                var frac = u - MathF.Floor(u);
                var f0 = playing ? b.Frames[i] : b.Base;
                var f1 = playing ? b.Frames[(i + 1) % b.FrameCount] : b.Base;

                var shaded = false;
                // The shader path also needs a water mask; without one it draws plainly.
                if (AnimateFleetScene && EnsureEffect() && b.Water != null)
                {
                    try
                    {
                        // Images are decoded at the bucket scale; ZoneMatrix scales them by
                        // 1/Scale back into page pixels and moves frames to the zone's origin.
                        using var u0 = b.Base.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, Sampling, ZoneMatrix(b, true));
                        using var u1 = f0.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, Sampling, ZoneMatrix(b, f0 == b.Base));
                        using var u2 = f1.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, Sampling, ZoneMatrix(b, f1 == b.Base));
                        using var waterShader = b.Water.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, Sampling, SKMatrix.CreateScale(2f, 2f));
                        // No ship mask: wear rides the water mask.
                        using var shipShader = (b.Ship ?? b.Water).ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, Sampling, SKMatrix.CreateScale(2f, 2f));
                        var uniforms = new SKRuntimeEffectUniforms(_effect);
                        uniforms["t"] = now;
                        uniforms["f"] = frac;
                        // Wear greys the ship only when the flagship is Damaged.
                        uniforms["wear"] = _flagship?.Status == AtlasShipStatus.Damaged ? 1f : 0f;
                        uniforms["zoneRect"] = new[] { b.Zx, b.Zy, b.Zw, b.Zh };
                        var ch = new SKRuntimeEffectChildren(_effect)
                        {
                            ["base"] = u0, ["zoneA"] = u1, ["zoneB"] = u2, ["water"] = waterShader, ["ship"] = shipShader
                        };
                        using var sd = _effect.ToShader(uniforms, ch);
                        // Cleared again before sd is disposed, so the shared paint never holds a
                        // freed shader.
                        paint.Shader = sd;
                        canvas.Save();
                        canvas.Concat(ref m);
                        // Drawn in page coordinates under m so the shader's coordinates match
                        // zoneRect.
                        canvas.DrawRect(new SKRect(0, 0, pageW, pageH), paint);
                        canvas.Restore();
                        paint.Shader = null;
                        shaded = true;
                    }
                    catch (Exception e) { paint.Shader = null; FleetScene.LogOnce("[fleetscene] shader error: " + e.Message); }
                }

                if (!shaded)
                {
                    // Software fallback: static art, the zone just cross-fades in place.
                    canvas.DrawImage(b.Base, m.MapRect(new SKRect(0, 0, pageW, pageH)), Sampling, paint);
                    if (playing)
                    {
                        var zr = m.MapRect(new SKRect(b.Zx, b.Zy, b.Zx + b.Zw, b.Zy + b.Zh));
                        // f0 is drawn at the fade alpha, then f1 over it at alpha times frac,
                        // which approximates the shader's mix.
                        paint.Color = SKColors.White.WithAlpha((byte)(255 * fadeAlpha)); canvas.DrawImage(f0, zr, Sampling, paint);
                        paint.Color = SKColors.White.WithAlpha((byte)(255 * fadeAlpha * frac)); canvas.DrawImage(f1, zr, Sampling, paint);
                    }
                }

                canvas.Restore();
                // Resets the shared paint to opaque white for later users.
                paint.Color = SKColors.White;
                _paintWatch.Stop();
                Log();
            }

            private static readonly SKSamplingOptions Sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

            /// <summary>
            /// The base maps at 1/Scale only; frames cover the zone alone, so they are also
            /// translated to Zx, Zy.
            /// </summary>
            private static SKMatrix ZoneMatrix(Bundle b, bool isBase)
            {
                var u = 1f / b.Scale;
                return isBase
                    ? SKMatrix.CreateScale(u, u)
                    : new SKMatrix(u, 0, b.Zx, 0, u, b.Zy, 0, 0, 1);
            }

            // Skips frames once the bundle outgrows the GPU budget.
            private static int FrameStride(int frames, int w, int h)
            {
                // The product counts all frames together. Example: 24 frames at 2440x1620 is
                // 379,468,800 bytes; divided by 115,343,360 that is 3.29, so the stride is 4.
                if (frames <= 0 || w <= 0 || h <= 0) return 1;
                var totalBytes = (double)frames * w * h * 4;
                return Math.Max(1, (int)Math.Ceiling(totalBytes / FrameBudgetBytes));
            }

            /// <summary>
            /// Without a GrContext the images stay on the CPU. Each upload disposes the CPU image;
            /// _gpu turns true only when everything is on the GPU, so later paints keep calling
            /// this until then.
            /// </summary>
            private void TryUpload(Bundle b)
            {
                var gr = Gui.GuiModSystem.Instance?.SkiaRenderer?.GrContext;
                if (gr == null) return;
                var n = 0;   // two uploads per pass at most
                b.Base = Up(b.Base); b.Water = Up(b.Water); b.Ship = Up(b.Ship);
                for (var i = 0; i < b.Frames.Length; i++) b.Frames[i] = Up(b.Frames[i]);
                _gpu = (b.Base == null || b.Base.IsTextureBacked) && (b.Water == null || b.Water.IsTextureBacked)
                    && (b.Ship == null || b.Ship.IsTextureBacked) && b.Frames.All(x => x.IsTextureBacked);

                SKImage Up(SKImage img)
                {
                    if (img == null || img.IsTextureBacked || n >= 2) return img;
                    var tex = img.ToTextureImage(gr);
                    if (tex == null) return img;
                    n++; img.Dispose(); return tex;
                }
            }

            /// <summary>
            /// A compile failure is logged once and never retried, which leaves the plain drawing
            /// path for good.
            /// </summary>
            private static bool EnsureEffect()
            {
                if (_effect != null) return true;
                if (_effectFailed) return false;
                _effect = SKRuntimeEffect.CreateShader(WaterSksl, out var err);
                if (_effect == null) { _effectFailed = true; FleetScene.LogOnce("[fleetscene] SkSL compile failed: " + err); }
                return _effect != null;
            }

            /// <summary>
            /// Without a size it defers to PerformLayout. Otherwise it cancels and disposes the old
            /// load and pending bundle, bumps the generation, and reads bytes here; only decoding
            /// runs on the pool.
            /// </summary>
            private void RestartLoad()
            {
                if (CoverScale <= 0f) { _needLoad = true; return; }   // re-run in PerformLayout
                lock (_lock)
                {
                    _load?.Cancel(); _load?.Dispose();
                    _pending?.Dispose(); _pending = null;
                    _gpu = false; _loadDone = false; var gen = ++_loadGen;
                    var requested = _scene;
                    // Resolve's result picks the asset folder; requested is kept so both names get
                    // published.
                    var scene = FleetSceneManifest.Resolve(requested);
                    var bucket = ScaleBucketFor(CoverScale);
                    var files = ReadSceneBytes(scene);
                    _load = new CancellationTokenSource(); _loading = true;
                    Task.Run(() => Load(requested, scene, files, bucket, gen, _load.Token), _load.Token);
                }
            }

            /// <summary>
            /// Missing files are simply absent from the dictionary; at most zone_00 to zone_23 are
            /// read, and only while animating.
            /// </summary>
            private static Dictionary<string, byte[]> ReadSceneBytes(string scene)
            {
                var files = new Dictionary<string, byte[]>();
                var root = "textures/ship_trading/fleet/" + scene;
                var paths = new List<string> { root + "/base.webp", root + "/zone.json" };
                if (AnimateFleetScene)
                {
                    paths.Add(root + "/water_mask.png"); paths.Add(root + "/ship_mask.png");
                    for (var i = 0; i < 24; i++) paths.Add($"{root}/zone_{i:00}.webp");
                }
                foreach (var p in paths)
                {
                    var data = ReadAssetBytes(p);
                    if (data != null) files[p] = data;
                }
                return files;
            }

            /// <summary>
            /// Runs on the pool with pre-read bytes. Base art is required, zone.json is optional,
            /// and frames load only when animating with a positive frame count.
            /// </summary>
            private void Load(string requested, string scene, Dictionary<string, byte[]> files,
                float bucket, int gen, CancellationToken token)
            {
                try
                {
                var root = "textures/ship_trading/fleet/" + scene;
                var b = new Bundle { Scale = bucket };
                b.Base = MakeImage(root + "/base.webp", bucket);
                if (b.Base == null) { b.Dispose(); FleetScene.LogOnce("[fleetscene] missing or corrupt base for " + scene); return; }
                SKRect? zone = null;
                var zbytes = BytesOf(root + "/zone.json");
                var mz = zbytes != null ? FleetSceneManifest.ParseZone(zbytes) : null;
                if (zbytes != null && mz == null) FleetScene.LogOnce("[fleetscene] bad zone.json for " + scene);
                if (mz != null)
                {
                    zone = mz.Rect;
                    if (AnimateFleetScene && mz.Frames > 0)
                    {
                        b.Zx = mz.X; b.Zy = mz.Y; b.Zw = mz.W; b.Zh = mz.H; b.Period = mz.Period > 0 ? mz.Period : 4.8f;
                        var stride = FrameStride(mz.Frames, b.Base.Width, b.Base.Height);
                        // Ceiling division: 24 frames with stride 4 keep 6, and 25 keep 7.
                        var kept = (mz.Frames + stride - 1) / stride;
                        b.FrameCount = kept;
                        var frames = new List<SKImage>(kept);
                        for (var i = 0; i < mz.Frames; i += stride)
                        {
                            if (token.IsCancellationRequested) { foreach (var x in frames) x.Dispose(); b.Dispose(); return; }
                            var f = MakeImage($"{root}/zone_{i:00}.webp", bucket);
                            // A missing or corrupt frame stops the loop; the count check below
                            // then drops all frames so none play partially.
                            if (f == null) break;
                            frames.Add(f);
                        }
                        if (frames.Count == kept) b.Frames = frames.ToArray();
                        else
                        {
                            foreach (var f in frames) f.Dispose();
                            b.FrameCount = 0;
                            FleetScene.LogOnce("[fleetscene] incomplete zone frames for " + scene);
                        }
                        b.FramesReady = b.Frames.Length == kept;
                    }
                }
                if (AnimateFleetScene)
                {
                    b.Water = MakeImage(root + "/water_mask.png", 1f);
                    b.Ship = MakeImage(root + "/ship_mask.png", 1f);
                }
                // Recovers the page size at scale 1: a base decoded at bucket 0.5 to 1220 wide
                // gives 2440.
                var pageW = b.Base.Width / bucket;
                var pageH = b.Base.Height / bucket;
                b.PageW = pageW;
                b.PageH = pageH;
                // Published under both names so zone lookups by requested or resolved name find
                // the same size and zone.
                FleetSceneManifest.Publish(requested, pageW, pageH, zone);
                if (scene != requested) FleetSceneManifest.Publish(scene, pageW, pageH, zone);
                // Only the current, uncancelled load hands over its bundle; a stale one disposes
                // its own.
                lock (_lock) { if (token.IsCancellationRequested || gen != _loadGen) { b.Dispose(); return; } _pending = b; }
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { FleetScene.LogOnce("[fleetscene] load error: " + e.Message); }
                finally { lock (_lock) if (gen == _loadGen) { _loading = false; _loadDone = true; } }

                byte[] BytesOf(string path) { files.TryGetValue(path, out var d); return d; }

                // A scale near 1 keeps the decoded size; otherwise it resizes, never below 1x1.
                SKImage MakeImage(string path, float scale)
                {
                    var data = BytesOf(path);
                    if (data == null) return null;
                    using var src = SKBitmap.Decode(data);
                    if (src == null) return null;
                    if (scale >= 0.999f) return SKImage.FromBitmap(src);
                    var w = Math.Max(1, (int)Math.Round(src.Width * scale));
                    var h = Math.Max(1, (int)Math.Round(src.Height * scale));
                    using var scaled = src.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Nearest));
                    return scaled != null ? SKImage.FromBitmap(scaled) : null;
                }
            }

            /// <summary>
            /// Adds each paint's time and logs the average every 600 paints, then resets the sum;
            /// _frames keeps counting.
            /// </summary>
            private void Log()
            {
                _paintMs += _paintWatch.Elapsed.TotalMilliseconds;
                if (++_frames % 600 != 0) return;
                AtlasGuiModSystem.Instance?.Capi?.Logger.Notification(
                    "[fleetscene] {0} paint avg {1:F3} ms, frames {2}, gpu={3}, sksl={4}, size={5}x{6}",
                    _scene, _paintMs / 600, _frames, _gpu, _effectFailed ? "err" : "ok", (int)Size.X, (int)Size.Y);
                _paintMs = 0;
            }

            public override void Dispose()
            {
                // Cancels under the lock so a running load sees cancellation and disposes its
                // bundle instead of publishing it.
                lock (_lock) { _load?.Cancel(); _load?.Dispose(); _load = null; _pending?.Dispose(); _pending = null; _loading = false; }
                _live?.Dispose(); _live = null;
                base.Dispose();
            }

            /// <summary>
            /// One decoded scene; Dispose frees every image and leaves an empty frame array, so a
            /// second Dispose is harmless.
            /// </summary>
            private sealed class Bundle : IDisposable
            {
                public SKImage Base, Water, Ship;
                public SKImage[] Frames = Array.Empty<SKImage>();
                /// <summary>
                /// Zone rectangle in page pixels at scale 1, copied from zone.json.
                /// </summary>
                public float Zx, Zy, Zw, Zh;
                public float Period = 4.8f;
                /// <summary>
                /// Number of frames kept after striding; 0 when frame loading is abandoned.
                /// </summary>
                public int FrameCount;
                public float Scale = 1f;
                public float PageW, PageH;   // art pixels the cover transform scales
                public bool FramesReady;
                public void Dispose()
                {
                    Base?.Dispose(); Water?.Dispose(); Ship?.Dispose();
                    foreach (var f in Frames) f.Dispose();
                    Base = Water = Ship = null; Frames = Array.Empty<SKImage>(); FramesReady = false;
                }
            }
        }
    }
}
