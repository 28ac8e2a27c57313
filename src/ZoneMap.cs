/*
 * PartColor carries an opaque colour and a mode. ZoneMap.Build reads a downscale of at most 512 on
 * the longer side and runs two-cluster k-means on the luminance and weighted chroma of pixels with
 * alpha at least 26. It rejects weak splits, then stores a smooth per-pixel trim weight and a
 * per-zone average colour, curve and gain. TryGetSplit caches every outcome by texture instance id
 * and hands out only two-zone maps. Bake then recolours every pixel into a caller buffer by
 * blending the two zone colours by that weight. Finish logs each outcome and can dump the source
 * and mask as PNGs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    public struct PartColor
    {
        public Color Rgb;
        public ColorMode Mode;

        public PartColor(Color rgb, ColorMode mode)
        {
            // Alpha is always forced to 1 whatever the caller passes.
            Rgb = new Color(rgb.r, rgb.g, rgb.b, 1f);
            Mode = mode;
        }
    }

    /// <summary>
    /// A material's texture seen as a base layer and a trim layer. Determined once by two-cluster
    /// k-means on the texture; after that every recolour is a per-pixel pass on the CPU.
    /// </summary>
    internal class ZoneMap
    {
        private const int MaxSize = 512;

        // Hue counts more than lightness.
        private const float ChromaWeight = 2.5f;

        // Reject colour pairs that merely cut through one continuous gradient and texture maps
        // too simple to say anything useful about.
        private const float MinSeparation = 0.25f;       // colour distance normalised to 0..1
        private const float MinSeparationRatio = 3f;     // distance vs. RMS deviation from the zones' centres
        private const float MinShare = 0.03f;            // smaller zone must cover at least 3 %

        public string TextureName;
        /// <summary>
        /// Becomes 2 only when Build reaches its end; every rejection leaves it at 1.
        /// </summary>
        public int Zones = 1;
        public int Width, Height;
        // source pixels, read once
        public Color32[] Pixels;
        /// <summary>
        /// Kept for Bake, which indexes each zone's curve with it.
        /// </summary>
        private byte[] _luma;           // 0..255 greyscale
        /// <summary>
        /// Runs from 0 for pure base to 1 for pure trim. It is set for every pixel, transparent
        /// ones included, once the separation checks pass, and Bake reads it unguarded.
        /// </summary>
        private float[] _w1;            // per-pixel weight of zone 1
        // one curve and gain per zone, each normalised over that zone's own pixels.
        public readonly Color[] Average = new Color[2];
        private readonly float[] _gain = new float[2];
        private readonly float[][] _curve = new float[2][];

        /// <summary>
        /// Maps hold only managed arrays, so Clear just empties the dictionary.
        /// </summary>
        private static readonly Dictionary<int, ZoneMap> Cache = new Dictionary<int, ZoneMap>();

        public static void Clear()
        {
            Cache.Clear();
        }

        /// <summary>Null if the texture shows a single colour or no usable split could be found.</summary>
        public static ZoneMap TryGetSplit(Texture source)
        {
            Texture2D tex = source as Texture2D;
            if (tex == null)
            {
                return null;
            }
            int id = tex.GetInstanceID();
            if (!Cache.TryGetValue(id, out ZoneMap map))
            {
                try
                {
                    map = Build(tex);
                }
                catch (Exception e)
                {
                    ModLog.Warn("Could not analyse texture '" + tex.name + "' for parts: " + e.Message);
                    map = null;
                }
                // Failures are cached as null, so a texture that threw is not analysed again.
                Cache[id] = map;
            }
            // One-zone maps stay cached but are reported as null, the same as failures.
            return map != null && map.Zones == 2 ? map : null;
        }

        private static ZoneMap Build(Texture2D tex)
        {
            Color32[] px = NeutralTextures.ReadPixels(tex, MaxSize, out int w, out int h);

            var map = new ZoneMap
            {
                TextureName = tex.name,
                Width = w,
                Height = h,
                Pixels = px
            };

            int n = px.Length;
            // greyscale as (r*54 + g*183 + b*19) >> 8
            var luma = new byte[n];
            var lumaF = new float[n];
            var chroma = new float[n];
            var pos = new bool[n];
            int posCount = 0;
            double lumaSum = 0, chromaSum = 0;
            for (int i = 0; i < n; i++)
            {
                Color32 c = px[i];
                int v = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;
                luma[i] = (byte)v;
                lumaF[i] = v / 255f;

                // Chroma is max minus min. For example, pure red (255,0,0) gives 1 × 2.5 = 2.5,
                // and any grey gives 0.
                int mx = Mathf.Max(c.r, c.g, c.b);
                int mn = Mathf.Min(c.r, c.g, c.b);
                chroma[i] = (mx - mn) / 255f * ChromaWeight;

                if (c.a >= 26)
                {
                    pos[i] = true;
                    posCount++;
                    lumaSum += lumaF[i];
                    chromaSum += chroma[i];
                }
            }
            map._luma = luma;

            // With fewer than 64 visible pixels Zones stays 1, so TryGetSplit returns null.
            if (posCount < 64)
            {
                Finish(map, "texture too small / transparent", null);
                return map;
            }

            double meanL = lumaSum / posCount, meanC = chromaSum / posCount;

            // seeds: the most outlying colour, then the one furthest from it
            int s1 = -1, s2 = -1;
            float best = -1f;
            // s1 is always found here because at least 64 visible pixels exist.
            for (int i = 0; i < n; i++)
            {
                if (!pos[i]) continue;
                float dl = lumaF[i] - (float)meanL, dc = chroma[i] - (float)meanC;
                float d = dl * dl + dc * dc;
                if (d > best) { best = d; s1 = i; }
            }
            float aLuma = lumaF[s1], aChroma = chroma[s1];
            best = -1f;
            // s2 is the visible pixel furthest from s1; if every visible pixel is identical, both
            // seeds have the same colour.
            for (int i = 0; i < n; i++)
            {
                if (!pos[i]) continue;
                float dl = lumaF[i] - aLuma, dc = chroma[i] - aChroma;
                float d = dl * dl + dc * dc;
                if (d > best) { best = d; s2 = i; }
            }
            float bLuma = lumaF[s2], bChroma = chroma[s2];

            // A few rounds of k-means on (luminance, weighted chroma). Two iterations are not
            // enough for textures where most of the picture shows one colour.
            for (int iter = 0; iter < 20; iter++)
            {
                double sumLa = 0, sumCa = 0, sumLb = 0, sumCb = 0;
                int na = 0, nb = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!pos[i]) continue;
                    float dla = lumaF[i] - aLuma, dca = chroma[i] - aChroma;
                    float dlb = lumaF[i] - bLuma, dcb = chroma[i] - bChroma;
                    // Ties go to cluster a, so identical seeds put every pixel in a, which ends
                    // the loop below.
                    if (dla * dla + dca * dca <= dlb * dlb + dcb * dcb)
                    {
                        sumLa += lumaF[i]; sumCa += chroma[i]; na++;
                    }
                    else
                    {
                        sumLb += lumaF[i]; sumCb += chroma[i]; nb++;
                    }
                }
                // Stopping leaves the current centres in place. Seeds that coincide give a
                // separation of 0, which the checks below reject.
                if (na == 0 || nb == 0)
                {
                    break;
                }
                float nal = (float)(sumLa / na), nac = (float)(sumCa / na);
                float nbl = (float)(sumLb / nb), nbc = (float)(sumCb / nb);
                float move = Mathf.Abs(nal - aLuma) + Mathf.Abs(nac - aChroma) + Mathf.Abs(nbl - bLuma) + Mathf.Abs(nbc - bChroma);
                aLuma = nal; aChroma = nac; bLuma = nbl; bChroma = nbc;
                // At most 20 rounds, fewer once the centres move less than 0.0001 in total.
                if (move < 0.0001f)
                {
                    break;
                }
            }

            // confidence: spread within the clusters vs. their separation
            double sse = 0;
            int na2 = 0, nb2 = 0;
            for (int i = 0; i < n; i++)
            {
                if (!pos[i]) continue;
                float dla = lumaF[i] - aLuma, dca = chroma[i] - aChroma;
                float dlb = lumaF[i] - bLuma, dcb = chroma[i] - bChroma;
                float da = dla * dla + dca * dca;
                float dbb = dlb * dlb + dcb * dcb;
                if (da <= dbb) { sse += da; na2++; }
                else { sse += dbb; nb2++; }
            }
            // rms is the typical distance of a pixel from its own centre. For example, a
            // separation of 0.5 with an rms of 0.1 gives a ratio of 5, which passes; share is the
            // smaller cluster's fraction of visible pixels.
            double rms = Math.Sqrt(sse / posCount);
            float dLum = bLuma - aLuma, dChr = bChroma - aChroma;
            float sep = Mathf.Sqrt(dLum * dLum + dChr * dChr);
            float ratio = (float)(sep / Math.Max(rms, 1e-4));
            float share = (float)Mathf.Min(na2, nb2) / posCount;

            string stats = string.Format("separation {0:F2}, ratio {1:F1}, smaller share {2:P0}", sep, ratio, share);
            if (sep < MinSeparation || ratio < MinSeparationRatio || share < MinShare)
            {
                Finish(map, "no clear second region (" + stats + ")", null);
                return map;
            }

            // zone 0 = larger area (base), zone 1 = smaller (trim, markings)
            if (na2 < nb2)
            {
                // Only the centres are swapped, so a is always the larger cluster and becomes zone
                // 0.
                float t; t = bLuma; bLuma = aLuma; aLuma = t; t = bChroma; bChroma = aChroma; aChroma = t;
            }

            // Continuous weight by projecting onto the line between the two zone means: only the
            // transition band between them is split.
            float dirL = bLuma - aLuma, dirC = bChroma - aChroma;
            float lenSq = dirL * dirL + dirC * dirC;
            var w1 = new float[n];
            for (int i = 0; i < n; i++)
            {
                // t is 0 at the base centre and 1 at the trim centre, and lenSq is positive
                // because separation is at least 0.25. Smooth gives 0 up to t=0.35, 1 from t=0.65,
                // and 0.5 at t=0.5.
                float t = ((lumaF[i] - aLuma) * dirL + (chroma[i] - aChroma) * dirC) / lenSq;
                w1[i] = Smooth(0.35f, 0.65f, t);
            }

            map._w1 = w1;

            // Per-zone tint curves: each zone's own curve and normalisation are fitted on its
            // weighted pixels.
            var wSum = new double[2][];
            var rgbSum = new double[2];
            var gSum = new double[2];
            var bSum = new double[2];
            var wTotal = new double[2];
            for (int z = 0; z < 2; z++)
            {
                wSum[z] = new double[256];
            }
            for (int i = 0; i < n; i++)
            {
                if (!pos[i]) continue;
                Color32 c = px[i];
                for (int z = 0; z < 2; z++)
                {
                    // Each visible pixel feeds both zones with weights that sum to 1.
                    double wz = z == 0 ? 1.0 - w1[i] : w1[i];
                    wSum[z][luma[i]] += wz;
                    rgbSum[z] += wz * c.r;
                    gSum[z] += wz * c.g;
                    bSum[z] += wz * c.b;
                    wTotal[z] += wz;
                }
            }
            for (int z = 0; z < 2; z++)
            {
                if (wTotal[z] < 0.001)
                {
                    // Zones stays 1 here even though _w1 is already set, so TryGetSplit still
                    // returns null.
                    Finish(map, "a region ended up empty (" + stats + ")", null);
                    return map;
                }
                map.Average[z] = new Color(
                    (float)(rgbSum[z] / wTotal[z] / 255.0),
                    (float)(gSum[z] / wTotal[z] / 255.0),
                    (float)(bSum[z] / wTotal[z] / 255.0), 1f);

                double wAvg = 0;
                for (int i = 0; i < 256; i++)
                {
                    wAvg += wSum[z][i] * (i / 255.0);
                }
                double wMean = wAvg / wTotal[z];
                // This is the same curve as NeutralTextures, but it is fitted to this zone's
                // weighted mean, kept as floats, and its gain is clamped to 1..2.5.
                bool pass = wMean < 0.004; // almost black: flat curve
                var curve = new float[256];
                double curved = 0;
                for (int i = 0; i < 256; i++)
                {
                    float m;
                    if (pass)
                    {
                        m = 0.75f;
                    }
                    else
                    {
                        float x = (float)(i / 255.0 / wMean);
                        m = x / (x + NeutralTextures.Knee);
                    }
                    curve[i] = m;
                    curved += wSum[z][i] * m;
                }
                double curvedMean = curved / wTotal[z];
                map._curve[z] = curve;
                map._gain[z] = curvedMean > 0.01 ? Mathf.Clamp((float)(1.0 / curvedMean), 1f, ChromaWeight) : 1f;
            }
            map.Zones = 2;

            // The percentages come from the weighted totals, not from the k-means counts.
            Finish(map, string.Format("split into 2 parts ({0}; base {1:P0} avg #{2}, ",
                stats, wTotal[0] / posCount, ColorUtility.ToHtmlStringRGB(map.Average[0])) +
                string.Format("trim {0:P0} avg #{1})", wTotal[1] / posCount, ColorUtility.ToHtmlStringRGB(map.Average[1])), w1);
            return map;
        }

        private static void Finish(ZoneMap map, string message, float[] w1)
        {
            ModLog.Info(string.Format("Texture '{0}' {1}x{2}: {3}", map.TextureName, map.Width, map.Height, message));
            // The dump is written on every outcome; a rejected map has no mask, so only the source
            // image is written.
            if (ModSettings.DumpTextures.Value)
            {
                Dump(map, w1);
            }
        }

        private static float Sq(float v) => v * v;

        /// <summary>
        /// Smoothstep: 0 below a, 1 above b, and an S-curve between. For example, with a=0.35 and
        /// b=0.65, x=0.425 gives t=0.25 and a result of 0.156.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// A null zone keeps the source colour scaled by baseMul. output must hold at least
        /// Pixels.Length entries, indexed like Pixels, that is Width×Height.
        /// </summary>
        public void Bake(PartColor? zone0, PartColor? zone1, Color baseMul, Color32[] output)
        {
            bool has0 = zone0.HasValue, has1 = zone1.HasValue;
            Color rgb0 = has0 ? zone0.Value.Rgb : Color.white, rgb1 = has1 ? zone1.Value.Rgb : Color.white;
            ColorMode m0 = has0 ? zone0.Value.Mode : ColorMode.Tint, m1 = has1 ? zone1.Value.Mode : ColorMode.Tint;
            for (int i = 0; i < Pixels.Length; i++)
            {
                Color32 src8 = Pixels[i];
                var src = new Color(src8.r / 255f, src8.g / 255f, src8.b / 255f);

                float w1 = _w1[i];
                float w0 = 1f - w1;
                // A zone whose weight is negligible is skipped and contributes black at a weight
                // of at most 0.001.
                Color base0 = w0 <= 0.001f ? default
                    : ZoneColor(0, has0, m0, rgb0, src, _luma[i], baseMul);
                Color base1 = w1 <= 0.001f ? default
                    : ZoneColor(1, has1, m1, rgb1, src, _luma[i], baseMul);

                // blend the two zone colours by their weights, keep the source alpha
                output[i] = new Color32(
                    ToByte(base0.r * w0 + base1.r * w1),
                    ToByte(base0.g * w0 + base1.g * w1),
                    ToByte(base0.b * w0 + base1.b * w1),
                    src8.a);
            }
        }

        /// <summary>
        /// Tint multiplies the source texel by the picked colour. Full ignores the source hue and
        /// uses the zone's curve times its gain. For example, a gain of 1.5 with a curve value of
        /// 0.6 turns red (1,0,0) into (0.9,0,0).
        /// </summary>
        private Color ZoneColor(int zone, bool has, ColorMode mode, Color rgb, Color src, int luma, Color baseMul)
        {
            if (!has)
            {
                return new Color(src.r * baseMul.r, src.g * baseMul.g, src.b * baseMul.b);
            }
            if (mode == ColorMode.Full)
            {
                // compress where the original texture was bright, then normalise it for the picked colour
                float g = _gain[zone] * _curve[zone][luma];
                return new Color(rgb.r * g, rgb.g * g, rgb.b * g);
            }
            return new Color(src.r * rgb.r, src.g * rgb.g, src.b * rgb.b);
        }

        /// <summary>
        /// Clamps to 0..1 and rounds half up, e.g. 0.5 gives 128.
        /// </summary>
        private static byte ToByte(float v) => (byte)(Mathf.Clamp01(v) * 255f + 0.5f);

        private static void Dump(ZoneMap map, float[] w1)
        {
            try
            {
                // Files go to a ChestDecorDump folder under BepInEx's cache path, named after the
                // texture with invalid file-name characters replaced by '_'.
                string dir = System.IO.Path.Combine(Paths.CachePath, "ChestDecorDump");
                System.IO.Directory.CreateDirectory(dir);
                string safe = map.TextureName;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safe = safe.Replace(c, '_');
                }
                WritePng(System.IO.Path.Combine(dir, safe + "_src.png"), map.Pixels, map.Width, map.Height);
                if (w1 != null)
                {
                    // In the mask, white marks trim and black marks base, in the same downscaled
                    // size as the source dump.
                    var probe = new Color32[w1.Length];
                    for (int i = 0; i < w1.Length; i++)
                    {
                        byte v = ToByte(w1[i]);
                        probe[i] = new Color32(v, v, v, 255);
                    }
                    WritePng(System.IO.Path.Combine(dir, safe + "_mask.png"), probe, map.Width, map.Height);
                }
            }
            catch (Exception e)
            {
                // Dump errors are only logged verbosely and never stop the analysis.
                ModLog.Verbose("Texture dump failed: " + e.Message);
            }
        }

        private static void WritePng(string path, Color32[] pixels, int w, int h)
        {
            // The temporary texture is destroyed even when encoding or writing fails.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                tex.SetPixels32(pixels);
                tex.Apply();
                System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            }
            finally
            {
                UnityEngine.Object.Destroy(tex);
            }
        }
    }
}
