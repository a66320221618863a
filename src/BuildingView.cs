/*
 * Fetches 3D models by maker and part number through a caller-supplied request callback and keeps
 * each loaded model once under a key. It places buildings and signals under a root that each Build
 * makes anew. Requests are deduplicated by a set of asked keys, and callers of Want wait in a list
 * until ModelArrived loads the model. ModelArrived then stores the model's animation and lamp
 * specs and places every wanted structure that uses it, stopping if Build has replaced the root in
 * the meantime. Each frame, ApplyFrame records lit outputs and signal aspects, and Animate moves
 * signal parts and sets glows from those and from darkness.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// Structures: production buildings, water towers and signals, placed from
    /// their drawn models. A model is asked for by maker and part number and
    /// placed once it arrives; what glows in it is lit from this frame's state.
    /// </summary>
    public class BuildingViews
    {
        /// <summary>
        /// Loaded models by key; a key present here is never requested or loaded again.
        /// </summary>
        private readonly Dictionary<string, GltfImport> models = new Dictionary<string, GltfImport>();
        private readonly Dictionary<string, JArray> animations = new Dictionary<string, JArray>();
        private readonly Dictionary<string, JArray> lampSpecs = new Dictionary<string, JArray>();
        /// <summary>
        /// Keys already requested, so Want and Build ask once per key; AskAgain alone goes around
        /// this set.
        /// </summary>
        private readonly HashSet<string> asked = new HashSet<string>();
        private List<BuildingGeom> wanted = new List<BuildingGeom>();
        private List<SignalGeom> wantedSignals = new List<SignalGeom>();
        private readonly Dictionary<string, SignalView> signals = new Dictionary<string, SignalView>();
        /// <summary>
        /// What glows, keyed by building id or by "signal " plus the signal id. Each entry holds
        /// the output name that switches it, or null when it should come on after dark.
        /// </summary>
        private readonly Dictionary<string, (Glow glow, string when)> glows = new Dictionary<string, (Glow, string)>();
        /// <summary>
        /// Output names that are on in the latest frame.
        /// </summary>
        private readonly HashSet<string> lit = new HashSet<string>();
        private readonly Dictionary<string, List<Action<GltfImport>>> waiting = new Dictionary<string, List<Action<GltfImport>>>();
        // What we have asked for, kept, so that a second connection's server can be told.
        private readonly Dictionary<string, (string maker, string partNo)> askedFor = new Dictionary<string, (string, string)>();
        private static readonly Color Warm = new Color(1f, 0.78f, 0.45f);
        private Transform root;
        private readonly Action<string, string> ask;

        public BuildingViews(Action<string, string> ask)
        {
            // Every request, from Want, Build or AskAgain, is recorded in askedFor before it is
            // passed on, so AskAgain can repeat it later.
            this.ask = (maker, partNo) => { askedFor[Key(maker, partNo)] = (maker, partNo); ask(maker, partNo); };
        }

        /// <summary>
        /// A model for whoever needs one: handed over now if it is here, or once
        /// it arrives, asking for it if nobody has yet.
        /// </summary>
        public void Want(string maker, string partNo, Action<GltfImport> ready)
        {
            string key = Key(maker, partNo);
            // A loaded model is handed over at once, before this method returns.
            if (models.TryGetValue(key, out GltfImport gltf)) { ready(gltf); return; }
            if (!waiting.TryGetValue(key, out List<Action<GltfImport>> pending))
                waiting[key] = pending = new List<Action<GltfImport>>();
            pending.Add(ready);
            // The callback is queued even when the key was asked before, so every waiter is called
            // when the model arrives.
            if (asked.Add(key)) ask(maker, partNo);
        }

        /// <summary>
        /// Ask again for anything not yet drawn. Called when the connection comes up:
        /// what was asked the first time may have gone to a server that has no idea,
        /// and nothing on this side would ever ask again.
        /// </summary>
        public void AskAgain()
        {
            // Iterates a copy because ask writes each entry back into askedFor.
            foreach (var kv in new List<KeyValuePair<string, (string maker, string partNo)>>(askedFor))
            {
                if (!models.ContainsKey(kv.Key)) ask(kv.Value.maker, kv.Value.partNo);
            }
        }

        /// <summary>
        /// Only the maker is lower-cased. "Acme" and "ACME" with part "12" both give "acme:12",
        /// while part numbers that differ by case get different keys.
        /// </summary>
        private static string Key(string maker, string partNo) { return maker.ToLowerInvariant() + ":" + partNo; }

        public void Build(List<BuildingGeom> buildings, List<SignalGeom> signalList, Transform parent)
        {
            // Placements and loads still in flight compare their root against this one and stop
            // once it has been replaced.
            root = new GameObject("Buildings").transform;
            root.SetParent(parent, false);
            wanted = buildings ?? new List<BuildingGeom>();
            wantedSignals = signalList ?? new List<SignalGeom>();
            // Views and glows are rebuilt from scratch, so a structure missing from the new lists
            // no longer animates or lights.
            signals.Clear();
            glows.Clear();
            foreach (BuildingGeom b in wanted)
            {
                string key = Key(b.maker, b.part_no);
                // Place and PlaceSignal are not awaited here, so instantiation of already-loaded
                // models goes on after Build returns.
                if (models.ContainsKey(key)) Place(b, models[key], root);
                else if (asked.Add(key)) ask(b.maker, b.part_no);
            }
            foreach (SignalGeom s in wantedSignals)
            {
                string key = Key(s.maker, s.part_no);
                if (models.ContainsKey(key)) PlaceSignal(s, models[key], root);
                else if (asked.Add(key)) ask(s.maker, s.part_no);
            }
        }

        /// <summary>
        /// What to light, from this frame's world state: which signals show which
        /// aspect and which outputs are on.
        /// </summary>
        public void ApplyFrame(Frame f)
        {
            // Cleared first so that an output missing from this frame goes dark.
            lit.Clear();
            if (f.lights != null) lit.UnionWith(f.lights);
            if (f.signals == null) return;
            foreach (JArray item in f.signals)
            {
                // Each signal entry is an array of id then aspect. Shorter entries, and ids with
                // no placed view, are skipped.
                if (item.Count < 2) continue;
                if (signals.TryGetValue((string)item[0], out SignalView s)) s.Set((string)item[1]);
            }
        }

        /// <summary>
        /// Move the signals' parts towards their aspect, light their lamps, and
        /// switch what glows in the buildings. Every frame.
        /// </summary>
        public void Animate(float dt)
        {
            foreach (SignalView s in signals.Values) { s.Step(dt); s.Light(); }
            foreach (var kv in glows.Values)
            {
                // A glow with an output name follows that output only. One without an output name
                // follows darkness, as signals without lamp specs and buildings with no output do.
                bool on = kv.when != null ? lit.Contains(kv.when) : DayLight.Dark > 0f;
                kv.glow.Set(on ? Warm : Color.black, 0.15f, true);
            }
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it, and a failure after the first
        /// await does not reach the caller.
        /// </summary>
        public async void ModelArrived(JToken data)
        {
            string maker = (string)data["maker"] ?? "";
            string partNo = (string)data["part_no"] ?? "";
            string key = Key(maker, partNo);
            // A repeated reply for a model that is already loaded is ignored, so structures are
            // not placed twice.
            if (models.ContainsKey(key)) return;
            if (data["glb"] == null)
            {
                // A reply without "glb" is logged with its "error" text. The key stays out of
                // models, so AskAgain will ask for it again.
                Debug.LogWarning($"no model for {key}: {(string)data["error"]}");
                return;
            }
            var gltf = new GltfImport();
            bool ok = await gltf.Load(Convert.FromBase64String((string)data["glb"]));
            if (!ok) { Debug.LogWarning($"could not load the model of {key}"); return; }
            // Another reply for the same model may have finished loading meanwhile and placed it.
            if (models.ContainsKey(key)) return;
            // Stored before the waiters run, so a Want made from inside a callback gets the model
            // at once.
            models[key] = gltf;
            if (waiting.TryGetValue(key, out List<Action<GltfImport>> pending))
            {
                waiting.Remove(key);
                foreach (Action<GltfImport> go in pending) go(gltf);
            }
            // Stored before the placement below, because PlaceSignal reads the animation and lamp
            // specs under this key.
            if (data["animation"] is JArray anim) animations[key] = anim;
            if (data["lamps"] is JArray lamps) lampSpecs[key] = lamps;
            // This is the root at arrival. Any await below may let Build run and replace root, and
            // the checks stop placing into the old one.
            Transform under = root;
            // Copies, so the loops walk the lists as they were when the model arrived.
            foreach (BuildingGeom b in new List<BuildingGeom>(wanted))
            {
                if (root != under) return;                  // the world has been rebuilt
                if (Key(b.maker, b.part_no) == key) await Place(b, gltf, under);
            }
            foreach (SignalGeom s in new List<SignalGeom>(wantedSignals))
            {
                if (root != under) return;
                if (Key(s.maker, s.part_no) == key) await PlaceSignal(s, gltf, under);
            }
        }

        private async Task PlaceSignal(SignalGeom s, GltfImport gltf, Transform at)
        {
            // Places a holder at the map point and heading, with the model under it turned 180°
            // about Y. Nothing is placed unless this root is still current.
            if (at == null || at != root) return;
            var holder = new GameObject(s.id).transform;
            holder.SetParent(at, false);
            holder.localPosition = Coords.ToUnity(s.pos);
            holder.localRotation = Quaternion.Euler(0, (float)s.heading, 0);
            var model = new GameObject("model").transform;
            model.SetParent(holder, false);
            model.localRotation = Quaternion.Euler(0, 180f, 0);
            await gltf.InstantiateMainSceneAsync(model);
            // Rechecked after the await, since a rebuild may have come in while the model was
            // instantiating.
            if (at != root) return;
            var view = new SignalView();
            string sigKey = Key(s.maker, s.part_no);
            // Colour-light signals: the model's own lamps are switched off and
            // each face listed for the model is lit by its lamp instead.
            JArray sight = lampSpecs.TryGetValue(sigKey, out JArray lamps) ? lamps : null;
            if (sight != null && sight.Count > 0)
            {
                // Turns off everything the model would glow with by itself before the lamp-lit
                // faces are added.
                Glow.Off(model);
                foreach (JToken l in sight)
                {
                    // Each lamp spec gives a colour of at least three floats, the lamp node's
                    // name, the node holding the face, and the face's material name. Entries whose
                    // nodes or material cannot be found are dropped.
                    float[] c = l["colour"].ToObject<float[]>();
                    Transform lampAt = Find(model, (string)l["lamp"]);
                    SignalGlass g = SignalGlass.Make(model, Find(model, (string)l["node"]),
                        (string)l["material"], lampAt, c);
                    if (g != null) view.glasses.Add(g);
                }
            }
            else
            {
                // Semaphores and ground signals: whatever glows in them is lit after dark.
                Glow g = Glow.Of(model, null, true, true, false, null);
                if (!g.Empty) glows["signal " + s.id] = (g, null);
            }
            // Converts the heading to radians. At heading 0, side is (1,0,0) and towards is
            // (0,0,1) in the parent's space, before both are turned into world space.
            double rad = s.heading * Math.PI / 180.0;
            Vector3 side = Fwd(rad, holder), towards = -Fwd(rad + Math.PI / 2, holder);
            animations.TryGetValue(sigKey, out JArray anim);
            if (anim != null)
            {
                foreach (JToken p in anim)
                {
                    Transform node = Find(model, (string)p["node"]);
                    if (node == null) continue;
                    // A part hinged on "side" turns about the side direction and is tested against
                    // towards. Any other axis turns about towards and is tested against up.
                    Vector3 axis = (string)p["axis"] == "side" ? side : towards;
                    var angles = p["angles"].ToObject<Dictionary<string, float>>();
                    view.parts.Add(SignalPart.Make(node, axis,
                        (string)p["axis"] == "side" ? towards : Vector3.up, angles));
                }
            }
            // Replaces any earlier view with the same id. The signal then snaps to its aspect, or
            // to "" when it has none, which leaves parts with no "" angle at rest.
            signals[s.id] = view;
            view.Set(s.aspect ?? "", now: true);
        }

        /// <summary>
        /// Depth-first search that checks a node before its children and returns the first match,
        /// or null if none matches.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                Transform f = Find(c, name);
                if (f != null) return f;
            }
            return null;
        }

        private async Task Place(BuildingGeom b, GltfImport gltf, Transform at)
        {
            if (at == null || at != root) return;
            var holder = new GameObject(b.id).transform;
            holder.SetParent(at, false);
            holder.localPosition = Coords.ToUnity(b.pos);
            holder.localRotation = Quaternion.Euler(0, (float)b.heading, 0);
            var model = new GameObject("model").transform;
            model.SetParent(holder, false);
            model.localRotation = Quaternion.Euler(0, 180f, 0);
            // Scale is applied only when it is positive and differs from 1 by more than 1e-6; zero
            // or a negative value leaves the model at its own size.
            if (b.scale > 0 && Math.Abs(b.scale - 1.0) > 1e-6) model.localScale = Vector3.one * (float)b.scale;
            await gltf.InstantiateMainSceneAsync(model);
            if (at != root) return;                     // rebuilt while this model was arriving
            Glow glow = Glow.Of(model, null, true, true, true, null);
            // An empty or missing output leaves the glow following darkness instead of an output.
            if (!glow.Empty) glows[b.id] = (glow, string.IsNullOrEmpty(b.output) ? null : b.output);
        }

        /// <summary>Heading to a direction, the way the structure was dropped: first
        /// the map's axes, then through the holder's parent like any point.</summary>
        private static Vector3 Fwd(double a, Transform holder)
        {
            // Works in the map's axes: an angle of 0 gives (1,0,0) and 90° gives (0,0,-1), before
            // the holder's parent turns it.
            return holder.parent.TransformDirection(new Vector3((float)Math.Cos(a), 0f, (float)(-Math.Sin(a))));
        }
    }

    /// <summary>
    /// A signal's moving part: a node turned about an axis by the angle its
    /// aspect calls for.
    /// </summary>
    public class SignalPart
    {
        public Transform node;
        /// <summary>
        /// Every Apply rotates from this rest rotation, so turns never accumulate.
        /// </summary>
        public Quaternion rest;
        public Vector3 axis;
        public Dictionary<string, float> angles;   // aspect -> degrees
        public float sign = 1f;
        public float angle;                        // current
        public float target;

        /// <summary>
        /// Which way round to turn the part is not in the model, so this turns the
        /// part a little and sees whether that carried it towards the given
        /// direction; if not, it turns the other way.
        /// </summary>
        public static SignalPart Make(Transform node, Vector3 axis, Vector3 towards,
            Dictionary<string, float> angles)
        {
            // The axis arrives in world space and is turned into the parent's space, because the
            // part is turned through its localRotation.
            Vector3 a = node.parent != null ? node.parent.InverseTransformDirection(axis) : axis;
            var part = new SignalPart { node = node, rest = node.localRotation,
                axis = a.normalized, angles = angles };
            var rend = node.GetComponentInChildren<Renderer>();
            if (rend != null)
            {
                // Turns the part 10° about the axis, notes how its renderer's world bounds centre
                // moved, and then puts the rotation back. A move along towards, or no move at all,
                // gives sign 1; otherwise the sign is -1. Without a renderer the sign stays 1.
                Vector3 rest = rend.bounds.center;
                node.localRotation = Quaternion.AngleAxis(10f, part.axis) * part.rest;
                Vector3 moved = rend.bounds.center;
                node.localRotation = part.rest;
                part.sign = Vector3.Dot(moved - rest, towards) >= 0f ? 1f : -1f;
            }
            return part;
        }

        public void Apply()
        {
            // For example, angle 45 with sign -1 turns the node 45° the other way about the axis
            // from rest.
            node.localRotation = Quaternion.AngleAxis(sign * angle, axis) * rest;
        }
    }

    /// <summary>
    /// A glass face on a colour-light signal, and the lamp behind it that lights
    /// it in its own colour.
    /// </summary>
    public class SignalGlass
    {
        private Transform model, glassAt, lamp;
        private Vector3 centre;
        private Glow glow;
        private Color colour;

        /// <summary>
        /// The face on this node drawn with the given material, and the lamp that
        /// lights it; null if either is missing or the face has nothing to glow.
        /// </summary>
        public static SignalGlass Make(Transform model, Transform node, string material,
            Transform lamp, float[] c)
        {
            // Returns null when the colour has fewer than three values or either node is missing.
            if (lamp == null || node == null || c == null || c.Length < 3) return null;
            foreach (MeshRenderer r in node.GetComponentsInChildren<MeshRenderer>(true))
            {
                Mesh sm = r.GetComponent<MeshFilter>()?.sharedMesh;
                Material[] mats = r.sharedMaterials;
                // Checks only slots that have both a material and a submesh. The first material
                // whose name begins with the given name is used, and any further matches under the
                // node are ignored.
                for (int i = 0; sm != null && i < mats.Length && i < sm.subMeshCount; i++)
                {
                    if (mats[i] != null && mats[i].name.StartsWith(material))
                    {
                        // The centre is in the renderer's mesh space, so Light passes it through
                        // glassAt.
                        var g = new SignalGlass
                        {
                            model = model,
                            glassAt = r.transform,
                            centre = sm.GetSubMesh(i).bounds.center,
                            lamp = lamp,
                            colour = new Color(c[0], c[1], c[2]),
                            glow = Glow.Of(r.transform, null, true, true, false, material),
                        };
                        return g.glow.Empty ? null : g;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// How bright the face is: dark by day, and after dark full where the lamp
        /// sits right behind the face in the model's own space, fading out as the
        /// two part across it. Stepped in tenths.
        /// </summary>
        public void Light()
        {
            float j = 0f;
            if (DayLight.Dark > 0f)
            {
                Vector3 at = model.InverseTransformPoint(glassAt.TransformPoint(centre));
                Vector3 lightAt = model.InverseTransformPoint(lamp.position);
                // Only the x and y offset in the model's space counts, so the lamp's depth behind
                // the face does not dim it. Within 0.0004 the face is full and beyond 0.0016 it is
                // dark. At 0.001, InverseLerp gives 0.5 and smoothstep gives 0.5, so j = 0.5.
                Vector2 o = new Vector2(at.x - lightAt.x, at.y - lightAt.y);
                float side = o.magnitude;
                j = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.0004f, 0.0016f, side));
            }
            j = Mathf.Round(j * 10f) / 10f;
            glow.Set(j > 0f ? colour * j : Color.black, 0.1f, false);
        }
    }

    /// <summary>
    /// A placed signal's moving parts and lit faces, driven by Set for the aspect, Step for motion
    /// and Light for the lamps.
    /// </summary>
    public class SignalView
    {
        public readonly List<SignalPart> parts = new List<SignalPart>();
        public readonly List<SignalGlass> glasses = new List<SignalGlass>();
        /// <summary>
        /// Degrees per second: at dt 0.02 a part turns 1.2°, so a 45° swing takes 0.75 s.
        /// </summary>
        private const float Speed = 60f;

        public void Set(string aspect, bool now = false)
        {
            foreach (SignalPart p in parts)
            {
                // A part with no angle for this aspect keeps its previous target.
                if (p.angles != null && p.angles.TryGetValue(aspect, out float a))
                {
                    p.target = a;
                    if (now) { p.angle = a; p.Apply(); }
                }
            }
        }

        public void Light()
        {
            foreach (SignalGlass g in glasses) g.Light();
        }

        public void Step(float dt)
        {
            foreach (SignalPart p in parts)
            {
                // Parts already at their target are skipped, so their rotation is not rewritten.
                if (Mathf.Approximately(p.angle, p.target)) continue;
                p.angle = Mathf.MoveTowards(p.angle, p.target, Speed * dt);
                p.Apply();
            }
        }
    }
}
