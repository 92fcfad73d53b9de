/*
 * Holds the screen's fixed colours and builds every sprite, plus the paper grain texture, in
 * Create(). Each one comes from a per-texel function of integer coordinates, which Build, Painted
 * or Noise rasterises into a new Texture2D. Build output is white, with only alpha varying, so an
 * Image's colour tints it; many of these shapes are signed distances measured by Box. Every
 * generated object is recorded in Owned, and Dispose() destroys them all and nulls the fields so
 * that Create() can run again. Night() hands out dark veils, and TickNight(), whose easing is
 * scaled by frame time, fades them with the in-game time of day.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    /// <summary>
    /// The palette and the procedural textures of the tree. None of them is an imported
    /// asset: the glows, panels, frames and stones are generated once and reused everywhere.
    /// </summary>
    internal static class AscensionArt
    {
        // -- palette ----------------------------------------------------------------------
        internal static readonly Color Gold = new Color(0.98039216f, 0.7411765f, 0.36078432f);
        /// <summary>
        /// Each channel of Gold is scaled separately, so red falls to about 0.62 of its value while
        /// blue keeps 0.66, giving a darker and slightly cooler gold rather than a plain shade.
        /// </summary>
        internal static readonly Color GoldDim = new Color(Gold.r * 0.63f, Gold.g * 0.61f, Gold.b * 0.66f);
        internal static readonly Color Parchment = new Color(0.96f, 0.9f, 0.78f);
        internal static readonly Color Grey = new Color(0.7f, 0.64f, 0.55f);
        internal static readonly Color Pending = new Color(0.46f, 0.96f, 0.62f);
        internal static readonly Color Refund = new Color(0.98f, 0.42f, 0.33f);
        internal static readonly Color Locked = new Color(0.32f, 0.29f, 0.26f);

        // One accent per sector, so a road and the stones around it belong to the same family.
        internal static readonly Color[] Sectors =
        {
            new Color(0.435f, 0.749f, 0.29f),
            new Color(0.91f, 0.455f, 0.231f),
            new Color(0.357f, 0.608f, 0.835f),
            new Color(0.839f, 0.196f, 0.29f),
            new Color(0.604f, 0.486f, 0.941f),
            new Color(0.878f, 0.663f, 0.227f)
        };

        internal static string Hex(Color color)
        {
            // ToHtmlStringRGB drops alpha, so Gold comes out as "#FABD5C" whatever its opacity.
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        internal static string Colored(Color color, string text)
        {
            // The text is inserted as is, so any rich-text tags inside it stay active within the
            // colour tag.
            return "<color=" + Hex(color) + ">" + text + "</color>";
        }

        // -- textures ---------------------------------------------------------------------
        internal static Sprite Glow;
        /// <summary>
        /// These sprite fields, like Glow above, are null until Create() runs and again after
        /// Dispose().
        /// </summary>
        internal static Sprite Haze;
        internal static Sprite Rounded;
        internal static Sprite RoundedBorder;
        internal static Sprite Diamond;
        internal static Sprite Fade;
        internal static Sprite Sheen;
        internal static Sprite ThinRing;
        internal static Sprite Jewel;
        internal static Sprite LineBody;
        internal static Sprite LineHalo;
        internal static Sprite Vignette;
        internal static Sprite Panel;
        internal static Sprite Frame;
        internal static Sprite FrameInner;
        internal static Sprite InnerShadow;
        internal static Sprite Corner;
        /// <summary>
        /// Grain is a bare texture, not a sprite, and is created with Repeat wrapping so that it
        /// can tile.
        /// </summary>
        internal static Texture2D Grain;

        // Forged iron and the dark plate behind it.
        internal static readonly Color Iron = new Color(0.27f, 0.25f, 0.23f);
        internal static readonly Color Plate = new Color(0.06f, 0.05f, 0.042f, 0.95f);

        /// <summary>
        /// Holds every Texture2D and Sprite made by Build, Painted and Noise, in creation order, so
        /// that Dispose() can destroy each one.
        /// </summary>
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        // How dark the night veil should be: 0 by day, 1 at the darkest hour, eased
        // towards the sky by TickNight().
        private static float _night;

        // A veil covering a page, darkened after dusk. It is kept in NightLayers so
        // TickNight() can deepen or lighten every one of them.
        internal static Image Night(Transform parent, float roundness)
        {
            // The veil starts at the current darkness. Max(0) covers _applied still being -1
            // before the first tick, which leaves a new veil clear.
            var veil = AscensionKit.Fill(parent, "Night", Rounded, new Color(0f, 0f, 0f, Mathf.Max(0f, _applied) * 0.45f));
            // pixelsPerUnitMultiplier scales how large the sliced corners of Rounded are drawn, so
            // the caller chooses how round the veil's corners look.
            veil.pixelsPerUnitMultiplier = roundness;
            NightLayers.Add(veil);
            return veil;
        }

        // Eases the night veil towards the time of day (4 s across the full range) and
        // repaints the veils only when the value has moved noticeably.
        internal static void TickNight()
        {
            // With s as the sine of the day fraction shifted by a quarter turn, target = 1 -
            // clamp((s + 0.3) / 0.6). At fraction 0.5, s = 1 and the target is 0; at 0, s = -1 and
            // the target is 1; at 0.25 it is 0.5. Only s between -0.3 and 0.3 is in transition.
            // With no EnvMan instance the target is 0.
            float target = EnvMan.instance
                ? 1f - Mathf.Clamp01((Mathf.Sin((EnvMan.instance.GetDayFraction() - 0.25f) * (2f * Mathf.PI)) + 0.3f) / 0.6f)
                : 0f;
            // unscaledDeltaTime keeps the easing going when game time is paused or slowed. A rate
            // of 0.25 per second takes 4 s to go from 0 to 1.
            _night = Mathf.MoveTowards(_night, target, Time.unscaledDeltaTime * 0.25f);
            // The veils are left alone until the value drifts by 0.01. The -1 starting value
            // guarantees that the first call paints.
            if (Mathf.Abs(_night - _applied) < 0.01f) { return; }
            _applied = _night;
            // Unity's overloaded bool test is false for a destroyed Image, so veils whose objects
            // are gone are dropped before any colour is written.
            NightLayers.RemoveAll(layer => !layer);
            foreach (var layer in NightLayers)
            {
                // At the darkest hour this reaches 0.45 alpha.
                layer.color = new Color(0f, 0f, 0f, _applied * 0.45f);
            }
        }

        internal static void Create()
        {
            // Built once; a second call leaves the existing sprites in place.
            if (Glow) { return; }
            // The glow disc: white, falling off towards the edge, so it can be tinted per use.
            Glow = Build(128, 128, (x, y) =>
            {
                // r is the distance from texel (64,64) as a fraction of 64. Alpha is (1-r)^2.2,
                // about 0.22 halfway out, and reaches 0 at the rim, where the clamp holds it for
                // the corners.
                float r = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) / 64f);
                return Mathf.Pow(1f - r, 2.2f);
            }, Vector4.zero);

            // The soft radial fog behind a cluster: high-frequency grain breaks the concentric
            // gradient banding a uniform alpha ramp would show.
            var grain = new System.Random(7);
            // The fixed seed 7, together with the row-by-row order in which Build calls this
            // function, gives the same grain on every Create().
            Haze = Build(1024, 1024, (x, y) =>
            {
                float r = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(511.5f, 511.5f)) / 512f);
                // The difference of two uniform draws lies in -1..1 and clusters near 0. It is
                // scaled to ±0.12 at the centre and to zero at the rim; Build clamps the summed
                // alpha to 0..1.
                float noise = (float)(grain.NextDouble() - grain.NextDouble()) * 0.12f * (1f - r);
                // The falloff is 1 at the centre and, at r = 0.5, exp(-1.25) × 0.75 ≈ 0.21. The
                // (1-r²) factor brings it to exactly 0 at r = 1.
                return Mathf.Exp(-r * r * 5f) * (1f - r * r) + noise;
            }, Vector4.zero);

            // The rounded rectangle that panels are drawn from (sliced so it scales cleanly).
            Rounded = Build(64, 64, (x, y) => Mathf.Clamp01(0.5f - Box(x, y, 64, 16f)), new Vector4(20, 20, 20, 20));

            // The same shape hollow, for an outline that reads as engraved rather than painted.
            RoundedBorder = Build(64, 64, (x, y) =>
            {
                // Box is negative inside the shape. 0.5-d keeps full alpha up to half a texel
                // outside, and d+2.5 removes everything more than 2.5 texels inside, leaving a
                // band about three texels wide: d = -1 gives 1, d = -3 gives 0. The 20-texel slice
                // borders exceed the 16-texel corner radius, so the corners never stretch.
                float d = Box(x, y, 64, 16f);
                return Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2.5f);
            }, new Vector4(20, 20, 20, 20));

            // A runestone: a hard diamond with a half-texel edge, like a cut gem.
            Diamond = Build(32, 32, (x, y) => Mathf.Clamp01(15.5f - Mathf.Abs(x - 15.5f) - Mathf.Abs(y - 15.5f)), Vector4.zero);

            // A hairline from nothing to nothing, and a soft upward ramp — alpha only, so
            // the colour stays whatever tints it.
            Fade = Build(128, 4, (x, y) => Mathf.Sin(Mathf.PI * x / 127f), Vector4.zero);
            // Fade follows a sine that is 0 at x = 0 and x = 127 and 1 midway. Sheen is (y/63)²,
            // and y = 0 is the bottom row, so it is clear at the bottom, about 0.26 halfway and 1
            // at the top.
            Sheen = Build(4, 64, (x, y) => Mathf.Pow(y / 63f, 2f), Vector4.zero);

            // The counter's dial: a thin ring whose outside edge sits near the image's.
            ThinRing = Build(256, 256, (x, y) =>
            {
                // The ring is centred 126 texels out, two inside the 128-texel half width.
                // clamp(1.2 - d) gives a stroke about 2.4 texels wide with soft edges.
                float d = Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(127.5f, 127.5f)) - 126f);
                return Mathf.Clamp01(1.2f - d);
            }, Vector4.zero);

            // Panels: rounded, with a hairline border.
            Panel = Build(64, 64, (x, y) => Mathf.Clamp01(0.5f - Box(x, y, 64, 6f)), new Vector4(12, 12, 12, 12));
            // Uses the same band construction as RoundedBorder, but with the 6-texel radius and
            // 12-texel slice borders of Panel, so the two line up at the same size.
            Frame = Build(64, 64, (x, y) =>
            {
                float d = Box(x, y, 64, 6f);
                return Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 2.5f);
            }, new Vector4(12, 12, 12, 12));
            // A narrower twin of the frame, inset by five texels.
            FrameInner = Build(64, 64, (x, y) =>
            {
                // Adding 5 moves every edge five texels inward, and d+1.5 narrows the band to
                // about two texels. The slice borders grow to 14 to cover the shifted corner.
                float d = Box(x, y, 64, 6f) + 5f;
                return Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + 1.5f);
            }, new Vector4(14, 14, 14, 14));

            // Shadow falling in from the edges.
            InnerShadow = Build(64, 64, (x, y) =>
            {
                // Inside the shape, alpha is (1 + d/22)^2.2: 1 at the edge, about 0.22 eleven
                // texels in, and 0 from 22 texels in. The 26-texel slices keep the whole ramp
                // within the corners.
                float d = Box(x, y, 64, 6f);
                return Mathf.Clamp01(0.5f - d) * Mathf.Pow(Mathf.Clamp01(1f + d / 22f), 2.2f);
            }, new Vector4(26, 26, 26, 26));

            // One corner of the page's engraving.
            Corner = Build(48, 48, (x, y) =>
            {
                // px and py are texel centres. line1 and line2 are strokes about 2.4 texels wide
                // along row 3 and column 3, each fading out 46 texels from the origin corner.
                float px = x + 0.5f, py = y + 0.5f;
                float line1 = Mathf.Clamp01(1.2f - Mathf.Abs(py - 3f)) * Mathf.Clamp01(1f - px / 46f);
                float line2 = Mathf.Clamp01(1.2f - Mathf.Abs(px - 3f)) * Mathf.Clamp01(1f - py / 46f);
                // diamond is the Manhattan distance from (12,12). mark adds a diamond outline at
                // distance 6.5 and a solid core that fades out between 1.5 and 2.5, and Max keeps
                // the strongest of the three shapes.
                float diamond = Mathf.Abs(px - 12f) + Mathf.Abs(py - 12f);
                float mark = Mathf.Clamp01(1f - Mathf.Abs(diamond - 6.5f)) + Mathf.Clamp01(2.5f - diamond);
                return Mathf.Max(Mathf.Max(line1, line2), Mathf.Clamp01(mark));
            }, Vector4.zero);

            // Paper: three octaves of value noise on a wrapping lattice.
            Grain = Noise(128);

            // Every connection is one of these, stretched lengthwise: a shaded body whose
            // edge fades out across its width.
            LineBody = Painted(2, 32, (x, y) =>
            {
                float across = Mathf.Abs((y + 0.5f) / 16f - 1f);       // 0 at the middle, 1 at the edge
                // Shade runs from 1 at the middle to 0.42 at the edges. Alpha, (1-across)×6, stays
                // full until across reaches 5/6, so only the outer texels or so on each side fade;
                // at y = 0, across ≈ 0.97 and alpha ≈ 0.19.
                float shade = Mathf.Lerp(1f, 0.42f, across * across);
                return new Color(shade, shade, shade, Mathf.Clamp01((1f - across) * 6f));
            });
            LineHalo = Build(2, 64, (x, y) => Mathf.Pow(1f - Mathf.Abs((y + 0.5f) / 32f - 1f), 2.8f), Vector4.zero);

            Vignette = Build(256, 256, (x, y) =>
            {
                // p maps texel centres to -1..1, and magnitude/1.4142 reaches 1 in the corners.
                // Alpha is 0 within 0.38 of that, rising to 1 at the corners. At an edge midpoint,
                // 0.71 gives ((0.71-0.38)/0.62)^1.7 ≈ 0.34.
                var p = new Vector2((x + 0.5f - 128f) / 128f, (y + 0.5f - 128f) / 128f);
                return Mathf.Pow(Mathf.Clamp01((p.magnitude / 1.4142f - 0.38f) / 0.62f), 1.7f);
            }, Vector4.zero);

            // A faceted gem: light from the upper left and a bevelled rim, on a round body
            // that stays well inside the texture.
            Jewel = Shaded(64, (x, y) =>
            {
                // Dividing by 30 puts the rim 30 texels from the centre, two texels inside the
                // half width. The ×30 in body turns one texel of radius into the whole alpha ramp.
                var p = new Vector2((x + 0.5f - 32f) / 30f, (y + 0.5f - 32f) / 30f);
                float d = p.magnitude;                               // 1 at the rim
                float body = Mathf.Clamp01((1f - d) * 30f);          // circle — 1px edge
                float shade = Mathf.Lerp(1f, 0.38f, Mathf.Pow(Mathf.Clamp01(d), 1.6f));
                float rim = d > 0.72f && d < 0.8f ? 0.12f : 0f;      // a border, not an overlay
                shade -= rim;
                // Rows start at the bottom, so positive y is up and the highlight at (-0.32, 0.38)
                // sits upper left. It fades out at a distance of 0.34 and is squared and scaled by
                // 0.7 before the clamp.
                float light = Mathf.Clamp01(1f - Vector2.Distance(p, new Vector2(-0.32f, 0.38f)) / 0.34f);
                float k = Mathf.Clamp01(shade + light * light * 0.7f);
                return new Color(k, k, k, body);
            });
        }

        // -- noise ------------------------------------------------------------------------
        private static float Lattice(int x, int y, int period, int seed)
        {
            // The double modulus also wraps negative coordinates: x = -1 with period 8 gives 7.
            // The lattice therefore repeats every period cells, which lets the grain tile.
            int px = (x % period + period) % period, py = (y % period + period) % period;
            // Coordinates and seed are mixed into one int, and 16 bits are kept. Dividing by 65535
            // spans exactly 0..1, and the same inputs always give the same value.
            int h = px * 374761393 + py * 668265263 + seed * int.MaxValue;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xffff) / 65535f;
        }

        private static float Value(float x, float y, int period, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep, 3t²-2t³, maps t = 0.25 to 0.156 and t = 0.5 to 0.5. Its zero slope at
            // lattice points hides the grid.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // The four surrounding lattice values are blended along x first, then along y.
            float a = Mathf.Lerp(Lattice(x0, y0, period, seed), Lattice(x0 + 1, y0, period, seed), fx);
            float b = Mathf.Lerp(Lattice(x0, y0 + 1, period, seed), Lattice(x0 + 1, y0 + 1, period, seed), fx);
            return Mathf.Lerp(a, b, fy);
        }

        // Low-contrast value noise in the alpha channel, so flat panels read printed,
        // not painted.
        private static Texture2D Noise(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The octaves use cells of 16, 8 and 4 texels with periods of 8, 16 and 32
                    // cells, so each wraps exactly at the texture edge and Repeat tiles
                    // seamlessly. This holds when size is a multiple of 16, as 128 is. The weights
                    // sum to 1.
                    float n = 0.5f * Value(x / 16f, y / 16f, size / 16, 1)
                            + 0.3f * Value(x / 8f, y / 8f, size / 8, 2)
                            + 0.2f * Value(x / 4f, y / 4f, size / 4, 3);
                    // n at or below 0.35 is clear, and at or above about 0.91 it is solid; n = 0.6
                    // gives 0.45, an alpha of 115.
                    float grit = Mathf.Clamp01((n - 0.35f) * 1.8f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(grit * 255));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            Owned.Add(tex);
            return tex;
        }

        private static float Box(int x, int y, int size, float radius)
        {
            float half = size / 2f;
            // bx and by say how far the texel centre lies beyond a rectangle shrunk by radius.
            // Outside, the Euclidean length is used; inside, the larger negative component. For
            // size 64 and radius 16, the centre gives -31.5, a mid-edge texel -0.5, and corner
            // texel (0,0) about 5.9, so it stays clear.
            float bx = Mathf.Abs(x + 0.5f - half) - (half - radius);
            float by = Mathf.Abs(y + 0.5f - half) - (half - radius);
            return new Vector2(Mathf.Max(bx, 0f), Mathf.Max(by, 0f)).magnitude + Mathf.Min(Mathf.Max(bx, by), 0f) - radius;
        }

        private static Sprite Shaded(int size, Func<int, int, Color> color)
        {
            // Shorthand for a square Painted sprite.
            return Painted(size, size, color);
        }

        private static Sprite Painted(int width, int height, Func<int, int, Color> color)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Rows are filled from y = 0, which SetPixels treats as the bottom row.
                    pixels[y * width + x] = color(x, y);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // The pivot is centred at 100 pixels per unit, and the sprite has no slice border.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
            Owned.Add(tex);
            Owned.Add(sprite);
            return sprite;
        }

        private static Sprite Build(int width, int height, Func<int, int, float> alpha, Vector4 border)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // RGB is always white. Alpha is clamped before rounding to a byte, so
                    // functions that overshoot 0..1 cannot wrap.
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // border is given in texels as left, bottom, right, top, and is used when an Image
            // draws the sprite as sliced.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            Owned.Add(tex);
            Owned.Add(sprite);
            return sprite;
        }

        // Destroys every texture and sprite built here, so a later Create() starts afresh.
        internal static void Dispose()
        {
            foreach (var asset in Owned)
            {
                // The bool test skips objects that are already destroyed. Object.Destroy takes
                // effect at the end of the frame.
                if (asset) { UnityEngine.Object.Destroy(asset); }
            }
            Owned.Clear();
            NightLayers.Clear();
            // Resetting to -1 makes the first TickNight() after a fresh Create() repaint, while
            // _night keeps its eased value.
            _applied = -1f;
            // Nulling Glow in particular reopens the guard at the top of Create().
            Corner = null;
            InnerShadow = null; FrameInner = null; Frame = null; Panel = null; Vignette = null;
            LineHalo = null; LineBody = null; Jewel = null; ThinRing = null;
            Sheen = null; Fade = null; Diamond = null; RoundedBorder = null; Rounded = null;
            Haze = null; Glow = null; Grain = null;
        }

        // Every veil handed out by Night(); destroyed ones are pruned on the next repaint.
        private static readonly List<Image> NightLayers = new List<Image>();

        // -1, not 0: the first tick after Create() has to paint its layers, even by day.
        private static float _applied = -1f;
    }
}
