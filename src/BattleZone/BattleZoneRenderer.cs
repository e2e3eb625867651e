/*
 * Keeps one GPU mesh per active battle zone and draws those whose wall lies within 256 blocks of
 * the camera, measured horizontally. Each mesh is a tall ring wall around the block's centre.
 * Update receives zone snapshots and rebuilds a mesh only when the rounded radius changes, or
 * drops the mesh when the zone goes idle. OnRenderFrame uses the custom shader program when it
 * compiled, and otherwise draws the same meshes through the default path. The client's
 * shader-reload event reloads the program, so the program field can be replaced between frames.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace belvarex.BattleZone;
public sealed class BattleZoneRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// Null whenever the last load failed; it is only read when _shaderLoaded is true.
    /// </summary>
    private IShaderProgram _program;
    private bool _shaderLoaded;
    public double RenderOrder => 0.5;
    public int RenderRange => 256;
    private readonly Dictionary<BlockPos, ZoneVisual> _zones = [];
    public BattleZoneRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        // Subscribing before the first load means every later reload replaces the program; the
        // first load then runs immediately.
        capi.Event.ReloadShader += LoadShader;
        LoadShader();
    }
    private bool LoadShader()
    {
        // The previous program is disposed first so a reload never keeps two alive. Clearing the
        // flag makes frames fall back to default rendering until a new compile succeeds.
        _program?.Dispose();
        _program = null;
        _shaderLoaded = false;
        IShaderProgram program = capi.Shader.NewShaderProgram();
        program.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        program.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        if (!LoadShaderCode(program.VertexShader, "battlezone.vsh")) return false;
        if (!LoadShaderCode(program.FragmentShader, "battlezone.fsh")) return false;
        try { _shaderLoaded = program.Compile(); }
        catch (Exception e) { capi.Logger.Error("[belvarex] battlezone shader compilation threw: {0}", e.Message); return false; }
        if (!_shaderLoaded)
        {
            capi.Logger.Error("[belvarex] BattleZone shader compilation failed; using the default mesh renderer.");
            return false;
        }
        capi.Shader.RegisterMemoryShaderProgram("battlezone", program);
        _program = program;
        return true;
    }
    private bool LoadShaderCode(IShader shader, string fileName)
    {
        IAsset asset = capi.Assets.TryGet(new AssetLocation("belvarex", "shaders/" + fileName));
        if (asset is null)
        {
            capi.Logger.Error("[belvarex] shader asset shaders/{0} not found", fileName);
            return false;
        }
        shader.Code = asset.ToText();
        return true;
    }
    public void Update(BattleZoneSnapshot snapshot)
    {
        // An idle zone loses its mesh and is no longer drawn; nothing else is uploaded for it.
        if (snapshot.Phase == BattleZonePhase.Idle) { if (_zones.Remove(snapshot.Pos, out ZoneVisual old)) old.Mesh.Dispose(); return; }
        // For example, radius 54.6 rounds to 55, and a radius of 0.3 becomes 1 so the ring never
        // collapses to zero.
        int radius = Math.Max(1, (int)MathF.Round(snapshot.Radius));
        // While the zone shrinks, the radius changes every second, but the mesh is only
        // re-uploaded when the rounded value changes; 54.6 and 55.2 both reuse the 55 mesh.
        if (_zones.TryGetValue(snapshot.Pos, out ZoneVisual cached) && cached.Radius == radius) return;
        // The old mesh is freed before it is replaced. The key is a copy, so later changes to the
        // snapshot's position object cannot alter a stored key.
        cached?.Mesh.Dispose(); _zones[snapshot.Pos.Copy()] = new ZoneVisual { Radius = radius, Mesh = capi.Render.UploadMesh(CreateMesh(snapshot.Pos, radius)) };
    }
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        Vec3d camera = capi.World.Player.Entity.CameraPos;
        if (!_shaderLoaded || _program.Disposed)
        {
            // Depth writes stay off while drawing, as on the shader path, and the finally block
            // restores them even if rendering throws.
            capi.Render.GLDepthMask(false);
            try { RenderDefault(camera); }
            finally { capi.Render.GLDepthMask(true); }
            return;
        }
        IRenderAPI rapi = capi.Render;
        // Culling is off so the wall shows from both inside and outside the ring. Depth writes are
        // off so the wall does not occlude what is drawn after it.
        rapi.GlToggleBlend(true); rapi.GlDisableCullFace(); rapi.GLDepthMask(false);
        _program.Use();
        try
        {
            _program.Uniform("time", capi.World.ElapsedMilliseconds / 1000f);
            _program.UniformMatrix("projectionMatrix", rapi.CurrentProjectionMatrix);
            // The view matrix keeps only its rotation. The model matrix below moves the
            // world-space mesh by the negative camera position instead, so vertices reach the
            // shader relative to the camera.
            float[] viewMatrix = (float[])rapi.CameraMatrixOriginf.Clone(); viewMatrix[12] = viewMatrix[13] = viewMatrix[14] = 0;
            _program.UniformMatrix("viewMatrix", viewMatrix);
            // This offset is zero when the camera sits at the player's position and non-zero when
            // the camera is detached from it.
            Vec3d camOffset = capi.World.Player.Entity.Pos.XYZ - camera;
            _program.Uniform("playerViewOffset", new Vec3f((float)camOffset.X, (float)camOffset.Y, (float)camOffset.Z));
            float[] model = Mat4f.Create(); Mat4f.Translate(model, model, [(float)-camera.X, (float)-camera.Y, (float)-camera.Z]);
            _program.UniformMatrix("modelMatrix", model);
            foreach (var (pos, visual) in _zones) if (IsNearBoundary(camera, pos, visual.Radius)) rapi.RenderMesh(visual.Mesh);
        }
        finally { _program.Stop(); rapi.GLDepthMask(true); rapi.GlEnableCullFace(); rapi.GlToggleBlend(false); }
    }
    private void RenderDefault(Vec3d camera)
    {
        foreach (var (pos, visual) in _zones)
            if (IsNearBoundary(camera, pos, visual.Radius))
                capi.Render.RenderMesh(visual.Mesh);
    }
    /// <summary>
    /// Compares the horizontal distance from the camera to the wall. With radius 100, a camera 300
    /// blocks from the centre gives 200 and is drawn, while one 400 away gives 300 and is skipped.
    /// Standing at the centre of a 300-radius zone is also skipped.
    /// </summary>
    private static bool IsNearBoundary(Vec3d camera, BlockPos pos, int radius)
    { double dx = camera.X - (pos.X + .5), dz = camera.Z - (pos.Z + .5); return Math.Abs(Math.Sqrt(dx * dx + dz * dz) - radius) <= 256; }
    private static MeshData CreateMesh(BlockPos pos, int radius)
    {
        // 192 quads of four vertices and six indices each, so the buffers are sized exactly.
        const int Segments = 192; var mesh = new MeshData(Segments * 4, Segments * 6, false, true, true, false);
        for (int i = 0; i < Segments; i++)
        {
            // Each segment spans 1/192 of the circle; at radius 100 its chord is about 3.3 blocks
            // long.
            double a0 = Math.PI * 2 * i / Segments, a1 = Math.PI * 2 * (i + 1) / Segments;
            float x0 = (float)(pos.X + .5 + Math.Cos(a0) * radius), z0 = (float)(pos.Z + .5 + Math.Sin(a0) * radius);
            float x1 = (float)(pos.X + .5 + Math.Cos(a1) * radius), z1 = (float)(pos.Z + .5 + Math.Sin(a1) * radius);
            // Indices are offset by the current vertex count so each quad refers only to its own
            // four vertices.
            int baseIdx = mesh.VerticesCount;
            // Y runs from 20 below to 50 above the block. U goes from 0 to 1 across each segment,
            // and V is 1 at the bottom and 0 at the top.
            float y0 = pos.Y - 20, y1 = pos.Y + 50;
            mesh.AddVertex(x0, y0, z0, 0, 1, unchecked((int)0xAA44CCFF)); mesh.AddVertex(x1, y0, z1, 1, 1, unchecked((int)0xAA44CCFF));
            mesh.AddVertex(x1, y1, z1, 1, 0, unchecked((int)0xAA44CCFF)); mesh.AddVertex(x0, y1, z0, 0, 0, unchecked((int)0xAA44CCFF));
            // Two triangles per quad: 0-1-2 and 0-2-3.
            mesh.AddIndices(baseIdx, baseIdx + 1, baseIdx + 2, baseIdx, baseIdx + 2, baseIdx + 3);
        }
        return mesh;
    }
    public void Dispose()
    { capi.Event.ReloadShader -= LoadShader; foreach (ZoneVisual visual in _zones.Values) visual.Mesh.Dispose(); _zones.Clear(); _program?.Dispose(); }
    private sealed class ZoneVisual { public int Radius; public MeshRef Mesh; }
}
