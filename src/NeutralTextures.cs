/*
 * Builds and caches a greyscale copy of a texture whose brightness is compressed by one curve,
 * paired with a gain factor for full colour mode. TryGet looks up the cache by instance id, drops
 * entries whose generated texture has been destroyed, and refuses ids that failed before.
 * Otherwise it calls Build, which reads the source through ReadPixels downscaled to at most 1024
 * on the longer side, averages the brightness of visible pixels, derives a 256-entry curve and a
 * gain, and writes a new mipmapped texture. Clear destroys every cached copy and forgets failures.
 * ZoneMap reuses ReadPixels.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace ChestDecor
{
    internal sealed class NeutralTextureEntry
    {
        public Texture2D Texture;
        /// <summary>
        /// Computed so the average visible pixel returns to about 1 after the curve, clamped to
        /// 1..MaxGain; it is not applied to the texture's pixels.
        /// </summary>
        public float Gain;
    }

    internal static class NeutralTextures
    {
        /// <summary>
        /// Keyed by the source texture's instance id.
        /// </summary>
        private static readonly Dictionary<int, NeutralTextureEntry> Cache = new Dictionary<int, NeutralTextureEntry>();
        /// <summary>
        /// A texture that threw once is not retried until Clear.
        /// </summary>
        private static readonly HashSet<int> Failed = new HashSet<int>();

        private const int MaxSize = 1024;

        // half-saturation point of the curve, relative to the average brightness
        internal const float Knee = 1f / 3f;
        // ceiling for the normalisation gain
        internal const float MaxGain = 2.5f;

        /// <summary>Returns a neutral replacement for <paramref name="source"/>, or false if this cannot be done.</summary>
        public static bool TryGet(Texture source, out NeutralTextureEntry entry)
        {
            entry = null;
            // Sources that are not a Texture2D, such as render textures, are refused.
            Texture2D tex = source as Texture2D;
            if (tex == null)
            {
                return false;
            }

            int id = tex.GetInstanceID();
            if (Cache.TryGetValue(id, out entry))
            {
                // the texture may have been destroyed while the entry stayed cached
                if (entry != null && entry.Texture != null)
                {
                    return true;
                }
                // The stale entry is removed so the texture is rebuilt below.
                Cache.Remove(id);
                entry = null;
            }
            if (Failed.Contains(id))
            {
                return false;
            }

            try
            {
                entry = Build(tex);
                Cache[id] = entry;
                return true;
            }
            catch (Exception e)
            {
                // Recorded so later calls return false at once instead of throwing again.
                Failed.Add(id);
                ModLog.Warn("Full colour mode: could not process texture '" + tex.name + "', using tint instead. " + e.Message);
                entry = null;
                return false;
            }
        }

        /// <summary>Frees the generated copies. Call once no renderer uses them any more.</summary>
        public static void Clear()
        {
            foreach (NeutralTextureEntry e in Cache.Values)
            {
                if (e != null && e.Texture != null)
                {
                    UnityEngine.Object.Destroy(e.Texture);
                }
            }
            Cache.Clear();
            Failed.Clear();
        }

        private static NeutralTextureEntry Build(Texture2D source)
        {
            // w and h can be smaller than the source's size, and every later array uses this
            // downscaled size.
            Color32[] px = ReadPixels(source, MaxSize, out int w, out int h);

            // brightness histogram over the visible pixels
            var histogram = new long[256];
            long visibleCount = 0;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // (r*54 + g*183 + b*19) / 256, the Rec. 709 greyscale without float ops
                if (c.a >= 26)
                {
                    // The weights sum to 256, so white (255,255,255) maps to 255 and every index
                    // stays within 0..255. Pixels with alpha below 26 of 255 stay out of the
                    // statistics but are still converted below.
                    histogram[(c.r * 54 + c.g * 183 + c.b * 19) >> 8]++;
                    visibleCount++;
                }
            }
            double weighted = 0;
            for (int i = 0; i < 256; i++)
            {
                weighted += histogram[i] * (i / 255.0);
            }
            // avg is the mean visible brightness in 0..1, or 0 when no pixel is visible.
            double avg = visibleCount > 0 ? weighted / visibleCount : 0;

            // One curve for the whole texture: near-linear where it is dark anyway, compressing
            // only where the original was bright.
            var curve = new byte[256];
            // almost black or fully transparent texture: flat curve
            bool passThrough = avg < 0.004;
            for (int v = 0; v < 256; v++)
            {
                float m;
                if (passThrough)
                {
                    // 0.75 is what the curve gives a pixel at exactly the average brightness, so
                    // the flat curve stores 191 everywhere.
                    m = 0.75f;
                }
                else
                {
                    // x is brightness relative to the average. For example, with avg 0.5, v=128
                    // gives x≈1 and m≈0.75, v=255 gives x=2 and m≈0.857, stored as 219, and v=0
                    // stays 0.
                    float x = (float)(v / 255.0 / avg);
                    m = x / (x + Knee);
                }
                curve[v] = (byte)Mathf.Clamp(Mathf.RoundToInt(m * 255f), 0, 255);
            }

            // gain that brings the average visible pixel back to 1, capped
            double curved = 0;
            for (int i = 0; i < 256; i++)
            {
                curved += histogram[i] * (curve[i] / 255.0);
            }
            double curvedAvg = visibleCount > 0 ? curved / visibleCount : 0.75;
            // For example, a curved average of 0.6 gives a gain of about 1.67. An average at or
            // below 0.01 gives 1.
            float gain = curvedAvg > 0.01 ? (float)(1.0 / curvedAvg) : 1f;
            gain = Mathf.Clamp(gain, 1f, MaxGain);

            var outPixels = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                int v = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;
                byte n = curve[v];
                // Every pixel, including transparent ones, passes through the same curve.
                outPixels[i] = new Color32(n, n, n, c.a); // greyscale, keep the alpha channel
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = source.name + "_ChestDecorNeutral"
            };
            tex.wrapMode = source.wrapMode;
            tex.filterMode = source.filterMode;
            tex.anisoLevel = source.anisoLevel;
            // HideAndDontSave keeps the copy out of the scene and stops scene unloads from freeing
            // it, so only Clear destroys it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(outPixels);
            // The CPU-side copy is dropped after upload, so the generated texture cannot be read
            // back.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            ModLog.Verbose(string.Format("Full colour mode: built neutral texture for '{0}' ({1}x{2}, avg {3:F3}, gain {4:F2})",
                source.name, w, h, avg, gain));
            return new NeutralTextureEntry { Texture = tex, Gain = gain };
        }

        internal static Color32[] ReadPixels(Texture2D source, int maxSize, out int w, out int h)
        {
            // Textures are never upscaled and each side is at least 4. For example, with a maximum
            // of 1024 a 2048x1024 texture has scale 0.5 and becomes 1024x512.
            float scale = Mathf.Min(1f, maxSize / (float)Mathf.Max(source.width, source.height));
            w = Mathf.Max(4, Mathf.RoundToInt(source.width * scale));
            h = Mathf.Max(4, Mathf.RoundToInt(source.height * scale));

            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                // Blitting through a render texture resamples to w by h and gives readable pixels
                // even when the source itself is not readable.
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                readable = new Texture2D(w, h, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                return readable.GetPixels32();
            }
            finally
            {
                // The previously active render texture is restored and the temporaries are
                // released even when reading throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                if (readable != null)
                {
                    UnityEngine.Object.Destroy(readable);
                }
            }
        }
    }
}
