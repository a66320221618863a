/*
 * Generates tiling masonry textures, caches them, and builds materials that dress walls in them.
 * Material looks up a style's parameters through For and makes that style's texture once through
 * Make. It then scales tile size and relief by the model scale. Make samples a pattern function at
 * every pixel, in real metres across one tile, and each pattern returns a colour whose alpha is a
 * relief height. The helpers wrap their cell indices, so every texture repeats without a seam.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace TrainArchitect
{
    public static class MasonryLook
    {
        const int Size = 512;
        /// <summary>
        /// Textures by style string, with null stored under the empty string; each unrecognised
        /// string gets its own rubble texture.
        /// </summary>
        static readonly Dictionary<string, Texture2D> made = new Dictionary<string, Texture2D>();

        class Style
        {
            public Vector2 real;            // metres one texture tile covers
            public float depth;             // relief height, metres
            public Color? joint;            // a joint line's own colour
            public float smoothness;        // stone surface sheen
            /// <summary>
            /// Maps a point (u, v) in metres within the tile, plus the tile size, to a colour with
            /// relief height in alpha.
            /// </summary>
            public Func<float, float, Vector2, Color> pixel;
        }

        static Style For(string style)
        {
            switch (style)
            {
                case "brick": return new Style { real = new Vector2(1f, 0.975f), depth = 0.030f,
                    joint = new Color(0.66f, 0.64f, 0.6f), smoothness = 0.10f, pixel = Brick };
                case "ashlar": return new Style { real = new Vector2(3.2f, 3.2f), depth = 0.05f,
                    joint = new Color(0.50f, 0.49f, 0.46f), smoothness = 0.10f, pixel = Ashlar };
                case "concrete": return new Style { real = new Vector2(3f, 3f), depth = 0.015f,
                    joint = null, smoothness = 0.15f, pixel = Concrete };
                case "rock": return new Style { real = new Vector2(4f, 4f), depth = 0.25f,
                    joint = null, smoothness = 0.08f, pixel = Rock };
                default: return new Style { real = new Vector2(3f, 3f), depth = 0.07f,
                    joint = new Color(0.42f, 0.41f, 0.38f), smoothness = 0.08f, pixel = Rubble };
            }
        }

        // A material dressed as the given masonry, tinted by the caller's weathering
        // colour. `scale` is the model scale: the texture's true size, so the wall
        // looks built rather than printed.
        public static Material Material(string style, Color colour, double scale)
        {
            var shader = Resources.Load<Shader>("Shaders/Masonry");
            // Callers get null rather than a material when the shader is missing or cannot run
            // here.
            if (shader == null || !shader.isSupported) return null;
            var s = For(style);
            Texture2D tex;
            if (!made.TryGetValue(style ?? "", out tex)) made[style ?? ""] = tex = Make(style, s);
            // A scale of 1 or less falls back to 87.
            float metres = (float)(scale > 1 ? scale : 87);
            var m = new Material(shader) { name = "masonry " + style };
            m.SetTexture("_Stones", tex);
            m.SetColor("_Tint", colour);
            // Concrete and rock have no joint colour of their own, so their joints take the tint.
            m.SetColor("_Joint", s.joint ?? colour);
            // Tiling is the tile's real size over the scale: a 1 m brick tile at 87 gives 1 / 87,
            // about 0.0115.
            m.SetVector("_Tile", new Vector4(s.real.x / metres, s.real.y / metres, 0f, 0f));
            // Relief shrinks the same way: brick's 0.03 m at 87 is about 0.00034.
            m.SetFloat("_Relief", s.depth / metres);
            m.SetFloat("_Smoothness", s.smoothness);
            return m;
        }

        static Texture2D Make(string style, Style s)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
                { name = "masonry " + style, wrapMode = TextureWrapMode.Repeat, anisoLevel = 8 };
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Sampling at pixel centres keeps u between 0 and just under real.x; pixel 0
                    // of the 1 m brick tile sits at about 0.001 m.
                    float u = (x + .5f) / Size * s.real.x, v = (y + .5f) / Size * s.real.y;
                    px[y * Size + x] = s.pixel(u, v, s.real);
                }
            tex.SetPixels(px);
            // Builds the mipmaps from the pixels, then drops the CPU copy, so the texture can no
            // longer be read or rewritten.
            tex.Apply(true, true);
            return tex;
        }

        // --- the patterns -------------------------------------------------------------

        // Courses of one size, every other course set half a brick out. Each brick takes
        // its own tone from a 4 x 12 repeat, plus a little noise.
        static Color Brick(float u, float v, Vector2 real)
        {
            // Courses are 0.08125 m high and bricks 0.25 m long, so the 1 x 0.975 m tile holds
            // exactly 4 bricks by 12 courses. That is why the ids below wrap at 4 and 12.
            int row = Mathf.FloorToInt(v / 0.08125f);
            float u2 = u + (row % 2 == 1 ? 0.125f : 0f);
            int col = Mathf.FloorToInt(u2 / 0.25f);
            // edgeU and edgeV are each the distance in metres to the nearest joint in that
            // direction, and their minimum is the distance to the mortar.
            float edgeU = Mathf.Min(Frac(u2 / 0.25f), 1f - Frac(u2 / 0.25f)) * 0.25f;
            float edgeV = Mathf.Min(Frac(v / 0.08125f), 1f - Frac(v / 0.08125f)) * 0.08125f;
            float edge = Mathf.Min(edgeU, edgeV);
            int id = Wrap(col, 4) + 4 * Wrap(row, 12);
            float tone = Mathf.Lerp(0.40f, 0.60f, Hash(id, 1)) + 0.05f * (Fine(u, v, real, 7) - 0.5f);
            if (Hash(id, 2) > 0.88f) tone *= 0.72f;         // the occasional burnt brick
            float warmth = (Hash(id, 3) - 0.5f) * 0.06f;
            // Stone mask: 0 within 3 mm of a joint, rising smoothly to 1 at 8 mm.
            float stone = Step(0.003f, 0.008f, edge);
            tone = Mortar(tone, stone, u, v, real);
            // Warmth shifts only the brick face. Alpha is 0 in the mortar and 0.85 to 1 on a full
            // face.
            return new Color(tone + warmth * stone, tone, tone - warmth * stone,
                Mathf.Lerp(0f, 0.85f + 0.15f * Fine(u, v, real, 9), stone));
        }

        // Courses of differing height, each subdivided into blocks of differing width.
        static Color Ashlar(float u, float v, Vector2 real)
        {
            // Course height is an eighth of the tile: 0.4 m on the 3.2 m ashlar tile.
            float step = real.y / 8f;
            int course = Mathf.FloorToInt(v / step);
            // Each course has 3 to 5 blocks. Their widths are weighted 0.5 to 1.5 and divided by
            // total, so together they fill one tile width exactly.
            int blocks = 3 + Mathf.FloorToInt(Hash(course, 11) * 3f);
            float total = 0f;
            for (int k = 0; k < blocks; k++) total += 0.5f + Hash(course * 7 + k, 12);
            float offset = Hash(course, 13) * real.x;       // no two courses line up
            // Repeat wraps the shifted position back into the tile, so each course still tiles
            // across u.
            float pos = Repeat(u + offset, real.x), acc = 0f, before = 0f, after = 0f;
            int block = 0;
            for (int k = 0; k < blocks; k++)
            {
                float w = (0.5f + Hash(course * 7 + k, 12)) / total * real.x;
                // The last block takes any position left over from rounding. before and after are
                // its distances to its left and right joints.
                if (pos < acc + w || k == blocks - 1) { block = k; before = pos - acc; after = acc + w - pos; break; }
                acc += w;
            }
            float edgeV = Mathf.Min(Frac(v / step), 1f - Frac(v / step)) * step;
            float edge = Mathf.Min(Mathf.Min(before, after), edgeV);
            // Course times 7 plus block keeps ids distinct, because a course holds at most 5
            // blocks.
            int id = course * 7 + block;
            float tone = Mathf.Lerp(0.45f, 0.56f, Hash(id, 14)) + 0.08f * (Fine(u, v, real, 5) - 0.5f);
            float warmth = (Hash(id, 15) - 0.5f) * 0.025f;
            // Each block stands proud of its joint, its margin a little lower than its face.
            float height = Step(0.006f, 0.020f, edge) * (0.8f + 0.2f * Step(0.020f, 0.06f, edge))
                         * (0.9f + 0.1f * Fine(u, v, real, 13));
            tone = Mortar(tone, Step(0.006f, 0.020f, edge), u, v, real);
            return new Color(tone + warmth, tone, tone - warmth, height);
        }

        // No courses, no alignment: irregular stones whose joint follows their own edge.
        static Color Rubble(float u, float v, Vector2 real)
        {
            // Cells are 0.375 m wide and 0.25 m high on the 3 m tile, 8 across and 12 up, and each
            // cell holds one stone's seed point.
            float spacing = real.x / 8f, climb = real.y / 12f;
            float cu = u / spacing, cv = v / climb;
            int cell0 = Mathf.FloorToInt(cu), row = Mathf.FloorToInt(cv);
            float best = float.MaxValue, second = float.MaxValue;
            int id = 0;
            // Finds the nearest and second-nearest seed over a 5 x 5 block of cells. The block is
            // wide enough for jittered seeds and for odd rows shifted half a cell.
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    int cx = cell0 + dx, cy = row + dy;
                    int h = Wrap(cx, 8) + Wrap(cy, 12) * 8;
                    // Seeds sit 0.1 to 0.9 of a cell across and 0.25 to 0.75 up, in cell units,
                    // and distances are then taken in metres.
                    float px = cx + 0.1f + 0.8f * Hash(h, 21) + ((cy & 1) == 1 ? 0.5f : 0f);
                    float pv = cy + 0.25f + 0.5f * Hash(h, 22);
                    float du = (cu - px) * spacing, dv = (cv - pv) * climb;
                    float d = Mathf.Sqrt(du * du + dv * dv);
                    if (d < best) { second = best; best = d; id = h; }
                    else if (d < second) second = d;
                }
            // Half the gap between the two nearest distances approximates the distance to the
            // joint between those stones, and it is 0 on the joint itself.
            float edge = (second - best) / 2f;
            float tone = Mathf.Lerp(0.36f, 0.62f, Hash(id, 23)) + 0.10f * (Fine(u, v, real, 6) - 0.5f);
            float warmth = (Hash(id, 24) - 0.5f) * 0.10f;
            // Domed, and sagging toward the joint.
            float domed = 1f - 0.35f * Mathf.Clamp01(best / 0.25f);
            float height = Step(0.008f, 0.030f, edge) * domed * (0.85f + 0.15f * Fine(u, v, real, 11));
            tone = Mortar(tone, Step(0.008f, 0.030f, edge), u, v, real);
            return new Color(tone + warmth, tone, tone - warmth * 0.6f, height);
        }

        // Poured concrete: large, soft mottling, and the faint horizontal seam where one
        // pour ended and the next began.
        static Color Concrete(float u, float v, Vector2 real)
        {
            // Pours are bands 0.15 m high, 20 to the 3 m tile, which is why their tone hash wraps
            // at 20.
            int pour = Mathf.FloorToInt(v / 0.15f);
            float seam = Mathf.Min(Frac(v / 0.15f), 1f - Frac(v / 0.15f)) * 0.15f;
            float colour = Noise(u, v, real, 40, 2, 31);
            float pourTone = 0.50f + 0.035f * (Hash(Wrap(pour, 20), 32) - 0.5f);
            float tone = pourTone + 0.030f * (colour - 0.5f);
            float cracks = Noise(u, v, real, 24, 1, 33);
            float opening = tone * (1f - 0.08f * Step(0.55f, 0.85f, cracks));
            float air = Noise(u, v, real, 160, 160, 34) > 0.9f ? 0.82f : 1f;   // a blown bubble
            float relief = opening * air;
            // The seam stands a little below the rest of the pour.
            float height = 0.7f + 0.2f * Step(0f, 0.004f, seam) + 0.1f * colour;
            return new Color(relief, relief, relief * 1.01f, height * (air < 1 ? 0.85f : 1f));
        }

        // An unworked outcrop. The one style whose relief is noise too.
        static Color Rock(float u, float v, Vector2 real)
        {
            float mass = Noise(u, v, real, 3, 8, 41) * 0.5f + Noise(u, v, real, 6, 16, 42) * 0.3f
                       + Noise(u, v, real, 24, 32, 43) * 0.2f;
            float strata = Mathf.Sin((v / real.y * 14f + mass * 3f) * Mathf.PI * 2f) * 0.5f + 0.5f;
            float fracture = Mathf.Abs(Noise(u, v, real, 8, 4, 44) - 0.5f);
            // Near 0 within 0.02 of where the fracture noise crosses 0.5, and 1 elsewhere. These
            // rifts darken the tone to 0.82 and lower the height to 0.75.
            float rift = Step(0f, 0.02f, fracture);
            float tone = (0.38f + 0.22f * mass + 0.06f * strata) * Mathf.Lerp(0.82f, 1f, rift);
            float warmth = (Noise(u, v, real, 2, 2, 45) - 0.5f) * 0.08f;
            float height = Mathf.Clamp01(0.35f + 0.5f * mass + 0.15f * strata) * Mathf.Lerp(0.75f, 1f, rift);
            return new Color(tone + warmth, tone, tone - warmth, height);
        }

        // --- the stencil --------------------------------------------------------------

        // Mortar where the stone ends, its colour lightly mottled.
        static float Mortar(float tone, float stone, float u, float v, Vector2 real)
        {
            float grout = 0.47f + 0.06f * Fine(u, v, real, 17);
            return Mathf.Lerp(grout, tone, stone);
        }

        static float Fine(float u, float v, Vector2 real, int seed)
        {
            return Noise(u, v, real, 96, 96, seed);
        }

        // Value noise that tiles: px by py cells across one tile.
        static float Noise(float u, float v, Vector2 real, int px, int py, int seed)
        {
            float x = u / real.x * px, y = v / real.y * py;
            int cx = Mathf.FloorToInt(x), cy = Mathf.FloorToInt(y);
            float fx = x - cx, fy = y - cy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // Corner indices wrap, so the last cell blends back into cell 0 and the noise tiles.
            // No call here uses more than 160 cells, so multiplying the row by 977 keeps every
            // corner id distinct.
            float a = Hash(Wrap(cx, px) + Wrap(cy, py) * 977, seed);
            float b = Hash(Wrap(cx + 1, px) + Wrap(cy, py) * 977, seed);
            float c = Hash(Wrap(cx, px) + Wrap(cy + 1, py) * 977, seed);
            float d = Hash(Wrap(cx + 1, px) + Wrap(cy + 1, py) * 977, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        static float Step(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        static float Frac(float x) { return x - Mathf.Floor(x); }

        static float Repeat(float x, float n) { return x - Mathf.Floor(x / n) * n; }

        /// <summary>
        /// Modulo that never goes negative: Wrap(-1, 4) is 3.
        /// </summary>
        static int Wrap(int i, int n) { return (i % n + n) % n; }

        static float Hash(int id, int seed)
        {
            // Mixes id and seed into one integer and scales its low 16 bits into 0 to 1. Different
            // seeds on the same id give separate values for tone, burn and warmth.
            int h = id * 374761393 ^ seed * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((h ^ (int)((uint)h >> 16)) & 65535) / 65535f;
        }
    }
}
