/*
 * Analyses a chest texture once and recolours it on demand. TryGetSplit looks up a Texture2D in a
 * static cache keyed by instance ID and builds a map on a miss. Build reads the pixels and
 * ReadFeatures turns each texel into a brightness byte plus a brightness/colouredness point.
 * TwoMeansSplit clusters those points. Only a clear split goes on to get soft trim weights, and
 * SplitZones then computes per-zone averages, brightness curves and gains. Every outcome, uniform
 * or failed included, stays cached until Clear. Bake later blends two picked colours into a
 * caller's buffer from the stored pixels, weights, curves and gains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChestDecor.Configuration;
using ChestDecor.Core;
using ChestDecor.Features.Colours.Domain;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
    /// <summary>
    /// A texture analysed for its parts: which texels belong to which part, how bright each one is, and
    /// the source pixels ready to be retinted.
    ///
    /// Part 1 is the body - most of the texture. Part 2 is whatever else looks like its own colour.
    /// Every texel carries a soft weight for part 2, and each part gets its own colour in
    /// <see cref="Bake"/>.
    ///
    /// Whether anything stands out at all is decided by <see cref="TwoMeansSplit.IsClear"/>. A texture
    /// without a clear split is treated as uniform and left alone.
    /// </summary>
    internal sealed class ZoneMap
    {
        /// <summary>
        /// Passed to NeutralTextures.ReadPixels with the texture. The width and height it reports
        /// back, not the texture's own, size Pixels and every per-texel array here.
        /// </summary>
        private const int MaxSize = 512;
        /// <summary>
        /// Colouredness is scaled to run from 0 to 2.5, while brightness runs from 0 to 1. In the
        /// clustering distance, a step in colouredness therefore weighs 2.5 times the same step in
        /// brightness.
        /// </summary>
        private const float ChromaWeight = 2.5f;
        /// <summary>
        /// Fewer opaque texels than this and Build settles on one zone without looking at the
        /// split.
        /// </summary>
        private const int MinSolidTexels = 64;
        /// <summary>
        /// An alpha of 26 or more out of 255 counts as solid. Fainter texels are left out of
        /// clustering and the histograms, but Bake still writes them with their own alpha.
        /// </summary>
        private const int MinOpaqueAlpha = 26;
        private const float ByteMax = 255f;
        /// <summary>
        /// One histogram bin per possible luma byte, so a luma value can index _hist and _curve
        /// directly.
        /// </summary>
        private const int Levels = 256;
        // Rec.709 luma weights scaled to 1/256.
        private const int LumaR = 54;
        private const int LumaG = 183;
        private const int LumaB = 19;
        /// <summary>
        /// The three weights add up to 256, so shifting right by 8 divides back. Pure white gives
        /// 255 and the result always fits a byte. For example, (200,100,50) gives
        /// 10800+18300+950=30050, and 30050&gt;&gt;8=117.
        /// </summary>
        private const int LumaShift = 8;
        /// <summary>
        /// A zone whose mean brightness is under this (about one level in 255) gets a flat curve
        /// instead of one scaled by level over mean.
        /// </summary>
        private const double FlatLuma = 0.004;
        /// <summary>
        /// If a zone's curve-weighted mean is this small or smaller, gain stays 1 rather than
        /// dividing by a near-zero value.
        /// </summary>
        private const double MinGainMean = 0.01;
        /// <summary>
        /// Each zone must hold at least this much total weight. Below it the split is dropped,
        /// which also keeps ZoneStats.Average from dividing by zero.
        /// </summary>
        private const double MinZoneWeight = 0.001;
        /// <summary>
        /// A zone weight at or below this skips ZoneColor for that texel. Its contribution to the
        /// blend is negligible.
        /// </summary>
        private const float MinBakeWeight = 0.001f;
        private const int ZoneCount = 2;
        private const float HalfStep = 0.5f;
        /// <summary>
        /// The 1/3 in factor/(factor+1/3): a texel exactly at its zone's mean brightness gets
        /// 1/(4/3)=0.75.
        /// </summary>
        private const float MinZoneCurve = 1f / 3f;
        /// <summary>
        /// Upper clamp for a zone's gain.
        /// </summary>
        private const float CurveContrast = 2.5f;

        /// <summary>
        /// Holds uniform maps and null entries for textures that threw, as well as split maps. Each
        /// texture instance is analysed only once until Clear runs.
        /// </summary>
        private static readonly Dictionary<int, ZoneMap> Cache = new Dictionary<int, ZoneMap>();

        /// <summary>How many parts the texture was split into: 1 (uniform) or 2 (body + trim).</summary>
        internal int Zones { get; private set; } = 1;

        /// <summary>Mean RGB of each part. Index 0 = part 1 (the body), index 1 = part 2.</summary>
        internal readonly Color[] Average = new Color[ZoneCount];

        /// <summary>
        /// Per zone: 256 curve values indexed by luma, and one gain. Both are filled by SplitZones
        /// and read by ZoneColor in Full mode.
        /// </summary>
        private readonly float[][] _curve = new float[ZoneCount][];
        private readonly float[] _gain = new float[ZoneCount];
        /// <summary>
        /// Brightness byte per texel, in the same order as Pixels. It indexes the zone curves.
        /// </summary>
        private byte[] _luma;
        /// <summary>
        /// Assigned only on the clear-split path in Build. Values run from 0 to 1, one per entry of
        /// Pixels.
        /// </summary>
        private float[] _w1; // how strongly each texel belongs to part 2

        internal int Height { get; private set; }
        internal Color32[] Pixels { get; private set; }
        internal string TextureName { get; private set; }

        internal int Width { get; private set; }

        /// <summary>Drop the cached splits.</summary>
        internal static void Clear()
        {
            // Counted before clearing so the log can report how many entries were dropped.
            var dropped = Cache.Count;

            Cache.Clear();
            if (RuleLog.IsOn()) ModLog.Verbose($"ZoneMap.Clear: {dropped} split(s) dropped");
        }

        /// <summary>The zones of a texture, or null when it is uniform - in which case the renderer bakes
        /// a plain tint and the original pixels stay untouched.</summary>
        internal static ZoneMap TryGetSplit(Texture source)
        {
            // Only a Texture2D can be analysed. Any other texture kind, or null, returns null and
            // is not cached.
            var tex = source as Texture2D;

            if (tex == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose($"ZoneMap.TryGetSplit: returns null - inputs (source={source})");
                return null;
            }

            var id = tex.GetInstanceID();

            // On a miss the texture is built here. A hit returns the stored outcome, even a null
            // one.
            if (!Cache.TryGetValue(id, out var map))
            {
                try
                {
                    map = Build(tex);
                }
                catch (Exception e)
                {
                    // A failed analysis is logged and stored as null, so the same texture is not
                    // retried on every request.
                    ModLog.Warn($"Could not analyse texture '{tex.name}' for parts: {e.Message}");
                    map = null;
                }

                // The outcome is stored even when uniform, so repeat lookups skip the analysis.
                Cache[id] = map;
            }

            // Only a clear split qualifies. Anything decided as uniform - the common case - is null,
            // so the caller bakes a plain tint from the original pixels, untouched.
            var result = map != null && map.Zones == ZoneCount ? map : null;

            if (RuleLog.IsOn()) ModLog.Verbose($"ZoneMap.TryGetSplit: returns {result}");
            return result;
        }

        // Builds a map for one texture.
        private static ZoneMap Build(Texture2D tex)
        {
            // The out width and height set the map's dimensions; Pixels is the buffer every later
            // step indexes.
            var pixels = NeutralTextures.ReadPixels(tex, MaxSize, out var width, out var height);
            var map = new ZoneMap { TextureName = tex.name, Width = width, Height = height, Pixels = pixels };

            var count = pixels.Length;
            // Parallel per-texel arrays: brightness, colouredness and the solid flag. ReadFeatures
            // fills them and returns the luma bytes.
            var colourX = new float[count];
            var colourY = new float[count];
            var solid = new bool[count];

            map._luma = ReadFeatures(pixels, colourX, colourY, solid);

            var split = TwoMeansSplit.Cluster(colourX, colourY, solid);

            // The size check comes first. With few opaque texels, the cluster measures are not
            // worth trusting.
            if (split.SolidCount < MinSolidTexels)
            {
                Finish(map, $"texture too small / transparent ({split.SolidCount} opaque texels)");
            }
            else if (!TwoMeansSplit.IsClear(split))
            {
                Finish(map, $"no clear second region ({split})");
            }
            else
            {
                // Soft weights, 0 for base and 1 for trim, computed from the finished cluster
                // centres.
                var w1 = TwoMeansSplit.Membership(colourX, colourY, split);

                map._w1 = w1;
                // Zones becomes 2 only if SplitZones finds real weight in both zones. Otherwise
                // the map stays uniform even though _w1 is set.
                SplitZones(map, solid, w1, split);
            }

            ModLog.Verbose($"ZoneMap.Build: returns '{map.TextureName}' {width}x{height} with {map.Zones} zone(s) - {split}");
            return map;
        }

        // Splits each texel into brightness (how pale -> how strongly a colour can show) and colouredness
        // (how far it is from grey - what tells a coloured part apart from a neutral one).
        private static byte[] ReadFeatures(Color32[] pixels, float[] fx, float[] fy, bool[] solid)
        {
            var luma = new byte[pixels.Length];
            var opaque = 0;

            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Integer luma, for example (200,100,50) gives 117, which fx stores as
                // 117/255≈0.459.
                var l = (LumaR * p.r + LumaG * p.g + LumaB * p.b) >> LumaShift;

                luma[i] = (byte)l;
                fx[i] = l / ByteMax;

                var max = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                var min = Mathf.Min(p.r, Mathf.Min(p.g, p.b));
                // Colouredness is the channel spread over 255, times 2.5. For (200,100,50):
                // 150/255*2.5≈1.47. Any grey gives 0.
                fy[i] = (max - min) / ByteMax * ChromaWeight;

                // The flag decides which texels the clustering, counts and histograms use.
                solid[i] = p.a >= MinOpaqueAlpha;
                opaque += solid[i] ? 1 : 0;
            }

            ModLog.Verbose($"ZoneMap.ReadFeatures: returns {luma.Length} brightness value(s), {opaque} opaque");
            return luma;
        }

        // Counts how bright each zone's texels are, and fits a curve for it. Level 0 always means black.
        private static bool SplitZones(ZoneMap map, bool[] solid, float[] w1, SplitResult split)
        {
            // Each solid texel goes into both histograms with complementary weights (1-w1 and w1).
            // The two zone weights therefore add up to the solid texel count.
            var hist = new ZoneStats[ZoneCount] { new ZoneStats(), new ZoneStats() };

            for (var i = 0; i < solid.Length; i++)
            {
                if (!solid[i])
                {
                    continue;
                }

                hist[0].Add(map.Pixels[i], map._luma[i], 1.0 - w1[i]);
                hist[1].Add(map.Pixels[i], map._luma[i], w1[i]);
            }

            for (var z = 0; z < ZoneCount; z++)
            {
                // A zone too light to average ends the split here. Finish still logs it, and Zones
                // stays 1.
                if (hist[z].Weight < MinZoneWeight)
                {
                    Finish(map, $"a region ended up empty ({split})");
                    ModLog.Verbose($"ZoneMap.SplitZones: returns false - zone {z} weight {hist[z].Weight}");
                    return false;
                }

                // Average and Curve both divide by Weight, which the check above guarantees is
                // above 0.001.
                map.Average[z] = hist[z].Average();
                map._curve[z] = hist[z].Curve(out var gain);
                map._gain[z] = gain;
            }

            // This is the only place a map becomes two-zone, which is what TryGetSplit looks for.
            map.Zones = ZoneCount;

            var solidCount = split.SolidCount;

            // The two shares add up to 100% because the weights sum to SolidCount. For example,
            // weights 800 and 200 over 1000 solid texels read base 80%, trim 20%.
            Finish(map, $"split into 2 parts ({split}; base {hist[0].Weight / solidCount:P0} avg " +
                        "#" + ColorUtility.ToHtmlStringRGB(map.Average[0]) + ", " +
                        $"trim {hist[1].Weight / solidCount:P0} avg #" + ColorUtility.ToHtmlStringRGB(map.Average[1]) + ")", w1);

            ModLog.Verbose($"ZoneMap.SplitZones: returns {map.Zones == ZoneCount} - {map.Zones} zones");
            return map.Zones == ZoneCount;
        }

        // One summary line per source texture (once, when its map is first built) - which texture was
        // split and into what, worth seeing whether or not texture dumping is on.
        private static void Finish(ZoneMap map, string message, float[] w1 = null)
        {
            // Runs once per built map, because results are cached, so each texture's outcome is
            // logged a single time.
            ModLog.Info($"Texture '{map.TextureName}' {map.Width}x{map.Height}: {message}");

            // The mask is written only when w1 was passed, which is only for a completed split.
            if (ModSettings.DumpTextures.Value)
            {
                Dump(map, w1);
            }
        }

        /// <summary>Paint both zones into <paramref name="output"/>, blended by how strongly each texel
        /// belongs to each zone: <paramref name="zone0"/> for the body, <paramref name="zone1"/> for the trim.
        /// A <c>null</c> zone keeps the source colouring, multiplied by <paramref name="baseMul"/>.
        /// A zone whose colour mode is <see cref="ColorMode.Full"/> is rebuilt from the picked colour and the
        /// zone's own brightness; otherwise the picked colour tints the source.</summary>
        internal void Bake(PartColor? zone0, PartColor? zone1, Color baseMul, Color32[] output)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZoneMap.Bake", RuleLog.StatusSeconds, $"ZoneMap.Bake(zone0={zone0}, zone1={zone1}, baseMul={baseMul}, output={output})");

            var has0 = zone0.HasValue;
            var has1 = zone1.HasValue;
            var rgb0 = has0 ? zone0.Value.Rgb : Color.white;
            var rgb1 = has1 ? zone1.Value.Rgb : Color.white;
            var mode0 = has0 ? zone0.Value.Mode : ColorMode.Tint;
            var mode1 = has1 ? zone1.Value.Mode : ColorMode.Tint;

            // Covers every texel, transparent ones too. output needs at least Pixels.Length
            // entries, and each source alpha is copied unchanged.
            for (var i = 0; i < Pixels.Length; i++)
            {
                var px = Pixels[i];
                var src = new Color(px.r / ByteMax, px.g / ByteMax, px.b / ByteMax);
                var w1 = _w1[i];
                var w0 = 1.0f - w1;

                // A default Color is all zeros, so a skipped zone adds nothing to the sum below.
                var col0 = w0 <= MinBakeWeight ? default : ZoneColor(0, has0, mode0, rgb0, src, _luma[i], baseMul);
                var col1 = w1 <= MinBakeWeight ? default : ZoneColor(1, has1, mode1, rgb1, src, _luma[i], baseMul);

                // Linear blend by membership. With w1=0.25, for example, each channel is 75% of
                // the body colour plus 25% of the trim colour.
                output[i] = new Color32(
                    ToByte(col0.r * w0 + col1.r * w1),
                    ToByte(col0.g * w0 + col1.g * w1),
                    ToByte(col0.b * w0 + col1.b * w1),
                    px.a);
            }
        }

        private Color ZoneColor(int zone, bool has, ColorMode mode, Color rgb, Color src, int luma, Color baseMul)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ZoneColor", RuleLog.StatusSeconds, $"ZoneMap.ZoneColor(zone={zone}, has={has}, mode={mode}, rgb={rgb}, src={src}, luma={luma}, " +
                                                                     $"baseMul={baseMul})");

            // With no colour picked, the source is multiplied by baseMul. This is the only branch
            // that uses baseMul.
            if (!has)
            {
                Color multiplied = new Color(src.r * baseMul.r, src.g * baseMul.g, src.b * baseMul.b);

                if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ZoneColor:328", RuleLog.StatusSeconds, $"ZoneMap.ZoneColor: returns {multiplied}");
                return multiplied;
            }

            // Full: the picked colour, shaded by the zone's brightness curve and gain. Otherwise the
            // picked colour multiplies the source.
            if (mode == ColorMode.Full)
            {
                // Example with a flat zone: every curve entry is 0.75 and the gain is
                // 1/0.75≈1.333. Their product is 1, so each texel gets exactly the picked colour.
                var gain = _gain[zone] * _curve[zone][luma];
                Color rgb2 = new Color(rgb.r * gain, rgb.g * gain, rgb.b * gain);

                if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ZoneColor:333", RuleLog.StatusSeconds, $"ZoneMap.ZoneColor: returns {rgb2}");
                return rgb2;
            }

            Color tinted = new Color(src.r * rgb.r, src.g * rgb.g, src.b * rgb.b);

            if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ZoneColor:335", RuleLog.StatusSeconds, $"ZoneMap.ZoneColor: returns {tinted}");
            // Multiplicative tint: a source of (0.8,0.8,0.8) tinted by (1,0,0) becomes (0.8,0,0).
            // Dark source texels stay dark.
            return tinted;
        }

        private static byte ToByte(float v)
        {
            // Clamps to 0..1, then rounds half up. For example, 0.5 gives 127.5+0.5=128, and 1.2
            // gives 255.
            var rounded = (byte)(Mathf.Clamp01(v) * ByteMax + HalfStep);

            if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ToByte:524", RuleLog.StatusSeconds, $"ZoneMap.ToByte: returns {rounded}");
            return rounded;
        }

        /// <summary>Optional texture dumps - the source texture plus the zone mask.</summary>
        private static void Dump(ZoneMap map, float[] w1)
        {
            try
            {
                // Dumps go to a ChestDecorDump folder under BepInEx's cache path. CreateDirectory
                // is harmless if the folder already exists.
                var dir = Path.Combine(BepInEx.Paths.CachePath, "ChestDecorDump");

                Directory.CreateDirectory(dir);

                var name = map.TextureName;

                // Characters that are not allowed in a file name become underscores, so the
                // texture name can be used as one.
                foreach (var c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c, '_');
                }

                WritePng(Path.Combine(dir, name + "_src.png"), map.Pixels, map.Width, map.Height);

                if (w1 != null)
                {
                    // Trim weight as grey: black is firm body, white is firm trim, and greys are
                    // the soft edge.
                    var mask = new Color32[w1.Length];

                    for (var i = 0; i < w1.Length; i++)
                    {
                        var v = ToByte(w1[i]);

                        mask[i] = new Color32(v, v, v, 255);
                    }

                    WritePng(Path.Combine(dir, name + "_mask.png"), mask, map.Width, map.Height);
                }
            }
            catch (Exception e)
            {
                // Any dump error is logged verbosely and swallowed, so analysis and recolouring
                // carry on.
                ModLog.Verbose($"Texture dump failed: {e.Message}");
            }
        }

        private static void WritePng(string path, Color32[] pixels, int w, int h)
        {
            if (RuleLog.IsOn()) ModLog.Every("ZoneMap.WritePng", RuleLog.StatusSeconds, $"ZoneMap.WritePng(path={path}, pixels={pixels}, w={w}, h={h})");

            // A temporary uncompressed RGBA texture without mipmaps. pixels must hold exactly w*h
            // entries for SetPixels32.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);

            try
            {
                tex.SetPixels32(pixels);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
            }
            finally
            {
                // Destroyed even if encoding or writing throws, so no texture object is left
                // behind.
                UnityEngine.Object.Destroy(tex);
            }
        }

        // What one part does with what it holds: the average colour, and what brightness does to it.
        private sealed class ZoneStats
        {
            /// <summary>
            /// A weighted histogram of luma plus weighted channel sums. Weight is the total of all
            /// weights added.
            /// </summary>
            private readonly double[] _hist = new double[Levels];
            private double _r;
            private double _g;
            private double _b;

            internal double Weight { get; private set; }

            internal void Add(Color32 p, int luma, double w)
            {
                // luma comes from a byte, so 0..255 always fits the 256 bins.
                _hist[luma] += w;
                _r += w * p.r;
                _g += w * p.g;
                _b += w * p.b;
                Weight += w;
                if (RuleLog.IsOn()) ModLog.Every("ZoneMap.ZoneStats.Add", RuleLog.StatusSeconds, $"ZoneMap.ZoneStats.Add: luma {luma}, weight {w:F3}, zone weight now {Weight:F1}");
            }

            internal Color Average()
            {
                // Weighted mean per channel, scaled to 0..1.
                var average = new Color((float)(_r / Weight / ByteMax), (float)(_g / Weight / ByteMax), (float)(_b / Weight / ByteMax));

                ModLog.Verbose($"ZoneMap.ZoneStats.Average: returns {average} - weight {Weight:F1}");
                return average;
            }

            // How much of the picked colour a texel at each brightness keeps. Each level's factor is its
            // brightness over the zone's mean brightness (1 when the zone is near black), eased towards 1;
            // the gain lifts the zone's weighted mean back up, between 1x and CurveContrast x.
            internal float[] Curve(out float gain)
            {
                // Weighted sum of brightness, with each level mapped to 0..1.
                double total = 0;

                for (var level = 0; level < Levels; level++)
                {
                    total += _hist[level] * (level / ByteMax);
                }

                var mean = total / Weight;
                // Near-black zones skip the level/mean ratio, which would blow up, and treat every
                // level alike.
                var flat = mean < FlatLuma;
                var curve = new float[Levels];
                double kept = 0;

                for (var level = 0; level < Levels; level++)
                {
                    // Level over mean brightness: at the mean it is 1, at twice the mean 2, at
                    // black 0.
                    var factor = flat ? 1f : (float)(level / ByteMax / mean);

                    // Maps factor to 0..1: 1 gives 0.75, 2 gives 2/2.333≈0.857, and 0 gives 0.
                    // Values never reach 1.
                    curve[level] = factor / (factor + MinZoneCurve);
                    kept += _hist[level] * curve[level];
                }

                var keptMean = kept / Weight;

                // The gain undoes the curve's average darkening. A curve-weighted mean of 0.5
                // gives 2, 0.3 gives 3.33 clamped to 2.5, and a mean at or under 0.01 gives 1.
                gain = keptMean > MinGainMean ? Mathf.Clamp((float)(1.0 / keptMean), 1f, CurveContrast) : 1f;

                ModLog.Verbose($"ZoneMap.ZoneStats.Curve: returns {curve.Length} level(s) - mean luma {mean:F3}, " +
                               $"flat {flat}, gain {gain:F2}");
                return curve;
            }
        }
    }
}
