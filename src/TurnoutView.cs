/*
 * Animates turnout blades and marks which leg of a turnout is set. TurnoutView.Set finds the leg
 * for a named position, gives that leg's renderers the "on" material, and gives each blade a
 * target of 0 or 1. Repeated Step calls then move each blade's t towards its target and redraw it.
 * Draw blends the closed and open point lists into one path and extrudes it, building a mesh on
 * the first draw and refilling it afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>One track-side view of the blade position.</summary>
    public class BladeView
    {
        public MeshFilter   filter;
        public List<Vector3> closed;
        public List<Vector3> open;
        public int          leg;
        /// <summary>
        /// t and target share one scale: 0 draws the blade at the closed points and 1 at the open
        /// points.
        /// </summary>
        public float        t, target;
        const  float        ThrowTime = .35f;

        public MeshFilter             head;
        public List<Color>            sideColours, headColours;

        public void Draw()
        {
            var path = new List<Vector3>(closed.Count);
            // Smoothstep: t = .5 gives k = .5, while t = .25 gives .0625 × 2.5 = .15625, so the
            // blade starts and ends slowly.
            var k = t * t * (3 - 2 * t);                       // ease in/out, like the real throw
            // The path is as long as the shorter of the two lists, so extra points in either list
            // are ignored.
            for (int i = 0; i < closed.Count && i < open.Count; i++)
                path.Add(Vector3.Lerp(closed[i], open[i], k));
            Fill(filter, path, TrackBuilder.OneRail, sideColours, "blade");
            if (head != null) Fill(head, path, TrackBuilder.OneHead, headColours, "blade head");
        }

        static void Fill(MeshFilter f, List<Vector3> path, Vector2[] profile, List<Color> colours, string name)
        {
            var m = new MeshBuilder();
            if (colours != null && colours.Count > 0) m.Extrude(path, profile, colours);
            else                                       m.Extrude(path, profile);
            // The first draw creates the mesh; later draws refill that same mesh instead of making
            // a new one.
            if (f.sharedMesh == null) f.sharedMesh = m.ToMesh(name); else m.Fill(f.sharedMesh);
        }

        /// <summary>Move the blade towards its target. Returns false once it arrives.</summary>
        public bool Step(float dt)
        {
            // Once at the target, it returns false without drawing again.
            if (Mathf.Approximately(t, target)) return false;
            // A full throw takes ThrowTime (.35 s) whatever the frame rate; with dt = .02 each
            // step moves about .057, so about 18 steps.
            t = Mathf.MoveTowards(t, target, dt / ThrowTime);
            Draw();
            return true;
        }
    }

    /// <summary>Shows which leg of a turnout is set, and moves its blades there.</summary>
    public class TurnoutView
    {
        public TurnoutGeom geom;
        string current;

        public readonly List<Renderer>  legs = new List<Renderer>();
        public readonly List<BladeView> blades = new List<BladeView>();
        bool first = true;

        public void Set(string position, Material on, Material off)
        {
            // Setting the same position again does nothing, so a blade still moving keeps its
            // target.
            if (position == current) return;
            current = position;
            int throwLeg = -1;
            // If no position matches, throwLeg stays -1: every leg gets the "off" material and
            // every blade goes to 1. If several match, the last one wins.
            foreach (var p in geom.positions) if (p.name == position) throwLeg = p.leg;

            for (int i = 0; i < legs.Count; i++) legs[i].sharedMaterial = i == throwLeg ? on : off;
            foreach (var b in blades)
            {
                // The blade on the set leg closes (0) and every other blade opens (1).
                b.target = b.leg == throwLeg ? 0 : 1;
                // On the very first call the blades jump straight to their targets instead of
                // animating.
                if (first) { b.t = b.target; b.Draw(); }
            }
            first = false;
        }
    }
}
