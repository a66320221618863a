/*
 * Builds the ground material for the layout's terrain and the per-vertex weights that tell its
 * shader where water, gravel, field and other covers lie. Material generates five 512-pixel
 * textures once, keeps them in static fields and hands the same textures to every material it
 * makes. The textures come from periodic value noise (Hash, then Value, then Fbm), so each repeats
 * exactly at its edges. Wetness runs Covers first and then adds water polygons on top; both share
 * the even-odd Inside test and the edge Distance used to feather their borders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect {
    /// Procedural, seamlessly tiling ground textures (grass, earth, rock, gravel and field) and the
    /// material that blends them.
    public static class GroundLook {
        /// <summary>
        /// Edge length in pixels of every generated texture; Value's lattice spacing and the tiling
        /// all depend on it.
        /// </summary>
        private const int Size = 512;
        /// <summary>
        /// Cached on first use by Material and shared by every material it returns; grass alone is
        /// tested, since all five are made together.
        /// </summary>
        static Texture2D grass, earth, rock, gravel, field;

        /// The ground material. `low` and `high` bound the heights the shader blends across; the
        /// textures are made on first use. Null when the shader is missing or unsupported.
        public static Material Material(float low, float high) {
            // The shader is loaded on every call; when it is null or unsupported, no textures are
            // generated.
            Shader sh = Resources.Load<Shader>("Shaders/Ground");
            if (sh == null || !sh.isSupported) return null;
            if (grass == null) {
                grass = Make("grass", Grass);
                earth = Make("earth", Earth);
                rock = Make("rock", Rock);
                gravel = Make("gravel", Gravel);
                field = Make("field", Field);
            }
            // Each call builds a new material, though its textures are the shared static ones.
            Material m = new Material(sh) { name = "ground" };
            m.SetTexture("_Grass", grass);
            m.SetTexture("_Earth", earth);
            m.SetTexture("_Rock", rock);
            m.SetTexture("_Gravel", gravel);
            m.SetTexture("_Field", field);
            m.SetFloat("_Scale", 5f);
            m.SetFloat("_Low", low);
            // Keeps High at least 0.05 above Low, so low 1 and high 1 give 1.05.
            m.SetFloat("_High", Mathf.Max(high, low + 0.05f));
            return m;
        }

        /// Per-vertex cover weights: red water, green gravel, blue field, alpha any other cover.
        /// Each water polygon also paints the vertices inside it (feathered at its edge) that lie
        /// no higher than its surface.
        public static Color[] Wetness(List<Vector3> vertices, Geometry g) {
            // One weight per vertex, in vertex order, all starting at zero in every channel.
            Color[] cols = new Color[vertices.Count];
            for (int i = 0; i < cols.Length; i++) cols[i] = new Color(0, 0, 0, 0);
            Covers(vertices, g, cols);
            if (g.waters == null) return cols;
            foreach (WaterGeom w in g.waters) {
                if (w.outline == null || w.outline.Length < 3) continue;
                // The surface height is read from the first outline point, and the outline itself
                // is flattened to x and z.
                List<Vector3> ring = Coords.ToUnity(w.outline);
                float y = ring[0].y;
                Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
                List<Vector2> poly = new List<Vector2>(ring.Count);
                foreach (Vector3 v in ring) {
                    Vector2 p = new Vector2(v.x, v.z);
                    poly.Add(p);
                    lo = Vector2.Min(lo, p);
                    hi = Vector2.Max(hi, p);
                }
                // The box is padded by the 0.025 feather width so vertices just outside the shore
                // still get a partial weight.
                lo -= Vector2.one * 0.025f;
                hi += Vector2.one * 0.025f;
                for (int i = 0; i < vertices.Count; i++) {
                    Vector3 w3 = vertices[i];
                    Vector2 p = new Vector2(w3.x, w3.z);
                    if (p.x < lo.x || p.y < lo.y || p.x > hi.x || p.y > hi.y) continue;
                    // Ground standing above the water surface stays dry.
                    if (w3.y > y + 0.012f) continue;
                    // Inside gives 1; outside, the weight falls linearly to 0 over 0.025, so a
                    // vertex 0.0125 from the edge gets 0.5.
                    float amount = Inside(poly, p) ? 1f : 1f - Mathf.Clamp01(Distance(poly, p) / 0.025f);
                    // Keeps the largest weight from covers or any overlapping water polygon, so
                    // later polygons never lower it.
                    if (amount > cols[i].r) cols[i].r = amount;
                }
            }
            return cols;
        }

        /// <summary>
        /// Writes each cover polygon's weight into the channel chosen by its kind, keeping the
        /// largest value per vertex; unknown kinds fall to alpha.
        /// </summary>
        static void Covers(List<Vector3> vertices, Geometry g, Color[] cols) {
            if (g.covers == null) return;
            foreach (CoverGeom c in g.covers) {
                if (c.outline == null || c.outline.Length < 3) continue;
                List<Vector2> poly = new List<Vector2>(c.outline.Length);
                Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
                foreach (double[] q in c.outline) {
                    // Outline points are divided by 1000 and the second coordinate is negated
                    // before comparing them with vertex x and z.
                    Vector2 p = new Vector2((float)(q[0] / 1000.0), (float)(-q[1] / 1000.0));
                    poly.Add(p);
                    lo = Vector2.Min(lo, p);
                    hi = Vector2.Max(hi, p);
                }
                for (int i = 0; i < vertices.Count; i++) {
                    Vector2 p = new Vector2(vertices[i].x, vertices[i].z);
                    // Covers are feathered over 0.006, a narrower band than water's 0.025, so the
                    // box check is padded by that amount.
                    if (p.x < lo.x - 0.006f || p.y < lo.y - 0.006f || p.x > hi.x + 0.006f || p.y > hi.y + 0.006f) continue;
                    float amount = Inside(poly, p) ? 1f : 1f - Mathf.Clamp01(Distance(poly, p) / 0.006f);
                    // Vertices beyond the feather have weight 0 and are skipped, leaving their
                    // channels untouched.
                    if (amount <= 0f) continue;
                    switch (c.kind) {
                        case "gravel": cols[i].g = Mathf.Max(cols[i].g, amount); break;
                        case "field": cols[i].b = Mathf.Max(cols[i].b, amount); break;
                        case "water": cols[i].r = Mathf.Max(cols[i].r, amount); break;
                        default: cols[i].a = Mathf.Max(cols[i].a, amount); break;
                    }
                }
            }
        }

        /// <summary>
        /// Even-odd ray test: each edge crossing the horizontal line through p to its right flips
        /// the result. The division runs only when the two ends straddle p.y, so its denominator is
        /// never zero.
        /// </summary>
        public static bool Inside(List<Vector2> poly, Vector2 p) {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x) inside = !inside;
            return inside;
        }

        /// <summary>
        /// Shortest distance from p to any edge: p is projected onto each segment, clamped to its
        /// ends; a zero-length edge counts as its single point.
        /// </summary>
        static float Distance(List<Vector2> poly, Vector2 p) {
            float best = float.MaxValue;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
                Vector2 a = poly[j], d = poly[i] - a;
                float t = d.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (a + d * t - p).magnitude);
            }
            return best;
        }

        /// <summary>
        /// Fills pixels row by row (index y * Size + x), then builds the mipmaps and drops the CPU
        /// copy, so the texture cannot be read or rewritten afterwards.
        /// </summary>
        static Texture2D Make(string name, System.Func<int, int, Color> pixel) {
            Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            Color[] cols = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) cols[y * Size + x] = pixel(x, y);
            t.SetPixels(cols);
            t.Apply(true, true);
            return t;
        }

        // Smooth value noise, `period` cells to one repeat of the texture so it wraps on itself,
        // summed over octaves in `Fbm`.
        static float Hash(int i, int j, int period, int seed) {
            // Wraps both lattice indices into 0..period-1, negatives included: -1 with period 4
            // gives 3. This is what makes the noise repeat.
            i = ((i % period) + period) % period;
            j = ((j % period) + period) % period;
            int h = i * 73856093 ^ j * 19349663 ^ seed * 83492791;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h ^= (int)((uint)h >> 16);
            // The low 16 bits map to 0..1.
            return (h & 0xffff) / 65535f;
        }

        static float Value(int x, int y, int period, int seed) {
            // Maps the pixel to lattice space: with period 4, x = 128 lands at fx = 1.0. Because x
            // < Size, x0 + 1 can reach period, which Hash wraps to 0, so the right edge meets the
            // left.
            float fx = x * period / (float)Size, fy = y * period / (float)Size;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // Smoothstep fade (3t² - 2t³) so the gradient is continuous across cell borders.
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            float a = Hash(x0, y0, period, seed), b = Hash(x0 + 1, y0, period, seed);
            float c = Hash(x0, y0 + 1, period, seed), d = Hash(x0 + 1, y0 + 1, period, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        static float Fbm(int x, int y, int period, int octaves, int seed) {
            float sum = 0, amp = 1, norm = 0;
            for (int k = 0; k < octaves; k++) {
                // Each octave doubles the lattice frequency, halves the amplitude and shifts the
                // seed; dividing by the summed amplitudes (1.75 for three octaves) keeps the
                // result in 0..1.
                sum += Value(x, y, period << k, seed + k) * amp;
                norm += amp;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        // Grass: a mottled patchwork from dead to grazed green, with tan-grey rough growth.
        static Color Grass(int x, int y) {
            Color dead = new Color(0.29f, 0.40f, 0.19f);
            Color grassed = new Color(0.38f, 0.50f, 0.24f);
            Color grazed = new Color(0.46f, 0.56f, 0.28f);
            Color rough = new Color(0.58f, 0.55f, 0.33f);
            float sod = Fbm(x, y, 4, 4, 1);
            float patch = Fbm(x, y, 8, 3, 7);
            Color c = Color.Lerp(dead, grassed, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.65f, sod)));
            c = Color.Lerp(c, grazed, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, patch)) * 0.8f);
            float rafts = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.75f, Fbm(x, y, 4, 3, 21)));
            c = Color.Lerp(c, rough, rafts * 0.6f);
            // Per-pixel speckle shared by vertical pairs of pixels (y / 2), scaling brightness by
            // up to ±11%.
            float stipple = Hash(x, y / 2, Size, 3) - 0.5f;
            c *= 1f + stipple * 0.22f;
            c.a = 1;
            return c;
        }

        // Subsoil: clay to sand, with odd lumps of pale spoil.
        static Color Earth(int x, int y) {
            Color sand = new Color(0.44f, 0.36f, 0.26f), clay = new Color(0.34f, 0.27f, 0.19f), spoil = new Color(0.58f, 0.56f, 0.52f);
            float n = Fbm(x, y, 8, 4, 31);
            Color c = Color.Lerp(clay, sand, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, n)));
            // Tested on 2x2-pixel blocks with period 256, half of Size, so the lumps still tile;
            // only blocks hashing above 0.965 get one.
            if (Hash(x / 2, y / 2, 256, 33) > 0.965f) c = Color.Lerp(c, spoil, 0.7f); // a lump of tipped spoil
            c *= 1f + (Hash(x, y, Size, 35) - 0.5f) * 0.14f;
            // Coarse noise in the alpha channel.
            c.a = Fbm(x, y, 2, 3, 37);
            return c;
        }

        // Pale grit with patches of dirt.
        static Color Gravel(int x, int y) {
            Color stone = new Color(0.55f, 0.53f, 0.49f), bright = new Color(0.62f, 0.58f, 0.5f), dirt = new Color(0.30f, 0.29f, 0.27f);
            // Two coarse noise layers blended 60/40 decide where dirt shows through; below 0.3 the
            // pixel is pure dirt.
            float big = Value(x, y, 64, 51) * 0.6f + Value(x, y, 128, 53) * 0.4f;
            Color c = Color.Lerp(stone, bright, Value(x, y, 32, 55));
            c = Color.Lerp(dirt, c, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.5f, big)));
            c *= 1f + (Hash(x, y, Size, 57) - 0.5f) * 0.25f;
            c.a = 1;
            return c;
        }

        // A ploughed field: furrows running the length of the texture, soil colour between them,
        // with grazed green on some of the crests.
        static Color Field(int x, int y) {
            Color soil = new Color(0.36f, 0.27f, 0.18f), crest = new Color(0.48f, 0.38f, 0.26f);
            Color grazed = new Color(0.42f, 0.50f, 0.25f);
            // Sixteen whole sine cycles over the texture height, so the furrows wrap; the period-4
            // noise bends each one by up to ±0.15 of a cycle.
            float furrows = 0.5f + 0.5f * Mathf.Sin((y / (float)Size * 16f + (Value(x, y, 4, 61) - 0.5f) * 0.3f) * Mathf.PI * 2f);
            Color c = Color.Lerp(soil, crest, furrows);
            // The green is weighted by the furrow value, so it gathers on crests and never reaches
            // the troughs.
            c = Color.Lerp(c, grazed, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.8f, Value(x, y, 16, 63) * furrows)) * 0.6f);
            c *= 1f + (Hash(x, y, Size, 65) - 0.5f) * 0.15f;
            c.a = 1;
            return c;
        }

        // Rock in bands that run along the texture, with dark joints and patches of moss.
        static Color Rock(int x, int y) {
            Color stone = new Color(0.44f, 0.42f, 0.39f), dark = new Color(0.27f, 0.26f, 0.25f), moss = new Color(0.40f, 0.43f, 0.31f);
            float warp = Fbm(x, y, 4, 3, 41);
            // Seven bands over the height, bent by low-frequency noise.
            float band = Mathf.Sin((y / (float)Size * 7 + warp * 1.6f) * Mathf.PI * 2f);
            Color c = Color.Lerp(dark, stone, 0.55f + 0.3f * band + (Fbm(x, y, 16, 3, 43) - 0.5f) * 0.5f);
            // Joints sit near each band's peak and trough (|band| > 0.97) and are broken into
            // 8-pixel-wide runs by the hash, so they appear as dashed dark lines.
            if (Mathf.Abs(band) > 0.97f && Hash(x / 8, y, 64, 45) > 0.4f) c = Color.Lerp(c, dark * 0.7f, 0.6f); // joints in the bedding
            c = Color.Lerp(c, moss, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.68f, 0.8f, Fbm(x, y, 8, 3, 47))) * 0.5f);
            c *= 1f + (Hash(x, y, Size, 49) - 0.5f) * 0.12f;
            c.a = 1;
            return c;
        }
    }
}
