/*
 * Keeps a table, filled by producers, of each scene's painting size and optional sky-zone
 * rectangle in pixels. It answers two questions from that table: where a scene's register sits in
 * 0..1 coordinates, and which scene really gets painted. Both answers are cached per scene, and
 * one lock guards all three dictionaries. ParseZone reads the zone fields a producer needs from
 * zone.json bytes.
 */
using Newtonsoft.Json;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>The diagram scene's "manifest": the logical size of each scene's painting, and where on
/// the sky zone the register lives. Keyed by scene name, and that key is the painting's folder,
/// <c>textures/ship_trading/fleet/&lt;scene&gt;/</c>, with <c>/base.webp</c> as its base painting.
/// There is no central list. A scene exists when a producer publishes it or its base painting is on
/// disk (<see cref="Resolve"/>). Extra keys in a <c>zone.json</c> are ignored.</summary>
internal static class FleetSceneManifest
{
    /// <summary>The five hull states a scene can be drawn in.</summary>
    private static readonly string[] States = { "anchored", "cargo", "loading", "at_sea", "damaged" };

    /// <summary>Scene → what the client uses to draw it, published at boot (see
    /// <see cref="Publish"/>).</summary>
    private static readonly Dictionary<string, Geometry> Published = new();

    /// <summary>Scene → its normalised register. An absent zone is cached too, so that absence is
    /// not re-asked on every paint.</summary>
    private static readonly Dictionary<string, SKRect?> Normalized = new();

    /// <summary>Scene → the scene it actually paints.</summary>
    private static readonly Dictionary<string, string> Resolved = new();

    /// <summary>What a scene is drawn from: the painting's logical size, and the sky zone it covers
    /// in pixels.</summary>
    private sealed record Geometry(float W, float H, SKRect? ZonePx);

    internal static void Publish(string scene, float baseW, float baseH, SKRect? zonePx)
    {
        // One lock, on Published, guards Published, Normalized and Resolved together, so every
        // access to any of them takes it.
        lock (Published)
        {
            Published[scene] = new Geometry(baseW, baseH, zonePx);
            // Drops the cached normalised zone so the next NormalizedZone call recomputes it from
            // the new size; a second Publish for the same scene replaces the first.
            Normalized.Remove(scene);
        }
    }

    /// <summary>Where a scene's register lies, in normalised 0..1 coordinates, or null when the scene
    /// was not published with a zone or with a usable size. That is not an error: a scene can be
    /// its own register.</summary>
    internal static SKRect? NormalizedZone(string scene)
    {
        lock (Published)
        {
            // A cached null is a hit too: TryGetValue succeeds and hands back the stored absence.
            if (Normalized.TryGetValue(scene, out var cached)) return cached;
            SKRect? rect = null;
            // A missing zone, or a width or height of zero or less, leaves rect null instead of
            // dividing by zero.
            if (Published.TryGetValue(scene, out var g) && g.ZonePx is { } px && g.W > 0 && g.H > 0)
            {
                // Each edge is divided by the painting's size, e.g. zone (100, 50, 300, 150) on a
                // 400 × 200 painting gives (0.25, 0.25, 0.75, 0.75).
                rect = new SKRect(px.Left / g.W, px.Top / g.H,
                                  px.Right / g.W, px.Bottom / g.H);
            }
            Normalized[scene] = rect;
            return rect;
        }
    }

    /// <summary>Which scene a requested one actually paints: itself, its tier's <c>_anchored</c>,
    /// its tier's other states, then <c>empty</c>. A scene is real when its geometry was published
    /// or its base painting is on disk.</summary>
    internal static string Resolve(string requested)
    {
        // A cache hit returns without touching disk; on a miss the existence checks run outside
        // the lock, since they may read asset bytes.
        lock (Published) if (Resolved.TryGetValue(requested, out var r)) return r;
        var used = requested;
        if (!Exists(requested))
        {
            // Takes the first candidate that exists; when none does, "empty" is used whether or
            // not it exists itself.
            used = Candidates(requested).FirstOrDefault(Exists) ?? "empty";
            if (used != requested)
                FleetScene.LogOnce($"[fleetscene] no base for {requested}, painting {used} instead");
        }
        lock (Published) Resolved[requested] = used;
        return used;
    }

    /// <summary>
    /// Yields tier_anchored, then tier_ plus each state in States order, so anchored comes twice
    /// and the requested name may come again; Exists just re-checks those.
    /// </summary>
    private static IEnumerable<string> Candidates(string requested)
    {
        if (requested == "empty") yield break;
        // A name without an underscore is its own tier.
        var tier = requested.Split('_')[0];                  // "spark_empty" -> "spark"
        yield return tier + "_anchored";
        foreach (var s in States) yield return tier + "_" + s;
    }

    private static bool Exists(string scene)
    {
        lock (Published) if (Published.ContainsKey(scene)) return true;
        // A scene with no published geometry exists only if its base painting can be read.
        return FleetScene.ReadAssetBytes("textures/ship_trading/fleet/" + scene + "/base.webp") != null;
    }

    /// <summary>The zone fields the diagram logic uses: the register's place in logical pixels and its
    /// frame cadence. Style fields are left out here.</summary>
    internal sealed class ZoneFile
    {
        [JsonProperty("x")] public float X { get; set; }
        [JsonProperty("y")] public float Y { get; set; }
        [JsonProperty("w")] public float W { get; set; }
        [JsonProperty("h")] public float H { get; set; }
        /// <summary>How many pictures the one-loop animation has. A zone without a count is a still.</summary>
        [JsonProperty("frames")] public int Frames { get; set; } = 1;
        /// <summary>Seconds in one pass through all <see cref="Frames"/>.</summary>
        [JsonProperty("period")] public float Period { get; set; } = 4.8f;

        /// <summary>
        /// Turns x/y/w/h into edges, e.g. x 10, y 20, w 30, h 40 gives (10, 20, 40, 60).
        /// </summary>
        public SKRect Rect => new(X, Y, X + W, Y + H);
    }

    /// <summary>Turns a <c>zone.json</c> body, as UTF-8 bytes, into a zone. A zone with no size reads
    /// as "no zone".</summary>
    internal static ZoneFile ParseZone(byte[] bytes)
    {
        // Malformed JSON is not caught here, so the deserializer's exception reaches the caller;
        // absent keys keep their defaults, such as one frame.
        var z = JsonConvert.DeserializeObject<ZoneFile>(System.Text.Encoding.UTF8.GetString(bytes));
        // A null result, or a width or height of zero or less, returns null.
        return z != null && z.W > 0 && z.H > 0 ? z : null;
    }
}
