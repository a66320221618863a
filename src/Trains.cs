/*
 * Turns each incoming frame into one view per vehicle, keyed by vehicle id. ApplyFrame creates
 * views it has not seen, asks the loader for their models, sets their shade, gives them a new
 * target pose and sets their lamps, then destroys views whose ids are missing. Update, called
 * every frame, blends each view from its last pose to its target over FrameInterval. It then poses
 * either the loaded model under its holder or one box for each pair of consecutive points.
 * SetModel finishes asynchronously; after it sets holder, Update and SetLamps switch to the model.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>How a vehicle is drawn.<br/>
    /// A real model once one has been loaded, otherwise one plain box per body
    /// between the points a frame gives.</summary>
    public class VehicleView
    {
        public GameObject go;

        /// <summary>The train this vehicle is in.</summary>
        public string train;

        Material         material;
        /// <summary>
        /// Point lists ordered front to rear, through any joints; the shown pose is blended from
        /// `from` to `to`.
        /// </summary>
        Vector3[]        from = new Vector3[0], to = new Vector3[0];
        float            t0;

        readonly List<GameObject> bodies = new List<GameObject>();

        // a real model lives under `holder`, nudged so it faces along its own length
        Transform holder;
        /// <summary>
        /// Length of the model along its x axis, in the model's own units.
        /// </summary>
        float     modelLength;

        // how long it is in the world – the GLB is posed to this, not the other way round
        float length;

        // a vehicle can stand either way round in its train
        public bool reversed;

        // the wheels turn by the distance run
        readonly List<(Transform t, Quaternion rest, Vector3 axis, float radius)> wheels
            = new List<(Transform, Quaternion, Vector3, float)>();
        /// <summary>
        /// Signed distance run since the model was loaded; the wheels turn by rolled divided by
        /// their radius.
        /// </summary>
        float  rolled;
        Vector3 lastMiddle;
        /// <summary>
        /// False until the first model Update, so that update adds no distance from an unset
        /// lastMiddle.
        /// </summary>
        bool    rolling;

        // what the windows and the lights mean right now
        Glow lampsFront, lampsRear, windows;

        // ── a model from a download ───────────────────────────────────────
        public async void SetModel(GLTFast.GltfImport gltf, float lengthM)
        {
            // A vehicle removed while its model was on its way gets none.
            if (go == null) return;
            // the model is turned round and goes under a holder that is posed from the frames
            var pivot = new GameObject("model holder").transform;
            pivot.SetParent(go.transform, false);
            var node = new GameObject("model").transform;
            node.SetParent(pivot, false);
            // The node is turned half round inside the holder; Update poses only the holder.
            node.localRotation = Quaternion.Euler(0, 180, 0);
            await gltf.InstantiateMainSceneAsync(node);
            // A destroyed GameObject compares equal to null in Unity, so a vehicle removed during
            // the load stops here.
            if (go == null) return;

            // work out how long the model is from what it contains, not from the centre
            var s = Mathf.Max(1e-6f, node.lossyScale.x);
            var b = new Bounds(node.position, Vector3.zero);
            var any = false;
            foreach (var r in node.GetComponentsInChildren<Renderer>())
            {
                // The first renderer's bounds seed the box, so the node's own position is not
                // counted in the length.
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            // The length is taken back to model units: a 0.2 world-unit extent at scale .01 gives
            // 20; it is never below .01.
            modelLength = Mathf.Max(.01f, b.size.x / s);
            length      = lengthM;

            foreach (var t in node.GetComponentsInChildren<Transform>())
            {
                // Only transforms whose names start with anim_wheel are turned.
                if (!t.name.StartsWith("anim_wheel")) continue;
                var rn = t.GetComponentInChildren<Renderer>();
                // Radius is half the child renderer's height in model units, at least .002;
                // without a renderer it is .005.
                var r  = rn != null ? Mathf.Max(.002f, rn.bounds.size.y / s / 2) : .005f;
                // The turning axis is world forward expressed in the wheel parent's space, taken
                // now while the holder is still unposed.
                wheels.Add((t, t.localRotation,
                            t.parent.InverseTransformDirection(Vector3.forward), r));
            }

            // the model has its lights and windows painted in: record what it gives,
            // then switch them all off and bring back only what a frame says
            Glow.Off(node);
            lampsFront = Glow.Of(node, "lamp_front");
            lampsRear  = Glow.Of(node, "lamp_rear");
            lampsFront.Spots(node);
            lampsRear.Spots(node);
            windows    = Glow.Of(node, null, true, false);

            // holder is set last, so Update and SetLamps stay in box mode until the wheels and
            // lamps are recorded.
            holder = pivot;
            // The boxes are hidden rather than destroyed; Target still adds and removes them as
            // the point count changes.
            foreach (var body in bodies) body.SetActive(false);
        }

        /// <summary>What the lit things on this one should show.</summary>
        public void SetLamps(Color trainFront, Color trainRear, bool inside)
        {
            // Without a model, lamps and windows are not shown.
            if (holder == null) return;
            (reversed ? lampsRear : lampsFront).Set(trainFront, .4f, cast: true);
            (reversed ? lampsFront : lampsRear).Set(trainRear,  .08f, cast: false);
            windows.Set(inside ? new Color(1f, .85f, .6f) * .6f : Color.black, .05f, cast: true);
        }

        // ── where it is ─────────────────────────────────────────────────────
        public Vector3 Front => to.Length == 0 ? Vector3.zero : to[0];
        /// <summary>
        /// An empty pose reports the origin for both ends.
        /// </summary>
        public Vector3 Rear  => to.Length == 0 ? Vector3.zero : to[to.Length - 1];

        /// <summary>The point between the first body and the next.</summary>
        public Vector3 FirstBodyRear => to.Length > 1 ? to[1] : Vector3.zero;
        /// <summary>
        /// With only front and rear (one body) these report the origin.
        /// </summary>
        public Vector3 LastBodyFront => to.Length > 1 ? to[to.Length - 2] : Vector3.zero;

        public void SetMaterial(Material m)
        {
            material = m;
            // Boxes made later take this material in Target.
            foreach (var b in bodies) b.GetComponent<Renderer>().sharedMaterial = m;
        }

        // ── new pose from the next frame ─────────────────────────────────────
        public void Target(Vector3[] points, bool first)
        {
            // A new target starts from what is on screen now, so a frame arriving mid-glide does
            // not jump. If it is the first frame or the point count changed, from = points, which
            // snaps the vehicle.
            from = first || points.Length != to.Length ? points : CurrentPose();
            to   = points;
            t0   = Time.time;

            // One box per pair of consecutive points: front, two joints and rear (4 points) give 3
            // boxes.
            while (bodies.Count < points.Length - 1)
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                c.name = go.name + " body " + bodies.Count;
                c.transform.SetParent(go.transform, worldPositionStays: true);
                Object.Destroy(c.GetComponent<Collider>());
                c.GetComponent<Renderer>().sharedMaterial = material;
                // Hidden under a loaded model, like the boxes made before it.
                c.SetActive(holder == null);
                bodies.Add(c);
            }
            while (bodies.Count > points.Length - 1)
            {
                Object.Destroy(bodies[bodies.Count - 1]);
                bodies.RemoveAt(bodies.Count - 1);
            }
        }

        Vector3[] CurrentPose()
        {
            // e runs from 0 to 1 over FrameInterval: .05 s after Target the pose is halfway, and
            // after .1 s it stays at `to`.
            var e = Mathf.Clamp01((Time.time - t0) / TrainViews.FrameInterval);
            var p = new Vector3[to.Length];
            for (int i = 0; i < p.Length; i++) p[i] = Vector3.Lerp(from[i], to[i], e);
            return p;
        }

        public void Update()
        {
            var p = CurrentPose();
            // With fewer than two points nothing is posed.
            if (p.Length < 2) return;

            // The vehicle object sits midway between front and rear; boxes are placed relative to
            // this point.
            var middle = (p[0] + p[p.Length - 1]) / 2;
            go.transform.localPosition = middle;

            // a real model: posed to the length it is shown as, each frame
            if (holder != null)
            {
                // Points from rear to front.
                var fwd = p[0] - p[p.Length - 1];
                // A zero-length vehicle keeps its last rotation, because LookRotation needs a
                // direction.
                if (fwd.sqrMagnitude > 1e-10f)
                {
                    // The extra -90° about y turns the holder's x axis, along which modelLength
                    // was measured, onto fwd.
                    var look = Quaternion.LookRotation(fwd.normalized, Vector3.up)
                             * Quaternion.Euler(0, -90, 0);
                    holder.localRotation = reversed ? look * Quaternion.Euler(0, 180, 0) : look;
                    holder.localPosition = Vector3.up * .0025f;
                    // Only x is stretched: a length of .2 m with modelLength 20 gives .01. A
                    // length of 0 leaves it at 1.
                    holder.localScale    = new Vector3(length > 0 ? length / modelLength : 1, 1, 1);
                }

                // the wheels turn by how far it has gone, not by the seconds
                if (rolling)
                {
                    // The distance is signed by whether the middle moved along fwd or against it.
                    var d = Vector3.Distance(middle, lastMiddle)
                          * Mathf.Sign(Vector3.Dot(middle - lastMiddle, fwd));
                    // A reversed model faces the other way, so its wheels must turn the other way.
                    rolled += reversed ? -d : d;
                }
                lastMiddle = middle;
                rolling    = true;
                foreach (var (t, rest, axis, r) in wheels)
                    t.localRotation = Quaternion.AngleAxis(-rolled / r * Mathf.Rad2Deg, axis) * rest;
                return;
            }

            // Target keeps bodies.Count at to.Length - 1, so p[i + 1] stays in range.
            for (int i = 0; i < bodies.Count; i++)
            {
                var near = p[i];
                var far  = p[i + 1];
                var span = near - far;
                var len  = span.magnitude;
                // A box whose two points coincide keeps its previous pose.
                if (len < 1e-5f) continue;

                // a small piece off each end, so that two trains nose to tail never lie
                // on exactly the same plane – the depth test then has nothing to decide
                var inset = (i == 0 ? .002f : .001f) + (i == bodies.Count - 1 ? .002f : .001f);

                var t = bodies[i].transform;
                t.localPosition = (near + far) / 2 - middle + Vector3.up * .0225f;
                t.localRotation = Quaternion.LookRotation(span / len, Vector3.up);
                // Boxes are .03 wide and .04 high; a .1 lone body is .096 long, and the length is
                // never below .005.
                t.localScale    = new Vector3(.03f, .04f, Mathf.Max(.005f, len - inset));
            }
        }
    }

    /// <summary>Builds and maintains every vehicle that appears in a frame.</summary>
    public class TrainViews
    {
        /// <summary>
        /// Seconds over which a vehicle glides to each new pose; CurrentPose divides by it.
        /// </summary>
        public const float FrameInterval = .1f;

        /// <summary>Fetches the real models.</summary>
        public BuildingViews loader;

        readonly Transform parent;
        public readonly Dictionary<string, VehicleView>    vehicles = new Dictionary<string, VehicleView>();
        /// <summary>
        /// Keyed by vehicle id and read only when a view is first created, so an entry added later
        /// does not load a model for an existing view.
        /// </summary>
        public readonly Dictionary<string, VehicleModelGeom> models = new Dictionary<string, VehicleModelGeom>();

        public TrainViews(Transform parent) { this.parent = parent; }

        // one shade per train, taken from its id, so trains can be told apart on the layout
        readonly Dictionary<string, Material> trainMats = new Dictionary<string, Material>();

        /// <summary>The trains as they stand in the last frame.</summary>
        public readonly List<FrameTrain> trains = new List<FrameTrain>();

        public void ApplyFrame(Frame f)
        {
            // The list is replaced whole, so Lead and Backwards see only the latest frame.
            trains.Clear();
            trains.AddRange(f.trains);
            var seen = new HashSet<string>();
            foreach (var train in f.trains)
            {
                for (int i = 0; i < train.vehicles.Count; i++)
                {
                    var v = train.vehicles[i];
                    // A vehicle without both ends is not marked seen, so an existing view for it
                    // is destroyed at the end.
                    if (v.front == null || v.rear == null) continue;
                    seen.Add(v.id);

                    var isNew = !vehicles.TryGetValue(v.id, out var view);
                    if (isNew)
                    {
                        view = new VehicleView { go = new GameObject(v.id), train = train.id };
                        view.go.transform.SetParent(parent, false);
                        vehicles[v.id] = view;

                        if (loader != null && models.TryGetValue(v.id, out var mg))
                        {
                            var mine = view;
                            loader.Want(mg.maker, mg.part_no, g =>
                            {
                                // Millimetres to metres: 200 mm gives .2.
                                mine.SetModel(g, (float)mg.length_mm / 1000f);
                            });
                        }
                    }

                    view.train    = train.id;
                    view.reversed = v.reversed;

                    // the lead one darker, and one that is not detected paler
                    view.SetMaterial(Mat(train.id, i == 0 ? .6f : v.detected ? 1f : 1.6f));

                    var pose = new List<Vector3> { Coords.ToUnity(v.front) };
                    if (v.joints != null) pose.AddRange(Coords.ToUnity(v.joints));
                    pose.Add(Coords.ToUnity(v.rear));

                    // a new body, or one that arrived somewhere else, is shown where it
                    // is rather than glided to
                    var jumped = !isNew && Vector3.Distance(view.Front, pose[0]) > .3f;
                    view.Target(pose.ToArray(), first: isNew || jumped);
                }
            }

            // white at the front, red at the rear, by the way the train is going
            var on  = new Color(1.00f, .95f, .82f);
            var off = new Color(1.00f, .08f, .04f);
            foreach (var train in f.trains)
            {
                // a train that does not say gets its lamps when it is dark
                var lit = (train.headlights ?? DayLight.Dark > 0);
                int last = train.vehicles.Count;
                for (int i = 0; i < last; i++)
                {
                    if (!vehicles.TryGetValue(train.vehicles[i].id, out var view)) continue;
                    var front = UnityEngine.Color.black;
                    var rear  = UnityEngine.Color.black;
                    // Going backwards swaps the colours: the first vehicle shows red and the last
                    // white. A single vehicle gets both.
                    if (lit && i == 0)        front = train.backwards ? off : on;
                    if (lit && i == last - 1) rear  = train.backwards ? on  : off;

                    // lit windows at night, as on a real train – dark in the daytime
                    view.SetLamps(front, rear, inside: DayLight.Dark > .5f);
                }
            }

            // anything that is no longer in a frame has gone
            var gone = new List<string>();
            // Ids are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var kv in vehicles)
                if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var id in gone)
            {
                // Destroying the object takes its boxes and model holder with it.
                Object.Destroy(vehicles[id].go);
                vehicles.Remove(id);
            }
        }

        public void Update()
        {
            foreach (var v in vehicles.Values) v.Update();
        }

        /// <summary>The lead vehicle of a train in the last frame, if it is shown.</summary>
        public VehicleView Lead(string train)
        {
            foreach (var t in trains)
            {
                // If the lead of a matching entry has no view, the search goes on to any later
                // entry with the same id.
                if (t.id != train || t.vehicles.Count == 0) continue;
                // the lead is where it is run FROM, so that is the last vehicle
                // when the train has gone backwards
                if (vehicles.TryGetValue(t.vehicles[t.backwards ? t.vehicles.Count - 1 : 0].id,
                                         out var v)) return v;
            }
            return null;
        }

        public bool Backwards(string train)
        {
            foreach (var t in trains) if (t.id == train) return t.backwards;
            // A train not in the last frame counts as going forwards.
            return false;
        }

        Material Mat(string train, float shade)
        {
            // Each train and shade pair gets one material, reused on every later frame.
            var key = train + "/" + shade;
            if (!trainMats.TryGetValue(key, out var m))
            {
                // The hue comes from the id's hash, masked to a non-negative number and taken
                // modulo 360.
                var c = Color.HSVToRGB(((train.GetHashCode() & 0x7fffffff) % 360) / 360f, .65f, .75f);
                // above 1 goes towards white; below stays dark
                c = shade > 1 ? Color.Lerp(c, Color.white, shade - 1) : c * shade;
                c.a = 1; m = Materials.Lit(c);
                trainMats[key] = m;
            }
            return m;
        }
    }
}
