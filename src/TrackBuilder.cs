/*
 * Builds a model-railway scene from a parsed Geometry and then keeps parts of it live. Build
 * converts file coordinates with Coords.ToUnity, collects most surfaces in MeshBuilders grouped by
 * look (bed colour, sleeper kind, wall style, road surface, tree kind), and turns each group into
 * one GameObject under a new layout root. Along the way it records what later calls need: edge
 * paths for BedTrack, Select, Pick and EdgeCentre; section, turnout and sensor objects for
 * ApplyFrame and SetSensor; and turntable pivots, cable directions, the water material and the
 * terrain grid for ApplyFrame, Animate and GroundAt. File sizes are millimetres and the scene
 * works in metres, so many values are divided by 1000. Build must run first: until then the lookup
 * tables are empty, so Select returns at once, Pick returns null, and ApplyFrame finds no sections
 * or turnouts to change.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// One instance holds one built layout: the lookup dictionaries, materials and roots set by
    /// Build are what ApplyFrame, Animate, Select, Pick and GroundAt work on later.
    /// </summary>
    public class TrackBuilder
    {
        /// <summary>
        /// Track gauge in metres; RailProfile and HeadProfile shift each rail by half of it, so the
        /// two rail centres end up 16.5mm apart, and TurntableBridge puts its rails at the same
        /// plus or minus 8.25mm.
        /// </summary>
        private const float Gauge = 0.0165f;
        private const float RailHeight = 0.0025f;   // 2.5mm
        /// <summary>
        /// Also used as a general small size: the catenary mast half-width, the truss diagonal beam
        /// width and the height of road markings.
        /// </summary>
        private const float RailWidth = 0.0012f;    // 1.2mm

        /// <summary>
        /// Static, so each Build replaces it for every instance; the moving blades created later in
        /// Build take it as their head material.
        /// </summary>
        internal static Material railHeadMat;
        /// <summary>
        /// Assigned in Build before the turnout blades are made, since every blade renderer is
        /// given this material as it is created.
        /// </summary>
        public Material railMat;
        /// <summary>
        /// Created fresh by each Build; the section overlays use it, and ApplyFrame only switches
        /// those overlays on and off.
        /// </summary>
        public Material occupiedMat;
        /// <summary>
        /// ApplyFrame hands the set and other leg materials to each TurnoutView, which picks one
        /// per leg from the frame's turnout position.
        /// </summary>
        public Material legSetMat;
        public Material legOtherMat;
        /// <summary>
        /// SetSensor swaps a sensor disc between these two; every disc starts with the off
        /// material.
        /// </summary>
        public Material sensorOnMat;
        public Material sensorOffMat;
        /// <summary>
        /// Pick uses this transform to turn local edge points into world points before projecting
        /// them; with no layout built it uses the local points as they are.
        /// </summary>
        Transform layoutRoot;
        /// <summary>
        /// Select destroys and rebuilds the children of this object; until Build creates it, Select
        /// does nothing.
        /// </summary>
        GameObject selectionRoot;
        Material selectionMat;
        /// <summary>
        /// Set by BuildCableCars; MoveCabins returns at once while it is null, so cabins only
        /// appear after a build.
        /// </summary>
        Transform cableRoot;
        /// <summary>
        /// Both textures are static and made once, then shared by every later build and instance.
        /// </summary>
        static Texture2D sky;
        static Texture2D ripples;
        /// <summary>
        /// Set only when the layout has water outlines; Animate scrolls its texture when waterMoves
        /// is true.
        /// </summary>
        Material waterMat;
        bool waterMoves;

        /// <summary>
        /// Cross-section of a solid bed in metres, x across the track and y up from the path: 44mm
        /// wide at the foot 5mm down, narrowing to 32mm at a top 0.8mm below the rail foot.
        /// </summary>
        static readonly Vector2[] BallastProfile = {
            new Vector2(-0.022f, -0.005f), new Vector2(-0.016f, -0.0008f),
            new Vector2( 0.016f, -0.0008f), new Vector2( 0.022f, -0.005f),
        };
        // Separate rail solids, so the two can carry different colours.
        internal static readonly Vector2[] OneRail = {
            new Vector2(-0.001f, 0f), new Vector2(-0.001f, 0.0003f),
            new Vector2(-0.0003f, 0.0005f), new Vector2(-0.0003f, 0.0018f),
            new Vector2(-0.0006f, 0.0019f), new Vector2(-0.0006f, 0.0025f),
            new Vector2( 0.0006f, 0.0025f), new Vector2( 0.0006f, 0.0019f),
            new Vector2( 0.0003f, 0.0018f), new Vector2( 0.0003f, 0.0005f),
            new Vector2( 0.001f, 0.0003f), new Vector2( 0.001f, 0f),
        };

        /// <summary>
        /// A thin strip 1mm wide and 0.05mm tall on top of the 1.2mm rail head, extruded into its
        /// own mesh so the running surface can have a different material and colour from the rail
        /// sides.
        /// </summary>
        internal static readonly Vector2[] OneHead = {
            new Vector2(-0.0005f, 0.0025f), new Vector2(-0.0005f, 0.00255f),
            new Vector2( 0.0005f, 0.00255f), new Vector2( 0.0005f, 0.0025f),
        };

        /// <summary>
        /// A flat ribbon 28mm wide, 0.5mm above the path, with no thickness; the occupied-section
        /// overlays are built from it.
        /// </summary>
        static readonly Vector2[] SectionProfile = {
            new Vector2(-0.014f, 0.0005f), new Vector2(0.014f, 0.0005f),
        };

        /// <summary>
        /// Static, so the setting applies to every instance; ApplyFrame reads it on each frame, so
        /// a change shows on the next frame.
        /// </summary>
        public static bool showOccupied = true;

        /// <summary>
        /// Slightly wider and lower than the solid bed (48mm base, 35mm top, 1.1mm below the
        /// rails), so loose ballast sits around the sleepers.
        /// </summary>
        static readonly Vector2[] LooseBallast = {
            new Vector2(-0.024f, -0.0055f), new Vector2(-0.0175f, -0.0011f),
            new Vector2( 0.0175f, -0.0011f), new Vector2( 0.024f, -0.0055f),
        };

        /// <summary>
        /// A U-shaped trough: 2mm walls rising to 1mm below the rails, a floor 5mm down and a base
        /// 10mm down, 46mm wide overall.
        /// </summary>
        static readonly Vector2[] RampProfile = {
            new Vector2(-0.023f, -0.010f), new Vector2(-0.023f, -0.001f),
            new Vector2(-0.021f, -0.001f), new Vector2(-0.021f, -0.005f),
            new Vector2( 0.021f, -0.005f), new Vector2( 0.021f, -0.001f),
            new Vector2( 0.023f, -0.001f), new Vector2( 0.023f, -0.010f),
        };

        /// <summary>
        /// A plain steel slab 48mm wide from 10mm to 5mm below the path; the web girders and truss
        /// or arch parts are added around it.
        /// </summary>
        static readonly Vector2[] SteelDeck = {
            new Vector2(-0.024f, -0.010f), new Vector2(-0.024f, -0.005f),
            new Vector2( 0.024f, -0.005f), new Vector2( 0.024f, -0.010f),
        };
        /// <summary>
        /// A box 4mm to 9mm above the path and 48mm wide, so the selection highlight floats clearly
        /// above the 2.55mm rail tops.
        /// </summary>
        static readonly Vector2[] SelectionProfile = {
            new Vector2(-0.024f, 0.004f), new Vector2(-0.024f, 0.009f),
            new Vector2( 0.024f, 0.009f), new Vector2( 0.024f, 0.004f),
        };

        /// <summary>
        /// side is -1 for the left rail and +1 for the right; the whole rail profile moves by
        /// 8.25mm to that side.
        /// </summary>
        static Vector2[] RailProfile(float side) => Shifted(OneRail, side * Gauge / 2f);

        static Vector2[] HeadProfile(float side) => Shifted(OneHead, side * Gauge / 2f);

        /// <summary>
        /// Returns a new array; the shared static profiles themselves are never changed.
        /// </summary>
        static Vector2[] Shifted(Vector2[] profile, float x) =>
            Array.ConvertAll(profile, p => new Vector2(p.x + x, p.y));

        /// <summary>
        /// Builds the whole layout under a new child of parent and returns that child. It first
        /// fills local MeshBuilders for beds, sleepers, rails and tunnels from the edges and
        /// turnouts, turns them into meshes, calls the other builders, and last creates the live
        /// objects (sections, turnout legs or blades, sensors, tables) whose lookup tables drive
        /// ApplyFrame and SetSensor. The edge loop must run before BuildTerrain, which lowers
        /// ground under edgePaths, and before the table loop, which reads edgePaths for the bridge
        /// length.
        /// </summary>
        public GameObject Build(Geometry g, Transform parent)
        {
            var root = new GameObject("Layout " + g.name);
            root.transform.SetParent(parent, false);
            layoutRoot = root.transform;

            // These materials are created on each call, so a second Build gives new materials
            // rather than sharing the old ones.
            occupiedMat = Materials.Lit(new Color(0.95f, 0.25f, 0.2f));
            legSetMat = Materials.Lit(new Color(1f, 0.85f, 0.1f));
            legOtherMat = Materials.Lit(new Color(0.35f, 0.35f, 0.35f));
            sensorOnMat = Materials.Lit(new Color(0.2f, 0.9f, 0.3f));
            sensorOffMat = Materials.Lit(new Color(0.15f, 0.3f, 0.6f));

            var loose = new MeshBuilder();       // loose ballast, coloured per point
            var sleepers = new Dictionary<string, MeshBuilder>();   // one mesh per sleeper kind
            BallastGeom bg = g.ballast;
            var railsMesh = new MeshBuilder();
            var railHeads = new MeshBuilder();
            // Solid beds grouped by the edge's own bed colour: the key is that colour's numbers
            // joined with commas, so edges with equal colours share one mesh and one material.
            var beds = new Dictionary<string, (Color colour, MeshBuilder mesh)>();
            var tunnelMesh = new MeshBuilder();
            // Built once from the file's tunnel size and reused for every tunnel path below.
            var tunnelProfile = TunnelProfile(g.tunnel_mm);
            var bridgeMesh = new MeshBuilder();
            var leftRail = RailProfile(-1f);
            var rightRail = RailProfile(1f);
            var leftHead = HeadProfile(-1f);
            var rightHead = HeadProfile(1f);

            // Empty or null sleeper kinds count as wood; each kind gets one builder, so all
            // sleepers of a kind become one mesh with one colour later on.
            MeshBuilder SleeperMesh(string kind)
            {
                kind = string.IsNullOrEmpty(kind) ? "wood" : kind;
                if (!sleepers.TryGetValue(kind, out MeshBuilder mb))
                    sleepers[kind] = mb = new MeshBuilder();
                return mb;
            }

            // Looks up a named bed colour in the ballast settings; when the name, the table or the
            // ballast block is missing, v stays null and a default grey is used, passed through
            // Shade like file colours.
            Color BedColour(string bed)
            {
                double[] v = null;
                bg?.colours?.TryGetValue(bed, out v);
                return Shade(v != null ? new Color((float)v[0], (float)v[1], (float)v[2])
                                       : new Color(0.56f, 0.55f, 0.53f));
            }

            (List<Color> side, List<Color> head) EdgeRailColours(int count, string look,
                                                                 double[][] sideRgb, double[][] headRgb)
            {
                // Colours are given per path point: a point past the end of the file's array, or
                // with no array at all, takes the look's colour. With five points and three side
                // colours, points 3 and 4 use the look colour.
                var (s, h) = RailColour(look, g);
                var sc = new List<Color>(count);
                var hc = new List<Color>(count);
                for (int i = 0; i < count; i++)
                {
                    sc.Add(sideRgb != null && i < sideRgb.Length ? Shade(Rgb(sideRgb[i])) : s);
                    hc.Add(headRgb != null && i < headRgb.Length ? Shade(Rgb(headRgb[i])) : h);
                }
                return (sc, hc);
            }

            // A null colour gets the empty key and a default brown; unlike the other file colours
            // here, this one is used as given, without Shade.
            MeshBuilder BedMesh(double[] rgb)
            {
                string key = rgb == null ? "" : string.Join(",", rgb);
                if (!beds.TryGetValue(key, out var entry))
                {
                    var c = rgb == null ? new Color(0.45f, 0.4f, 0.35f) : new Color((float)rgb[0], (float)rgb[1], (float)rgb[2]);
                    beds[key] = entry = (c, new MeshBuilder());
                }
                return entry.mesh;
            }

            // 28mm sleepers for solid beds unless the ballast block gives its own length; loose
            // beds use the edge's own length or 30mm below.
            float sleeperLength = (float)(bg != null && bg.own_sleeper_mm > 0 ? bg.own_sleeper_mm : 28.0) / 1000f;
            // Ids of edges that belong to a turnout drawn from rail geometry; those edges get a
            // bed but no sleepers or rails from the edge loop, because the turnout loop draws its
            // own.
            var insideTurnouts = new HashSet<string>();
            foreach (var tg in g.turnouts)
            {
                if (tg.rails == null || tg.rails.Count == 0) continue;     // no geometry in file
                foreach (var l in tg.legs) insideTurnouts.Add(l.edge);
            }

            // The deck is 4mm thick unless the file gives a thickness, which is read in mm and
            // turned into metres.
            var deckProfile = DeckProfile(g.bridge_deck_mm > 0 ? g.bridge_deck_mm * 0.001f : 0.004f);

            var tableMesh = new HashSet<string>();      // edges made by a turntable/traverser
            foreach (var tb in g.tables)
            {
                // Only tables with a centre count, so edges of a table with no centre still get a
                // bed and rails.
                if (tb.centre == null) continue;
                foreach (var p in tb.positions) tableMesh.Add(p.edge);
            }

            foreach (var e in g.edges)
            {
                var path = Coords.ToUnity(e.points);
                // The path is stored for every edge, even table and guide edges skipped below, so
                // Select, Pick, EdgeCentre and BedTrack see all of them.
                edgePaths[e.id] = path;
                // Table edges are drawn by the turntable bridge and guide edges get nothing here;
                // both still keep their stored path.
                if (tableMesh.Contains(e.id) || e.guide) continue;
                // An empty bed or "own" gives a solid bed; "none" gives no bed; any other name
                // gives loose ballast coloured by that name.
                if (string.IsNullOrEmpty(e.bed) || e.bed == "own")
                {
                    BedMesh(e.bed_rgb).Extrude(path, BallastProfile);
                    if (!insideTurnouts.Contains(e.id))
                        Sleepers(SleeperMesh(e.sleepers), path, sleeperLength, bg);
                }
                else if (e.bed != "none")
                {
                    // Loose ballast, coloured per point where the file gives colours.
                    var cols = new List<Color>(path.Count);
                    Color fb = BedColour(e.bed);
                    for (int i = 0; i < path.Count; i++)
                    {
                        // A per-point colour wins over the named bed colour; points past the end
                        // of ballast_rgb fall back to the named colour.
                        double[] c = e.ballast_rgb != null && i < e.ballast_rgb.Length ? e.ballast_rgb[i] : null;
                        cols.Add(c != null ? Shade(new Color((float)c[0], (float)c[1], (float)c[2])) : fb);
                    }
                    loose.Extrude(path, LooseBallast, cols);
                    if (!insideTurnouts.Contains(e.id))
                        Sleepers(SleeperMesh(e.sleepers), path,
                            (float)(e.sleeper_mm > 0 ? e.sleeper_mm : 30.0) / 1000f, bg);
                }
                // Rails only where drawn: turnout edges come from the rail solids below.
                if (!insideTurnouts.Contains(e.id))
                {
                    // Both rails share the same per-point colours; each rail is one extrusion into
                    // the common rail mesh, and each head into the common head mesh.
                    var (side, head) = EdgeRailColours(path.Count, e.rails, e.rail_side_rgb, e.rail_head_rgb);
                    railsMesh.Extrude(path, leftRail, side);
                    railsMesh.Extrude(path, rightRail, side);
                    railHeads.Extrude(path, leftHead, head);
                    railHeads.Extrude(path, rightHead, head);
                }
                if (e.tunnel)
                    tunnelMesh.Extrude(path, tunnelProfile);
                // Extra tunnel tubes along their own paths, independent of whether the edge itself
                // is marked as a tunnel.
                if (e.tunnel_paths != null)
                    foreach (var tp in e.tunnel_paths)
                        tunnelMesh.Extrude(Coords.ToUnity(tp), tunnelProfile);
                // A bridge with a support style gets its deck from BuildSupports instead, so only
                // unsupported bridges get the simple deck here.
                if (e.bridge && string.IsNullOrEmpty(e.support))
                    bridgeMesh.Extrude(path, deckProfile);
            }

            // Turnout rails come as separate solids, one path per rail, with per-point colours
            // like the edges.
            foreach (var tg in g.turnouts)
            {
                // A null rail list skips the turnout, but an empty list still lets its sleepers be
                // drawn.
                if (tg.rails == null) continue;
                foreach (var r in tg.rails)
                {
                    if (r.kind == "blade" && r.open != null && r.leg != null) continue;     // moves at runtime
                    var p = Coords.ToUnity(r.points);
                    var (side, head) = EdgeRailColours(p.Count, tg.rail_look, r.side_rgb, r.head_rgb);
                    // OneRail is not shifted: each rail path is already the rail's own centre
                    // line, unlike edge paths, which are the track centre.
                    railsMesh.Extrude(p, OneRail, side);
                    railHeads.Extrude(p, OneHead, head);
                }
                // Sleepers given by the turnout, each from one end point to the other.
                if (tg.sleepers != null)
                {
                    // Turnout sleepers reuse the ballast block's width and height, 2.6mm and 1.6mm
                    // by default.
                    float l = (float)(g.ballast != null && g.ballast.sleeper_width_mm > 0
                                  ? g.ballast.sleeper_width_mm : 2.6) / 1000f;
                    float hh = (float)(g.ballast != null && g.ballast.sleeper_height_mm > 0
                                   ? g.ballast.sleeper_height_mm : 1.6) / 1000f;
                    foreach (var s in tg.sleepers)
                    {
                        var p0 = Coords.ToUnity(s[0]);
                        var p1 = Coords.ToUnity(s[1]);
                        // Half of the end-to-end vector serves as the box's long half-axis, so the
                        // box reaches exactly from one end point to the other.
                        var half = (p1 - p0) / 2f;
                        // Sleepers whose two end points coincide are skipped, since no cross
                        // direction can be found for them.
                        if (half.sqrMagnitude < 1e-12f) continue;
                        // The cross direction is horizontal and square to the sleeper, which sets
                        // the sleeper's width; its centre is dropped half its height so its top
                        // lies at the end points' height.
                        var across = Vector3.Cross(half, Vector3.up).normalized;
                        Box(SleeperMesh(tg.sleeper_kind), (p0 + p1) / 2f + Vector3.up * (-hh / 2f),
                            half, across * (l / 2f), Vector3.up * (hh / 2f));
                    }
                }
            }

            // Every mesh is made only once all edges and turnouts have been added, so each group
            // becomes one GameObject; empty bridge, loose and tunnel groups are left out.
            if (bridgeMesh.vertices.Count > 0)
                AddMesh(root, "Bridges", bridgeMesh.ToMesh("bridges"), Materials.Lit(new Color(0.55f, 0.55f, 0.58f)));
            foreach (var kv in beds)
                AddMesh(root, "Bed " + kv.Key, kv.Value.mesh.ToMesh("bed"), Materials.Lit(kv.Value.colour));
            if (loose.vertices.Count > 0)
                AddMesh(root, "Ballast loose", loose.ToMesh("ballast loose"),
                    BallastLook.Material() ?? Materials.Lit(new Color(0.56f, 0.55f, 0.53f)));
            // Sleeper colours come from the ballast block by kind, default brown; they are used as
            // given, without Shade.
            foreach (var kv in sleepers)
            {
                double[] rgb = null;
                g.ballast?.sleeper_colours?.TryGetValue(kv.Key, out rgb);
                Color kc = rgb != null ? new Color((float)rgb[0], (float)rgb[1], (float)rgb[2])
                                       : new Color(0.34f, 0.25f, 0.18f);
                AddMesh(root, "Sleepers " + kv.Key, kv.Value.ToMesh("sleepers " + kv.Key), Materials.Lit(kc));
            }

            // PaintedLook may return null, in which case a plain metal material with the same two
            // values is used.
            railMat = PaintedLook.Material(0.35f, 0.3f)
                      ?? Materials.Metal(new Color(0.4f, 0.3f, 0.25f), 0.35f, 0.3f);
            railHeadMat = PaintedLook.Material(0.8f, 0.3f)
                          ?? Materials.Metal(new Color(0.82f, 0.82f, 0.85f), 0.8f, 0.3f);
            AddMesh(root, "Rails", railsMesh.ToMesh("rails"), railMat);
            AddMesh(root, "Rail heads", railHeads.ToMesh("rail heads"), railHeadMat);
            if (tunnelMesh.vertices.Count > 0)
                AddMesh(root, "Tunnels", tunnelMesh.ToMesh("tunnels"), Materials.Lit(new Color(0.2f, 0.19f, 0.18f)));
            // The other builders run after the track meshes; BuildTerrain must come after the edge
            // loop because BedTrack reads edgePaths.
            BuildSupports(g, root);
            BuildTrees(g, root);
            BuildPoles(g, root);
            BuildCatenary(g, root);
            BuildCableCars(g, root);
            BuildRoads(g, root);
            cars.Build(g, root);
            crossings.Build(g, root);

            BuildBoards(g, root);
            BuildBackdrops(g, root);
            // Kept for GroundAt and UnderGround after the build; BuildTerrain and BuildFrame still
            // read the grid from g directly.
            ground = g.terrain;
            // True when any edge is a tunnel or has at least one extra tunnel path.
            HasTunnels = g.edges.Exists(e => e.tunnel || (e.tunnel_paths != null && e.tunnel_paths.Length > 0));
            BuildTerrain(g, root);
            BuildTerrainFeatures(g, root);
            BuildFrame(g, root);
            BuildRibs(g, root);

            selectionRoot = new GameObject("Selection");
            selectionRoot.transform.SetParent(root.transform, false);
            selectionMat = Materials.Lit(new Color(0.15f, 0.45f, 0.95f));

            // Each section becomes one hidden overlay made of all its parts; ApplyFrame shows the
            // ones that are occupied.
            var sections = new GameObject("Sections");
            sections.transform.SetParent(root.transform, false);
            foreach (var s in g.sections)
            {
                var mb = new MeshBuilder();
                foreach (var poly in s.parts)
                    mb.Extrude(Coords.ToUnity(poly), SectionProfile);
                var go = AddMesh(sections, s.id, mb.ToMesh("section " + s.id), occupiedMat);
                go.SetActive(false);
                // Keyed by section id, so a repeated id replaces the earlier entry and only the
                // last overlay is switched.
                this.sections[s.id] = go;
            }

            var turnouts = new GameObject("Turnouts");
            turnouts.transform.SetParent(root.transform, false);
            foreach (var t in g.turnouts)
            {
                // A TurnoutView is registered for every turnout, whether it gets blades or leg
                // indicators below.
                var tv = new TurnoutView { geom = t };
                var tgo = new GameObject(t.id);
                tgo.transform.SetParent(turnouts.transform, false);
                this.turnouts[t.id] = tv;

                // Turnouts with rail geometry show their setting with moving blades; the continue
                // skips the leg indicators for them.
                if (t.rails != null && t.rails.Count > 0)
                {
                    foreach (var r in t.rails)
                    {
                        // Only blades with an open path and a leg number move; the other blades
                        // were drawn as fixed rails in the turnout loop above.
                        if (r.kind != "blade" || r.open == null || r.leg == null) continue;
                        var blade = new GameObject("blade"); blade.transform.SetParent(tgo.transform, false);
                        var mf = blade.AddComponent<MeshFilter>();
                        blade.AddComponent<MeshRenderer>().sharedMaterial = railMat;
                        var hg = new GameObject("blade head"); hg.transform.SetParent(blade.transform, false);
                        var mhf = hg.AddComponent<MeshFilter>();
                        hg.AddComponent<MeshRenderer>().sharedMaterial = railHeadMat;
                        // The closed and open paths and the per-point colours are stored in the
                        // BladeView; Draw is called once here, before any Step from Animate.
                        var closed = Coords.ToUnity(r.points);
                        var (bs, bh) = BladeColours(closed.Count, t.rail_look, r.side_rgb, r.head_rgb, g);
                        var bv = new BladeView { filter = mf, head = mhf, closed = closed,
                                                 open = Coords.ToUnity(r.open), leg = r.leg.Value,
                                                 sideColours = bs, headColours = bh };
                        bv.Draw();
                        tv.blades.Add(bv);
                    }
                    continue;
                }

                // Turnouts without rail geometry show their setting with one flat strip per leg,
                // recoloured by TurnoutView.Set.
                foreach (var leg in t.legs)
                {
                    var mb = new MeshBuilder();
                    if (leg.points != null)
                    {
                        // The first 6cm of the leg, which shows the way the turnout is set.
                        var pts = new List<Vector3>();
                        float len = 0f;
                        var p = Coords.ToUnity(leg.points);
                        // Points are taken until the running length reaches 6cm; the point that
                        // reaches it is still added. With points every 2cm the strip uses points 0
                        // to 3 and ends at 6cm.
                        for (int i = 0; i < p.Count && len < 0.06f; i++)
                        {
                            if (i > 0) len += Vector3.Distance(p[i - 1], p[i]);
                            pts.Add(p[i]);
                        }
                        // A 6mm strip 4mm above the track, above the 2.55mm rail tops.
                        mb.Extrude(pts, new[] {
                            new Vector2(-0.003f, 0.004f),
                            new Vector2( 0.003f, 0.004f)});
                    }
                    // A leg with no points still gets an empty mesh and a renderer, so tv.legs
                    // holds one renderer per leg in file order.
                    var go = AddMesh(tgo, leg.name, mb.ToMesh("leg " + t.id + " " + leg.name), legOtherMat);
                    tv.legs.Add(go.GetComponent<Renderer>());
                }
            }

            var sensors = new GameObject("Sensors");
            sensors.transform.SetParent(root.transform, false);
            foreach (var s in g.sensors)
            {
                // Unity's cylinder is 1 unit across and 2 tall, so the scale below gives a disc
                // 6mm across and 2mm thick, centred 3mm above the sensor point.
                var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                disc.name = "sensor " + s.id;
                disc.transform.SetParent(sensors.transform, false);
                disc.transform.localScale = new Vector3(0.006f, 0.001f, 0.006f);
                disc.transform.localPosition = Coords.ToUnity(s.pos) + Vector3.up * 0.003f;
                var rend = disc.GetComponent<Renderer>();
                rend.sharedMaterial = sensorOffMat;
                // The primitive's collider is removed, so the disc plays no part in physics.
                UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
                // A sensor without an address can never be switched by SetSensor; a repeated
                // address keeps only the last disc.
                if (s.address != null) sensorsByAddress[s.address.Value] = rend;
            }

            // A table's pit: a filled polygon 6mm below its outline.
            foreach (var tb in g.tables)
            {
                // Outlines with fewer than three points are skipped, together with the bridge for
                // that table.
                if (tb.outline == null || tb.outline.Length < 3) continue;
                var mb = new MeshBuilder();
                var pts = Coords.ToUnity(tb.outline);
                // The centre is the average of the outline points, and the pit is a fan from it,
                // which fits outlines seen whole from that centre, such as circles and rectangles.
                var c = Vector3.zero;
                foreach (var p in pts) c += p;
                c /= pts.Count;
                int ci = mb.vertices.Count;
                mb.vertices.Add(c + Vector3.down * 0.006f);
                foreach (var p in pts) mb.vertices.Add(p + Vector3.down * 0.006f);
                for (int i = 0; i < pts.Count; i++)
                {
                    int a = ci + 1 + i, bix = ci + 1 + (i + 1) % pts.Count;
                    // Each wedge is added in both windings, so the pit shows from above and from
                    // below.
                    mb.triangles.Add(ci); mb.triangles.Add(bix); mb.triangles.Add(a);
                    mb.triangles.Add(ci); mb.triangles.Add(a); mb.triangles.Add(bix);
                }
                AddMesh(root, "table " + tb.id,
                    mb.ToMesh("table " + tb.id), Materials.Lit(new Color(0.3f, 0.3f, 0.3f)));

                // A bridge across the table, as long as its first position's edge.
                if (tb.centre != null && tb.positions.Count > 0
                    && edgePaths.TryGetValue(tb.positions[0].edge, out var bay) && bay.Count >= 2)
                    TurntableBridge(root, tb, Vector3.Distance(bay[0], bay[bay.Count - 1]));
            }
            return root;
        }

        /// <summary>
        /// One GameObject per mesh, parented without changing its local position, so mesh
        /// coordinates stay in the layout root's space.
        /// </summary>
        private static GameObject AddMesh(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Events are only passed on to the car system.
        /// </summary>
        public void OnEvent(Newtonsoft.Json.Linq.JToken ev) => cars.OnEvent(ev);

        public bool HasTunnels { get; private set; }

        /// <summary>
        /// The file gives width and height in mm; a missing size, or one without exactly two
        /// values, gives a 70mm by 91mm tube.
        /// </summary>
        static Vector2[] TunnelProfile(double[] size)
        {
            float w = size != null && size.Length == 2 ? (float)size[0] / 1000f : 0.07f;
            float h = size != null && size.Length == 2 ? (float)size[1] / 1000f : 0.091f;
            return Arch(w, h, -0.003f).ToArray();
        }

        // Straight sides up to the springing line, then a half ellipse over the top.
        static List<Vector2> Arch(float w, float h, float bottom)
        {
            // The arch is symmetrical about x = 0; points run from the right foot over the top to
            // the left foot.
            float half = w / 2f;
            // The springing line sits half a width below the top, but no lower than 40% of the
            // height. With w 70mm and h 91mm: 91 − 35 = 56mm beats 36.4mm, the rise is 35mm, equal
            // to half the width, so the top is a semicircle; a wider, lower opening gets a flatter
            // half ellipse.
            float spring = Mathf.Max(h - half, h * 0.4f);
            float rise = h - spring;
            var pts = new List<Vector2> { new Vector2(half, bottom) };
            for (int i = 0; i <= 12; i++)
            {
                float a = Mathf.PI * i / 12f;
                // Thirteen points from angle 0 (right side) to π (left side), so with the two feet
                // the profile has fifteen points.
                pts.Add(new Vector2(half * Mathf.Cos(a), spring + rise * Mathf.Sin(a)));
            }
            pts.Add(new Vector2(-half, bottom));
            return pts;
        }

        /// <summary>
        /// A deck from −thick to 0 under the track, with 2mm wide lips rising 8mm at both edges of
        /// the 48mm trackway.
        /// </summary>
        static Vector2[] DeckProfile(float thick) => new[] {
            new Vector2(-0.026f, -thick), new Vector2(-0.026f, 0.008f),
            new Vector2(-0.024f, 0.008f), new Vector2(-0.024f, 0f),
            new Vector2( 0.024f, 0f), new Vector2( 0.024f, 0.008f),
            new Vector2( 0.026f, 0.008f), new Vector2( 0.026f, -thick) };

        static (Color side, Color head) RailColour(string look, Geometry g)
        {
            // Rails with no look use the "used" entry; a look missing from the file falls back to
            // the built-in side and head colours.
            look = string.IsNullOrEmpty(look) ? "used" : look;
            RailColours rc = null;
            g.ballast?.rail_colours?.TryGetValue(look, out rc);
            return (Shade(rc?.side != null ? Rgb(rc.side) : new Color(0.4f, 0.3f, 0.25f)),
                    Shade(rc?.head != null ? Rgb(rc.head) : new Color(0.82f, 0.82f, 0.85f)));
        }

        /// <summary>
        /// Same per-point rule as EdgeRailColours in Build, but static and given the geometry, for
        /// the turnout blades.
        /// </summary>
        static (List<Color> side, List<Color> head) BladeColours(int count, string look,
                                                                 double[][] side, double[][] head, Geometry g)
        {
            var (s, h) = RailColour(look, g);
            var sc = new List<Color>(count);
            var hc = new List<Color>(count);
            for (int i = 0; i < count; i++)
            {
                sc.Add(side != null && i < side.Length ? Shade(Rgb(side[i])) : s);
                hc.Add(head != null && i < head.Length ? Shade(Rgb(head[i])) : h);
            }
            return (sc, hc);
        }

        /// <summary>
        /// Reads the first three values as red, green and blue; alpha is 1.
        /// </summary>
        static Color Rgb(double[] v) => new Color((float)v[0], (float)v[1], (float)v[2]);

        // Files store sRGB; in linear colour space the materials need linear colours.
        static Color Shade(Color srgb) =>
            QualitySettings.activeColorSpace == ColorSpace.Linear ? srgb.linear : srgb;

        /// <summary>
        /// Places sleepers at a fixed pitch measured along the whole path, not per segment, so
        /// spacing stays even across bends. The first sleeper sits half a pitch from the start.
        /// </summary>
        static void Sleepers(MeshBuilder mb, List<Vector3> path, float length, BallastGeom bg)
        {
            // Pitch, width and height come from the ballast block when set, else 7.2mm, 2.6mm and
            // 1.6mm.
            float pitch = (float)(bg != null && bg.sleeper_pitch_mm > 0 ? bg.sleeper_pitch_mm : 7.2) / 1000f;
            float width = (float)(bg != null && bg.sleeper_width_mm > 0 ? bg.sleeper_width_mm : 2.6) / 1000f;
            float height = (float)(bg != null && bg.sleeper_height_mm > 0 ? bg.sleeper_height_mm : 1.6) / 1000f;
            // end is the path distance of the next sleeper, along the distance already walked.
            // With a 7.2mm pitch, a 5mm first segment gets a sleeper at 3.6mm; end becomes 10.8mm,
            // which falls 5.8mm into the next segment.
            float end = pitch / 2f, along = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                var p0 = path[i - 1];
                var p1 = path[i];
                float seg = Vector3.Distance(p0, p1);
                // Zero-length segments are skipped, which also avoids dividing by zero below.
                if (seg < 1e-6f) continue;
                var fwd = (p1 - p0) / seg;
                // Upright on grades, so a steep track is no thinner than a level one.
                var f = new Vector3(fwd.x, 0, fwd.z).normalized;
                // Horizontal, square to the flattened direction, so the sleeper's length lies
                // level across the track.
                var across = Vector3.Cross(Vector3.up, f);
                while (end <= along + seg)
                {
                    var c = Vector3.Lerp(p0, p1, (end - along) / seg);
                    // The box spans length across the track, width along it and height down from
                    // the path, its top at path height.
                    Box(mb, c + Vector3.up * (-height / 2f), across * (length / 2f), f * (width / 2f), Vector3.up * (height / 2f));
                    end += pitch;
                }
                along += seg;
            }
        }

        /// <summary>
        /// A box with centre c and half-axis vectors x, y and z; they need not be square to each
        /// other, which lets callers make slanted or stretched boxes.
        /// </summary>
        static void Box(MeshBuilder mb, Vector3 c, Vector3 x, Vector3 z, Vector3 y)
        {
            // Corner k takes +x when bit 0 is set, +y when bit 1 is set and +z when bit 2 is set,
            // so corner 0 is −x −y −z and corner 7 is +x +y +z.
            Vector3 P(int k) => c + ((k & 1) == 0 ? -x : x) + ((k & 2) == 0 ? -y : y) + ((k & 4) == 0 ? -z : z);
            // Four corners per face in this order: +y, −y, −x, +x, −z, +z. Each face gets its own
            // four vertices, so recalculated normals stay flat and the edges sharp.
            int[] faces = { 2, 3, 7, 6, 0, 4, 5, 1, 0, 2, 6, 4, 1, 5, 7, 3, 0, 1, 3, 2, 4, 6, 7, 5 };
            for (int f = 0; f < 6; f++)
            {
                int b = mb.vertices.Count;
                for (int i = 0; i < 4; i++) mb.vertices.Add(P(faces[f * 4 + i]));
                mb.triangles.AddRange(new[] { b, b + 3, b + 2, b, b + 2, b + 1 });
            }
        }

        /// <summary>
        /// A rectangular profile of width w centred on x, from y0 up to y1.
        /// </summary>
        static Vector2[] Girder(float x, float y0, float y1, float w) => new[] {
            new Vector2(x - w / 2, y0), new Vector2(x - w / 2, y1),
            new Vector2(x + w / 2, y1), new Vector2(x + w / 2, y0) };

        /// <summary>
        /// A square tube of width w from a to b, its four sides in both windings and no end caps; a
        /// zero-length beam adds nothing.
        /// </summary>
        static void Beam(MeshBuilder mb, Vector3 a, Vector3 b, float w)
        {
            var dir = b - a;
            if (dir.sqrMagnitude < 1e-12f) return;
            // For a nearly vertical beam the reference axis is x instead of up, because crossing
            // with a parallel vector would give zero.
            var across = Vector3.Cross(dir, Mathf.Abs(dir.normalized.y) > 0.9f ? Vector3.right : Vector3.up).normalized * (w / 2f);
            var up = Vector3.Cross(dir, across).normalized * (w / 2f);
            int i0 = mb.vertices.Count;
            foreach (var p in new[] { a, b })
            {
                mb.vertices.Add(p + across + up); mb.vertices.Add(p - across + up);
                mb.vertices.Add(p - across - up); mb.vertices.Add(p + across - up);
            }
            for (int k = 0; k < 4; k++)
            {
                int a0 = i0 + k, b0 = i0 + (k + 1) % 4, a1 = a0 + 4, b1 = b0 + 4;
                mb.triangles.AddRange(new[] { a0, a1, b0, b0, a1, b1 });
                mb.triangles.AddRange(new[] { a0, b0, a1, b0, b1, a1 });
            }
        }

        /// <summary>
        /// Moves each point sideways by side, square to the local horizontal direction, and lifts
        /// it by up(t), where t runs from 0 to 1 by point index, not by distance.
        /// </summary>
        static List<Vector3> Offset(List<Vector3> path, float side, Func<float, float> up)
        {
            var r = new List<Vector3>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                // The direction at each point runs from the previous to the next point, or to the
                // neighbour at the two ends; a lone point has none and uses forward.
                var d = path[i < path.Count - 1 ? i + 1 : i] - path[i > 0 ? i - 1 : 0];
                d.y = 0; var right = Vector3.Cross(Vector3.up, d.sqrMagnitude < 1e-12f ? Vector3.forward : d.normalized);
                r.Add(path[i] + right * side + Vector3.up * up(path.Count > 1 ? (float)i / (path.Count - 1) : 0));
            }
            return r;
        }

        /// <summary>
        /// A closed frustum of n sides: base radius r at c, top radius top at height h; top 0 makes
        /// a cone. Base and top vertices alternate, followed by the bottom and top centres used for
        /// the caps.
        /// </summary>
        static void Cone(MeshBuilder mb, Vector3 c, float r, float top, float h, int n)
        {
            int b = mb.vertices.Count;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                mb.vertices.Add(c + d * r); mb.vertices.Add(c + d * top + Vector3.up * h);
            }
            mb.vertices.Add(c); mb.vertices.Add(c + Vector3.up * h);
            // The bottom centre comes after the 2n ring vertices, the top centre (apex) right
            // after it.
            int t = b + 2 * n, apex = t + 1;
            for (int i = 0; i < n; i++)
            {
                int a = b + 2 * i, a1 = a + 1, bj = b + 2 * ((i + 1) % n), b1 = bj + 1;
                mb.triangles.AddRange(new[] { a, a1, bj, bj, a1, b1 });
                mb.triangles.AddRange(new[] { a1, apex, b1 });        // top
                mb.triangles.AddRange(new[] { a, bj, t });            // bottom
            }
        }

        /// <summary>
        /// A closed ellipsoid of horizontal radius r and vertical radius v around c: a top pole,
        /// three rings of n points and a bottom pole.
        /// </summary>
        static void Blob(MeshBuilder mb, Vector3 c, float r, float v, int n)
        {
            int stacks = 4, top = mb.vertices.Count;
            mb.vertices.Add(c + Vector3.up * v);
            for (int s = 1; s < stacks; s++)
            {
                float phi = Mathf.PI * s / stacks;
                for (int i = 0; i < n; i++)
                {
                    // Each second ring is turned by half a step, which breaks up the faceted look
                    // of a low-poly shape.
                    float th = i * Mathf.PI * 2f / n + (s % 2) * Mathf.PI / n;
                    mb.vertices.Add(c + new Vector3(Mathf.Sin(phi) * Mathf.Cos(th) * r, Mathf.Cos(phi) * v, Mathf.Sin(phi) * Mathf.Sin(th) * r));
                }
            }
            mb.vertices.Add(c - Vector3.up * v);
            int bottom = mb.vertices.Count - 1, first = top + 1;
            for (int i = 0; i < n; i++)
                mb.triangles.AddRange(new[] { top, top + 1 + (i + 1) % n, top + 1 + i });
            // With four stacks there are three rings and so two bands between them.
            for (int s = 0; s + 1 < stacks - 1; s++)
            {
                int a0 = top + 1 + s * n, a1 = a0 + n;
                for (int i = 0; i < n; i++)
                {
                    int p = a0 + i, q = a0 + (i + 1) % n, r1 = a1 + i, r2 = a1 + (i + 1) % n;
                    mb.triangles.AddRange(new[] { p, q, r1, q, r2, r1 });
                }
            }
            // The last ring starts after the pole and the first two rings; the bottom fan closes
            // onto it.
            int lastRing = top + 1 + (stacks - 2) * n;
            for (int i = 0; i < n; i++)
                mb.triangles.AddRange(new[] { bottom, lastRing + i, lastRing + (i + 1) % n });
        }

        /// <summary>
        /// Each tree record is [x, y, z, kind index, height in mm, …] and gives a trunk and leaf
        /// shapes scaled by the height; leaves are grouped by kind, trunks into two shared meshes.
        /// </summary>
        void BuildTrees(Geometry g, GameObject root)
        {
            if (g.trees == null || g.trees.Length == 0) return;
            var meshes = new Dictionary<string, MeshBuilder>();   // one mesh per leaf colour
            var woods = new MeshBuilder();                        // trunks
            var poplars = new MeshBuilder();                      // birch trunks
            foreach (var t in g.trees)
            {
                // Records with fewer than six values are skipped, although only five are read
                // here.
                if (t.Length < 6) continue;
                // A kind index past the end of the kind list is drawn as spruce.
                string kind = (int)t[3] < g.tree_kinds.Count ? g.tree_kinds[(int)t[3]] : "spruce";
                float h = (float)t[4] / 1000f;
                var c = Coords.ToUnity(new double[] { t[0], t[1], t[2] });
                // The leaf builder is keyed by kind name, so a kind that falls to the default
                // shape still gets its own mesh.
                if (!meshes.TryGetValue(kind, out var leaves)) meshes[kind] = leaves = new MeshBuilder();
                switch (kind)
                {
                    case "spruce":
                        // A trunk to 30% of the height and four stacked cones. For a 100mm tree
                        // the cones start at 12, 32, 52 and 72mm with radii 32, 26, 20 and 14mm,
                        // and the top cone's tip reaches exactly 100mm.
                        Cone(woods, c, 0.035f * h, 0.02f * h, 0.30f * h, 5);
                        for (int i = 0; i < 4; i++)
                        {
                            float y = (0.12f + 0.20f * i) * h;
                            Cone(leaves, c + Vector3.up * y, (0.32f - 0.06f * i) * h, 0f, (0.40f - 0.04f * i) * h, 7);
                        }
                        break;
                    case "pine":
                        // A trunk to 70% of the height and one flattened crown centred at 78%, so
                        // the top of the crown is at 94%.
                        Cone(woods, c, 0.035f * h, 0.025f * h, 0.70f * h, 5);
                        Blob(leaves, c + Vector3.up * (0.78f * h), 0.24f * h, 0.16f * h, 7);
                        break;
                    case "birch":
                        Cone(poplars, c, 0.025f * h, 0.015f * h, 0.6f * h, 5);       // white trunk
                        Blob(leaves, c + Vector3.up * (0.68f * h), 0.18f * h, 0.3f * h, 7);
                        break;
                    case "bush":
                        Blob(leaves, c + Vector3.up * (0.40f * h), 0.55f * h, 0.42f * h, 7);
                        break;
                    default:    // deciduous
                        Cone(woods, c, 0.04f * h, 0.03f * h, 0.45f * h, 5);
                        Blob(leaves, c + Vector3.up * (0.66f * h), 0.34f * h, 0.33f * h, 8);
                        break;
                }
            }
            // Leaf colours by kind; kinds missing here, including any unknown kind, take the beech
            // colour.
            var palette = new Dictionary<string, Color> {
                ["spruce"] = new Color(0.13f, 0.27f, 0.15f), ["pine"] = new Color(0.20f, 0.33f, 0.18f),
                ["beech"] = new Color(0.30f, 0.45f, 0.19f), ["birch"] = new Color(0.42f, 0.56f, 0.24f),
                ["bush"] = new Color(0.27f, 0.41f, 0.19f)
            };
            foreach (var kv in meshes)
                AddMesh(root, "Trees " + kv.Key, kv.Value.ToMesh("trees " + kv.Key),
                        Materials.Lit(palette.TryGetValue(kv.Key, out var col) ? col : palette["beech"]));
            if (woods.vertices.Count > 0)
                AddMesh(root, "Tree trunks", woods.ToMesh("trunks"), Materials.Lit(new Color(0.33f, 0.24f, 0.17f)));
            if (poplars.vertices.Count > 0)
                AddMesh(root, "Birch trunks", poplars.ToMesh("birch trunks"), Materials.Lit(new Color(0.85f, 0.84f, 0.8f)));
        }

        // One pole per record; wires run between consecutive poles of the same style.
        void BuildPoles(Geometry g, GameObject root)
        {
            // Poles are read in file order, and wires join each pole to the one read before it.
            if (g.poles == null || g.poles.Length == 0) return;
            var wood = new MeshBuilder();
            var insulator = new MeshBuilder();
            var strung = new MeshBuilder();
            Vector3[] prev = null;
            int prevStyle = -1;
            foreach (var p in g.poles)
            {
                // Each record is [x, y, z, heading in degrees, style]; shorter records are skipped
                // and leave the previous pole in place for the next wire.
                if (p.Length < 5) continue;
                var pos = Coords.ToUnity(new double[] { p[0], p[1], p[2] });
                double rad = p[3] * Math.PI / 180.0;
                // Heading 0 points along +x and 90 along −z, the same rule as Direction.
                var fwd = new Vector3((float)Math.Cos(rad), 0f, -(float)Math.Sin(rad));
                var right = Vector3.Cross(Vector3.up, fwd).normalized;

                // A tapered mast 91mm tall, starting 5mm below the pole point so it stands in the
                // ground.
                Cone(wood, pos - Vector3.up * 0.005f, 0.0012f, 0.00096f, 0.091f, 6);
                var mastTop = pos + Vector3.up * 0.078f;
                // A cross arm 20mm long and 2mm thick and deep, 78mm above the pole point.
                Box(wood, mastTop, right * 0.010f, fwd * 0.001f, Vector3.up * 0.001f);    // cross arm

                // Four insulators along the cross arm.
                var mastPts = new Vector3[4];
                for (int i = 0; i < 4; i++)
                {
                    // The four insulators sit at −7.5, −2.5, 2.5 and 7.5mm along the arm; the wire
                    // points are 3.5mm above the arm, at their tops.
                    float side = -0.0075f + 0.005f * i;
                    mastPts[i] = mastTop + right * side + Vector3.up * 0.0035f;
                    Box(insulator, mastPts[i] - Vector3.up * 0.0015f,
                        right * 0.0006f, fwd * 0.0006f, Vector3.up * 0.0015f);
                }

                // The style is stored as a number in the record and compared only for equality.
                int style = (int)p[4];
                // Only between poles of the same style that stand less than a metre apart.
                if (prev != null && style == prevStyle
                    && Vector3.Distance(prev[0], mastPts[0]) < 1.0f)
                    for (int i = 0; i < 4; i++)
                    {
                        // Each wire sags 3mm at mid-span.
                        var mid = (prev[i] + mastPts[i]) / 2f - Vector3.up * 0.003f;
                        // Each wire is two straight pieces through a point 3mm below the middle,
                        // so it hangs in a shallow V.
                        Wire(strung, prev[i], mid);
                        Wire(strung, mid, mastPts[i]);
                    }
                // Updated after every pole, whether or not wires were drawn, so a change of style
                // or a gap of a metre or more starts a new run.
                prev = mastPts;
                prevStyle = style;
            }
            AddMesh(root, "Telegraph poles", wood.ToMesh("poles"), Materials.Lit(new Color(0.36f, 0.27f, 0.19f)));
            AddMesh(root, "Insulators", insulator.ToMesh("insulators"), Materials.Lit(new Color(0.9f, 0.9f, 0.86f)));
            if (strung.vertices.Count > 0)
                AddMesh(root, "Telegraph wires", strung.ToMesh("wires"), Materials.Lit(new Color(0.15f, 0.15f, 0.15f)));
        }

        /// <summary>
        /// Cabin cubes per cable car id, kept between frames and reused; MoveCabins adds cubes as
        /// needed and hides spare ones.
        /// </summary>
        readonly Dictionary<string, List<GameObject>> cabins = new Dictionary<string, List<GameObject>>();
        /// <summary>
        /// Direction from the first to the last rope point per cable car, used to turn the cabins.
        /// </summary>
        readonly Dictionary<string, Vector3> cableDir = new Dictionary<string, Vector3>();

        void BuildCableCars(Geometry g, GameObject root)
        {
            cableRoot = root.transform;
            // The cabin lists are cleared on each build; cubes are then created again by
            // MoveCabins.
            cabins.Clear();
            if (g.cable_cars == null) return;
            var masts = new MeshBuilder();
            var ropes = new MeshBuilder();
            var bases = new MeshBuilder();
            foreach (var c in g.cable_cars)
            {
                // A station block at each floor.
                if (c.floors != null)
                    foreach (var f in c.floors)
                    {
                        // A station block 80mm by 60mm and 90mm tall standing on each floor point.
                        var fp = Coords.ToUnity(f);
                        Box(bases, fp + Vector3.up * 0.045f, Vector3.right * 0.040f,
                            Vector3.forward * 0.030f, Vector3.up * 0.045f);
                    }
                // A mast from its foot up to the rope holder, and the holder itself.
                if (c.masts != null && c.holds != null)
                    for (int i = 0; i < c.masts.Length && i + 1 < c.holds.Length; i++)
                    {
                        // Mast i is paired with holder i + 1, so the first holder gets no mast;
                        // with two masts and three holders, the masts reach up to holders 1 and 2.
                        var centre = Coords.ToUnity(c.masts[i]);
                        var sheave = Coords.ToUnity(c.holds[i + 1]);
                        Box(masts, (centre + sheave) / 2f, Vector3.right * 0.004f,
                            Vector3.forward * 0.004f, Vector3.up * Mathf.Max(0.001f, (sheave.y - centre.y) / 2f));
                        Box(masts, sheave, Vector3.right * 0.002f,
                            Vector3.forward * 0.012f, Vector3.up * 0.002f);
                    }
                // Two parallel ropes.
                if (c.rope != null && c.rope.Length >= 2)
                {
                    var sa = Coords.ToUnity(c.rope[0]);
                    var sb = Coords.ToUnity(c.rope[c.rope.Length - 1]);
                    // The two ropes run 6mm either side of the line from first to last rope point,
                    // 12mm apart, square to that line horizontally.
                    var side = Vector3.Cross(Vector3.up, (sb - sa).normalized) * 0.006f;
                    for (int i = 0; i + 1 < c.rope.Length; i++)
                    {
                        var p = Coords.ToUnity(c.rope[i]);
                        var q = Coords.ToUnity(c.rope[i + 1]);
                        Wire(ropes, p + side, q + side);
                        Wire(ropes, p - side, q - side);
                    }
                    cableDir[c.id] = sb - sa;
                }
            }
            AddMesh(root, "Cable car stations", bases.ToMesh("cable stations"),
                    Materials.Lit(new Color(0.8f, 0.76f, 0.68f)));
            AddMesh(root, "Cable car masts", masts.ToMesh("cable masts"),
                    Materials.Metal(new Color(0.35f, 0.37f, 0.40f), 0.45f, 0.3f));
            if (ropes.vertices.Count > 0)
                AddMesh(root, "Cable car ropes", ropes.ToMesh("cable ropes"), Materials.Lit(new Color(0.12f, 0.12f, 0.12f)));
        }

        /// <summary>
        /// Called from ApplyFrame. Each frame lists the cabin positions per cable car; the cube
        /// list grows to the largest count seen and never shrinks, and cubes past the current count
        /// are hidden.
        /// </summary>
        void MoveCabins(Frame f)
        {
            if (f.cable_cars == null || cableRoot == null) return;
            foreach (var fc in f.cable_cars)
            {
                if (!cabins.TryGetValue(fc.id, out var list)) cabins[fc.id] = list = new List<GameObject>();
                while (list.Count < fc.cabins.Count)
                {
                    var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.Destroy(box.GetComponent<Collider>());
                    box.name = "cabin " + fc.id;
                    box.transform.SetParent(cableRoot, false);
                    box.transform.localScale = new Vector3(0.040f, 0.032f, 0.030f);
                    box.GetComponent<Renderer>().sharedMaterial = Materials.Lit(new Color(0.8f, 0.15f, 0.12f));
                    list.Add(box);
                }
                // A car with no stored direction gets the zero vector, so its cabins keep their
                // earlier rotation.
                cableDir.TryGetValue(fc.id, out var dir);
                for (int i = 0; i < list.Count; i++)
                {
                    bool on = i < fc.cabins.Count;
                    list[i].SetActive(on);
                    if (!on) continue;
                    list[i].transform.localPosition = Coords.ToUnity(fc.cabins[i]);
                    // Forward is horizontal and square to the rope, so the cabin's 40mm x side
                    // lies along the rope and its 30mm z side across it.
                    if (dir.sqrMagnitude > 1e-8f)
                        list[i].transform.localRotation =
                            Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
                }
            }
        }

        /// <summary>
        /// Masts are [x, y, z, …, tip x, tip y, tip z, optional kind]; values 3 and 4 are not read
        /// here. Masts, arms and portals share one metal mesh, the contact wire another.
        /// </summary>
        void BuildCatenary(Geometry g, GameObject root)
        {
            if (g.catenary == null || g.catenary.masts == null || g.catenary.masts.Length == 0) return;
            var m = new MeshBuilder();
            var w = new MeshBuilder();
            foreach (var mc in g.catenary.masts)
            {
                if (mc.Length < 8) continue;
                var at = Coords.ToUnity(new double[] { mc[0], mc[1], mc[2] });
                var tip = Coords.ToUnity(new double[] { mc[5], mc[6], mc[7] });
                // A ninth value of 0 gives only a 10mm stub above the wire tip; other masts are
                // drawn only when the file has no mast model, so with mast_model set nothing else
                // is drawn here.
                if (mc.Length > 8 && mc[8] == 0)
                    Wire(m, tip, tip + Vector3.up * 0.01f);     // a short stub for a suspension
                else if (!g.catenary.mast_model)
                {
                    // A mast beside the track, its arm reaching over to the wire.
                    float beam = tip.y + 0.012f;
                    // The mast is a post 2.4mm square from its foot up to 12mm above the wire tip.
                    Box(m, new Vector3(at.x, (at.y + beam) / 2f, at.z), Vector3.right * RailWidth,
                        Vector3.forward * RailWidth, Vector3.up * ((beam - at.y) / 2f));
                    // The arm runs level 2mm below that beam height from above the mast to above
                    // the tip, then drops to the tip.
                    var botL = new Vector3(at.x, beam - 0.002f, at.z);
                    var botR = new Vector3(tip.x, beam - 0.002f, tip.z);
                    Wire(m, botL, botR);
                    Wire(m, botR, tip);
                }
            }
            if (g.catenary.portals != null)
                foreach (var p2 in g.catenary.portals)
                {
                    // Portals are [x a, y a, x b, y b, foot height, top height]; shorter records
                    // are skipped.
                    if (p2.Length < 6) continue;
                    var ja = Coords.ToUnity(new double[] { p2[0], p2[1], p2[4] });
                    var jb = Coords.ToUnity(new double[] { p2[2], p2[3], p2[4] });
                    // Only the y value is used, so the cross beam's height comes from the top
                    // value alone.
                    float yTop = Coords.ToUnity(new double[] { p2[0], p2[1], p2[5] }).y;
                    foreach (var post in new[] { ja, jb })
                        Box(m, new Vector3(post.x, (post.y + yTop) / 2f, post.z), Vector3.right * 0.0015f,
                            Vector3.forward * 0.0015f, Vector3.up * ((yTop - post.y) / 2f));
                    Wire(m, new Vector3(ja.x, yTop, ja.z), new Vector3(jb.x, yTop, jb.z));
                }
            // The geometry has already sagged the wire at every suspension.
            foreach (var s in g.catenary.wires)
                for (int i = 0; i + 1 < s.Length; i++)
                    Wire(w, Coords.ToUnity(s[i]), Coords.ToUnity(s[i + 1]));
            AddMesh(root, "Catenary masts", m.ToMesh("catenary masts"),
                    Materials.Metal(new Color(0.42f, 0.47f, 0.42f), 0.4f, 0.25f));
            if (w.vertices.Count > 0)
                AddMesh(root, "Contact wire", w.ToMesh("contact wire"),
                        Materials.Metal(new Color(0.55f, 0.35f, 0.2f), 0.6f, 0.5f));
        }

        /// <summary>
        /// Roads, squares and guide tapes; it returns early only when there are no roads, no
        /// squares and the tape list is null.
        /// </summary>
        void BuildRoads(Geometry g, GameObject root)
        {
            if ((g.roads == null || g.roads.Count == 0)
                && (g.squares == null || g.squares.Count == 0)
                && g.guide_tapes == null) return;
            // Surfaces are grouped by name, and a name with no palette entry gets the asphalt
            // colour.
            var surfaces = new Dictionary<string, MeshBuilder>();   // asphalt / cobbles / gravel
            var marks = new MeshBuilder();          // white centre lines
            var tape = new MeshBuilder();           // thin black guide line
            var deckM = new MeshBuilder();          // decks under road bridges

            var palette = new Dictionary<string, Color> {
                ["asphalt"] = new Color(0.30f, 0.30f, 0.32f), ["cobbles"] = new Color(0.45f, 0.42f, 0.38f),
                ["gravel"] = new Color(0.66f, 0.60f, 0.5f) };

            foreach (var rd in g.roads ?? new List<RoadGeom>())
            {
                if (rd.points == null || rd.points.Length < 2) continue;
                var p = Coords.ToUnity(rd.points);
                // width_mm / 2000 gives half the width in metres: 60mm becomes 0.03.
                float half = (float)(rd.width_mm / 2000.0);
                if (!surfaces.TryGetValue(rd.surface ?? "asphalt", out var mb))
                    mb = surfaces[rd.surface ?? "asphalt"] = new MeshBuilder();
                // A top 1mm above the path, with shoulders dropping 3mm over the 3mm outside each
                // edge.
                mb.Extrude(p, new[] {
                    new Vector2(-half - 0.003f, -0.003f), new Vector2(-half, 0.001f),
                    new Vector2( half,  0.001f), new Vector2( half + 0.003f, -0.003f)});

                // A deck under each bridged stretch of the road, given as point index ranges.
                foreach (var b in rd.bridges ?? new int[0][])
                {
                    // Each range is [first, last] point index, inclusive, with last after first
                    // and inside the road; [2, 5] takes points 2 to 5. Bad ranges are skipped.
                    if (b == null || b.Length < 2 || b[0] < 0 || b[1] >= p.Count || b[1] <= b[0]) continue;
                    var span = p.GetRange(b[0], b[1] - b[0] + 1);
                    // The deck reaches 4mm past each road edge and goes 6mm down.
                    float dhalf = half + 0.004f;
                    deckM.Extrude(span, new[] {
                        new Vector2(-dhalf, -0.006f), new Vector2(-dhalf, 0.0008f),
                        new Vector2( dhalf, 0.0008f), new Vector2( dhalf, -0.006f)});
                    // Parapets on both sides.
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Parapets are 1.5mm thick at the outer edge of the deck and rise to 9mm;
                        // Min and Max keep the x values in the same order on both sides, so both
                        // profiles wind the same way.
                        float outer = side * dhalf, inner = side * (dhalf - 0.0015f);
                        deckM.Extrude(span, new[] {
                            new Vector2(Math.Min(outer, inner), 0.0008f),
                            new Vector2(Math.Min(outer, inner), 0.009f),
                            new Vector2(Math.Max(outer, inner), 0.009f),
                            new Vector2(Math.Max(outer, inner), 0.0008f)});
                    }
                }

                // A guide road gets tape until it is painted; other roads get the file's
                // markings, or dashed centre lines on asphalt.
                if (rd.guide)
                {
                    // Once the guide is painted, guide roads get no tape.
                    if (!g.guide_painted)
                        tape.Extrude(p, new[] {
                            new Vector2(-0.002f, 0.0013f), new Vector2(0.002f, 0.0013f)});
                }
                else if (rd.lines != null)
                    foreach (var ln in rd.lines)
                    {
                        if (ln.points == null || ln.points.Length < 2) continue;
                        var q = Coords.ToUnity(ln.points);
                        // Markings lie at 1.2mm, just above the 1mm road top.
                        var strip = new[] { new Vector2(-0.0008f, RailWidth), new Vector2(0.0008f, RailWidth) };
                        if (!ln.dashed) { marks.Extrude(q, strip); continue; }
                        // Dashes take three points of every four, so each dash spans two segments
                        // and each gap one. With ten points, dashes use points 0 to 2 and 4 to 6;
                        // points 8 and 9 are too few for a third dash.
                        for (int i = 0; i + 2 < q.Count; i += 4)
                            marks.Extrude(q.GetRange(i, 3), strip);
                    }
                else if (rd.surface == "asphalt" || rd.surface == null)
                    for (int i = 0; i + 2 < p.Count; i += 4)
                        marks.Extrude(p.GetRange(i, 3), new[] {
                            new Vector2(-0.0006f, RailWidth), new Vector2(0.0006f, RailWidth)});
            }

            // Squares are filled from triangles given as index triplets into their outline, 1mm
            // above it; triplets with an index past the outline are skipped.
            foreach (var sq in g.squares ?? new List<SquareGeom>())
            {
                if (sq.outline == null || sq.outline.Length < 3) continue;
                if (!surfaces.TryGetValue(sq.surface ?? "asphalt", out var mb))
                    mb = surfaces[sq.surface ?? "asphalt"] = new MeshBuilder();
                var pts = Coords.ToUnity(sq.outline);
                int b = mb.vertices.Count;
                foreach (var q in pts) mb.vertices.Add(q + Vector3.up * 0.001f);
                // Each triangle is turned to face up, whichever way the file wound it.
                int[] tris = sq.triangles ?? new int[0];
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                    if (i0 >= pts.Count || i1 >= pts.Count || i2 >= pts.Count) continue;
                    // The upward test flips triangles the file wound the other way: a triplet (0,
                    // 1, 2) whose cross product points down is stored as (0, 2, 1).
                    bool up = Vector3.Cross(pts[i1] - pts[i0], pts[i2] - pts[i0]).y > 0;
                    mb.triangles.Add(b + i0);
                    mb.triangles.Add(b + (up ? i1 : i2));
                    mb.triangles.Add(b + (up ? i2 : i1));
                }
            }

            // Tapes are dropped once the guide is painted; a null tape list gives none.
            var tapes = g.guide_painted ? new List<TapeGeom>() : g.guide_tapes ?? new List<TapeGeom>();
            foreach (var tp in tapes)
            {
                if (tp.points == null || tp.points.Length < 2) continue;
                tape.Extrude(Coords.ToUnity(tp.points), new[] {
                    new Vector2(-0.002f, 0.0013f), new Vector2(0.002f, 0.0013f)});
            }

            foreach (var kv in surfaces)
                AddMesh(root, "Road " + kv.Key, kv.Value.ToMesh("road " + kv.Key),
                        Materials.Lit(palette.TryGetValue(kv.Key, out var col) ? col : palette["asphalt"]));
            if (deckM.vertices.Count > 0)
                AddMesh(root, "Road bridges", deckM.ToMesh("road bridges"),
                        Materials.Lit(new Color(0.62f, 0.61f, 0.58f)));
            if (marks.vertices.Count > 0)
                AddMesh(root, "Road markings", marks.ToMesh("road markings"), Materials.Lit(new Color(0.92f, 0.92f, 0.9f)));
            if (tape.vertices.Count > 0)
                AddMesh(root, "Guide tape", tape.ToMesh("guide tape"), Materials.Lit(new Color(0.08f, 0.08f, 0.09f)));
        }

        // A wire: a thin box from a to b.
        static void Wire(MeshBuilder mb, Vector3 a, Vector3 b)
        {
            // A wire shorter than 0.01mm adds nothing.
            var d = b - a;
            if (d.sqrMagnitude < 1e-10f) return;
            // The wire's cross-section is 0.3mm square; across is horizontal and up is square to
            // both the wire and across.
            var across = Vector3.Cross(Vector3.up, d).normalized * 0.00015f;
            var up = Vector3.Cross(d, across).normalized * 0.00015f;
            Box(mb, (a + b) / 2f, across, d / 2f, up);
        }

        /// <summary>
        /// Supports come as paths with a style: "ramp" gives a trough, and any other style a steel
        /// deck with two web girders, plus a truss or an arch for those two styles.
        /// </summary>
        void BuildSupports(Geometry g, GameObject root)
        {
            if (g.supports == null || g.supports.Count == 0) return;
            var ramp = new MeshBuilder();
            var steel = new MeshBuilder();
            foreach (var s in g.supports)
            {
                var path = Coords.ToUnity(s.points);
                if (path.Count < 2) continue;
                // Ramps need only the trough profile and skip everything below.
                if (s.style == "ramp")
                {
                    ramp.Extrude(path, RampProfile);
                    continue;
                }
                steel.Extrude(path, SteelDeck);
                // Two web girders below the deck.
                foreach (float side in new[] { -0.0235f, 0.0235f })
                    steel.Extrude(path, Girder(side, -0.010f, -0.002f, 0.002f));
                // The two side girders sit 23.5mm either side of the centre.
                if (s.style == "truss")
                {
                    // A top chord on each side, with posts and diagonals down to the deck.
                    foreach (float side in new[] { -0.0235f, 0.0235f })
                    {
                        // The top chord lies 37mm to 40mm up; posts and diagonals run from 4mm
                        // below the path to 38.5mm.
                        steel.Extrude(path, Girder(side, 0.037f, 0.04f, 0.003f));
                        var bottom = Offset(path, side, _ => -0.004f);
                        var top = Offset(path, side, _ => 0.0385f);
                        for (int i = 0; i < bottom.Count; i++)
                        {
                            // A post at each path point, and a diagonal in each gap whose
                            // direction alternates (bottom to top on even points, top to bottom on
                            // odd), giving a zigzag.
                            Beam(steel, bottom[i], top[i], 0.0015f);
                            if (i + 1 < bottom.Count)
                                Beam(steel, i % 2 == 0 ? bottom[i] : top[i], i % 2 == 0 ? top[i + 1] : bottom[i + 1], RailWidth);
                        }
                    }
                }
                else if (s.style == "arch")
                {
                    // t runs 0 to 1 by point index, so the rib starts and ends 4mm below the path
                    // and peaks 66mm above it at t = 0.5.
                    float Rise(float t) => -0.004f + 0.28f * t * (1f - t);   // parabola over the span
                    foreach (float side in new[] { -0.0235f, 0.0235f })
                    {
                        var rib = Offset(path, side, Rise);
                        steel.Extrude(rib, new[] {
                            new Vector2(-0.002f, -0.003f), new Vector2(-0.002f, 0.002f),
                            new Vector2( 0.002f, 0.002f), new Vector2( 0.002f, -0.003f)});
                        var deck = Offset(path, side, _ => -0.004f);
                        // Hangers join deck and rib at interior points only, since the rib meets
                        // the deck line at both ends.
                        for (int i = 1; i < deck.Count - 1; i++)
                            Beam(steel, deck[i], rib[i], RailWidth);
                    }
                }
            }
            if (ramp.vertices.Count > 0)
                AddMesh(root, "Ramp pieces", ramp.ToMesh("ramps"),
                        Materials.Lit(new Color(0.36f, 0.34f, 0.31f)));
            if (steel.vertices.Count > 0)
                AddMesh(root, "Steel bridges", steel.ToMesh("steel bridges"),
                        Materials.Metal(new Color(0.27f, 0.32f, 0.3f), 0.35f, 0.2f));
        }

        /// <summary>
        /// One wall per backdrop segment on each board; all share one textured material, made only
        /// when the first usable segment is found.
        /// </summary>
        void BuildBackdrops(Geometry g, GameObject root)
        {
            if (g.boards == null) return;
            Material mat = null;
            foreach (var b in g.boards)
            {
                if (b.backdrop == null) continue;
                // Height in mm from the board, or 450mm.
                float h = (float)(b.backdrop_mm > 0 ? b.backdrop_mm : 450.0) / 1000f;
                foreach (var seg in b.backdrop)
                {
                    // Only the first two points of a segment are used; shorter segments are
                    // skipped.
                    if (seg.Length < 2) continue;
                    if (mat == null)
                    {
                        // Albedo and emission, so the backdrop still shows in shadow.
                        mat = Materials.Lit(Color.white);
                        var tex = BackdropTexture();
                        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                        if (mat.HasProperty("_EmissionMap"))
                        {
                            mat.EnableKeyword("_EMISSION");
                            mat.SetTexture("_EmissionMap", tex);
                            mat.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f));
                        }
                    }
                    var a = Coords.ToUnity(seg[0]);
                    var c = Coords.ToUnity(seg[1]);
                    float len = Vector3.Distance(a, c);
                    // One quad per segment, floor to top, with a face on each side.
                    var mesh = new Mesh { name = "backdrop" };
                    // The four corners are listed twice so the two faces get separate normals when
                    // they are recalculated.
                    mesh.vertices = new[] {
                        a, c, c + Vector3.up * h, a + Vector3.up * h,    // outside
                        a, c, c + Vector3.up * h, a + Vector3.up * h};   // inside
                    // The texture repeats once per four backdrop heights along the wall.
                    float u = len / (h * 4f);
                    // u grows with wall length. A 0.9m wall 0.45m high gets u = 0.9 / 1.8 = 0.5,
                    // so half the texture width, keeping the picture in proportion at any height.
                    mesh.uv = new[] {
                        new Vector2(0, 0), new Vector2(u, 0), new Vector2(u, 1), new Vector2(0, 1),
                        new Vector2(0, 0), new Vector2(u, 0), new Vector2(u, 1), new Vector2(0, 1)};
                    // The first face and the second are wound opposite ways, so the wall shows
                    // from both sides.
                    mesh.triangles = new[] { 0, 2, 1, 0, 3, 2,   4, 5, 6, 4, 6, 7 };
                    mesh.RecalculateNormals();
                    AddMesh(root, "Backdrop " + b.name, mesh, mat);
                }
            }
        }

        /// <summary>
        /// A new 1024×256 texture with mipmaps on each call; BuildBackdrops calls it at most once
        /// per build.
        /// </summary>
        static Texture2D BackdropTexture()
        {
            // Two ridge lines in front of a sky that is hazy at the horizon.
            float Ridge(float x, float baseH, float amp, int seed)
            {
                // A sum of five sines. Each frequency is a whole number, so the ridge at x = 1
                // meets the ridge at x = 0 and the texture repeats without a seam. For seed 3 the
                // frequencies are 2, 6, 3, 8 and 15.
                float r = 0;
                for (int k = 1; k <= 5; k++)
                {
                    float f = k * (1 + (seed + k) % 3);
                    r += Mathf.Sin(Mathf.PI * 2 * (f * x + 0.37f * seed * k)) / f;
                }
                return baseH + amp * r;
            }
            var t = new Texture2D(1024, 256, TextureFormat.RGB24, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "backdrop";
            var px = new Color[1024 * 256];
            for (int x = 0; x < 1024; x++)
            {
                float fx = x / 1024f;
                // Row 0 is the bottom of the texture; the far ridge stands higher than the near
                // one.
                float far = Ridge(fx, 0.42f, 0.09f, 3);        // higher, fainter
                float near = Ridge(fx, 0.28f, 0.07f, 7);       // lower, sharper
                for (int y = 0; y < 256; y++)
                {
                    float fy = y / 256f;
                    // The sky stays the haze colour up to 30% of the height, then fades to blue at
                    // the top.
                    Color c = Color.Lerp(new Color(0.86f, 0.9f, 0.93f), new Color(0.50f, 0.68f, 0.9f),
                                         Mathf.Clamp01((fy - 0.3f) / 0.7f));      // hazy at the horizon
                    // Below the far ridge the sky is mixed 65% toward a bluish grey, so that ridge
                    // looks faint.
                    if (fy < far) c = Color.Lerp(new Color(0.6f, 0.68f, 0.78f), c, 0.35f);
                    // Below the near ridge the colour runs from a darker green-grey at the bottom
                    // to a lighter one at the ridge line; Max keeps the division safe.
                    if (fy < near) c = Color.Lerp(new Color(0.42f, 0.52f, 0.5f),
                                                  new Color(0.55f, 0.62f, 0.62f), fy / Mathf.Max(near, 0.001f));
                    px[y * 1024 + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Each board is a plain box over the outline's bounding rectangle, not its exact shape,
        /// 2mm smaller on each side and hanging 2mm below its lowest point.
        /// </summary>
        void BuildBoards(Geometry g, GameObject root)
        {
            if (g.boards == null) return;
            var oak = Materials.Lit(new Color(0.62f, 0.52f, 0.38f));
            foreach (var b in g.boards)
            {
                if (b.outline == null || b.outline.Length < 3) continue;
                var pts = Coords.ToUnity(b.outline);
                Vector3 lo = pts[0], hi = pts[0];
                foreach (var p in pts) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                float th = (float)(b.thickness_mm > 0 ? b.thickness_mm : 18.0) / 1000f;
                var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plate.name = "Board " + b.name;
                plate.transform.SetParent(root.transform, false);
                // Thickness in mm from the board, or 18mm; the box top sits 2mm below the lowest
                // outline point.
                plate.transform.localPosition = new Vector3((lo.x + hi.x) / 2f, lo.y - th / 2f - 0.002f, (lo.z + hi.z) / 2f);
                // Each side is at least 10mm, so tiny outlines still give a visible board.
                plate.transform.localScale = new Vector3(Mathf.Max(0.01f, hi.x - lo.x - 0.004f), th, Mathf.Max(0.01f, hi.z - lo.z - 0.004f));
                plate.GetComponent<Renderer>().sharedMaterial = oak;
            }
            // A dark floor below the boards.
            var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            floor.name = "Floor";
            floor.transform.SetParent(root.transform, false);
            // Unity's plane is 10 units square, so this floor is 40m square, 0.8m below the layout
            // root.
            floor.transform.localPosition = new Vector3(0, -0.8f, 0);
            floor.transform.localScale = new Vector3(4f, 1f, 4f);
            floor.GetComponent<Renderer>().sharedMaterial = Materials.Lit(new Color(0.3f, 0.3f, 0.32f));
        }

        // Frame ribs: triangle meshes from the file.
        static void BuildRibs(Geometry g, GameObject root)
        {
            // Each frame holds points and index triplets; its triangles are added twice, once per
            // winding.
            if (g.frames == null || g.frames.Count == 0) return;
            var mb = new MeshBuilder();
            foreach (var f in g.frames)
            {
                if (f.points == null || f.triangles == null) continue;
                int b = mb.vertices.Count;
                // The second copy of the points starts n vertices after the first, which the
                // reversed triangles use.
                int n = f.points.Length;
                for (int face = 0; face < 2; face++)     // both sides, so the rib shows either way round
                    foreach (var p in f.points)
                        mb.vertices.Add(Coords.ToUnity(p));
                for (int i = 0; i + 2 < f.triangles.Length; i += 3)
                {
                    int a = f.triangles[i], bb = f.triangles[i + 1], c = f.triangles[i + 2];
                    // Out-of-range indices drop the triangle.
                    if (a >= n || bb >= n || c >= n) continue;
                    // The back copy swaps the last two indices, so each rib face is visible from
                    // both sides.
                    mb.triangles.AddRange(new[] { b + a, b + bb, b + c, b + n + a, b + n + c, b + n + bb });
                }
            }
            if (mb.vertices.Count > 0)
                AddMesh(root, "Ribs", mb.ToMesh("ribs"), Materials.Lit(new Color(0.78f, 0.64f, 0.45f)));
        }

        /// <summary>
        /// Draws a fascia wall round every board outline and a sky plate behind all boards. It
        /// works in file units, which the code treats as millimetres when it converts points.
        /// </summary>
        void BuildFrame(Geometry g, GameObject root)
        {
            if (g.boards == null || g.boards.Count == 0) return;
            var t = g.terrain;
            // The grid is used only when its height count matches nx × ny and it is at least 2×2.
            bool hasGround = t != null && t.z != null && t.nx >= 2 && t.ny >= 2
                             && t.z.Length == t.nx * t.ny;
            // Highest ground in the cells around a point, or null without a terrain grid.
            double? GroundNear(double px, double py)
            {
                if (!hasGround) return null;
                // The nearest grid node to the point, found in file units from the grid origin.
                int ci = (int)Math.Round((px - t.origin[0]) / t.cell_mm);
                int cj = (int)Math.Round((py - t.origin[1]) / t.cell_mm);
                double? gz = null;
                // Looks at the 3×3 nodes around it, skipping those outside the grid or without
                // height, and keeps the highest; none found gives null.
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int i = ci + di, j = cj + dj;
                        if (i < 0 || j < 0 || i >= t.nx || j >= t.ny) continue;
                        var z = t.z[j * t.nx + i];
                        if (z != null && (gz == null || z > gz)) gz = z;
                    }
                return gz;
            }
            // The fascia follows each board's border, from well below the board up to
            // just above the board or the ground beside it, whichever is higher.
            var mb = new MeshBuilder();
            // Bounds of all outlines in file x and y, and mxz for the highest fascia top, which
            // sets the sky plate's height.
            double mnx = double.MaxValue, mxx = double.MinValue, mnz = double.MaxValue, mxz = double.MinValue;
            foreach (var b in g.boards)
            {
                if (b.outline == null || b.outline.Length < 3) continue;
                int m = b.outline.Length;
                for (int i = 0; i < m; i++)
                {
                    var a = b.outline[i];
                    var c = b.outline[(i + 1) % m];
                    // Outline points without a third value count as height 0.
                    double za = a.Length > 2 ? a[2] : 0;
                    double zc = c.Length > 2 ? c[2] : 0;
                    mnx = Math.Min(mnx, a[0]); mxx = Math.Max(mxx, a[0]);
                    mnz = Math.Min(mnz, a[1]);
                    double segLen = Math.Sqrt((c[0] - a[0]) * (c[0] - a[0])
                                              + (c[1] - a[1]) * (c[1] - a[1]));
                    // One wall section per 20 units along the border.
                    int steps = Math.Max(1, (int)Math.Ceiling(segLen / 20.0));
                    Vector3? prev = null, prev2 = null;
                    for (int s = 0; s <= steps; s++)
                    {
                        double t2 = (double)s / steps;
                        double x = a[0] + (c[0] - a[0]) * t2;
                        double y = a[1] + (c[1] - a[1]) * t2;
                        double zb = za + (zc - za) * t2;
                        // The top is 3 units above the board or the ground nearby, whichever is
                        // higher; the bottom is 100 units below the board. With no grid,
                        // GroundNear is null and the board height is used.
                        double z = Math.Max(zb, GroundNear(x, y) ?? zb) + 3;
                        mxz = Math.Max(mxz, z);
                        var top = Coords.ToUnity(new[] { x, y, z });
                        var bot = Coords.ToUnity(new[] { x, y, zb - 100 });
                        if (prev != null)
                        {
                            // Both sides of the wall.
                            int b0 = mb.vertices.Count;
                            // Four corners of the section (previous bottom, bottom, top, previous
                            // top), repeated so the second copy can take the other winding.
                            mb.vertices.AddRange(new[] { prev2.Value, bot, top, prev.Value,
                                                         prev2.Value, bot, top, prev.Value });
                            mb.triangles.AddRange(new[] { b0, b0 + 1, b0 + 2, b0, b0 + 2, b0 + 3,
                                                          b0 + 4, b0 + 6, b0 + 5, b0 + 4, b0 + 7, b0 + 6 });
                        }
                        prev = top;
                        prev2 = bot;
                    }
                }
            }
            var mat = Materials.Lit(new Color(0.20f, 0.24f, 0.18f));
            var fascia = new GameObject("Fascia");
            fascia.transform.SetParent(root.transform, false);
            fascia.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("Fascia");
            fascia.AddComponent<MeshRenderer>().sharedMaterial = mat;

            // Only drawn when the outlines have some width in x.
            if (mnx < mxx)
            {
                // A sky plate across the whole width, 15 units behind the nearest border.
                const double depth = 0;
                // At least 400 units high, or 250 above the highest fascia top.
                double height = Math.Max(400, mxz + 250);
                var plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
                plate.name = "Backdrop";
                UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
                plate.transform.SetParent(root.transform, false);
                // The plate stands at the smallest outline y minus 15 and spans the full x range
                // from height 0 to height.
                var lo = Coords.ToUnity(new[] { mnx, mnz - 15, depth });
                var hi = Coords.ToUnity(new[] { mxx, mnz - 15, height });
                plate.transform.localPosition = (lo + hi) / 2f;
                // Unity's quad is 1 unit square in its own x–y plane, so with no rotation it
                // stands upright, and the scale sets width and height directly.
                plate.transform.localScale = new Vector3(hi.x - lo.x, hi.y - lo.y, 1f);
                plate.transform.localRotation = Quaternion.identity;
                var plateMat = Materials.Lit(Color.white);
                plateMat.mainTexture = SkyTexture();
                plate.GetComponent<Renderer>().sharedMaterial = plateMat;
            }
        }

        /// <summary>
        /// Made once and cached for every later build; clamped rather than repeated, so the picture
        /// is not tiled across the plate.
        /// </summary>
        static Texture2D SkyTexture()
        {
            if (sky != null) return sky;
            var t = new Texture2D(1024, 256, TextureFormat.RGB24, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[1024 * 256];
            Color haze = new Color(0.86f, 0.90f, 0.92f), blue = new Color(0.45f, 0.62f, 0.85f);
            Color near = new Color(0.55f, 0.64f, 0.70f), low = new Color(0.40f, 0.50f, 0.44f);
            for (int x = 0; x < 1024; x++)
            {
                float fx = x / 1024f;
                // Two ridge silhouettes in front of the sky.
                float r1 = 0.58f + 0.07f * Mathf.Sin(fx * 9.1f + 1.3f)
                                 + 0.04f * Mathf.Sin(fx * 23.7f)
                                 + 0.02f * Mathf.Sin(fx * 61f + 2f);
                // Both ridges are sums of sines; the later ridge is painted last, so where both
                // cover a pixel the lower ridge's colour wins.
                float r2 = 0.47f + 0.06f * Mathf.Sin(fx * 6.3f + 4.1f)
                                 + 0.03f * Mathf.Sin(fx * 17.9f + 0.7f)
                                 + 0.015f * Mathf.Sin(fx * 47f);
                for (int y = 0; y < 256; y++)
                {
                    float fy = y / 256f;
                    // Haze low down, blue higher up.
                    var col = Color.Lerp(haze, blue, Mathf.Pow(fy, 0.8f));
                    // Ridges are flat colours; only the sky above them has a gradient.
                    if (fy < r1) col = near;
                    if (fy < r2) col = low;
                    px[(y * 1024 + x)] = col;
                }
            }
            t.SetPixels(px);
            t.Apply();
            return sky = t;
        }

        /// <summary>
        /// Terrain order: vertices and triangles from the file's mesh or the grid, ground lowered
        /// under track, triangles removed at portals, triangles split at walls, water covers laid,
        /// then one textured mesh or three slope meshes.
        /// </summary>
        void BuildTerrain(Geometry g, GameObject root)
        {
            var t = g.terrain;
            // The height grid must be valid even when the file ships its own mesh, since portal
            // removal and GroundAt use its cell size and grid.
            if (t == null || t.z == null || t.nx < 2 || t.ny < 2 || t.z.Length != t.nx * t.ny) return;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // The file's own mesh where it ships one, else the height grid.
            if (t.mesh != null && t.mesh.points != null && t.mesh.triangles != null && t.mesh.triangles.Length > 0)
            {
                // The file's points are a flat list of x, y, z triples; a trailing partial triple
                // is ignored.
                for (int i = 0; i + 2 < t.mesh.points.Length; i += 3)
                    vertices.Add(Coords.ToUnity(new[] { t.mesh.points[i], t.mesh.points[i + 1], t.mesh.points[i + 2] }));
                // The file's triangle indices are used as given.
                triangles.AddRange(t.mesh.triangles);
            }
            else
                GridTriangles(t, vertices, triangles);
            // The ground under the track is lowered to a trackbed.
            BedTrack(g, vertices);
            // Portals are opened before the wall cut, so only kept triangles are split; both
            // return a new triangle list.
            triangles = OpenPortals(g, t, vertices, triangles);
            triangles = CutAtWalls(g, vertices, triangles);
            if (triangles.Count == 0) return;
            // Water covers copy ground triangles, so they must be laid after lowering, opening and
            // cutting.
            WaterCovers(root, g, vertices, triangles);
            float gmin = float.MaxValue, gmax = float.MinValue;
            foreach (var v in vertices) { gmin = Mathf.Min(gmin, v.y); gmax = Mathf.Max(gmax, v.y); }
            // GroundLook gets the height range of the final vertices; a null material means the
            // slope-coloured fallback below.
            var skin = GroundLook.Material(gmin, gmax);
            if (skin != null)
            {
                // 32-bit indices allow more than 65,535 vertices, which a dense grid can exceed.
                var smesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                smesh.SetVertices(vertices);
                smesh.SetTriangles(triangles, 0);
                // One colour per vertex from GroundLook.Wetness, set before the normals are
                // recalculated.
                smesh.colors = GroundLook.Wetness(vertices, g);
                smesh.RecalculateNormals();
                smesh.RecalculateBounds();
                AddMesh(root, "Terrain", smesh, skin);
                return;
            }
            var dry = new List<int>(); var shad = new List<int>(); var green = new List<int>();
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                // Triangles are sorted by the up part of their face normal, and its absolute value
                // makes the file's winding irrelevant. dry takes faces within about 35 degrees of
                // level (|n.y| at least 0.82), shad faces between about 35 and 50 degrees, and
                // green anything steeper.
                var n = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]],
                                      vertices[triangles[i + 2]] - vertices[triangles[i]]).normalized;
                // Steeper faces go to the second and third materials.
                var bucket = Mathf.Abs(n.y) < 0.64f ? green
                    : Mathf.Abs(n.y) < 0.82f ? shad : dry;
                bucket.Add(triangles[i]); bucket.Add(triangles[i + 1]); bucket.Add(triangles[i + 2]);
            }
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            // The three lists become three submeshes over one shared vertex list, matched in order
            // to the three materials below.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(dry, 0);
            mesh.SetTriangles(shad, 1);
            mesh.SetTriangles(green, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var unity = new GameObject("Terrain");
            unity.transform.SetParent(root.transform, false);
            unity.AddComponent<MeshFilter>().sharedMesh = mesh;
            unity.AddComponent<MeshRenderer>().sharedMaterials = new[] {
                Materials.Lit(new Color(0.42f, 0.53f, 0.30f)),   // flat
                Materials.Lit(new Color(0.50f, 0.44f, 0.33f)),   // sloped
                Materials.Lit(new Color(0.46f, 0.44f, 0.41f))};  // steep
        }

        /// <summary>
        /// One vertex per grid node with a height, placed at origin + index × cell in file
        /// millimetres; nodes without a height get index −1 and no vertex.
        /// </summary>
        static void GridTriangles(TerrainGeom t, List<Vector3> vertices, List<int> triangles)
        {
            var index = new int[t.nx * t.ny];
            for (int j = 0; j < t.ny; j++)
                for (int i = 0; i < t.nx; i++)
                {
                    int k = j * t.nx + i;
                    if (t.z[k] == null) { index[k] = -1; continue; }
                    index[k] = vertices.Count;
                    vertices.Add(Coords.ToUnity(new[] { t.origin[0] + i * t.cell_mm, t.origin[1] + j * t.cell_mm, t.z[k].Value }));
                }
            // Each cell becomes two triangles only when all four corners have heights, so missing
            // heights leave holes a whole cell wide.
            for (int j = 0; j + 1 < t.ny; j++)
                for (int i = 0; i + 1 < t.nx; i++)
                {
                    int a = index[j * t.nx + i];
                    int b = index[j * t.nx + i + 1];
                    int c = index[(j + 1) * t.nx + i + 1];
                    int d = index[(j + 1) * t.nx + i];
                    if (a >= 0 && b >= 0 && c >= 0 && d >= 0)
                        triangles.AddRange(new[] { a, b, c, a, c, d });
                }
        }

        // Lowers ground vertices near level track: fully within 16mm, fading out by 27mm.
        void BedTrack(Geometry g, List<Vector3> vertices)
        {
            // Track points are bucketed in 5cm cells, so each ground vertex only checks the 3×3
            // cells around it, which covers the 27mm reach.
            const float cell = 0.05f;
            var grid = new Dictionary<(int, int), List<Vector3>>();
            foreach (var e in g.edges)
            {
                // Tunnel and bridge edges do not lower the ground, nor does any edge without a
                // stored path.
                if (e.tunnel || e.bridge || !edgePaths.TryGetValue(e.id, out var path)) continue;
                for (int i = 0; i + 1 < path.Count; i++)
                {
                    // Each segment is sampled at least every 8mm; the last point of each segment
                    // is the first of the next, so only the path's final point is not sampled.
                    int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(path[i], path[i + 1]) / 0.008f));
                    for (int k = 0; k < n; k++)
                    {
                        var p = Vector3.Lerp(path[i], path[i + 1], (float)k / n);
                        var key = (Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.z / cell));
                        if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<Vector3>();
                        list.Add(p);
                    }
                }
            }
            for (int v = 0; v < vertices.Count; v++)
            {
                var q = vertices[v];
                int cx = Mathf.FloorToInt(q.x / cell);
                int cz = Mathf.FloorToInt(q.z / cell);
                float best = float.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!grid.TryGetValue((cx + dx, cz + dz), out var list)) continue;
                        foreach (var p in list)
                        {
                            // Only track within 3mm of the vertex's height counts, so ground well
                            // below a bridge or above a tunnel is left alone.
                            if (Mathf.Abs(p.y - q.y) > 0.003f) continue;
                            best = Mathf.Min(best, new Vector2(p.x - q.x, p.z - q.z).magnitude);
                        }
                    }
                if (best < 0.027f)
                {
                    // Full drop within 16mm, linear fade to nothing at 27mm. At 21.5mm the weight
                    // is (27 − 21.5) / 11 = 0.5, lowering the vertex by 2.75mm of the full 5.5mm.
                    float weight = best <= 0.016f ? 1f : (0.027f - best) / 0.011f;
                    vertices[v] = q - Vector3.up * (0.0055f * weight);
                }
            }
        }

        // Splits every ground triangle that a wall's foot line crosses, so the ground
        // can step at the wall instead of sloping through it.
        static List<int> CutAtWalls(Geometry g, List<Vector3> vertices, List<int> triangles)
        {
            float Cross(Vector2 u, Vector2 v) => u.x * v.y - u.y * v.x;
            Vector2 Flat(Vector3 p) => new Vector2(p.x, p.z);
            bool Crosses(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
            {
                float d0 = Cross(b1 - b0, a0 - b0);
                float d1 = Cross(b1 - b0, a1 - b0);
                float d2 = Cross(a1 - a0, b0 - a0);
                float d3 = Cross(a1 - a0, b1 - a0);
                // True only for a proper crossing: endpoints that merely touch the other segment,
                // or segments that are collinear, give a zero product and do not count.
                return d0 * d1 < 0f && d2 * d3 < 0f;
            }
            if (g.walls == null || g.walls.Count == 0) return triangles;
            const float cell = 0.05f;
            // Each wall foot segment is listed in every 5cm cell its bounding box covers;
            // zero-length segments are dropped.
            var segments = new List<(Vector2 a, Vector2 b)>();
            var grid = new Dictionary<(int, int), List<int>>();
            foreach (var w in g.walls)
            {
                if (w.foot == null || w.foot.Length < 2) continue;
                var foot = Coords.ToUnity(w.foot);
                for (int i = 0; i + 1 < foot.Count; i++)
                {
                    var a = new Vector2(foot[i].x, foot[i].z);
                    var b = new Vector2(foot[i + 1].x, foot[i + 1].z);
                    if ((b - a).sqrMagnitude < 1e-12f) continue;
                    int index = segments.Count;
                    segments.Add((a, b));
                    for (int cx = Mathf.FloorToInt(Mathf.Min(a.x, b.x) / cell); cx <= Mathf.FloorToInt(Mathf.Max(a.x, b.x) / cell); cx++)
                        for (int cz = Mathf.FloorToInt(Mathf.Min(a.y, b.y) / cell); cz <= Mathf.FloorToInt(Mathf.Max(a.y, b.y) / cell); cz++)
                        {
                            if (!grid.TryGetValue((cx, cz), out var list)) grid[(cx, cz)] = list = new List<int>();
                            list.Add(index);
                        }
                }
            }
            if (segments.Count == 0) return triangles;
            var result = new List<int>(triangles.Count);
            // A segment can sit in several cells, and seen makes sure it is tested only once per
            // triangle.
            var seen = new HashSet<int>();
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                int[] tri = { triangles[t], triangles[t + 1], triangles[t + 2] };
                var p0 = Flat(vertices[tri[0]]);
                var p1 = Flat(vertices[tri[1]]);
                var p2 = Flat(vertices[tri[2]]);
                // Only the first crossing segment found is used, so a triangle crossed by two
                // walls is split once, and its pieces are not tested again.
                int hit = -1;
                seen.Clear();
                var lo = Vector2.Min(p0, Vector2.Min(p1, p2));
                var hi = Vector2.Max(p0, Vector2.Max(p1, p2));
                for (int cx = Mathf.FloorToInt(lo.x / cell); cx <= Mathf.FloorToInt(hi.x / cell) && hit < 0; cx++)
                    for (int cz = Mathf.FloorToInt(lo.y / cell); cz <= Mathf.FloorToInt(hi.y / cell) && hit < 0; cz++)
                    {
                        if (!grid.TryGetValue((cx, cz), out var list)) continue;
                        foreach (int s in list)
                        {
                            if (!seen.Add(s)) continue;
                            var (a, b) = segments[s];
                            if (Crosses(p0, p1, a, b) || Crosses(p1, p2, a, b) || Crosses(p2, p0, a, b))
                            {
                                hit = s;
                                break;
                            }
                        }
                    }
                if (hit < 0)
                {
                    result.Add(tri[0]); result.Add(tri[1]); result.Add(tri[2]);
                    continue;
                }
                // The triangle's corners are sorted to the left or right of the wall line; each
                // edge that crosses gets two new vertices at the crossing point.
                var (wa, wb) = segments[hit];
                var left = new List<int>();
                var right = new List<int>();
                for (int k = 0; k < 3; k++)
                {
                    int i0 = tri[k], i1 = tri[(k + 1) % 3];
                    var v0 = vertices[i0];
                    var v1 = vertices[i1];
                    // The sign of the cross product gives the side; a corner exactly on the line
                    // counts as left.
                    float s0 = Cross(wb - wa, Flat(v0) - wa);
                    float s1 = Cross(wb - wa, Flat(v1) - wa);
                    (s0 >= 0f ? left : right).Add(i0);
                    if (s0 >= 0f != s1 >= 0f)
                    {
                        // Two vertices at the cut, one at each side's height.
                        var x = Vector3.Lerp(v0, v1, s0 / (s0 - s1));
                        // The crossing lies at s0 / (s0 − s1) along the edge: with s0 = 2 and s1 =
                        // −1 that is two thirds of the way from v0 to v1.
                        int near = vertices.Count;
                        // Both new vertices share the crossing's x and z, but one takes v0's
                        // height and the other v1's, so each side keeps its own level and the
                        // ground steps straight up at the wall.
                        vertices.Add(new Vector3(x.x, v0.y, x.z));
                        int far = vertices.Count;
                        vertices.Add(new Vector3(x.x, v1.y, x.z));
                        (s0 >= 0f ? left : right).Add(near);
                        (s0 >= 0f ? right : left).Add(far);
                    }
                }
                // Each side is fanned from its first vertex; one side has three vertices and the
                // other four, so a split triangle becomes three. Vertices keep their original
                // order, so the winding is kept.
                foreach (var side in new[] { left, right })
                    for (int k = 1; k + 1 < side.Count; k++)
                    {
                        result.Add(side[0]); result.Add(side[k]); result.Add(side[k + 1]);
                    }
            }
            return result;
        }

        // Drops the ground triangles in front of each tunnel portal's opening.
        static List<int> OpenPortals(Geometry g, TerrainGeom t, List<Vector3> vertices, List<int> triangles)
        {
            // Without portals the list is returned unchanged.
            if (g.portals == null || g.portals.Count == 0) return triangles;
            // The grid cell size in metres widens the opening and sets how far in front of the
            // portal ground is removed.
            float cell = (float)t.cell_mm / 1000f;
            var kept = new List<int>(triangles.Count);
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                var a = vertices[triangles[i]];
                var b = vertices[triangles[i + 1]];
                var c = vertices[triangles[i + 2]];
                var centre = (a + b + c) / 3f;
                bool open = false;
                foreach (var p in g.portals)
                {
                    var at = Coords.ToUnity(p.pos);
                    var fwd = Direction(p.heading);
                    var right = Vector3.Cross(Vector3.up, fwd);
                    // Half the opening width plus half a cell, so cells at the edge of the opening
                    // are also removed.
                    float halfWidth = (float)p.width_mm / 2000f + cell * 0.5f;
                    float top = at.y + (float)p.height_mm / 1000f;
                    float across = Vector3.Dot(centre - at, right);
                    // nearest is the smallest distance of any corner along the portal's forward
                    // direction.
                    float nearest = Mathf.Min(Vector3.Dot(a - at, fwd),
                                              Mathf.Min(Vector3.Dot(b - at, fwd), Vector3.Dot(c - at, fwd)));
                    // A triangle goes when its centre lies within the widened opening and below
                    // its top, and its most negative corner is between 2.2 cells behind the portal
                    // plane and the plane itself. With 10mm cells, corners at 5, −3 and 8mm remove
                    // it; a corner at −30mm keeps it.
                    if (Mathf.Abs(across) < halfWidth && nearest <= 0f && nearest > -cell * 2.2f
                        && centre.y < top - 0.0005f)
                    {
                        open = true;
                        break;
                    }
                }
                if (!open)
                {
                    kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]);
                }
            }
            return kept;
        }

        /// <summary>
        /// MasonryLook may return null; then a plain material in the style's colour is used.
        /// </summary>
        static Material WallMaterial(string style, double scale) =>
            MasonryLook.Material(style, WallColour(style), scale) ?? Materials.Lit(WallColour(style));

        /// <summary>
        /// Unknown styles, including the default natural_stone, get the general stone colour.
        /// </summary>
        static Color WallColour(string style)
        {
            switch (style)
            {
                case "ashlar": return new Color(0.68f, 0.66f, 0.62f);
                case "concrete": return new Color(0.62f, 0.62f, 0.6f);
                case "brick": return new Color(0.56f, 0.27f, 0.2f);
                case "rock": return new Color(0.42f, 0.4f, 0.37f);
                default: return new Color(0.55f, 0.53f, 0.48f);
            }
        }

        // A repeatable value in [-1, 1] from three integers.
        static float Noise(int i, int j, int k)
        {
            // Mixes the three integers with large odd multipliers, so equal inputs always give the
            // same value and neighbouring inputs differ.
            int h = i * 73856093 ^ j * 19349663 ^ k * 83492791;
            // The low 16 bits, 0 to 65535, are scaled to the range −1 to 1.
            return (uint)(((h ^ (int)((uint)h >> 13)) * 1274126177) & 65535) / 32767.5f - 1f;
        }

        // A rough rock face on both sides of a wall, and a flat top.
        static void RockFace(MeshBuilder mb, List<Vector3> foot, List<Vector3> top, List<Vector3> side, List<float> along)
        {
            int n = foot.Count;
            // s = −1 makes one face and s = +1 the other, each pushed out by the side vector.
            for (int s = -1; s <= 1; s += 2)
            {
                int b = mb.vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    var outward = side[i].normalized * s;
                    // Seven rows per point from foot to top; the foot row has no bulge, so the
                    // face meets the ground, and only the top row is lifted.
                    for (int k = 0; k <= 6; k++)
                    {
                        float f = k / 6f;
                        var p = Vector3.Lerp(foot[i], top[i], f) + side[i] * s;
                        float bulge = k == 0 ? 0f : 0.004f * Noise(i, k, s);
                        float lift = k == 6 ? 0.004f * Noise(i, 99, s) : 0f;
                        mb.vertices.Add(p + outward * bulge + Vector3.up * lift);
                        // u is the distance along the wall, nudged by the bulge, and v is height,
                        // so the stone texture stays level.
                        mb.uvs.Add(new Vector2(along[i] + 0.37f * bulge, p.y + lift));
                    }
                }
                for (int i = 0; i + 1 < n; i++)
                    for (int k = 0; k < 6; k++)
                    {
                        // Vertices run seven per point, so the next point's matching row is seven
                        // further on.
                        int v0 = b + i * 7 + k, v1 = v0 + 1, v2 = v0 + 7, v3 = v2 + 1;
                        // The two faces use opposite windings, so each faces away from the wall's
                        // centre line.
                        if (s > 0)
                            mb.triangles.AddRange(new[] { v0, v2, v1, v1, v2, v3 });
                        else
                            mb.triangles.AddRange(new[] { v0, v1, v2, v1, v3, v2 });
                    }
            }
            // The flat top spans both sides, its v running 0 to the full thickness.
            for (int i = 0; i + 1 < n; i++)
            {
                float w = side[i].magnitude * 2f;
                Quad(mb, top[i] - side[i], top[i + 1] - side[i + 1], top[i + 1] + side[i + 1], top[i] + side[i],
                     new Vector2(along[i], 0f), new Vector2(along[i + 1], 0f),
                     new Vector2(along[i + 1], w), new Vector2(along[i], w));
            }
        }

        // A two-sided quad.
        static void Quad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Both faces of the quad get their own four vertices, so their normals stay apart.
            int i0 = mb.vertices.Count;
            mb.vertices.AddRange(new[] { a, b, c, d, a, b, c, d });
            mb.triangles.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3,
                                          i0 + 4, i0 + 6, i0 + 5, i0 + 4, i0 + 7, i0 + 6 });
        }

        /// <summary>
        /// Adds eight uvs to match the eight vertices. Each builder here gets uvs for every vertex
        /// (walls, rock faces and portals) or for none (pier blocks).
        /// </summary>
        static void Quad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                         Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            Quad(mb, a, b, c, d);
            mb.uvs.AddRange(new[] { ua, ub, uc, ud, ua, ub, uc, ud });
        }

        /// <summary>
        /// Heading in degrees: 0 points along +x, 90 along −z, the same as the pole rule.
        /// </summary>
        static Vector3 Direction(double heading)
        {
            float rad = (float)(heading * Math.PI / 180.0);
            return new Vector3(Mathf.Cos(rad), 0f, -Mathf.Sin(rad));
        }

        /// <summary>
        /// A cube primitive sized by size and turned to face forward; unlike most primitives here,
        /// its collider is kept.
        /// </summary>
        static void Box(GameObject parent, string name, Vector3 centre, Vector3 size, Vector3 forward, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = centre;
            go.transform.localRotation = Quaternion.LookRotation(forward, Vector3.up);
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Retaining walls, tunnel portals, piers, water and waterfalls, each grouped by look into
        /// as few meshes as possible.
        /// </summary>
        void BuildTerrainFeatures(Geometry g, GameObject root)
        {
            var pierMat = Materials.Lit(new Color(0.6f, 0.58f, 0.54f));
            if (g.walls != null && g.walls.Count > 0)
            {
                var byStyle = new Dictionary<string, MeshBuilder>();
                foreach (var w in g.walls)
                {
                    // Walls with no style count as natural stone.
                    string style = string.IsNullOrEmpty(w.style) ? "natural_stone" : w.style;
                    // The builder is made before the checks, so a style may end up empty; such
                    // builders are skipped when meshes are made.
                    if (!byStyle.TryGetValue(style, out var mb)) byStyle[style] = mb = new MeshBuilder();
                    bool rock = style == "rock";
                    // The top line must have as many points as the foot line, since they are
                    // paired point by point.
                    if (w.foot == null || w.top == null || w.foot.Length < 2 || w.top.Length != w.foot.Length) continue;
                    var foot = Coords.ToUnity(w.foot);
                    var top = Coords.ToUnity(w.top);
                    // Tops are raised 1.5mm.
                    for (int i = 0; i < top.Count; i++) top[i] += Vector3.up * 0.0015f;
                    // Thickness in mm, 15mm by default, halved to the offset on each side: 7.5mm.
                    float half = (float)(w.thickness_mm > 0 ? w.thickness_mm : 15.0) / 2000f;
                    var side = new List<Vector3>();
                    for (int i = 0; i < foot.Count; i++)
                    {
                        // The sideways vector at each point is square to the horizontal direction
                        // between its neighbours, and scaled to half the thickness.
                        var d = foot[Math.Min(i + 1, foot.Count - 1)] - foot[Math.Max(i - 1, 0)];
                        d.y = 0f;
                        side.Add(Vector3.Cross(Vector3.up, d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.forward) * half);
                    }
                    // Horizontal distance along the foot, used as the texture's u so bricks keep
                    // their size along a sloping wall.
                    var along = new List<float> { 0f };
                    for (int i = 1; i < foot.Count; i++)
                    {
                        var d = foot[i] - foot[i - 1];
                        d.y = 0f;
                        along.Add(along[i - 1] + d.magnitude);
                    }
                    if (rock)
                    {
                        RockFace(mb, foot, top, side, along);
                        continue;
                    }
                    for (int i = 0; i + 1 < foot.Count; i++)
                    {
                        Vector3 f0 = foot[i], f1 = foot[i + 1], t0 = top[i], t1 = top[i + 1];
                        Vector3 s0 = side[i], s1 = side[i + 1];
                        float u0 = along[i], u1 = along[i + 1], thick = half * 2f;
                        // Per segment: one face on each side and the top; face v is world height
                        // so courses stay level, top v runs across the thickness.
                        Quad(mb, f0 - s0, f1 - s1, t1 - s1, t0 - s0,
                             new Vector2(u0, f0.y), new Vector2(u1, f1.y), new Vector2(u1, t1.y), new Vector2(u0, t0.y));
                        Quad(mb, f0 + s0, f1 + s1, t1 + s1, t0 + s0,
                             new Vector2(u0, f0.y), new Vector2(u1, f1.y), new Vector2(u1, t1.y), new Vector2(u0, t0.y));
                        Quad(mb, t0 - s0, t1 - s1, t1 + s1, t0 + s0,
                             new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u1, thick), new Vector2(u0, thick));
                    }
                }
                foreach (var kv in byStyle)
                    if (kv.Value.vertices.Count > 0)
                        AddMesh(root, "Walls " + kv.Key, kv.Value.ToMesh("walls " + kv.Key), WallMaterial(kv.Key, g.scale));
            }

            if (g.portals != null && g.portals.Count > 0)
            {
                var byStyle = new Dictionary<string, MeshBuilder>();
                foreach (var p in g.portals)
                {
                    // One arched face per portal, grouped by style like the walls.
                    string style = string.IsNullOrEmpty(p.style) ? "natural_stone" : p.style;
                    if (!byStyle.TryGetValue(style, out var mb)) byStyle[style] = mb = new MeshBuilder();
                    PortalFace(mb, p);
                }
                var portals = new GameObject("Portals");
                portals.transform.SetParent(root.transform, false);
                foreach (var kv in byStyle)
                    AddMesh(portals, "Portal " + kv.Key, kv.Value.ToMesh("portal " + kv.Key), WallMaterial(kv.Key, g.scale));
            }

            if (g.piers != null)
            {
                var piers = new GameObject("Piers");
                piers.transform.SetParent(root.transform, false);
                var body = new MeshBuilder();
                var joints = new MeshBuilder();
                foreach (var p in g.piers)
                {
                    var foot = Coords.ToUnity(p.pos);
                    // top is an absolute height in mm; the pier height is at least 1mm, even when
                    // top is below the foot.
                    float top = (float)(p.top / 1000.0);
                    float h = Mathf.Max(0.001f, top - foot.y);
                    var fwd = Direction(p.heading);
                    // A stack list gives a kit pier; otherwise a plain 12mm deep box reaches from
                    // the foot to the top height.
                    if (p.stack != null && p.stack.Count > 0)
                        MaerklinPier(body, joints, foot, fwd, (float)p.width_mm / 1000f, p.stack);
                    else
                        Box(piers, "pier", new Vector3(foot.x, foot.y + h / 2f, foot.z),
                            new Vector3((float)p.width_mm / 1000f, h, 0.012f), fwd, pierMat);
                }
                // Body and joints are each added when kit piers gave them something.
                if (body.vertices.Count > 0)
                    AddMesh(piers, "Maerklin piers", body.ToMesh("maerklin piers"), Materials.Lit(new Color(0.6f, 0.59f, 0.56f)));
                if (joints.vertices.Count > 0)
                    AddMesh(piers, "Maerklin pier joints", joints.ToMesh("maerklin pier joints"), Materials.Lit(new Color(0.46f, 0.45f, 0.43f)));
            }

            if (g.waters != null && g.waters.Count > 0)
            {
                var mb = new MeshBuilder();
                foreach (var w in g.waters)
                {
                    if (w.outline == null || w.outline.Length < 3) continue;
                    var pts = Coords.ToUnity(w.outline);
                    int b = mb.vertices.Count;
                    // Water sits 0.5mm above its outline and uses the same index checks and upward
                    // turning as squares.
                    foreach (var q in pts) mb.vertices.Add(q + Vector3.up * 0.0005f);
                    int[] tris = w.triangles ?? new int[0];
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                        if (i0 >= pts.Count || i1 >= pts.Count || i2 >= pts.Count) continue;
                        bool up = Vector3.Cross(pts[i1] - pts[i0], pts[i2] - pts[i0]).y > 0f;
                        mb.triangles.Add(b + i0);
                        mb.triangles.Add(b + (up ? i1 : i2));
                        mb.triangles.Add(b + (up ? i2 : i1));
                    }
                }
                if (mb.vertices.Count > 0)
                {
                    var mesh = mb.ToMesh("water");
                    var uv = new List<Vector2>(mb.vertices.Count);
                    // World x and z times 16, so the ripple texture repeats every 62.5mm.
                    foreach (var v in mb.vertices) uv.Add(new Vector2(v.x * 16f, v.z * 16f));
                    mesh.SetUVs(0, uv);
                    // Read only when there is water; without water waterMat stays null and Animate
                    // scrolls nothing.
                    waterMoves = g.water_moves;
                    // WaterLook may return null; then a lit light-blue material with the ripple
                    // texture is used.
                    waterMat = WaterLook.Material(RippleTexture());
                    if (waterMat == null)
                    {
                        waterMat = Materials.Lit(new Color(0.8f, 0.92f, 1f));
                        waterMat.mainTexture = RippleTexture();
                        if (waterMat.HasProperty("_Smoothness")) waterMat.SetFloat("_Smoothness", 0.82f);
                    }
                    AddMesh(root, "Water", mesh, waterMat);
                }
            }

            if (g.falls != null && g.falls.Count > 0)
            {
                var mb = new MeshBuilder();
                foreach (var f in g.falls)
                {
                    if (f.top == null || f.foot == null || f.top.Length < 2 || f.foot.Length < 2) continue;
                    // A waterfall is the quad top[0], top[1], foot[1], foot[0]; extra points are
                    // ignored.
                    var a = Coords.ToUnity(f.top[0]);
                    var b = Coords.ToUnity(f.top[1]);
                    var c = Coords.ToUnity(f.foot[1]);
                    var d = Coords.ToUnity(f.foot[0]);
                    int i0 = mb.vertices.Count;
                    mb.vertices.Add(a); mb.vertices.Add(b); mb.vertices.Add(c); mb.vertices.Add(d);
                    // The same four vertices in both windings, so the sheet shows from both sides.
                    mb.triangles.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3,
                                                  i0, i0 + 2, i0 + 1, i0, i0 + 3, i0 + 2 });
                }
                if (mb.vertices.Count > 0)
                {
                    var mat = Materials.Lit(new Color(0.93f, 0.97f, 1f));
                    if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.7f);
                    AddMesh(root, "Waterfalls", mb.ToMesh("waterfalls"), mat);
                }
            }
        }

        // A portal face: an arched opening in a block with a coping on top.
        static void PortalFace(MeshBuilder mb, PortalGeom p)
        {
            // at is the portal's foot point; right and fwd come from its heading, as in
            // OpenPortals.
            var at = Coords.ToUnity(p.pos);
            var fwd = Direction(p.heading);
            var right = Vector3.Cross(Vector3.up, fwd);
            float w = (float)p.width_mm / 1000f;
            float h = (float)p.height_mm / 1000f;
            // The block reaches 35mm beyond the opening on each side and 20mm above its top.
            float half = w / 2f + 0.035f;
            float top = h + 0.02f;

            // Turns a profile point (across, up) and a depth along the heading into a layout
            // point.
            Vector3 At(Vector2 v, float depth) => at + right * v.x + Vector3.up * v.y + fwd * depth;

            // Planar uvs chosen by the face's main axis: top faces use across and depth, side
            // faces depth and height, front faces across and height.
            Vector2 Uv(Vector3 q, Vector3 n)
            {
                var rel = q - at;
                float ax = Mathf.Abs(Vector3.Dot(n, right));
                float ay = Mathf.Abs(n.y);
                float az = Mathf.Abs(Vector3.Dot(n, fwd));
                if (ay > ax && ay > az) return new Vector2(Vector3.Dot(rel, right), Vector3.Dot(rel, fwd));
                if (ax > az) return new Vector2(Vector3.Dot(rel, fwd), q.y);
                return new Vector2(Vector3.Dot(rel, right), q.y);
            }

            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // A corner where two points coincide gives a zero normal, so the other diagonal
                // pair is tried.
                var n = Vector3.Cross(b - a, d - a);
                if (n.sqrMagnitude < 1e-14f) n = Vector3.Cross(c - b, d - b);
                Quad(mb, a, b, c, d, Uv(a, n), Uv(b, n), Uv(c, n), Uv(d, n));
            }

            // The opening's outline, from 12mm below the foot, the same shape as the tunnel tube
            // profile.
            var inner = Arch(w, h, -0.012f);
            // Each arch point pushed out to the block's side or top.
            var outer = new List<Vector2>();
            foreach (var q in inner)
            {
                // Foot points move out to the block's bottom corners.
                if (q.y <= -0.012f + 1e-5f)
                    outer.Add(new Vector2(Mathf.Sign(q.x) * half, -0.012f));
                else
                {
                    // The same springing height as in Arch, from which points above are pushed
                    // out.
                    float spring = Mathf.Max(h - w / 2f, h * 0.4f);
                    var dir = new Vector2(q.x, q.y - spring);
                    // Points at or below the springing line move straight out to the side.
                    if (dir.y <= 1e-5f)
                        outer.Add(new Vector2(Mathf.Sign(q.x) * half, q.y));
                    else
                    {
                        // Points above move away from the springing centre until they reach the
                        // side or the top, whichever comes first; the arch crown (0, h) goes
                        // straight up, since toSide is infinite, to (0, top).
                        float toSide = Mathf.Abs(dir.x) > 1e-6f ? (half - Mathf.Abs(q.x)) / Mathf.Abs(dir.x) : float.MaxValue;
                        float toTop = (top - q.y) / dir.y;
                        outer.Add(q + dir * Mathf.Min(toSide, toTop));
                    }
                }
            }

            // The block is 12mm deep, 6mm each side of the portal plane.
            float front = 0.006f, back = -0.006f;
            for (int i = 0; i + 1 < inner.Count; i++)
            {
                // Per arch step: the front face, the back face and the inside of the opening.
                Face(At(inner[i], front), At(inner[i + 1], front), At(outer[i + 1], front), At(outer[i], front));
                Face(At(inner[i], back), At(inner[i + 1], back), At(outer[i + 1], back), At(outer[i], back));
                Face(At(inner[i], front), At(inner[i + 1], front), At(inner[i + 1], back), At(inner[i], back));
            }

            var topLeft = new Vector2(-half, top);
            var topRight = new Vector2(half, top);
            // Fill the corners between the arch and the block's top.
            foreach (float depth in new[] { front, back })
            {
                // Where outer points reach the top, the triangles between the last side point and
                // the top corner are filled at both sides.
                int first = outer.FindIndex(v => v.y >= top - 1e-5f);
                int last = outer.FindLastIndex(v => v.y >= top - 1e-5f);
                if (first > 0)
                    Face(At(outer[first - 1], depth), At(outer[first], depth), At(topRight, depth),
                         At(new Vector2(half, outer[first - 1].y), depth));
                if (last >= 0 && last + 1 < outer.Count)
                    Face(At(outer[last + 1], depth), At(outer[last], depth), At(topLeft, depth),
                         At(new Vector2(-half, outer[last + 1].y), depth));
            }
            // The two outer sides of the block, from the bottom to the top.
            Face(At(new Vector2(-half, -0.012f), front), At(topLeft, front), At(topLeft, back), At(new Vector2(-half, -0.012f), back));
            Face(At(new Vector2(half, -0.012f), front), At(topRight, front), At(topRight, back), At(new Vector2(half, -0.012f), back));

            // Coping.
            var capLowL = new Vector2(-half - 0.004f, top);
            // The coping overhangs 4mm on each side and at front and back, and is 5mm tall.
            var capLowR = new Vector2(half + 0.004f, top);
            var capHighL = new Vector2(-half - 0.004f, top + 0.005f);
            var capHighR = new Vector2(half + 0.004f, top + 0.005f);
            float capFront = front + 0.004f, capBack = back - 0.004f;
            Face(At(capHighL, capFront), At(capHighR, capFront), At(capHighR, capBack), At(capHighL, capBack));
            Face(At(capLowL, capFront), At(capLowR, capFront), At(capHighR, capFront), At(capHighL, capFront));
            Face(At(capLowL, capBack), At(capLowR, capBack), At(capHighR, capBack), At(capHighL, capBack));
            Face(At(capLowL, capFront), At(capHighL, capFront), At(capHighL, capBack), At(capLowL, capBack));
            Face(At(capLowR, capFront), At(capHighR, capFront), At(capHighR, capBack), At(capLowR, capBack));
        }

        // A pier stacked from kit pieces, each given as [article, height in mm].
        static void MaerklinPier(MeshBuilder body, MeshBuilder joints, Vector3 foot, Vector3 fwd, float width, JArray stack)
        {
            // right is square to the heading; width runs across and the fixed 20mm depth along the
            // heading.
            var right = Vector3.Cross(Vector3.up, fwd);
            float w = width;
            float d = 0.02f;
            float y = foot.y;
            foreach (var piece in stack)
            {
                // Each piece is [article, height in mm].
                string kind = (string)piece[0];
                float h = (float)piece[1] / 1000f;
                // This article becomes a single joint-coloured block 4mm wider and deeper than the
                // pier.
                if (kind == "7250")
                    Block(joints, foot, y, right, fwd, w + 0.004f, d + 0.004f, h);
                else if (kind == "7253")
                {
                    // This article gets joint-coloured caps 1.5mm tall at both ends, body between
                    // them and thin rings every 7mm.
                    Block(joints, foot, y, right, fwd, w + 0.0012f, d + 0.0012f, 0.0015f);
                    Block(body, foot, y + 0.0015f, right, fwd, w, d, h - 0.003f);
                    for (float ring = y + 0.0015f + 0.007f; ring < y + h - 0.0015f - 0.003f; ring += 0.007f)
                        Block(joints, foot, ring, right, fwd, w + 0.0003f, d + 0.0003f, 0.0004f);
                    Block(joints, foot, y + h - 0.0015f, right, fwd, w + 0.0012f, d + 0.0012f, 0.0015f);
                }
                else
                {
                    // Any other article is all body with a thin joint band at its top.
                    Block(body, foot, y, right, fwd, w, d, h);
                    Block(joints, foot, y + h - 0.0004f, right, fwd, w + 0.0003f, d + 0.0003f, 0.0004f);
                }
                // Pieces stack up from the foot, each starting where the last ended.
                y += h;
            }
        }

        // Four sides and a top of a box standing at height y.
        static void Block(MeshBuilder mb, Vector3 at, float y, Vector3 right, Vector3 fwd, float w, float d, float h)
        {
            // Four sides and a top, no bottom; each quad is two-sided.
            var c = new Vector3(at.x, y, at.z);
            var r = right * (w / 2f);
            var f = fwd * (d / 2f);
            var up = Vector3.up * h;
            Vector3 p0 = c - r - f, p1 = c + r - f, p2 = c + r + f, p3 = c - r + f;
            Quad(mb, p0, p1, p1 + up, p0 + up);
            Quad(mb, p1, p2, p2 + up, p1 + up);
            Quad(mb, p2, p3, p3 + up, p2 + up);
            Quad(mb, p3, p0, p0 + up, p3 + up);
            Quad(mb, p0 + up, p1 + up, p2 + up, p3 + up);
        }

        /// <summary>
        /// Replaces the highlight with one for the given edge ids; their meshes are destroyed
        /// first, unknown ids are ignored, and an empty list just clears it.
        /// </summary>
        public void Select(List<string> ids)
        {
            if (selectionRoot == null) return;
            foreach (Transform child in selectionRoot.transform)
            {
                var mf = child.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) UnityEngine.Object.Destroy(mf.sharedMesh);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            var mb = new MeshBuilder();
            foreach (var id in ids)
                if (edgePaths.TryGetValue(id, out var path))
                    mb.Extrude(path, SelectionProfile);
            if (mb.vertices.Count > 0)
                AddMesh(selectionRoot, "selected", mb.ToMesh("selected"), selectionMat);
        }

        // The edge nearest a screen point, within maxPixels; ties go to the nearer one.
        public string Pick(Camera cam, Vector2 screen, float maxPixels)
        {
            string best = null;
            // Starting at maxPixels means anything further away is never picked.
            float bestPx = maxPixels;
            float bestDepth = float.MaxValue;
            foreach (var kv in edgePaths)
            {
                var path = kv.Value;
                Vector3 prev = Vector3.zero;
                bool havePrev = false;
                for (int i = 0; i < path.Count; i++)
                {
                    var world = layoutRoot != null ? layoutRoot.TransformPoint(path[i]) : path[i];
                    var sp = cam.WorldToScreenPoint(world);
                    // Points behind the camera break the line, so no segment is tested across
                    // them.
                    if (sp.z <= 0f)
                    {
                        havePrev = false;
                        continue;
                    }
                    if (havePrev)
                    {
                        Vector2 a = prev;
                        Vector2 ab = (Vector2)sp - a;
                        // Projects the screen point onto the segment in screen space, clamped to
                        // its ends; a near-zero segment uses its start.
                        float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(screen - a, ab) / ab.sqrMagnitude) : 0f;
                        float px = Vector2.Distance(screen, a + ab * t);
                        float depth = Mathf.Lerp(prev.z, sp.z, t);
                        // Clearly closer by half a pixel wins; within that band, the one nearer
                        // the camera wins. At 10px depth 2, a segment at 10.3px depth 1 takes
                        // over, while bestPx stays 10.
                        if (px < bestPx - 0.5f || (px <= bestPx + 0.5f && depth < bestDepth))
                        {
                            best = kv.Key;
                            bestPx = Mathf.Min(px, bestPx);
                            bestDepth = depth;
                        }
                    }
                    prev = sp;
                    havePrev = true;
                }
            }
            return best;
        }

        /// <summary>
        /// The middle point by index in layout-root space, not the midpoint by length: five points
        /// give index 2, four give index 2.
        /// </summary>
        public Vector3? EdgeCentre(string id)
        {
            if (edgePaths.TryGetValue(id, out var path) && path.Count > 0)
                return path[path.Count / 2];
            return null;
        }

        // Ground triangles inside a water cover get a water surface just above them.
        static void WaterCovers(GameObject root, Geometry g, List<Vector3> vertices, List<int> triangles)
        {
            // For every cover of kind water, ground triangles whose centre falls inside its
            // outline are copied 0.5mm higher as a water surface.
            if (g.covers == null) return;
            var mb = new MeshBuilder();
            foreach (var cover in g.covers)
            {
                if (cover.kind != "water" || cover.outline == null || cover.outline.Length < 3) continue;
                var poly = new List<Vector2>(cover.outline.Length);
                // Outline points go from mm to metres, with file y becoming negative z, the same
                // mapping GroundAt undoes.
                foreach (var pt in cover.outline)
                    poly.Add(new Vector2((float)(pt[0] / 1000.0), (float)(-pt[1] / 1000.0)));
                // Within one cover, a ground vertex used by several triangles is copied once and
                // shared.
                var map = new Dictionary<int, int>();
                for (int i = 0; i + 2 < triangles.Count; i += 3)
                {
                    var centre = (vertices[triangles[i]] + vertices[triangles[i + 1]] + vertices[triangles[i + 2]]) / 3f;
                    // Only the triangle's centre is tested, so triangles crossing the outline are
                    // kept or dropped whole.
                    if (!GroundLook.Inside(poly, new Vector2(centre.x, centre.z))) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int src = triangles[i + k];
                        if (!map.TryGetValue(src, out int dst))
                        {
                            dst = mb.vertices.Count;
                            mb.vertices.Add(vertices[src] + Vector3.up * 0.0005f);
                            map[src] = dst;
                        }
                        mb.triangles.Add(dst);
                    }
                }
            }
            if (mb.vertices.Count == 0) return;
            var mesh = mb.ToMesh("water cover");
            var uv = new List<Vector2>(mb.vertices.Count);
            foreach (var v in mb.vertices) uv.Add(new Vector2(v.x * 16f, v.z * 16f));
            mesh.SetUVs(0, uv);
            var mat = Materials.Lit(new Color(0.62f, 0.76f, 0.88f));
            mat.mainTexture = RippleTexture();
            foreach (var prop in new[] { "_Glossiness", "_Smoothness" })
                if (mat.HasProperty(prop)) mat.SetFloat(prop, 0.85f);
            AddMesh(root, "Water cover", mesh, mat);
        }

        /// <summary>
        /// Made once and cached. All waves use whole numbers of cycles across 128 pixels, so the
        /// texture repeats without a seam.
        /// </summary>
        static Texture2D RippleTexture()
        {
            if (ripples != null) return ripples;
            var t = new Texture2D(128, 128, TextureFormat.RGB24, true);
            t.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[128 * 128];
            Color deep = new Color(0.3f, 0.48f, 0.6f), light = new Color(0.42f, 0.6f, 0.7f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x * 2f * Mathf.PI / 128f;
                    float v = y * 2f * Mathf.PI / 128f;
                    float wave = Mathf.Sin(3f * u + Mathf.Sin(2f * v) * 1.5f) * 0.5f
                               + Mathf.Sin(5f * v + 2f * u + Mathf.Sin(u) * 2f) * 0.35f
                               + Mathf.Sin(7f * u - 4f * v) * 0.15f;
                    // Only wave tops above 0.35 turn light, smoothed, so it shows pale ripples on
                    // darker water.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wave - 0.35f) * 2.2f));
                    px[y * 128 + x] = Color.Lerp(deep, light, k);
                }
            t.SetPixels(px);
            t.Apply();
            return ripples = t;
        }

        /// <summary>
        /// Called each frame with elapsed seconds: level crossings, the water scroll (3% and 1.2%
        /// of the texture per second) and the moving turnout blades.
        /// </summary>
        public void Animate(float dt)
        {
            crossings.Animate(dt);
            if (waterMat != null && waterMoves)
                waterMat.mainTextureOffset += new Vector2(0.03f, 0.012f) * dt;
            foreach (var tv in turnouts.Values)
                foreach (var bv in tv.blades)
                    bv.Step(dt);
        }

        /// <summary>
        /// The bridge parts hang on one pivot at the table centre, so SetTableAngle turns them all
        /// at once.
        /// </summary>
        void TurntableBridge(GameObject root, TableGeom t, float length)
        {
            var pivot = new GameObject("turntable " + t.id).transform;
            void Part(string name, Vector3 centre, Vector3 size, Color colour)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.name = name;
                go.transform.SetParent(pivot, false);
                go.transform.localPosition = centre;
                go.transform.localScale = size;
                go.GetComponent<Renderer>().sharedMaterial = Materials.Lit(colour);
            }
            pivot.SetParent(root.transform, false);
            pivot.localPosition = Coords.ToUnity(t.centre);
            // Width in mm, 50mm by default; the deck is 8mm thick with its top at the pivot
            // height.
            float width = (float)(t.bridge_width_mm > 0 ? t.bridge_width_mm : 50.0) / 1000f;
            Part("deck", new Vector3(0f, -0.004f, 0f), new Vector3(length, 0.008f, width), new Color(0.32f, 0.27f, 0.22f));
            // Rails sit 8.25mm each side of the centre, half the gauge, 1.5mm wide and 3mm tall.
            foreach (float z in new[] { -0.00825f, 0.00825f })
                Part("rail", new Vector3(0f, 0.0015f, z), new Vector3(length, 0.003f, 0.0015f), new Color(0.55f, 0.55f, 0.58f));
            tablePivots[t.id] = pivot;
            // Starts at the first position's angle, or 0 when it has none.
            SetTableAngle(t.id, t.positions[0].angle_deg.GetValueOrDefault());
        }

        /// <summary>
        /// Rotates about the vertical; unknown ids are ignored.
        /// </summary>
        void SetTableAngle(string id, double deg)
        {
            if (tablePivots.TryGetValue(id, out var pivot) && pivot != null)
                pivot.localRotation = Quaternion.Euler(0f, (float)deg, 0f);
        }

        /// <summary>
        /// Applies one live frame: crossings, cars, cabins, table angles, occupied sections and
        /// turnout settings.
        /// </summary>
        public void ApplyFrame(Frame f)
        {
            crossings.ApplyFrame(f);
            cars.ApplyFrame(f);
            MoveCabins(f);
            if (f.tables != null)
                foreach (var ft in f.tables)
                    if (ft.angle_deg != null)
                        SetTableAngle(ft.id, ft.angle_deg.Value);
            // A section is shown only when it is listed as occupied and showOccupied is on.
            var occupied = new HashSet<string>(f.occupied);
            foreach (var kv in sections)
            {
                bool on = showOccupied && occupied.Contains(kv.Key);
                // Only sections whose state changes are switched.
                if (kv.Value.activeSelf != on) kv.Value.SetActive(on);
            }
            // Each turnout entry is [id, leg]; short entries and unknown ids are ignored.
            foreach (JArray t in f.turnouts)
                if (t.Count >= 2 && turnouts.TryGetValue((string)t[0], out var tv))
                    tv.Set((string)t[1], legSetMat, legOtherMat);
        }

        /// <summary>
        /// Unknown addresses are ignored.
        /// </summary>
        public void SetSensor(int address, bool active)
        {
            if (sensorsByAddress.TryGetValue(address, out var rend))
                rend.sharedMaterial = active ? sensorOnMat : sensorOffMat;
        }

        public readonly Dictionary<string, GameObject> sections = new Dictionary<string, GameObject>();
        public readonly Dictionary<string, TurnoutView> turnouts = new Dictionary<string, TurnoutView>();
        public readonly Dictionary<int, Renderer> sensorsByAddress = new Dictionary<int, Renderer>();
        /// <summary>
        /// Local paths for every edge, filled by Build and read by BedTrack, Select, Pick and
        /// EdgeCentre.
        /// </summary>
        readonly Dictionary<string, List<Vector3>> edgePaths = new Dictionary<string, List<Vector3>>();
        readonly LevelCrossings crossings = new LevelCrossings();
        readonly CarSystem cars = new CarSystem();
        readonly Dictionary<string, Transform> tablePivots = new Dictionary<string, Transform>();
        // The terrain grid, for height queries after the build.
        TerrainGeom ground;

        /// <summary>
        /// The height of the grid node nearest to a local point, in metres, or null outside the
        /// grid or where it has no height. With origin 0 and 10mm cells, x 0.123 gives node 12 and
        /// z −0.056 gives node 6.
        /// </summary>
        public System.Nullable<float> GroundAt(Vector3 p)
        {
            var t = ground;
            // A grid whose height count does not match nx × ny, or whose cell size is not
            // positive, gives null.
            if (t == null || t.z == null || t.z.Length != t.nx * t.ny || t.cell_mm <= 0) return null;
            int i = Mathf.RoundToInt((float)((p.x * 1000.0 - t.origin[0]) / t.cell_mm));
            // The minus sign undoes the mapping from file y to negative z.
            int j = Mathf.RoundToInt((float)((-p.z * 1000.0 - t.origin[1]) / t.cell_mm));
            if (i < 0 || j < 0 || i >= t.nx || j >= t.ny || t.z[j * t.nx + i] == null) return null;
            return (float)(t.z[j * t.nx + i].Value / 1000.0);
        }

        // Whether the grid's ground stands more than margin above this point.
        public bool UnderGround(Vector3 p, float margin = 0.02f)
        {
            // False when the grid gives no height; the default margin is 20mm.
            var g = GroundAt(p);
            return g != null && g.Value > p.y + margin;
        }
    }
}
