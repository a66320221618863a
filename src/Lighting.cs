/*
 * Switches the scene between day, dusk and night and makes model windows and lamps follow.
 * DayLight holds the current time in a static field, caches the first directional light it finds
 * as the sun, and sets sun, trilight ambient and camera background for each time. Glow copies a
 * model's window and lamp materials and collects its lights once in Of; each later call to Set
 * reads DayLight.Dark and DayLight.scale, so Set must be called again after the time changes for
 * the model to follow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect {
    /// Day, dusk and night: the sun, the ambient light and the camera's background for each,
    /// stepped through in turn.
    public static class DayLight {
        public enum Time { Day, Dusk, Night }
        /// <summary>
        /// Read by Dark and, through it, by every Glow.Set; changed by Next.
        /// </summary>
        public static Time now = Time.Day;
        /// The scene's scale, which lamp ranges are multiplied by.
        public static float scale = 1f;

        /// <summary>
        /// Found on the first Apply and kept; when the scene has no directional light, the sun is
        /// left alone.
        /// </summary>
        static Light sun;

        /// 0 by day, 0.6 at dusk, 1 at night — the lamps' own strength.
        public static float Dark {
            get { return now == Time.Day ? 0f : now == Time.Dusk ? 0.6f : 1f; }
        }

        public static void Next(Camera cam) {
            // Cycles Day, Dusk, Night, back to Day.
            now = (Time)(((int)now + 1) % 3);
            Apply(cam);
        }

        public static void Apply(Camera cam) {
            if (sun == null) {
                foreach (Light l in Object.FindObjectsByType<Light>())
                    if (l.type == LightType.Directional) { sun = l; break; }
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            switch (now) {
                case Time.Day:
                    // Day: high sun, nearly white light and the brightest ambient.
                    Set(sun, Quaternion.Euler(42, -35, 0), 0.95f, new Color(1f, 0.96f, 0.9f));
                    Ambient(new Color(0.42f, 0.46f, 0.52f), new Color(0.34f, 0.35f, 0.33f), new Color(0.2f, 0.19f, 0.17f));
                    cam.backgroundColor = new Color(0.16f, 0.18f, 0.2f);
                    break;
                case Time.Dusk:
                    Set(sun, Quaternion.Euler(9, -75, 0), 0.5f, new Color(1f, 0.6f, 0.38f));
                    Ambient(new Color(0.26f, 0.24f, 0.34f), new Color(0.22f, 0.18f, 0.2f), new Color(0.08f, 0.07f, 0.07f));
                    cam.backgroundColor = new Color(0.3f, 0.2f, 0.26f);
                    break;
                default:
                    Set(sun, Quaternion.Euler(55, 30, 0), 0.2f, new Color(0.62f, 0.72f, 1f));
                    Ambient(new Color(0.11f, 0.14f, 0.24f), new Color(0.07f, 0.08f, 0.13f), new Color(0.03f, 0.03f, 0.04f));
                    cam.backgroundColor = new Color(0.02f, 0.03f, 0.07f);
                    break;
            }
        }

        /// <summary>
        /// A null light is skipped, so Apply still sets ambient and background without a sun.
        /// </summary>
        static void Set(Light l, Quaternion rotation, float intensity, Color colour) {
            if (l == null) return;
            l.transform.rotation = rotation;
            l.intensity = intensity;
            l.color = colour;
        }

        static void Ambient(Color sky, Color equator, Color ground) {
            RenderSettings.ambientSkyColor = sky;
            RenderSettings.ambientEquatorColor = equator;
            RenderSettings.ambientGroundColor = ground;
        }
    }

    /// A model's glowing glass and its lamps under the cycle: window and lamp materials get an
    /// emission colour, and the model's lights come on only when it is dark.
    public class Glow {
        readonly List<Material> glass = new List<Material>();
        readonly List<Light> lights = new List<Light>();
        /// <summary>
        /// Starts black with strength -1, which no computed strength equals, so the first Set
        /// always applies.
        /// </summary>
        Color colour = Color.black;
        float strength = -1, reach = -1;
        bool casting = true;

        /// Collects the materials named "window…" and "lamp…" (or those starting with `material`)
        /// under `t`, each replaced by its own copy, and the model's lights, switched off without
        /// shadows. `only` limits both to the parts under a node whose name starts with it;
        /// `lights` false turns the model's lights off and keeps none.
        public static Glow Of(Transform t, string only = null, bool windows = true, bool lamps = true, bool lights = true, string material = null) {
            Glow g = new Glow();
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) {
                if (only != null && !Under(r.transform, t, only)) continue;
                Material[] ms = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < ms.Length; i++) {
                    Material m = ms[i];
                    // When `material` is given, only that prefix counts and the windows and lamps
                    // flags are ignored; otherwise a name counts if it starts with "window" while
                    // windows is on or with "lamp" while lamps is on.
                    if (m == null || !(material != null ? m.name.StartsWith(material)
                        : windows && m.name.StartsWith("window") || lamps && m.name.StartsWith("lamp"))) continue;
                    // The copy keeps the name but is owned by this Glow, so emission set here
                    // leaves other renderers using the original untouched.
                    ms[i] = new Material(m) { name = m.name };
                    g.glass.Add(ms[i]);
                    any = true;
                }
                // The array is written back only when a material was replaced, since the renderer
                // uses the copies only after this write.
                if (any) r.sharedMaterials = ms;
            }
            // Off ignores `only` and turns off every light under `t`. When lights is on but lamps
            // is off, the lights are left as they are and none are kept.
            if (!lights) Off(t);
            else if (lamps) {
                foreach (Light l in t.GetComponentsInChildren<Light>(true)) {
                    if (only != null && !Under(l.transform, t, only)) continue;
                    l.shadows = LightShadows.None;
                    l.enabled = false; // the cycle turns them on at night
                    g.lights.Add(l);
                }
            }
            return g;
        }

        /// The model's lights off outright, without shadows.
        public static void Off(Transform t) {
            foreach (Light l in t.GetComponentsInChildren<Light>(true)) {
                l.shadows = LightShadows.None;
                l.enabled = false;
            }
        }

        /// Whether `x` or any of its ancestors below `root` has a name starting with `prefix`.
        static bool Under(Transform x, Transform root, string prefix) {
            for (; x != null && x != root; x = x.parent) if (x.name.StartsWith(prefix)) return true;
            return false;
        }

        /// <summary>
        /// True when nothing matched, so the caller gets nothing for Set to change.
        /// </summary>
        public bool Empty { get { return glass.Count == 0 && lights.Count == 0; } }

        /// Turns the lamps into spotlights (inner/outer angle 25/50) facing outwards to the side
        /// of the model they stand on, tilted slightly down.
        public void Spots(Transform model) {
            foreach (Light l in lights) {
                Transform t = l.transform;
                // Sign of the lamp's local x picks the side; a lamp exactly on the centre line
                // counts as the positive side.
                float side = Mathf.Sign(model.InverseTransformPoint(t.position).x);
                l.type = LightType.Spot;
                l.spotAngle = 50;
                l.innerSpotAngle = 25;
                // Built in model space, then rotated with the model; the -0.2 drop tilts the beam
                // about 11 degrees down.
                t.rotation = model.rotation * Quaternion.LookRotation(new Vector3(side, -0.2f, 0), Vector3.up);
            }
        }

        /// Sets the glow colour and lamp range; black turns it off. The strength follows the
        /// cycle, and the lamps shine only when it is dark and `cast` is set.
        public void Set(Color c, float range, bool cast = true) {
            // The strength is 0.35 by day, 0.74 at dusk and 1 at night, or 0 for black whatever
            // the time.
            float s = c == Color.black ? 0 : 0.35f + 0.65f * DayLight.Dark;
            float r = range * DayLight.scale;
            // Skips the work when colour, cycle strength, lamp range and the cast flag are all the
            // same as last time.
            if (c == colour && Mathf.Approximately(s, strength) && Mathf.Approximately(r, reach) && cast == casting) return;
            colour = c;
            strength = s;
            reach = r;
            casting = cast;
            foreach (Material m in glass) {
                Color e = c * (1.6f * s);
                m.SetColor("emissiveFactor", e);
                m.SetColor("_EmissionColor", e); // the same value on Unity's own emission channel
                // Both keywords follow the strength, so a black colour also turns emission off in
                // the shader.
                if (s > 0) { m.EnableKeyword("_EMISSIVE"); m.EnableKeyword("_EMISSION"); }
                else { m.DisableKeyword("_EMISSIVE"); m.DisableKeyword("_EMISSION"); }
            }
            foreach (Light l in lights) {
                // Off by day even when cast is set, because Dark is 0 then.
                l.enabled = cast && s > 0 && DayLight.Dark > 0;
                l.color = c;
                l.range = r;
                // Intensity grows with the square of the range: range 2 at scale 1 gives 1.6 ×
                // 0.04 × 4 = 0.256 at night and 0.154 at dusk.
                l.intensity = 1.6f * DayLight.Dark * 0.04f * r * r;
            }
        }
    }
}
