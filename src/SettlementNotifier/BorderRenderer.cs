/*
 * Draws translucent, layered square walls around every settlement notifier the client knows of.
 * Every two seconds of frame time, UpdateNotifiers reads positions and radii from
 * SettlementNotifierMod's registry. It disposes meshes for notifiers that are gone and builds a
 * mesh when a notifier is new or its radius changed. Each frame then draws the cached meshes with
 * the "aurora" shader and the rune texture, with blending on and depth test, depth writes and
 * culling off, and restores those states afterwards. The shader is compiled in the constructor and
 * again on the client's shader reload event.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace belvarex.SettlementNotifier {
    /// <summary>
    /// Рендер границ защищённых зон нотификаторов.
    /// </summary>
    public class BorderRenderer : IRenderer {
        private readonly ICoreClientAPI capi;
        private readonly Dictionary<BlockPos, MeshRef> meshRefs;
        private readonly Dictionary<BlockPos, int> notifierRadii;
        private IShaderProgram? prog;
        private LoadedTexture? _runeTexture;
        /// <summary>
        /// Seconds since the last registry poll. It starts at zero, so the first meshes appear only
        /// after two seconds of rendering, and nothing is drawn before that.
        /// </summary>
        private float updateTimer;
        private const float UpdateInterval = 2f;
        public bool IsVisible { get; set; } = true;
        public float RevealDistance { get; set; } = 48f;
        public float Strength { get; set; } = 1f;
        public double RenderOrder => 0.5;
        public int RenderRange => 999;

        public BorderRenderer(ICoreClientAPI capi) {
            this.capi = capi;
            meshRefs = new Dictionary<BlockPos, MeshRef>();
            notifierRadii = new Dictionary<BlockPos, int>();
            // The handler returns true whatever the compile result, and it does not dispose the
            // previous program the way Reload does.
            capi.Event.ReloadShader += () => {
                LoadShader();
                return true;
            };
            _runeTexture = new LoadedTexture(capi);
            capi.Render.GetOrLoadTexture(new AssetLocation("belvarex", "textures/environment/moonrunes.png"), ref _runeTexture);
            LoadShader();
        }

        /// <summary>
        /// Registers the vertex and fragment shaders as the "aurora" file program in the belvarex
        /// domain and compiles it. The result is logged and returned, and a program that failed to
        /// compile still stays assigned to prog.
        /// </summary>
        private bool LoadShader() {
            prog = capi.Shader.NewShaderProgram();
            prog.AssetDomain = "belvarex";
            prog.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
            prog.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
            capi.Shader.RegisterFileShaderProgram("aurora", prog);
            var compile = prog.Compile();
            if (!compile) {
                capi.Logger.Error("[belvarex] Shader compilation failed!");
                return compile;
            } else {
                capi.Logger.Notification("[belvarex] Shader compiled successfully.");
                return compile;
            }
        }
        private void UpdateNotifiers() {
            var currentNotifiers = capi.ModLoader.GetModSystem<SettlementNotifierMod>().Registry.GetAll();
            var notifierSet = new HashSet<BlockPos>();
            
            foreach (var notifier in currentNotifiers) {
                notifierSet.Add(notifier.Pos);
            }

            // Remove outdated meshes
            var toRemove = new List<BlockPos>();
            // Removals are collected first because removing from meshRefs while enumerating its
            // Keys would make the enumeration throw.
            foreach (var pos in meshRefs.Keys) {
                if (!notifierSet.Contains(pos)) {
                    toRemove.Add(pos);
                }
            }
            
            foreach (var pos in toRemove) {
                meshRefs[pos]?.Dispose();
                meshRefs.Remove(pos);
                if (notifierRadii.ContainsKey(pos))
                    notifierRadii.Remove(pos);
            }

            // Add or regenerate notifier meshes
            foreach (var notifier in currentNotifiers) {
                bool requiresRegen = false;
                if (!meshRefs.ContainsKey(notifier.Pos)) {
                    requiresRegen = true;
                }
                else {
                    // A mesh with no cached radius is kept. Only a cached radius that differs from
                    // the registry's forces a rebuild, for example a radius going from 10 to 12.
                    if (notifierRadii.TryGetValue(notifier.Pos, out int cachedRadius) && cachedRadius != notifier.Radius) {
                        requiresRegen = true;
                    }
                }

                if (requiresRegen) {
                    if (meshRefs.TryGetValue(notifier.Pos, out var old) && old != null) {
                        old.Dispose();
                    }
                    meshRefs[notifier.Pos] = capi.Render.UploadMesh(GenerateVolumetricBorderMesh(notifier.Pos, notifier.Radius));
                    notifierRadii[notifier.Pos] = notifier.Radius;
                }
            }
        }
        
        private MeshData GenerateVolumetricBorderMesh(BlockPos center, int radius) {
            int layers = 6; // Used for thickness and vertical fade
            float layerSpacing = 0.3f;
            
            // Only sizes the initial buffers; the number of vertices actually added comes from the
            // layer loops below.
            int n_segments_per_side = radius * 8;
            var mesh = new MeshData(
                initialVerticesCount: n_segments_per_side * 4 * layers,
                initialIndicesCount: n_segments_per_side * 6 * layers,
                withUv: true, withFlags: true, withColor: true, withRenderPass: false
            );
            
            // Vertical bounds
            float yBase = -20f;
            float yTop = 50f; 
            
            // Layer radius rL = radius + 0.9 - offset, so the six layers, 0.3 apart, run from 0.9
            // outside to 0.6 inside the nominal radius. For radius 10 that gives 10.9, 10.6, 10.3,
            // 10.0, 9.7 and 9.4.
            void AddLayer(float offset, int layerIndex) {
                // Calculate layer radius
                float rL = radius - (offset - layers * layerSpacing / 2f);
                
                // Calculate alpha: 255 (opaque) in the middle, fading outwards
                float distToMiddle = Math.Abs(layerIndex - layers / 2f) / (layers / 2f); // 0.0 at middle, 1.0 at edge
                // Alpha peaks at the middle layer: layer 0 gives distToMiddle 1 and alpha 127, and
                // layer 3 gives 0 and alpha 255.
                int alpha = (int)(255 * (1 - distToMiddle * 0.5f));
                // Puts the layer index in the low byte and alpha in the top byte, with the middle
                // two bytes zero. Shift binds tighter than |, so no parentheses are needed.
                int color = layerIndex | 0 << 8 | 0 << 16 | (alpha << 24);

                // 4 boundaries
                for (float i = -rL; i < rL; i++) AddQuad(i, -rL, i + 1, -rL, color);
                // Each side loop steps one block at a time from -rL while i < rL, giving
                // ceil(2·rL) quads per side, e.g. 22 for rL 10.9. The loops cover z = -rL, z = rL,
                // x = -rL and x = rL, with endpoints ordered so the walk circles the square in one
                // direction.
                for (float i = -rL; i < rL; i++) AddQuad(i + 1, rL, i, rL, color);
                for (float i = -rL; i < rL; i++) AddQuad(-rL, i + 1, -rL, i, color);
                for (float i = -rL; i < rL; i++) AddQuad(rL, i, rL, i + 1, color);
            }

            // Adds one wall segment from yBase -20 to yTop 50 relative to the notifier block. The
            // second AddIndices repeats the two triangles of the first with reversed winding, so
            // each quad is emitted facing both ways.
            void AddQuad(float x1, float z1, float x2, float z2, int color) {
                int start = mesh.VerticesCount;

                mesh.AddVertex(x1, yBase, z1, 0, 1, color);
                mesh.AddVertex(x2, yBase, z2, 1, 1, color);
                mesh.AddVertex(x2, yTop,  z2, 1, 0, color);
                mesh.AddVertex(x1, yTop,  z1, 0, 0, color);
            
                mesh.AddIndices(start, start + 1, start + 2, start, start + 2, start + 3);
                mesh.AddIndices(start, start + 2, start + 1, start, start + 3, start + 2);
            }

            // Generate the nested layers
            for (int i = 0; i < layers; i++) {
                AddLayer(i * layerSpacing, i);
            }
            
            return mesh;
        }

        
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) {
            if (!IsVisible) return;
            // Because hidden frames return above, polling also stops while hidden, and meshes are
            // refreshed only once the renderer is visible again.
            updateTimer += deltaTime;
            if (updateTimer >= UpdateInterval) {
                UpdateNotifiers();
                updateTimer = 0;
            }
            if (meshRefs.Count == 0) return;
            if (prog == null || prog.Disposed) return;
            capi.Render.BindTexture2d(_runeTexture.TextureId);
            capi.Render.GlGenerateTex2DMipmaps();
            
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            
            var rp = capi.Render;
            var player = capi.World.Player.Entity;
            var cameraPos = player.CameraPos;

            rp.GlToggleBlend(true);
            rp.GlDisableCullFace();
            rp.GLDepthMask(false);
            rp.GLDisableDepthTest();

            prog.Use();
            rp.BindTexture2d(_runeTexture.TextureId);
            prog.Uniform("runeTex", 0);
            prog.Uniform("time", (float)capi.World.ElapsedMilliseconds/1000.0f);
            prog.UniformMatrix("projectionMatrix", rp.CurrentProjectionMatrix);
            
            // The camera matrix is copied and its translation cleared, leaving rotation only.
            // Geometry then reaches the shader as offsets from the camera, not as world
            // coordinates.
            float[] view = (float[])rp.CameraMatrixOriginf.Clone();
            view[12] = 0; view[13] = 0; view[14] = 0;
            prog.UniformMatrix("viewMatrix", view);
            
            var diff = player.Pos.XYZ - cameraPos;
            prog.Uniform("playerViewOffset", new Vec3f((float)diff.X, (float)diff.Y, (float)diff.Z));
            prog.Uniform("color1", new Vec4f(0.05f, 0.4f, 0.6f, 0.8f));
            prog.Uniform("color2", new Vec4f(0.1f, 0.8f, 0.9f, 0.8f));
            prog.Uniform("color3", new Vec4f(0.4f, 0.9f, 1f, 0.9f));
            prog.Uniform("visibleDistance", RevealDistance);
            prog.Uniform("strength", Strength);
            
            prog.Uniform("gridDensity", 1.5f);
            prog.Uniform("runeSpeed", 0.5f);
            prog.Uniform("runeSize", 0.7f);
            prog.Uniform("runeIconScale", 0.6f);
            prog.Uniform("boxPadding", 0.2f);
            prog.Uniform("atlasColumns", 13f); 
            prog.Uniform("atlasRows", 2f);     
            prog.Uniform("flowSpeed", new Vec2f(0.2f, 0.05f)); 
            prog.Uniform("uvScale", new Vec2f(1.0f, 1.0f));
            
            foreach (var kvp in meshRefs) {
                var pos = kvp.Key;
                // The offset is computed in double and only then cast to float. For example, a
                // notifier at X 512000 seen from camera X 511990.5 gives 9.5, which keeps the
                // float small.
                double dx = pos.X - cameraPos.X, dy = pos.Y - cameraPos.Y, dz = pos.Z - cameraPos.Z;
                float[] model = Mat4f.Create();
                Mat4f.Translate(model, model, new float[] { (float)dx, (float)dy, (float)dz });
                prog.UniformMatrix("modelMatrix", model);
                rp.RenderMesh(kvp.Value);
            }

            prog.Stop();
            // Restores depth writes, culling and depth testing to on and blending to off, undoing
            // the changes made before drawing.
            rp.GLDepthMask(true);
            rp.GlEnableCullFace();
            rp.GLEnableDepthTest();
            rp.GlToggleBlend(false);
        }

        public void Reload() {
            prog?.Dispose();
            LoadShader();
        }

        public void TriggerCrossing(BlockPos pos, Vec3d at, float sign) {
        }

        /// <summary>
        /// Releases every cached mesh, the shader program and the rune texture.
        /// </summary>
        public void Dispose() {
            foreach (var refMesh in meshRefs.Values) refMesh?.Dispose();
            meshRefs.Clear();
            prog?.Dispose();
            _runeTexture?.Dispose();
        }

        private bool OnReloadShader() {
            LoadShader();
            return true;
        }
    }
}
