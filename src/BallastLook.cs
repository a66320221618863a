/*
 * Builds, on first use, a seamless 512-pixel tile of ballast stones as a cellular pattern and
 * gives it to each new material made from the Ballast shader. Every pixel finds the nearest and
 * second-nearest jittered stone centre among its 3×3 neighbouring cells. The gap between those two
 * distances outlines each stone in shadow, and hashes of the nearest stone's id set its shade and
 * tint. The tile is kept in a static field, so all materials share one texture.
 */
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// Ballast the way it is seen: a shader that draws it from one tile of stones,
    /// made here once and shared by every material asked for.
    /// </summary>
    public static class BallastLook
    {
        /// <summary>
        /// Each stone cell is 512 / 40 = 12.8 pixels wide, so pixel x = 13 lands in cell 1 at fx ≈
        /// 1.016.
        /// </summary>
        private const int Size = 512, Cells = 40;
        private static Texture2D stones;

        public static Material Material()
        {
            Shader shader = Resources.Load<Shader>("Shaders/Ballast");
            if (shader == null || !shader.isSupported) return null; // the mesh's flat brown
            if (stones == null) stones = Make();

            // Each call makes a new material; only the stones texture is shared between them.
            Material m = new Material(shader) { name = "ballast", };
            m.SetTexture("_Stones", stones);
            m.SetFloat("_Scale", 50f);
            return m;
        }

        // One tile of stones, made once.
        private static Texture2D Make()
        {
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
            {
                name = "ballast stones", wrapMode = TextureWrapMode.Repeat, anisoLevel = 8,
            };
            Color[] px = new Color[Size * Size];
            float cellPx = Size / (float)Cells;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float fx = x / cellPx, fy = y / cellPx;
                    int cx = Mathf.FloorToInt(fx), cy = Mathf.FloorToInt(fy);
                    float d1 = float.MaxValue, d2 = float.MaxValue;
                    int owner = 0;
                    // the stone whose centre is nearest, and how near the next one is
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                        {
                            // Ids use wrapped indices, so cell 40 reuses the jitter of cell 0 and
                            // the tile repeats without a seam. Positions stay unwrapped, so
                            // distances are measured across the tile's edge.
                            int nx = cx + i, ny = cy + j;
                            int id = Wrap(nx) + Wrap(ny) * Cells;
                            // Each centre sits between 0.15 and 0.85 of the way across its cell.
                            float px_ = nx + 0.15f + 0.7f * Hash(id, 1);
                            float py = ny + 0.15f + 0.7f * Hash(id, 2);
                            float dd = (fx - px_) * (fx - px_) + (fy - py) * (fy - py);
                            if (dd < d1) { d2 = d1; d1 = dd; owner = id; }
                            else if (dd < d2) d2 = dd;
                        }
                    // a stone does not run into its neighbour
                    float gap = Mathf.Sqrt(d2) - Mathf.Sqrt(d1);
                    // Pixels where the two nearest centres are within 0.09 of a cell of being
                    // equally near blend towards the 0.2 shadow value.
                    float solid = Step(0f, 0.09f, gap);
                    // no two stones alike
                    float shade = Mathf.Lerp(0.42f, 0.64f, Hash(owner, 3));
                    // darker towards its edge, so each stone reads as rounded
                    float facing = 1f - 0.18f * Mathf.Clamp01(Mathf.Sqrt(d1) / 0.6f);
                    float v = Mathf.Lerp(0.2f, shade * facing, solid);   // the gap between them is all shadow
                    float hue = (Hash(owner, 4) - 0.5f) * 0.04f;          // a colder or warmer stone
                    px[x + y * Size] = new Color(v + hue, v, v - hue);
                }
            tex.SetPixels(px);
            tex.Apply(true, true);
            return tex;
        }

        private static float Step(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Works for negatives too: -1 becomes 39 and 40 becomes 0.
        /// </summary>
        private static int Wrap(int i) { return ((i % Cells) + Cells) % Cells; }

        private static float Hash(int id, int seed)
        {
            unchecked
            {
                // Mixes id and seed by multiplying and xor-shifting. The low 16 bits divided by
                // 65535 give a value from 0 to 1, the same every time for the same id and seed.
                int h = id * 374761393 ^ seed * 668265263;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFF) / 65535f;
            }
        }
    }
}
