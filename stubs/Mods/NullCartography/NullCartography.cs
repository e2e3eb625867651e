// Mod stand-in: Null Cartography: local charts of 256 blocks a side, assembled into regional charts of 2 x 2 locals.
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using NullCartography.Core;
using NullCartography.Server;

[assembly: ModInfo("Null Cartography", "nullcartography")]

namespace NullCartography.Core
{
    public enum ChartScale { Local, Regional }

    public readonly record struct DirtyRect(int X, int Z, int W, int H)
    {
        public static readonly DirtyRect Empty = new(0, 0, 0, 0);
    }

    public readonly record struct ScribeResult(DirtyRect Dirty, int Changed);

    public class ChartMarker { public int Col, Row; public string Stamp, Label; }

    /// <summary>A chart's pixels: one ink byte each, 0 for none.</summary>
    public class ChartRaster
    {
        public int Size = 256;
        public byte[] Ink = new byte[256 * 256];
        public bool Inside(int x, int z) => x >= 0 && z >= 0 && x < Size && z < Size;
    }

    public class ChartRecord
    {
        public ChartScale Scale;
        public int SheetX, SheetZ;
        public int Size = 256;
        public List<ChartMarker> Markers = new();
        private readonly ChartRaster raster = new();
        public ChartRaster Raster() => raster;
    }

    public static class Marks
    {
        /// <summary>Adds a marker unless it falls outside the chart or one already sits on that pixel.</summary>
        public static bool Add(List<ChartMarker> markers, int size, int col, int row, string stamp, string label)
        {
            if (col < 0 || row < 0 || col >= size || row >= size || markers.Any(m => m.Col == col && m.Row == row)) return false;
            markers.Add(new ChartMarker { Col = col, Row = row, Stamp = stamp, Label = label });
            return true;
        }
    }

    /// <summary>Sheet arithmetic: sheets are shifted by 128 blocks; a regional sheet spans 2 x 2 local sheets.</summary>
    public static class SheetGrid
    {
        public const int PerAxis = 2;
        public static int SheetBlocks(ChartScale scale) => scale == ChartScale.Regional ? 256 * PerAxis : 256;
        public static int BlocksPerPixel(ChartScale scale) => scale == ChartScale.Regional ? PerAxis : 1;
        public static int SheetIndex(int rel, ChartScale scale) => (int)Math.Floor((rel + 128) / (double)SheetBlocks(scale));
        public static int SheetStart(int index, ChartScale scale) => index * SheetBlocks(scale) - 128;
        public static int SheetEnd(int index, ChartScale scale) => SheetStart(index, scale) + SheetBlocks(scale);

        public static bool TryToPixel(int relX, int relZ, int sheetX, int sheetZ, ChartScale scale, out int col, out int row)
        {
            int dx = relX - SheetStart(sheetX, scale), dz = relZ - SheetStart(sheetZ, scale);
            col = row = -1;
            if (dx < 0 || dz < 0 || dx >= SheetBlocks(scale) || dz >= SheetBlocks(scale)) return false;
            col = dx / BlocksPerPixel(scale);
            row = dz / BlocksPerPixel(scale);
            return true;
        }

        public static void PixelToRel(int col, int row, int sheetX, int sheetZ, ChartScale scale, out int relX, out int relZ)
        {
            relX = SheetStart(sheetX, scale) + col * BlocksPerPixel(scale);
            relZ = SheetStart(sheetZ, scale) + row * BlocksPerPixel(scale);
        }

        public static bool Overlaps(int x0, int z0, int x1, int z1, int sheetX, int sheetZ, ChartScale scale) =>
            x0 < SheetEnd(sheetX, scale) && x1 > SheetStart(sheetX, scale) && z0 < SheetEnd(sheetZ, scale) && z1 > SheetStart(sheetZ, scale);
    }

    /// <summary>Copies a local chart into the quarter of its regional chart, one regional pixel per 2 x 2 local pixels.</summary>
    public static class Assembling
    {
        public static int RegionalIndexOf(int localIndex) => (int)Math.Floor(localIndex / (double)SheetGrid.PerAxis);
        public static int QuadrantOf(int localIndex) => localIndex - RegionalIndexOf(localIndex) * SheetGrid.PerAxis;

        public static bool Covers(ChartRecord regional, ChartRecord local) =>
            regional.Scale == ChartScale.Regional && local.Scale == ChartScale.Local && RegionalIndexOf(local.SheetX) == regional.SheetX && RegionalIndexOf(local.SheetZ) == regional.SheetZ;

