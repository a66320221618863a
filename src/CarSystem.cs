/*
 * Draws the car system's magnets and infrared beacons once in Build. Each ApplyFrame then
 * recolours the beacon LEDs and creates, poses, repaints and deletes vehicle and trailer models to
 * match the frame's car list. OnEvent drops a marker where a trigger fired, and ApplyFrame also
 * ages those markers, so they shrink and vanish only while frames keep arriving. The id-keyed
 * dictionaries hold the objects between calls. Build must run first, since the other entry points
 * return early while root is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TrainArchitect
{
    public class CarSystem
    {
        /// <summary>
        /// Lifetime of a trigger marker in seconds of Time.time; over it the marker shrinks to 30 %
        /// of its size and is then destroyed.
        /// </summary>
        private const float MarkerSeconds = 2.5f;
        private readonly Dictionary<string, Renderer> leds = new Dictionary<string, Renderer>();
        /// <summary>
        /// Ground position of each magnet and beacon by id, so OnEvent can place a marker at the
        /// source that fired.
        /// </summary>
        private readonly Dictionary<string, Vector3> sources = new Dictionary<string, Vector3>();
        private readonly Dictionary<string, GameObject> vehicles = new Dictionary<string, GameObject>();
        /// <summary>
        /// Trailer models keyed "carId#n", where n counts from 1 by position in the car's trailer
        /// list, so "7#2" is the second entry behind car 7.
        /// </summary>
        private readonly Dictionary<string, GameObject> trailers = new Dictionary<string, GameObject>();
        /// <summary>
        /// Trigger markers with the Time.time they were created, aged and removed in ApplyFrame.
        /// </summary>
        private readonly List<(GameObject obj, float time)> markers = new List<(GameObject, float)>();

        private Transform root;
        private Material magnetN, magnetS, ledDark, ledLit, post, body, cab, lost, marker, markerGo, lamp, blinker;

        public void Build(Geometry g, GameObject layout)
        {
            // The tables are emptied so later frames only touch objects under the new holder.
            leds.Clear(); sources.Clear(); vehicles.Clear(); trailers.Clear(); markers.Clear();
            var holder = new GameObject("Car system");
            holder.transform.SetParent(layout.transform, false);
            root = holder.transform;
            magnetN = Materials.Lit(new Color(0.82f, 0.16f, 0.14f));
            magnetS = Materials.Lit(new Color(0.16f, 0.35f, 0.82f));
            ledDark = Materials.Lit(new Color(0.25f, 0.12f, 0.20f));
            ledLit = Materials.Lit(new Color(1f, 0.45f, 0.65f));
            post = Materials.Lit(new Color(0.3f, 0.3f, 0.32f));
            body = Materials.Lit(new Color(0.94f, 0.69f, 0.12f));
            cab = Materials.Lit(new Color(0.85f, 0.85f, 0.82f));
            lost = Materials.Lit(new Color(0.86f, 0.16f, 0.12f));
            marker = Materials.Lit(new Color(0.15f, 0.55f, 0.95f));
            markerGo = Materials.Lit(new Color(1f, 0.45f, 0.65f));
            lamp = Materials.Lit(new Color(1f, 0.97f, 0.8f));
            blinker = Materials.Lit(new Color(1f, 0.55f, 0f));
            foreach (var m in g.magnets ?? new List<MagnetGeom>())
            {
                var pos = Coords.ToUnity(m.pos);
                sources[m.id] = pos;
                // A Unity cylinder is 2 units tall, so the y scale of 0.0004 gives a disc 0.8 mm
                // thick, centred 1.2 mm above the magnet's position.
                Part(root, PrimitiveType.Cylinder, "magnet " + m.id, pos + Vector3.up * 0.0012f,
                    new Vector3(0.005f, 0.0004f, 0.005f), Quaternion.identity,
                    m.pole == "N" ? magnetN : magnetS);
            }
            foreach (var b in g.ir_beacons ?? new List<BeaconGeom>())
            {
                var foot = Coords.ToUnity(b.pos);
                sources[b.id] = foot;
                // The post runs from foot to a point 8 mm lower in y; centring it between the two
                // with y scale 0.004 (8 mm for the 2-unit cylinder) makes it span exactly that
                // gap.
                var top = new Vector3(foot.x, foot.y - 0.008f, foot.z);
                Part(root, PrimitiveType.Cylinder, "beacon post " + b.id, (top + foot) / 2,
                    new Vector3(0.002f, 0.004f, 0.002f), Quaternion.identity, post);
                // Aim is in degrees: 0 points along +x and 90 along -z, the same mapping as Dir in
                // LevelCrossings.
                var a = (float)(b.aim * Mathf.Deg2Rad);
                var aim = new Vector3(Mathf.Cos(a), 0, -Mathf.Sin(a));
                var led = Part(root, PrimitiveType.Cube, "beacon " + b.id, foot,
                    new Vector3(0.003f, 0.003f, 0.004f), Quaternion.LookRotation(aim), ledDark);
                // Only the renderer is kept; ApplyFrame swaps its shared material between ledLit
                // and ledDark.
                leds[b.id] = led.GetComponent<Renderer>();
            }
        }

        // A piece of the scenery: no collider, anchored to the layout.
        static GameObject Part(Transform parent, PrimitiveType type, string name,
            Vector3 pos, Vector3 size, Quaternion rot, Material mat)
        {
            var o = GameObject.CreatePrimitive(type);
            o.name = name;
            Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localRotation = rot;
            o.transform.localScale = size;
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }

        public void ApplyFrame(Frame f)
        {
            if (root == null) return;
            var lit = new HashSet<string>(f.ir_lit ?? new List<string>());
            // Every known LED is set each frame, so an id that drops out of ir_lit turns dark
            // again.
            foreach (var kv in leds) kv.Value.sharedMaterial = lit.Contains(kv.Key) ? ledLit : ledDark;
            var seenCars = new HashSet<string>();
            foreach (var car in f.cars ?? new List<FrameCar>())
            {
                // A car without both ends is left out of seenCars, so any model it already has is
                // destroyed below.
                if (car.front == null || car.rear == null) continue;
                seenCars.Add(car.id);
                if (!vehicles.TryGetValue(car.id, out var model))
                {
                    model = Vehicle(car.id);
                    vehicles[car.id] = model;
                }
                var a = Coords.ToUnity(car.front);
                var b = Coords.ToUnity(car.rear);
                var ab = a - b;
                // Coinciding ends give no direction for LookRotation, so the pose is left as it
                // was; the car's trailers are then not marked seen and are removed this frame.
                if (ab.sqrMagnitude < 1e-10f) continue;
                model.transform.localPosition = (a + b) / 2;
                model.transform.localRotation = Quaternion.LookRotation(ab.normalized, Vector3.up);
                // The model is about 0.087 long along z and is stretched to the distance between
                // its ends, e.g. ends 0.174 apart give a z scale of 2.
                model.transform.localScale = new Vector3(1, 1, ab.magnitude / 0.087f);
                var paint = car.state == "lost_guide" ? lost : body;
                // Child indices follow creation order in Vehicle: 0 cab, 1 body, 2 and 3 lights, 4
                // and 5 indicators; adding or reordering parts there shifts these.
                model.transform.GetChild(1).GetComponent<Renderer>().sharedMaterial = paint;
                var fns = new HashSet<string>(car.functions ?? new List<string>());
                // indicator/hazard lamps switch every 400 ms of simulation time
                var blink = (f.sim_time_ms / 400) % 2 == 0;
                // Hazard lights both indicators, so they flash together on the same phase.
                var hazard = fns.Contains("hazard");
                model.transform.GetChild(2).gameObject.SetActive(fns.Contains("lights"));
                model.transform.GetChild(3).gameObject.SetActive(fns.Contains("lights"));
                model.transform.GetChild(4).gameObject.SetActive(
                    blink && (hazard || fns.Contains("indicator_left")));
                model.transform.GetChild(5).gameObject.SetActive(
                    blink && (hazard || fns.Contains("indicator_right")));
                var links = car.trailers ?? new List<FrameLink>();
                for (var i = 0; i < links.Count; i++)
                {
                    var l = links[i];
                    if (l.front == null || l.rear == null) continue;
                    // The key uses the list position even when earlier links are skipped, so a
                    // trailer keeps its model while entries before it lack ends.
                    string key = car.id + "#" + (i + 1);
                    seenCars.Add(key);
                    if (!trailers.TryGetValue(key, out var child))
                    {
                        child = Part(root, PrimitiveType.Cube, "trailer " + key,
                            Vector3.zero, Vector3.one, Quaternion.identity, body);
                        trailers[key] = child;
                    }
                    var c = Coords.ToUnity(l.front);
                    var d = Coords.ToUnity(l.rear);
                    var cd = c - d;
                    if (cd.sqrMagnitude < 1e-10f) continue;
                    // Trailers are plain boxes 28 mm wide and 30 mm tall, lifted 15 mm so the base
                    // sits at the link's height, and painted like their car.
                    child.transform.localPosition = (c + d) / 2 + Vector3.up * 0.015f;
                    child.transform.localRotation = Quaternion.LookRotation(cd.normalized, Vector3.up);
                    child.transform.localScale = new Vector3(0.028f, 0.030f, cd.magnitude);
                    child.GetComponent<Renderer>().sharedMaterial = paint;
                }
            }
            // Keys are copied to a list first because entries are removed while iterating.
            foreach (var key in new List<string>(trailers.Keys))
                if (!seenCars.Contains(key))
                {
                    Object.Destroy(trailers[key]);
                    trailers.Remove(key);
                }
            foreach (var id in new List<string>(vehicles.Keys))
                if (!seenCars.Contains(id))
                {
                    Object.Destroy(vehicles[id]);
                    vehicles.Remove(id);
                }
            // Walks backwards so RemoveAt does not skip the next marker.
            for (var i = markers.Count - 1; i >= 0; i--)
            {
                float age = (Time.time - markers[i].time) / MarkerSeconds;
                // Unity treats a destroyed object as equal to null, so a marker whose object is
                // gone is simply dropped.
                if (age >= 1 || markers[i].obj == null)
                {
                    if (markers[i].obj != null) Object.Destroy(markers[i].obj);
                    markers.RemoveAt(i);
                    continue;
                }
                // Diameter shrinks linearly from 12 mm towards 3.6 mm; a marker 1.25 s old has age
                // 0.5 and s = 0.012 × 0.65 = 7.8 mm.
                float s = 0.012f * (1 - age * 0.7f);
                markers[i].obj.transform.localScale = new Vector3(s, 0.0006f, s);
            }
        }

        // A vehicle: a cab and a body, with two lights and two indicator lamps
        // at the front, all children so ApplyFrame can swap their materials and
        // toggle the lamps.
        GameObject Vehicle(string id)
        {
            var o = new GameObject("vehicle " + id);
            o.transform.SetParent(root, false);
            // The cab spans z 0.020 to 0.043 and the body -0.043 to 0.020, so together they are
            // centred on the origin with the cab at +z, which ApplyFrame turns towards the front
            // end.
            Part(o.transform, PrimitiveType.Cube, "cab", new Vector3(0, 0.0165f, 0.03132f),
                new Vector3(0.032f, 0.02805f, 0.02262f), Quaternion.identity, cab);
            Part(o.transform, PrimitiveType.Cube, "body", new Vector3(0, 0.01485f, -0.01131f),
                new Vector3(0.032f, 0.02475f, 0.06264f), Quaternion.identity, body);
            var lampSize = new Vector3(0.006f, 0.004f, 0.002f);
            foreach (var x in new[] { -0.01024f, 0.01024f })
                Part(o.transform, PrimitiveType.Cube, "light", new Vector3(x, 0.0066f, 0.0435f),
                    lampSize, Quaternion.identity, lamp).SetActive(false);
            foreach (var x in new[] { -0.016f, 0.016f })
                Part(o.transform, PrimitiveType.Cube, "indicator", new Vector3(x, 0.0099f, 0.04176f),
                    new Vector3(0.002f, 0.003f, 0.004f), Quaternion.identity, blinker).SetActive(false);
            return o;
        }

        public void OnEvent(JToken ev)
        {
            if (root == null || ev == null || ev["kind"]?.ToString() != "CarTrigger") return;
            var src = (string)ev["source"];
            // If the source is missing or is not a known magnet or beacon, the event's x and y are
            // used with a z of 0.
            if (!sources.TryGetValue(src ?? "", out var at))
                at = Coords.ToUnity(new[] { (double)ev["x"], (double)ev["y"], 0.0 });
            // Command "continue" gets the same pink as a lit LED; any other command gets blue.
            var mat = (string)ev["command"] == "continue" ? markerGo : marker;
            var o = Part(root, PrimitiveType.Cylinder, "fired " + src,
                at + Vector3.up * 0.006f, new Vector3(0.012f, 0.0006f, 0.012f),
                Quaternion.identity, mat);
            markers.Add((o, Time.time));
        }
    }
}
