/*
 * Makes the scenery that covers the track see-through on demand and puts it back afterwards.
 * Set(true) walks the layout and the Buildings object, gives each renderer under a covering name
 * shared semi-transparent copies of its materials, and disables tunnel renderers. It records the
 * original arrays in saved and the disabled renderers in hidden. Repeated Set(true) calls rescan
 * at most once a second, which picks up renderers added since. Set(false) restores and clears both
 * records, while Forget also destroys the ghost copies, so Forget is the one to call before a
 * rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// A transparent view of the track layout, for finding where track runs
    /// underneath what covers it. Swaps the materials of what covers it for
    /// semi-transparent versions, so that nothing is moved or reshaped;
    /// putting it back restores the renderers' own material arrays exactly.
    /// </summary>
    public static class XRay
    {
        /// <summary>
        /// The names of what covers the track.
        /// </summary>
        private static readonly string[] Covering =
        {
            "Terrain", "Walls", "Portal", "Trees", "Tree trunks",
            "Birch trunks", "Board ", "Buildings", "Fascia",
        };

        /// <summary>
        /// Original material arrays by renderer; a renderer listed here is already ghosted and is
        /// skipped on later sweeps.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> saved = new Dictionary<Renderer, Material[]>();
        private static readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// One ghost per original material, shared by every renderer that uses it. The ghosts are
        /// kept across Set(false), so switching on again reuses them, and only Forget destroys
        /// them.
        /// </summary>
        private static readonly Dictionary<Material, Material> ghosts = new Dictionary<Material, Material>();
        private static Shader shader;
        private static float nextSweep;
        public static bool On { get; private set; }

        public static void Set(bool on, Transform layout)
        {
            // Returns early when the state is unchanged, except that an "on" request goes through
            // once the one-second interval has passed. For example, calls at 0.0 s and 0.5 s sweep
            // once, and a call at 1.2 s sweeps again.
            if (on == On && (!on || Time.unscaledTime < nextSweep)) // a one-second look suffices
            {
                return;
            }
            // The timer only limits repeated "on" calls; a change of state always goes through.
            nextSweep = Time.unscaledTime + 1f;
            if (!on)
            {
                // The original arrays go back only to renderers that still exist, since destroyed
                // Unity objects compare equal to null.
                foreach (KeyValuePair<Renderer, Material[]> p in saved)
                {
                    if (p.Key != null)
                    {
                        p.Key.sharedMaterials = p.Value;
                    }
                }
                foreach (Renderer r in hidden)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                saved.Clear();
                hidden.Clear();
                On = false;
                return;
            }
            On = true;
            // Swept again each second, so that what loads later is covered too.
            if (shader == null)
            {
                // Loaded once. If the shader cannot be found, Ghost returns materials unchanged,
                // so covering parts stay opaque but are still recorded in saved.
                shader = Resources.Load<Shader>("Shaders/Ghost");
            }
            // Destroyed renderers are removed in a second pass because a dictionary cannot be
            // changed while its keys are being enumerated.
            List<Renderer> gone = new List<Renderer>();
            foreach (Renderer r in saved.Keys)
            {
                if (r == null)
                {
                    gone.Add(r);
                }
            }
            foreach (Renderer r in gone)
            {
                saved.Remove(r);
            }
            hidden.RemoveAll(delegate(Renderer r) { return r == null; });
            List<Transform> roots = new List<Transform>();
            if (layout != null)
            {
                roots.Add(layout);
            }
            GameObject b = GameObject.Find("Buildings");
            // Buildings is added as a second root only when it is not already under the layout, so
            // no renderer is visited twice.
            if (b != null && (layout == null || !b.transform.IsChildOf(layout)))
            {
                roots.Add(b.transform);
            }
            foreach (Transform root in roots)
            {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                // Renderers handled on an earlier sweep are skipped, so that saved keeps the true
                // originals rather than the ghost arrays.
                if (saved.ContainsKey(r) || hidden.Contains(r))
                {
                    continue;
                }
                if (r.gameObject.name == "Tunnels")
                {
                    // Tunnels are hidden outright rather than made see-through.
                    r.enabled = false;
                    hidden.Add(r);
                    continue;
                }
                if (!Covers(r.transform))
                {
                    continue;
                }
                // The sharedMaterials getter returns a new array on each read, so saved keeps the
                // originals while ms is edited.
                saved[r] = r.sharedMaterials;
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    ms[i] = Ghost(ms[i]);
                }
                r.sharedMaterials = ms;
            }
            }
        }

        /// <summary>Whether this thing, or one of its parents, is among what
        /// covers the track, by name.</summary>
        private static bool Covers(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                foreach (string c in Covering)
                {
                    // A prefix match, so "Board " with its trailing space matches names such as
                    // "Board 1" but not "Boards"; a match on any ancestor makes the whole subtree
                    // count.
                    if (t.name.StartsWith(c))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Puts everything back as it was, for a rebuild.</summary>
        public static void Forget()
        {
            foreach (KeyValuePair<Renderer, Material[]> p in saved)
            {
                if (p.Key != null)
                {
                    p.Key.sharedMaterials = p.Value;
                }
            }
            foreach (Renderer r in hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            // The ghosts were made with new Material, so they are destroyed explicitly once the
            // originals are back in place.
            foreach (Material g in ghosts.Values)
            {
                if (g != null)
                {
                    Object.Destroy(g);
                }
            }
            ghosts.Clear();
            saved.Clear();
            hidden.Clear();
            // Off, so the next Set(true) sweeps the new layout at once.
            On = false;
        }

        /// <summary>
        /// A semi-transparent copy of the material: one copy is kept for each
        /// original, so that they share one.
        /// </summary>
        private static Material Ghost(Material m)
        {
            // A null material, or a ghost shader that could not be loaded, passes through
            // unchanged.
            if (m == null || shader == null)
            {
                return m;
            }
            Material g;
            if (ghosts.TryGetValue(m, out g))
            {
                return g;
            }
            // Only the colour is carried over, not the texture.
            Color c = m.HasProperty("_Color") ? m.GetColor("_Color") :
                (m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.grey);
            // Only alpha is replaced, so the original's RGB colour is kept.
            c.a = 0.14f;
            g = new Material(shader) { name = m.name + " (x-ray)" };
            g.SetColor("_Color", c);
            ghosts[m] = g;
            return g;
        }
    }
}
