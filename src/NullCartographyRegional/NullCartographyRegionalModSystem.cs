/*
 * Makes the side of Null Cartography's regional chart configurable by replacing its sheet
 * arithmetic with Harmony prefixes. All the prefixes read one shared static: the number of local
 * sheets per regional axis. At server start the mod system loads or writes the config, Configure
 * snaps the requested side and sets that static, and only then does Apply patch every target at
 * once, so all prefixes agree from their first call. Local sheets stay 256 blocks at one block per
 * pixel. A regional sheet spans n local sheets a side at n blocks per pixel, so it keeps 256
 * pixels.
 */
namespace belvarex.NullCartographyRegional
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyX = global::HarmonyLib.Harmony;
    using global::HarmonyLib;
    using global::NullCartography.Core;
    using global::Vintagestory.API.Common;
    using global::Vintagestory.API.Server;

    /// <summary>
    /// Gives the Null Cartography <see cref="ChartScale.Regional"/> chart a
    /// configurable side. Patches the sheet arithmetic, the assembly of local
    /// charts into a regional one (each regional pixel takes the commonest
    /// colour of the blocks it covers), the carrying of marks and the binding
    /// of a new regional chart.
    /// </summary>
    public class NullCartographyRegionalModSystem : ModSystem
    {
        private const string ConfigName = "belvarex-cartography.json";
        private const string ProbeType = "NullCartography.Core.SheetGrid";

        public RegionalScaleConfig Config;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);

            // Without Null Cartography there is nothing to patch, and no config
            // file is written.
            if (AccessTools.TypeByName(ProbeType) == null)
            {
                return;
            }

            this.Config = LoadConfig(api);

            // Configure has to run before Apply. Until it does, the prefixes would use the static
            // default of 4 local sheets a side (1024 blocks) rather than the configured value.
            int blocks = RegionalScalePatch.Configure(this.Config.RegionalBlocksPerSide, api.Logger);
            RegionalScalePatch.Apply(api.Logger);

            api.Logger.Notification(
                "[belvarex-cartography] regional chart: {0} blocks a side, {1} blocks per pixel, {2} local charts to fill one.",
                blocks,
                RegionalScalePatch.RegionalBlocksPerPixel,
                RegionalScalePatch.LocalsPerRegional);
        }

        private RegionalScaleConfig LoadConfig(ICoreServerAPI api)
        {
            RegionalScaleConfig config = null;
            try
            {
                config = api.LoadModConfig<RegionalScaleConfig>(ConfigName);
            }
            catch (Exception exception)
            {
                api.Logger.Error(
                    "[belvarex-cartography] ModConfig/{0} is not valid JSON ({1}); using defaults.",
                    ConfigName,
                    exception.Message);
            }

            // Reached with null both when the config file does not exist and after the parse error
            // above. In both cases the defaults are written under the same file name.
            if (config == null)
            {
                config = new RegionalScaleConfig();
                api.StoreModConfig(config, ConfigName);
            }

            return config;
        }

        public override void Dispose()
        {
            RegionalScalePatch.Unapply();
            this.Config = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// The size the operator can change. Only the regional chart takes it from
    /// here.
    /// </summary>
    public sealed class RegionalScaleConfig
    {
        /// <summary>
        /// Blocks a side. Snapped down to 256 times a power of two, at most
        /// <c>4096</c>.
        /// </summary>
        public int RegionalBlocksPerSide = 2048;
    }

    /// <summary>
    /// Replaces the arithmetic of <c>SheetGrid.SheetBlocks</c>,
    /// <c>BlocksPerPixel</c>, <c>SheetIndex</c>, <c>SheetStart</c>,
    /// <c>SheetEnd</c>, <c>TryToPixel</c>, <c>PixelToRel</c>, <c>Overlaps</c>
    /// and of the <see cref="Assembling"/> class with prefixes that skip the
    /// originals. Local sheets keep 256 blocks and one block per pixel; a
    /// regional sheet spans <see cref="PerAxis"/> local sheets a side.
    /// </summary>
    internal static class RegionalScalePatch
    {
        /// <summary>
        /// Harmony owner id. Unapply removes everything patched under it and nothing else.
        /// </summary>
        internal const string Id = "belvarex.nullcartography.regionalscale";

        private const int PixelsPerSide = 256;

        /// <summary>
        /// One local chart's side in blocks.
        /// </summary>
        private const int LocalSheetBlocks = 256;

        /// <summary>
        /// The block shift of the sheet grid.
        /// </summary>
        private const int SharedOffset = 128;

        /// <summary>
        /// The per-axis count is kept between 1 and 16, that is 256 to 4096 blocks a side. A power
        /// of two up to 16 divides 256 evenly, so each local sheet fills a whole square of regional
        /// pixels.
        /// </summary>
        private const int MinPerAxis = 1;
        private const int MaxPerAxis = 16;

        private static bool _applied;

        /// <summary>
        /// Local charts across one axis of the regional chart.
        /// </summary>
        private static int _perAxis = 4;

        /// <summary>Local charts across one axis of the regional chart.</summary>
        internal static int PerAxis => _perAxis;

        /// <summary>Blocks on one side of the regional chart.</summary>
        internal static int RegionalBlocksPerSide => LocalSheetBlocks * _perAxis;

        /// <summary>Blocks per regional pixel.</summary>
        internal static int RegionalBlocksPerPixel => _perAxis;

        /// <summary>Local charts making up one regional chart.</summary>
        internal static int LocalsPerRegional => _perAxis * _perAxis;

        /// <summary>
        /// Snaps a requested side down to <see cref="LocalSheetBlocks"/> blocks
        /// times a power of two, at most <see cref="MaxPerAxis"/>, warns if it
        /// had to change, and returns the side used.
        /// </summary>
        internal static int Configure(int requestedBlocksPerSide, ILogger log)
        {
            // Example: 3000 gives 11 local sheets. The loop climbs 1, 2, 4, 8 and stops because 16
            // > 11, so 2048 is used and a warning is logged. 8192 gives 32, which is capped to 16.
            // Anything below 512, including zero or negative input, ends at 1, that is 256 blocks.
            int axis = requestedBlocksPerSide / LocalSheetBlocks;

            int power = MinPerAxis;
            while (power * 2 <= axis)
            {
                power *= 2;
            }

            if (power > MaxPerAxis)
            {
                power = MaxPerAxis;
            }

            // Warns whenever the side used differs from the one requested, whether it was rounded
            // down or capped.
            if (power * LocalSheetBlocks != requestedBlocksPerSide)
            {
                log.Warning(
                    "[belvarex-cartography] RegionalBlocksPerSide {0} is not 256 * a power of two in {1}..{2}; using {3}.",
                    requestedBlocksPerSide,
                    LocalSheetBlocks * MinPerAxis,
                    LocalSheetBlocks * MaxPerAxis,
                    power * LocalSheetBlocks);
            }

            // Sets the shared count that every prefix reads. Calling this after Apply changes the
            // size for all patched methods at once.
            _perAxis = power;
            return RegionalBlocksPerSide;
        }

        internal static void Apply(ILogger log)
        {
            // A second Apply while patched does nothing, so no method is ever prefixed twice.
            if (_applied)
            {
                return;
            }

            List<(MethodInfo Original, MethodInfo Prefix, MethodInfo Postfix)> targets = ResolveTargets(log);
            if (targets == null)
            {
                // Resolved in full before anything is patched, so a missing
                // method never leaves the arithmetic half patched.
                return;
            }

            HarmonyX harmony = new HarmonyX(Id);
            // Each target carries either a prefix or a postfix, and the missing side is passed to
            // Patch as null.
            foreach ((MethodInfo original, MethodInfo prefix, MethodInfo postfix) in targets)
            {
                harmony.Patch(
                    original,
                    prefix == null ? null : new HarmonyMethod(prefix),
                    postfix == null ? null : new HarmonyMethod(postfix));
                log.Notification(
                    "[belvarex-cartography] patched {0}.{1}",
                    original.DeclaringType?.Name,
                    original.Name);
            }

            _applied = true;
        }

        internal static void Unapply()
        {
            if (!_applied)
            {
                return;
            }

            // Removes every patch owned by Id and resets the flag, so a later Apply can patch
            // afresh.
            new HarmonyX(Id).UnpatchAll(Id);
            _applied = false;
        }

        private static List<(MethodInfo Original, MethodInfo Prefix, MethodInfo Postfix)> ResolveTargets(ILogger log)
        {
            List<string> missing = new List<string>();
            List<(MethodInfo, MethodInfo, MethodInfo)> targets = new List<(MethodInfo, MethodInfo, MethodInfo)>();

            Type grid = typeof(SheetGrid);
            Type chartScale = typeof(ChartScale);
            Type intType = typeof(int);
            // The ref and out parameters of TryToPixel and PixelToRel are by-ref types, so the
            // signature lookup needs int& to match them.
            Type intByRef = typeof(int).MakeByRefType();

            // Each lookup matches exact parameter types. A miss is recorded rather than thrown, so
            // the log can list every missing member at once.
            Add(targets, missing, grid, nameof(SheetGrid.SheetBlocks), new Type[] { chartScale }, nameof(SheetBlocksPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.BlocksPerPixel), new Type[] { chartScale }, nameof(BlocksPerPixelPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.SheetIndex), new Type[] { intType, chartScale }, nameof(SheetIndexPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.SheetStart), new Type[] { intType, chartScale }, nameof(SheetStartPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.SheetEnd), new Type[] { intType, chartScale }, nameof(SheetEndPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.TryToPixel), new Type[] { intType, intType, intType, intType, chartScale, intByRef, intByRef }, nameof(TryToPixelPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.PixelToRel), new Type[] { intType, intType, intType, intType, chartScale, intByRef, intByRef }, nameof(PixelToRelPrefix));
            Add(targets, missing, grid, nameof(SheetGrid.Overlaps), new Type[] { intType, intType, intType, intType, intType, intType, chartScale }, nameof(OverlapsPrefix));

            Type assembling = typeof(Assembling);
            Add(targets, missing, assembling, nameof(Assembling.RegionalIndexOf), new Type[] { intType }, nameof(RegionalIndexOfPrefix));
            Add(targets, missing, assembling, nameof(Assembling.QuadrantOf), new Type[] { intType }, nameof(QuadrantOfPrefix));
            Add(targets, missing, assembling, nameof(Assembling.Covers), new Type[] { typeof(ChartRecord), typeof(ChartRecord) }, nameof(CoversPrefix));
            Add(targets, missing, assembling, nameof(Assembling.Assemble), new Type[] { typeof(ChartRecord), typeof(ChartRecord) }, nameof(AssemblePrefix));
            Add(targets, missing, assembling, nameof(Assembling.CarryMarks), new Type[] { typeof(ChartRecord), typeof(ChartRecord) }, nameof(CarryMarksPrefix));

            // BindRegional is looked up by name rather than through a typed reference. It gets a
            // postfix instead of a prefix because it only corrects the sheet indices of the result
            // after the original has built it.
            Type cartographyServer = AccessTools.TypeByName("NullCartography.Server.CartographyServer");
            MethodInfo bindRegional = cartographyServer == null
                ? null
                : AccessTools.Method(cartographyServer, "BindRegional", new Type[] { typeof(IServerPlayer), typeof(ItemSlot), typeof(ItemStack), typeof(ChartRecord) });
            if (bindRegional == null)
            {
                missing.Add("NullCartography.Server.CartographyServer.BindRegional");
            }
            else
            {
                targets.Add((bindRegional, null, PatchMethod(nameof(BindRegionalPostfix))));
            }

            // Returning null tells Apply to patch nothing.
            if (missing.Count > 0)
            {
                log.Error(
                    "[belvarex-cartography] Null Cartography changed shape; no patch applied and the regional chart keeps its stock size. Missing: {0}",
                    string.Join(", ", missing));
                return null;
            }

            return targets;
        }

        private static void Add(
            List<(MethodInfo Original, MethodInfo Prefix, MethodInfo Postfix)> targets,
            List<string> missing,
            Type type,
            string name,
            Type[] args,
            string prefixName)
        {
            MethodInfo original = AccessTools.Method(type, name, args);
            if (original == null)
            {
                missing.Add(type.FullName + "." + name);
                return;
            }

            targets.Add((original, PatchMethod(prefixName), null));
        }

        private static MethodInfo PatchMethod(string name)
        {
            // A missing patch method here is an error in this class, not a change in the other
            // mod, so it throws instead of joining the missing list.
            return AccessTools.Method(typeof(RegionalScalePatch), name)
                ?? throw new InvalidOperationException(typeof(RegionalScalePatch).FullName + "." + name + " is missing");
        }

        private static int BlocksOf(ChartScale scale)
        {
            // Example: with 8 a side, a regional sheet is 2048 blocks and a local one 256. Any
            // scale other than Regional counts as local.
            return scale == ChartScale.Regional ? LocalSheetBlocks * _perAxis : LocalSheetBlocks;
        }

        private static int BlocksPerPixelOf(ChartScale scale)
        {
            return scale == ChartScale.Regional ? _perAxis : 1;
        }

        /// <summary>First block of a sheet.</summary>
        private static int StartOf(int index, ChartScale scale)
        {
            // Sheets are shifted by SharedOffset. Local sheet 0 spans blocks -128 to 127 and sheet
            // 1 starts at 128. Regional sheet 0, with 8 a side, spans -128 to 1919.
            return index * BlocksOf(scale) - SharedOffset;
        }

        private static int EndOf(int index, ChartScale scale)
        {
            // The end is exclusive: one past the sheet's last block.
            return StartOf(index, scale) + BlocksOf(scale);
        }

        /// <summary>Integer division rounding toward negative infinity.</summary>
        private static int FloorDiv(int a, int b)
        {
            // C# division truncates toward zero, and the correction makes negative quotients
            // floor. Example: FloorDiv(-3, 4) starts from -3 / 4 = 0. The remainder is non-zero
            // and the signs differ, so the result is -1.
            int q = a / b;
            if (a % b != 0 && (a < 0) != (b < 0))
            {
                q--;
            }

            return q;
        }

        /// <summary>A local sheet's place inside its regional, <c>0 .. n - 1</c> on a side.</summary>
        private static int CellOf(int localIndex)
        {
            // The remainder after floor division, which is never negative. Example with 4 a side:
            // local index -3 lies in regional -1 and has cell -3 - (-4) = 1. Index 5 has cell 1 as
            // well.
            return localIndex - FloorDiv(localIndex, _perAxis) * _perAxis;
        }

        /// <returns><c>false</c> to skip the original; the result is written here.</returns>
        internal static bool SheetBlocksPrefix(ChartScale scale, ref int __result)
        {
            __result = BlocksOf(scale);
            return false;
        }

        internal static bool BlocksPerPixelPrefix(ChartScale scale, ref int __result)
        {
            __result = BlocksPerPixelOf(scale);
            return false;
        }

        internal static bool SheetIndexPrefix(int rel, ChartScale scale, ref int __result)
        {
            // Adding the offset back before the floor division inverts StartOf. Example for a
            // local sheet: rel -128 gives index 0, rel -129 gives FloorDiv(-1, 256) = -1, rel 127
            // still gives 0, and rel 128 gives 1.
            __result = FloorDiv(rel + SharedOffset, BlocksOf(scale));
            return false;
        }

        internal static bool SheetStartPrefix(int index, ChartScale scale, ref int __result)
        {
            __result = StartOf(index, scale);
            return false;
        }

        internal static bool SheetEndPrefix(int index, ChartScale scale, ref int __result)
        {
            __result = EndOf(index, scale);
            return false;
        }

        /// <summary>
        /// A position outside the sheet yields <c>false</c> and <c>-1</c> for
        /// column and row.
        /// </summary>
        internal static bool TryToPixelPrefix(int relX, int relZ, int sheetX, int sheetZ, ChartScale scale, out int col, out int row, ref bool __result)
        {
            // Offsets are measured from the sheet's first block, so inside the sheet dx and dz run
            // from 0 to edge - 1. Example on a regional sheet with 8 a side: dx 100 gives column
            // 12, and dx 2047 gives column 255.
            int unit = BlocksPerPixelOf(scale);
            int dx = relX - StartOf(sheetX, scale);
            int dz = relZ - StartOf(sheetZ, scale);
            int edge = BlocksOf(scale);

            if (dx < 0 || dz < 0 || dx >= edge || dz >= edge)
            {
                col = row = -1;
                __result = false;
                return false;
            }

            col = dx / unit;
            row = dz / unit;
            __result = true;
            return false;
        }

        /// <summary>Returns the block at the centre of the pixel.</summary>
        internal static bool PixelToRelPrefix(int col, int row, int sheetX, int sheetZ, ChartScale scale, out int relX, out int relZ)
        {
            int unit = BlocksPerPixelOf(scale);
            // Example: at 8 blocks per pixel, half is 4, so column 12 maps to sheet start + 96 +
            // 4. On a local sheet the unit is 1 and half is 0, which gives the pixel's own block.
            int half = unit / 2;
            relX = StartOf(sheetX, scale) + col * unit + half;
            relZ = StartOf(sheetZ, scale) + row * unit + half;
            return false;
        }

        internal static bool OverlapsPrefix(int x0, int z0, int x1, int z1, int sheetX, int sheetZ, ChartScale scale, ref bool __result)
        {
            // A half-open test on both axes against the sheet's start and exclusive end. A box
            // whose x1 equals the sheet's start does not overlap; one with x0 at start - 1 and x1
            // at start + 1 does.
            __result = x0 < EndOf(sheetX, scale)
                && x1 > StartOf(sheetX, scale)
                && z0 < EndOf(sheetZ, scale)
                && z1 > StartOf(sheetZ, scale);
            return false;
        }

        internal static bool RegionalIndexOfPrefix(int localIndex, ref int __result)
        {
            // Uses the same floor division as IsRegionalOf and BindRegionalPostfix, so all three
            // agree on which regional holds a local, including for negative indices.
            __result = FloorDiv(localIndex, _perAxis);
            return false;
        }

        internal static bool QuadrantOfPrefix(int localIndex, ref int __result)
        {
            // Replaces the original's result with the per-axis cell from CellOf, for whatever
            // count is configured.
            __result = CellOf(localIndex);
            return false;
        }

        /// <summary>
        /// A regional covers a local if the local's sheet indices fall into the
        /// regional's sheet on both axes.
        /// </summary>
        internal static bool CoversPrefix(ChartRecord regional, ChartRecord local, ref bool __result)
        {
            __result = IsRegionalOf(regional, local);
            return false;
        }

        private static bool IsRegionalOf(ChartRecord regional, ChartRecord local)
        {
            // Both scales are checked, so a call with the records swapped, or with two locals, is
            // rejected.
            return regional.Scale == ChartScale.Regional
                && local.Scale == ChartScale.Local
                && FloorDiv(local.SheetX, _perAxis) == regional.SheetX
                && FloorDiv(local.SheetZ, _perAxis) == regional.SheetZ;
        }

        /// <summary>
        /// Writes, for every regional pixel the local covers, the colour most of
        /// its blocks carry. A pixel with no ink keeps whatever was there.
        /// </summary>
        internal static bool AssemblePrefix(ChartRecord regional, ChartRecord local, ref ScribeResult __result)
        {
            if (!IsRegionalOf(regional, local))
            {
                // A non-matching pair writes nothing and reports an empty dirty rectangle with
                // zero changes.
                __result = new ScribeResult(DirtyRect.Empty, 0);
                return false;
            }

            ChartRaster destination = regional.Raster();
            ChartRaster source = local.Raster();

            // Each local sheet fills a cell x cell square of regional pixels, and each regional
            // pixel summarises a span x span block of local pixels. Example with 4 a side: cell is
            // 64 and span is 4, so a local in cell 1, 2 writes columns 64 to 127 and rows 128 to
            // 191.
            int cell = PixelsPerSide / _perAxis;
            int span = _perAxis;
            int col0 = CellOf(local.SheetX) * cell;
            int row0 = CellOf(local.SheetZ) * cell;

            // Scratch buffers for Commonest, allocated once per call and reused for every regional
            // pixel. Span x span is the most distinct colours one block can hold.
            byte[] colours = new byte[span * span];
            int[] counts = new int[span * span];

            // The bounds start inverted so that the first written pixel sets all four of them.
            int x0 = int.MaxValue;
            int z0 = int.MaxValue;
            int x1 = int.MinValue;
            int z1 = int.MinValue;
            int changed = 0;

            for (int row = 0; row < cell; row++)
            {
                for (int col = 0; col < cell; col++)
                {
                    byte winner = Commonest(source, col * span, row * span, span, colours, counts);
                    // Skipped pixels count neither toward changed nor toward the dirty bounds.
                    if (winner == 0)
                    {
                        continue;
                    }

                    int x = col0 + col;
                    int z = row0 + row;
                    // Pixels outside the destination raster are skipped rather than written.
                    if (!destination.Inside(x, z))
                    {
                        continue;
                    }

                    // Ink is stored row by row, at index z * Size + x.
                    destination.Ink[z * destination.Size + x] = winner;
                    changed++;

                    if (x < x0)
                    {
                        x0 = x;
                    }
                    if (z < z0)
                    {
                        z0 = z;
                    }
                    if (x > x1)
                    {
                        x1 = x;
                    }
                    if (z > z1)
                    {
                        z1 = z;
                    }
                }
            }

            // The dirty rectangle is the inclusive bounding box of the written pixels, hence the +
            // 1. A single pixel at 70, 130 gives a width and height of 1.
            __result = changed == 0
                ? new ScribeResult(DirtyRect.Empty, 0)
                : new ScribeResult(new DirtyRect(x0, z0, x1 - x0 + 1, z1 - z0 + 1), changed);
            return false;
        }

        /// <returns>
        /// The colour held by the most pixels, or <c>0</c> for none. On a tie
        /// the first one found wins.
        /// </returns>
        private static byte Commonest(ChartRaster src, int col0, int row0, int span, byte[] colours, int[] counts)
        {
            // Distinct restarts at 0 on each call, so entries left in the shared buffers from an
            // earlier block are never read.
            int distinct = 0;

            for (int dz = 0; dz < span; dz++)
            {
                for (int dx = 0; dx < span; dx++)
                {
                    int x = col0 + dx;
                    int z = row0 + dz;
                    if (!src.Inside(x, z))
                    {
                        continue;
                    }

                    // Source pixels outside the raster, and ink 0, are not counted.
                    byte ink = src.Ink[z * src.Size + x];
                    if (ink == 0)
                    {
                        continue;
                    }

                    int found = -1;
                    // A linear search over the colours seen so far. There are at most span x span
                    // entries, which is 256 with 16 a side.
                    for (int k = 0; k < distinct; k++)
                    {
                        if (colours[k] == ink)
                        {
                            found = k;
                            break;
                        }
                    }

                    if (found < 0)
                    {
                        colours[distinct] = ink;
                        counts[distinct] = 1;
                        distinct++;
                    }
                    else
                    {
                        counts[found]++;
                    }
                }
            }

            byte best = 0;
            int bestCount = 0;
            for (int k = 0; k < distinct; k++)
            {
                // Example: colours seen in the order 7 (three times), 9 (five times), 4 (five
                // times) give 9.
                if (counts[k] > bestCount)
                {
                    bestCount = counts[k];
                    best = colours[k];
                }
            }

            return best;
        }

        /// <summary>
        /// Carries the local's markers into the regional, placed in the local's
        /// cell.
        /// </summary>
        internal static bool CarryMarksPrefix(ChartRecord regional, ChartRecord local, ref int __result)
        {
            if (!IsRegionalOf(regional, local))
            {
                __result = 0;
                return false;
            }

            // Uses the same cell size as AssemblePrefix, so markers land in the square that this
            // local's ink was written to.
            int cell = PixelsPerSide / _perAxis;
            int offsetX = CellOf(local.SheetX) * cell;
            int offsetZ = CellOf(local.SheetZ) * cell;

            int added = 0;
            foreach (ChartMarker mark in local.Markers)
            {
                // Column and row are divided by n with integer division. With 4 a side, a marker
                // at column 130 in a local whose cell is 1 lands at 64 + 32 = 96. Only markers
                // that Marks.Add accepts are counted.
                if (Marks.Add(
                    regional.Markers,
                    regional.Size,
                    offsetX + mark.Col / _perAxis,
                    offsetZ + mark.Row / _perAxis,
                    mark.Stamp,
                    mark.Label))
                {
                    added++;
                }
            }

            __result = added;
            return false;
        }

        /// <summary>
        /// Places a freshly bound regional chart on the regional sheet that holds
        /// the local it was bound from.
        /// </summary>
        internal static void BindRegionalPostfix(ChartRecord local, ChartRecord __result)
        {
            // Returns early for a null or non-regional result, leaving it unchanged.
            if (__result == null || __result.Scale != ChartScale.Regional)
            {
                return;
            }

            // Floor division puts negative locals on negative regionals. With 8 a side, local -1
            // gets regional -1, and local 7 gets regional 0.
            __result.SheetX = FloorDiv(local.SheetX, _perAxis);
            __result.SheetZ = FloorDiv(local.SheetZ, _perAxis);
        }
    }
}
