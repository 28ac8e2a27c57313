/*
 * Builds grey copies of chest textures, each with a brightness gain, cached by texture instance
 * ID. TryGet returns a cached copy through Cached, or builds one through TryBuild unless an
 * earlier build failed. Build reads the pixels back via ReadPixels and computes 8-bit luma per
 * texel. It averages that luma over the texels whose alpha reaches AlphaCutoff, maps each of the
 * 256 levels, relative to that average, through Response into a lookup table, and writes a grey
 * texture that keeps every texel's alpha. The gain is the inverse of the table's average output
 * over the same texels, clamped between 1 and MaxGain. Cache and Failed persist until Clear, which
 * destroys the built textures.
 */
using System;
using System.Collections.Generic;
using ChestDecor.Core;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor.Features.Colours.Infrastructure
{
    /// <summary>One cached neutral texture and the gain its tint multiplies by.</summary>
    internal sealed class NeutralTextureEntry
    {
        /// <summary>
        /// The grey copy, owned by the cache and destroyed by Clear.
        /// </summary>
        internal Texture2D Texture;
        /// <summary>
        /// Between 1 and MaxGain; it is 1 when the output average is at most MinOutMean.
        /// </summary>
        internal float Gain;
    }

    /// <summary>Neutral grey copies of chest textures: each texel's brightness, relative to the
    /// average brightness of the visible texels, goes through one curve, so a tint supplies the
    /// hue while the drawing keeps its contrast. The inverse of the output average rides along
    /// as a gain.</summary>
    internal static class NeutralTextures
    {
        /// <summary>The largest side a texture is read back at.</summary>
        private const int MaxSize = 1024;
        /// <summary>
        /// Each side of a read-back is at least this many texels, so a tiny texture is read larger
        /// than it is.
        /// </summary>
        private const int MinSide = 4;
        /// <summary>Texels with alpha below this count as background, not drawing.</summary>
        private const byte AlphaCutoff = 26;
        /// <summary>
        /// One level per byte value, so a luma indexes the histogram and the lookup table directly.
        /// </summary>
        private const int Levels = 256;
        private const int MaxByte = 255;
        /// <summary>Rec. 709 luma in 8-bit fixed point: red 54, green 183, blue 19.</summary>
        private const int LumaRed = 54;
        private const int LumaGreen = 183;
        private const int LumaBlue = 19;
        /// <summary>
        /// The weights sum to 256, so shifting by 8 divides by 256, and white (255, 255, 255) gives
        /// exactly 255, never overflowing a byte.
        /// </summary>
        private const int LumaShift = 8;
        /// <summary>A texture whose visible pixels average under this is near-black - it comes out
        /// as a flat tone rather than dividing by nearly nothing.</summary>
        private const double BlackMean = 0.004;
        /// <summary>The flat brightness used when a texture has no visible pixels or is near-black.</summary>
        private const double EmptyOutMean = 0.75;
        /// <summary>At or below this output average the gain stays at 1 rather than dividing by
        /// nearly nothing.</summary>
        private const double MinOutMean = 0.01;
        /// <summary>The gain cap - a dim drawing gets lifted this far at most.</summary>
        internal const float MaxGain = 2.5f;
        /// <summary>The constant k of the response curve x / (x + k).</summary>
        internal const float Knee = 0.33333334f;

        private static readonly Dictionary<int, NeutralTextureEntry> Cache =
            new Dictionary<int, NeutralTextureEntry>();
        /// <summary>
        /// Instance IDs whose build threw; they get no new attempt until Clear.
        /// </summary>
        private static readonly HashSet<int> Failed = new HashSet<int>();

        internal static bool TryGet(Texture source, out NeutralTextureEntry entry)
        {
            entry = null;
            // Only a Texture2D is handled; any other texture, or null, gives false with entry
            // null.
            var tex = source as Texture2D;
            if (tex == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.TryGet:notTexture2D", RuleLog.StatusSeconds,
                    $"NeutralTextures.TryGet: returns false, not a Texture2D - source={source}");
                return false;
            }

            int id = tex.GetInstanceID();
            entry = Cached(id);
            // Cached returns null on a miss or a destroyed copy; only then, and only if no earlier
            // build failed, is a new one built.
            if (entry == null && !Failed.Contains(id)) entry = TryBuild(tex, id);

            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.TryGet:returns", RuleLog.StatusSeconds,
                $"NeutralTextures.TryGet: returns {entry != null} (failed before {Failed.Contains(id)}) - source={source}");
            return entry != null;
        }

        internal static void Clear()
        {
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Clear", RuleLog.StatusSeconds,
                $"NeutralTextures.Clear: dropping {Cache.Count} cached neutral texture(s)");
            foreach (var entry in Cache.Values)
                if (entry != null && entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture);
            Cache.Clear();
            Failed.Clear();
        }

        /// <summary>The pixels of a texture, read back at a bounded size through a temporary render
        /// texture, so textures that are not readable can be read too.</summary>
        internal static Color32[] ReadPixels(Texture2D source, int maxSize, out int w, out int h)
        {
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.ReadPixels", RuleLog.StatusSeconds,
                $"NeutralTextures.ReadPixels(source={source}, maxSize={maxSize})");
            // Scale factor, never above 1: a 2048x512 texture gives f 0.5 and a 1024x256
            // read-back; a 4x2 one gives f 1, and MinSide then raises it to 4x4.
            float f = Mathf.Min(1f, (float)maxSize / Mathf.Max(source.width, source.height));
            w = Mathf.Max(MinSide, Mathf.RoundToInt(source.width * f));
            h = Mathf.Max(MinSide, Mathf.RoundToInt(source.height * f));

            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // The active render texture is saved and restored in finally, so callers keep their
            // render target even if reading throws.
            var prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                // Blit draws the source into rt on the GPU, scaling it to w by h, so the source
                // need not be readable.
                Graphics.Blit(source, rt);
                // Texture2D.ReadPixels copies from the active render texture, so rt must be made
                // active first.
                RenderTexture.active = rt;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] pixels = read.GetPixels32();
                if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.ReadPixels:result", RuleLog.StatusSeconds,
                    $"NeutralTextures.ReadPixels: returns {pixels.Length} pixels - size={w}x{h}");
                return pixels;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // The helper texture is destroyed on every path; GetPixels32 has already copied
                // the pixels into their own array.
                if (read != null) UnityEngine.Object.Destroy(read);
            }
        }

        private static NeutralTextureEntry Cached(int id)
        {
            if (!Cache.TryGetValue(id, out NeutralTextureEntry entry))
            {
                if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Cached:miss", RuleLog.StatusSeconds,
                    $"NeutralTextures.Cached: returns null, texture {id} not cached yet");
                return null;
            }
            if (entry != null && entry.Texture != null)
            {
                if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Cached:hit", RuleLog.StatusSeconds,
                    $"NeutralTextures.Cached: returns the copy of texture {id} (gain {entry.Gain:F2})");
                return entry;
            }

            // Unity objects compare equal to null once destroyed, so such an entry is dropped and
            // TryGet builds a fresh copy.
            Cache.Remove(id); // destroyed elsewhere - rebuild
            ModLog.Verbose($"NeutralTextures.Cached: texture {id} was destroyed elsewhere - rebuilding it");
            return null;
        }

        private static NeutralTextureEntry TryBuild(Texture2D tex, int id)
        {
            try
            {
                var built = Build(tex);
                Cache[id] = built;
                if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.TryBuild", RuleLog.StatusSeconds,
                    $"NeutralTextures.TryBuild: returns the new copy of {tex.name} (id {id})");
                return built;
            }
            catch (Exception e)
            {
                // Any exception marks the texture failed, so a texture that cannot be read is not
                // retried on every call.
                Failed.Add(id);
                ModLog.Warn($"Full colour mode: could not process texture '{tex.name}' " +
                    $"({e.GetType().FullName}: {e.Message}) in NeutralTextures.TryBuild - using the plain tint for it instead.");
                return null;
            }
        }

        /// <summary>Reads the pixels, measures the average brightness of the visible ones, maps
        /// every level through the response curve and makes the neutral texture, with the inverse
        /// of the new average as its gain.</summary>
        private static NeutralTextureEntry Build(Texture2D source)
        {
            Color32[] pixels = ReadPixels(source, MaxSize, out int w, out int h);

            byte[] lumas = Lumas(pixels);
            long[] hist = Histogram(pixels, lumas, out long count);
            // Mean luma on a 0 to 1 scale over visible texels only; it is 0 when none are visible,
            // which makes Lookup flat.
            double mean = count > 0
                ? WeightedMean(hist, v => v / (double)MaxByte) / count : 0.0;

            byte[] lut = Lookup(mean);
            double outMean = count > 0
                ? WeightedMean(hist, v => lut[v] / (double)MaxByte) / count : EmptyOutMean;
            // Example: outMean 0.75 gives gain 1.33; 0.3 would give 3.33, capped at 2.5; 0.9 gives
            // 1.11. At or below MinOutMean the gain is 1, and the clamp never lets it fall below
            // 1.
            float gain = Mathf.Clamp(
                outMean > MinOutMean ? (float)(1.0 / outMean) : 1f, 1f, MaxGain);

            // Apply maps every texel, hidden ones included, though only visible texels shaped the
            // mean.
            Texture2D neutral = MakeTexture(source, w, h, Apply(pixels, lumas, lut));
            ModLog.Verbose($"Full colour mode: built neutral texture for '{source.name}' ({w}x{h}, avg {mean:F3}, gain {gain:F2})");

            var result = new NeutralTextureEntry { Texture = neutral, Gain = gain };
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Build", RuleLog.StatusSeconds,
                $"NeutralTextures.Build: returns {result} - visible={count}, mean={mean:F3}, outMean={outMean:F3}");
            return result;
        }

        /// <summary>Rec. 709 luma per pixel, in 8-bit fixed point - the measure darkness is matched
        /// in.</summary>
        private static byte[] Lumas(Color32[] pixels)
        {
            var lumas = new byte[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // Example: pure red (255, 0, 0) gives 54 * 255 = 13770, which shifted right by 8
                // is 53.
                lumas[i] = (byte)((LumaRed * c.r + LumaGreen * c.g + LumaBlue * c.b) >> LumaShift);
            }
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Lumas", RuleLog.StatusSeconds,
                $"NeutralTextures.Lumas: returns {lumas.Length} brightness values");
            return lumas;
        }

        /// <summary>How many visible texels (alpha at or above the cutoff) each brightness level
        /// has, and in count how many are visible in all.</summary>
        private static long[] Histogram(Color32[] pixels, byte[] lumas, out long count)
        {
            var hist = new long[Levels];
            count = 0;
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a >= AlphaCutoff) { hist[lumas[i]]++; count++; }
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Histogram", RuleLog.StatusSeconds,
                $"NeutralTextures.Histogram: returns {Levels} levels, {count} of {pixels.Length} texels visible");
            return hist;
        }

        /// <summary>The sum of value(level) * count(level) over all levels - divided by the
        /// visible count, this is an average.</summary>
        private static double WeightedMean(long[] hist, Func<int, double> value)
        {
            double sum = 0;
            // Example: hist[0] = 3 and hist[255] = 1 with value v / 255 give 1; divided by a count
            // of 4, that is a mean of 0.25.
            for (int i = 0; i < Levels; i++) sum += hist[i] * value(i);
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.WeightedMean", RuleLog.StatusSeconds,
                $"NeutralTextures.WeightedMean: returns {sum:F3}");
            return sum;
        }

        /// <summary>One neutral brightness per luma level: its brightness relative to the mean, put
        /// through the response curve. A near-black texture has no mean worth scaling by, so all
        /// of its levels get the flat brightness.</summary>
        private static byte[] Lookup(double mean)
        {
            var lut = new byte[Levels];
            // The test below BlackMean also covers a mean of 0, so the division by the mean
            // further down never sees zero.
            bool flat = mean < BlackMean;
            for (int v = 0; v < Levels; v++)
            {
                // Example, mean 0.5: level 0 gives x 0 and output 0; level 128 gives x about
                // 1.004, output 0.751, byte 191; level 255 gives x 2, output 0.857, byte 219. A
                // flat table holds 0.75 * 255 rounded, 191, at every level.
                float o = flat ? (float)EmptyOutMean : Response((float)(v / (double)MaxByte / mean));
                // Response stays in [0, 1) for any x of 0 or more, so the clamp only keeps the
                // cast to byte in range.
                lut[v] = (byte)Mathf.Clamp(Mathf.RoundToInt(o * MaxByte), 0, MaxByte);
            }
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Lookup", RuleLog.StatusSeconds,
                $"NeutralTextures.Lookup: returns a {Levels}-level table (mean {mean:F3}, flat {flat})");
            return lut;
        }

        /// <summary>The neutral brightness of a relative brightness, x / (x + k): zero stays black,
        /// the average maps to 0.75, and brighter levels approach white without reaching it.</summary>
        private static float Response(float x)
        {
            // x is never negative here, so the denominator is at least Knee; with Knee 1/3, x 1
            // gives 0.75 and x 3 gives 0.9.
            float o = x / (x + Knee);
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Response", RuleLog.StatusSeconds,
                $"NeutralTextures.Response: returns {o:F3} for relative brightness {x:F3}");
            return o;
        }

        /// <summary>Every texel through its level's brightness, keeping its own alpha.</summary>
        private static Color32[] Apply(Color32[] pixels, byte[] lumas, byte[] lut)
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                byte b = lut[lumas[i]];
                // Grey in all three channels, so a tint supplies the hue; keeping alpha leaves
                // transparent areas transparent.
                result[i] = new Color32(b, b, b, pixels[i].a);
            }
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.Apply", RuleLog.StatusSeconds,
                $"NeutralTextures.Apply: returns {result.Length} neutral texels");
            return result;
        }

        private static Texture2D MakeTexture(Texture2D source, int w, int h, Color32[] pixels)
        {
            // Built at the read-back size with a mip chain and the source's wrap, filter and
            // anisotropy settings. HideAndDontSave keeps it out of the hierarchy, and it is
            // neither unloaded as unused nor destroyed by a scene load, so only Clear destroys it.
            var clone = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = source.name + "_ChestDecorNeutral",
                wrapMode = source.wrapMode,
                filterMode = source.filterMode,
                anisoLevel = source.anisoLevel,
                hideFlags = HideFlags.HideAndDontSave
            };
            clone.SetPixels32(pixels);
            // Generates the mipmaps from the new pixels, then drops the CPU-side copy, so this
            // texture can no longer be read back.
            clone.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            if (RuleLog.IsOn()) ModLog.Every("NeutralTextures.MakeTexture", RuleLog.StatusSeconds,
                $"NeutralTextures.MakeTexture: returns {clone.name} ({w}x{h})");
            return clone;
        }
    }
}
