/*
 * Turns each road crossing in the geometry into flat planks, St Andrew's crosses and posts, merged
 * into a few shared meshes, plus one swinging barrier per side of the road. ApplyFrame decides for
 * each crossing whether it is closed: from the barrier addresses the frame reports down or, for
 * crossings without a positive address, from vehicle ends near its track points. Animate then
 * swings every barrier towards down or up at a fixed rate. Build must run first; ApplyFrame only
 * sets the closed flags, and barriers move only when Animate is called with elapsed time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    public class LevelCrossings
    {
        /// <summary>
        /// Horizontal distance within which a vehicle end closes a crossing that has no address.
        /// </summary>
        private const float Near = 0.45f;
        /// <summary>
        /// Barrier swing rate in degrees per second; a full 85 degree swing takes about 2.8 s.
        /// </summary>
        private const float Speed = 30f;
        private readonly List<Crossing> crossings = new List<Crossing>();

        private class Barrier
        {
            public Transform pivot;
            public Quaternion rest;
            /// <summary>
            /// 85 is up and 0 is down, so a new barrier starts up.
            /// </summary>
            public float angle = 85f;
        }

        private class Crossing
        {
            public bool closed;
            /// <summary>
            /// A positive address means the frame's barriers_down list controls the crossing; zero
            /// or less means proximity to vehicles decides.
            /// </summary>
            public int address;
            /// <summary>
            /// Ground points where each track crosses the road, tested against vehicle ends.
            /// </summary>
            public readonly List<Vector3> tracks = new List<Vector3>();
            public readonly List<Barrier> barriers = new List<Barrier>();
        }

        public void Build(Geometry g, GameObject root)
        {
            crossings.Clear();
            if (g.roads == null) return;
            var planks = new MeshBuilder();
            var red = new MeshBuilder();
            var white = new MeshBuilder();
            var posts = new MeshBuilder();
            var railMat = Materials.Lit(new Color(0.75f, 0.10f, 0.08f));
            var boomWhite = Materials.Lit(new Color(0.92f, 0.92f, 0.90f));
            var holder = new GameObject("Level crossings");
            holder.transform.SetParent(root.transform, false);
            foreach (var road in g.roads)
            {
                if (road.crossings == null) continue;
                // width_mm in metres, e.g. 40 mm gives 0.04.
                float w = (float)road.width_mm / 1000f;
                foreach (var cg in road.crossings)
                {
                    // Only crossings with exactly two sides are built, one cross and one barrier
                    // per side.
                    if (cg.tracks == null || cg.sides == null || cg.sides.Count != 2) continue;
                    var c = new Crossing { address = road.barrier_address };
                    // The second side's heading stands for the road's direction when the planks
                    // are sized for skew.
                    var road1 = Dir(cg.sides[1].heading);
                    foreach (var t in cg.tracks)
                    {
                        var foot = Coords.ToUnity(t.pos);
                        c.tracks.Add(foot);
                        Planks(planks, foot, Dir(t.heading), road1, w);
                    }
                    foreach (var side in cg.sides)
                    {
                        var foot = Coords.ToUnity(side.pos);
                        var face = -Dir(side.heading);
                        var aside = Vector3.Cross(Vector3.up, face);
                        // The pole stands half the road width plus 6 mm to one side of the side
                        // point.
                        var pole = foot + aside * (w / 2 + 0.006f);
                        StAndrewsCross(red, white, posts, pole, face);
                        // The barrier's foot is 6 mm back along face and 4 mm further aside from
                        // the cross's pole, so its mast stands beside the cross's post.
                        c.barriers.Add(BarrierAt(holder, pole - face * 0.006f + aside * 0.004f,
                            face, aside, w, railMat, boomWhite));
                    }
                    crossings.Add(c);
                }
            }
            if (planks.vertices.Count > 0) Add(holder, "Planks", planks,
                Materials.Lit(new Color(0.40f, 0.31f, 0.22f)));
            // StAndrewsCross always fills red, white and posts together, so a non-empty red stands
            // for all three.
            if (red.vertices.Count > 0)
            {
                Add(holder, "Crosses red", red, railMat);
                Add(holder, "Crosses white", white, boomWhite);
                Add(holder, "Posts", posts, Materials.Lit(new Color(0.55f, 0.55f, 0.55f)));
            }
        }

        public void ApplyFrame(Frame f)
        {
            if (crossings.Count == 0) return;
            var wheel = new List<Vector3>();
            foreach (var t in f.trains)
                foreach (var v in t.vehicles)
                {
                    if (v.front != null) wheel.Add(Coords.ToUnity(v.front));
                    if (v.rear != null) wheel.Add(Coords.ToUnity(v.rear));
                }
            foreach (var c in crossings)
            {
                // The flag is recomputed from scratch each frame; nothing carries over.
                c.closed = false;
                if (c.address > 0)
                    c.closed = f.barriers_down != null && f.barriers_down.Contains(c.address);
                else
                    foreach (var foot in wheel)
                        foreach (var rail in c.tracks)
                        {
                            // A vehicle end 0.3 away on the ground and 10 mm up closes the
                            // crossing; the same end 50 mm up, on a bridge, does not.
                            var d = foot - rail;
                            // a level crossing lies flat: a vehicle on a nearby ramp or
                            // bridge passes above or below the rails, never through them
                            if (Mathf.Abs(d.y) < 0.030f &&
                                new Vector2(d.x, d.z).magnitude < Near) c.closed = true;
                        }
            }
        }

        public void Animate(float dt)
        {
            foreach (var c in crossings)
                foreach (var b in c.barriers)
                {
                    // MoveTowards never overshoots; at 60 fps, dt of about 0.0167 moves 0.5
                    // degrees per frame.
                    b.angle = Mathf.MoveTowards(b.angle, c.closed ? 0 : 85, Speed * dt);
                    b.pivot.localRotation = b.rest * Quaternion.Euler(0, 0, b.angle);
                }
        }

        // a heading in degrees as a direction on the ground plane
        static Vector3 Dir(double heading)
        {
            // 0 degrees maps to +x and 90 degrees to -z.
            float h = (float)(heading * System.Math.PI / 180d);
            return new Vector3(Mathf.Cos(h), 0, -Mathf.Sin(h));
        }

        // Planks run along the track, spanning the road's width, widened where
        // the road crosses the track at a skew.
        static void Planks(MeshBuilder mb, Vector3 at, Vector3 along, Vector3 road, float width)
        {
            var across = Vector3.Cross(Vector3.up, along);
            // For unit vectors the y of the cross product is the sine of the angle between track
            // and road: 1 when square, 0.5 at 30 degrees.
            float skew = Mathf.Abs(Vector3.Cross(along, road).y);
            // Span is width over that sine, with the sine floored at 0.3 and the span capped at
            // three widths, plus 6 mm; for a 0.04 road, square gives 0.046, 30 degrees gives
            // 0.086, and any sine below 1/3 hits the cap at 0.126.
            float span = Mathf.Min(width / Mathf.Max(skew, 0.3f), width * 3) + 0.006f;
            // The planks are 1.2 mm thick with their top 2.45 mm above the track point.
            float lo = at.y + 0.00245f - 0.00120f;
            // Each pair is an offset across the track and a plank width: four 3.1 mm planks within
            // 4.9 mm of the centre and two 5.2 mm ones at 12.2 mm.
            var bars = new[] { (-0.0049f, 0.0031f), (-0.00165f, 0.0031f), (0.00165f, 0.0031f),
                               (0.0049f, 0.0031f), (-0.0122f, 0.0052f), (0.0122f, 0.0052f) };
            foreach (var b in bars)
            {
                var o = new Vector3(at.x, lo, at.z) + across * b.Item1;
                Box(mb, o - along * (span / 2) - across * (b.Item2 / 2), along * span,
                    across * b.Item2, Vector3.up * 0.00120f);
            }
        }

        // A square post of side s and height h standing at foot, facing face.
        static void Post(MeshBuilder mb, Vector3 foot, Vector3 face, float s, float h)
        {
            var aside = Vector3.Cross(Vector3.up, face);
            // The box is centred on foot horizontally and rises h from it.
            Box(mb, foot - aside * (s / 2) - face * (s / 2), aside * s, face * s, Vector3.up * h);
        }

        // The cross stands on a post at foot, facing away from towards: two red
        // bars at plus and minus 40 degrees, each with a narrower white stripe on top.
        static void StAndrewsCross(MeshBuilder red, MeshBuilder white, MeshBuilder posts,
            Vector3 foot, Vector3 towards)
        {
            var face = -towards;
            Post(posts, foot, face, 0.0011f, 0.030f);
            // The centre of the cross is 24.375 mm up the 30 mm post and 0.8 mm in front of it.
            var c = foot + Vector3.up * 0.024375f + face * 0.0008f;
            foreach (float sweep in new[] { 40f, -40f })
            {
                // u is the vertical tilted 40 degrees either way within the face plane; each bar
                // is 12.5 mm long, centred on c.
                var u = Quaternion.AngleAxis(sweep, face) * Vector3.up;
                var fwd = Vector3.Cross(face, u).normalized;
                Strip(red, c - u * 0.00625f, u, fwd, 0.0125f, 0.0022f, face * 0.0004f);
                // White strips are half as wide and raised 0.55 mm against the red's 0.4 mm, so
                // they lie in front of the red.
                Strip(white, c - u * 0.00625f, u, fwd, 0.0125f, 0.0011f, face * 0.00055f);
            }
        }

        // Raise/lower swings a boom, alternating red and white along its length.
        static Barrier BarrierAt(GameObject parent, Vector3 foot, Vector3 towards, Vector3 right,
            float width, Material red, Material white)
        {
            var go = new GameObject("Barrier");
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = foot;
            var mb = new MeshBuilder();
            Post(mb, Vector3.zero, -towards, 0.0016f, 0.011f);
            Add(go, "mast", mb, Materials.Lit(new Color(0.30f, 0.30f, 0.30f)));
            var pivot = new GameObject("pivot").transform;
            pivot.SetParent(go.transform, false);
            pivot.localPosition = Vector3.up * 0.011f;
            // rest turns local x, along which the boom is built, away from the pole and back
            // across the road; angle 0 about local z leaves the boom flat.
            var b = new Barrier { pivot = pivot, rest = Quaternion.LookRotation(Vector3.Cross(-right, Vector3.up), Vector3.up) };
            var mr = new MeshBuilder();
            var mw = new MeshBuilder();
            float len = width + 0.006f;
            // About one stripe per 6 mm, at least three: a 0.04 road gives len 0.046 and n = 8
            // stripes of 5.75 mm, with the even ones red.
            int n = Mathf.Max(3, Mathf.RoundToInt(len / 0.006f));
            for (var i = 0; i < n; i++)
            {
                float x0 = len * i / n, x1 = len * (i + 1) / n;
                // Each stripe is 1.2 mm square in section and centred on the pivot's axis.
                Box(i % 2 == 0 ? mr : mw, new Vector3(x0, -0.0006f, -0.0006f),
                    Vector3.right * (x1 - x0), Vector3.up * 0.0012f, Vector3.forward * 0.0012f);
            }
            Add(pivot.gameObject, "boom red", mr, red);
            Add(pivot.gameObject, "boom white", mw, white);
            // Applied once here so the boom shows raised before the first Animate.
            pivot.localRotation = b.rest * Quaternion.Euler(0, 0, b.angle);
            return b;
        }

        // A flat strip from `start` along dir, w wide across, raised by lift.
        static void Strip(MeshBuilder mb, Vector3 start, Vector3 dir, Vector3 across,
            float len, float w, Vector3 lift)
        {
            var a = start - across * (w / 2) + lift;
            Quad(mb, a, a + dir * len, a + dir * len + across * w, a + across * w);
        }

        static void Box(MeshBuilder mb, Vector3 o, Vector3 x, Vector3 y, Vector3 z)
        {
            // Six faces of the parallelepiped with corner o and edges x, y and z.
            Quad(mb, o, o + x, o + x + y, o + y);
            Quad(mb, o + z, o + x + z, o + x + y + z, o + y + z);
            Quad(mb, o, o + x, o + x + z, o + z);
            Quad(mb, o + y, o + x + y, o + x + y + z, o + y + z);
            Quad(mb, o, o + y, o + y + z, o + z);
            Quad(mb, o + x, o + x + y, o + x + y + z, o + x + z);
        }

        static void Quad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = mb.vertices.Count;
            // Each corner is added twice, the second copy wound the other way, so every face shows
            // from both sides whatever the corner order; a Box therefore costs 48 vertices.
            mb.vertices.AddRange(new[] { a, b, c, d, a, b, c, d });
            mb.triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3,
                i + 4, i + 6, i + 5, i + 4, i + 7, i + 6 });
        }

        static void Add(GameObject parent, string name, MeshBuilder mb, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            // Everything in one builder becomes one mesh and one renderer, e.g. the planks of
            // every crossing.
            go.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }
}