        public static ScribeResult Assemble(ChartRecord regional, ChartRecord local)
        {
            if (!Covers(regional, local)) return new ScribeResult(DirtyRect.Empty, 0);
            int n = SheetGrid.PerAxis, cell = 256 / n, changed = 0;
            var dst = regional.Raster(); var src = local.Raster();
            for (int row = 0; row < cell; row++)
                for (int col = 0; col < cell; col++)
                {
                    byte ink = src.Ink[row * n * src.Size + col * n];
                    if (ink == 0) continue;
                    dst.Ink[(QuadrantOf(local.SheetZ) * cell + row) * dst.Size + QuadrantOf(local.SheetX) * cell + col] = ink;
                    changed++;
                }
            return new ScribeResult(changed == 0 ? DirtyRect.Empty : new DirtyRect(QuadrantOf(local.SheetX) * cell, QuadrantOf(local.SheetZ) * cell, cell, cell), changed);
        }

        public static int CarryMarks(ChartRecord regional, ChartRecord local)
        {
            if (!Covers(regional, local)) return 0;
            int n = SheetGrid.PerAxis, cell = 256 / n;
            return local.Markers.Count(m => Marks.Add(regional.Markers, regional.Size, QuadrantOf(local.SheetX) * cell + m.Col / n, QuadrantOf(local.SheetZ) * cell + m.Row / n, m.Stamp, m.Label));
        }
    }
}

namespace NullCartography
{
    public class NullCartographyModSystem : ModSystem
    {
        public static CartographyServer Server;
        public override void Start(ICoreAPI api) => api.RegisterItemClass("NullCartography.ItemChart", typeof(ItemChart));
        public override void StartServerSide(ICoreServerAPI api) => Server = new CartographyServer(api);
    }

    /// <summary>Used at a block: charts the local sheet there, with a marker on that block, and binds it into its regional chart.</summary>
    public class ItemChart : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null || byEntity.World.Side != EnumAppSide.Server || byEntity is not EntityPlayer { Player: IServerPlayer player }) return;
            handling = EnumHandHandling.PreventDefault;
            NullCartographyModSystem.Server.Chart(player, slot, blockSel.Position);
        }
    }
}

namespace NullCartography.Server
{
    public class CartographyServer(ICoreServerAPI api)
    {
        private readonly Dictionary<(ChartScale, int, int), ChartRecord> charts = new();

        private ChartRecord Get(ChartScale scale, int x, int z) =>
            charts.TryGetValue((scale, x, z), out var c) ? c : charts[(scale, x, z)] = new ChartRecord { Scale = scale, SheetX = x, SheetZ = z };

        public void Chart(IServerPlayer player, ItemSlot slot, Vintagestory.API.MathTools.BlockPos pos)
        {
            var local = Get(ChartScale.Local, SheetGrid.SheetIndex(pos.X, ChartScale.Local), SheetGrid.SheetIndex(pos.Z, ChartScale.Local));
            var raster = local.Raster();
            foreach (var (bp, id) in ((Vintagestory.Server.ServerMain)api.World).Game.World.BlockIds)
                if (SheetGrid.TryToPixel(bp.X, bp.Z, local.SheetX, local.SheetZ, ChartScale.Local, out int c, out int r)) raster.Ink[r * raster.Size + c] = (byte)(1 + id % 255);
            SheetGrid.TryToPixel(pos.X, pos.Z, local.SheetX, local.SheetZ, ChartScale.Local, out int col, out int row);
            Marks.Add(local.Markers, local.Size, col, row, "pin", api.World.BlockAccessor.GetBlock(pos).Code.ToString());
            var regional = BindRegional(player, slot, slot.Itemstack, local);
            var scribed = Assembling.Assemble(regional, local);
            int carried = Assembling.CarryMarks(regional, local);
            var mark = regional.Markers.LastOrDefault();
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                $"Local chart {local.SheetX},{local.SheetZ} bound into regional chart {regional.SheetX},{regional.SheetZ} of {SheetGrid.SheetBlocks(ChartScale.Regional)} blocks at {SheetGrid.BlocksPerPixel(ChartScale.Regional)} blocks per pixel: {scribed.Changed} pixel(s) inked, {carried} marker(s) carried" +
                (mark != null ? $", marker at pixel {mark.Col},{mark.Row}" : ""), EnumChatType.Notification);
        }

        /// <summary>The regional chart the local one belongs to, made on first use.</summary>
        public ChartRecord BindRegional(IServerPlayer player, ItemSlot slot, ItemStack stack, ChartRecord local) =>
            Get(ChartScale.Regional, Assembling.RegionalIndexOf(local.SheetX), Assembling.RegionalIndexOf(local.SheetZ));
    }
}
