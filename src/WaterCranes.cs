/*
 * Finds the water crane arms among the station buildings and turns each one about the vertical so
 * that its spout points at a vehicle of a nearly stopped train nearby. ApplyFrame rescans the
 * buildings at most every two seconds and then sets each crane's target angle from the frame's
 * trains. Animate is called separately with a time step; it eases each arm's angle towards that
 * target and writes the arm's rotation. Rest rotations and directions are kept relative to the
 * layout transform, so turning the layout turns the cranes with it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// The water cranes among the station buildings that swing their spouts
    /// towards vehicles standing within reach of them.
    /// </summary>
    public class WaterCranes
    {
        /// <summary>
        /// The state of one arm: its rest rotation with the layout's rotation removed, the
        /// horizontal unit direction of its spout at rest, its current angle, and the angle Animate
        /// moves it towards, where 0 means rest.
        /// </summary>
        private class Crane
        {
            public Transform arm;
            public Quaternion rest;
            public Vector3 restDir;   // towards the spout, in the frame's axes
            /// <summary>
            /// Degrees about the layout's up axis away from rest, signed as Vector3.SignedAngle
            /// signs them.
            /// </summary>
            public float angle;
            public float target;
        }

        private readonly List<Crane> cranes = new List<Crane>();
        /// <summary>The model layout, so that the spouts follow it.</summary>
        public Transform frame;
        private const float Reach = 0.07f;     // metres from the spout to the vehicle
        private const float Speed = 20f;       // degrees per second
        /// <summary>
        /// The unscaled time of the next rescan; it starts at 0, so the first ApplyFrame scans at
        /// once.
        /// </summary>
        private float nextLook;

        /// <summary>Finds the cranes again, in case the station has been rebuilt.</summary>
        private void Look()
        {
            // Drops cranes whose arm has been destroyed, so that a rebuilt station leaves no stale
            // entries.
            cranes.RemoveAll(c => c.arm == null);
            GameObject buildings = GameObject.Find("Buildings");
            if (buildings == null)
            {
                return;
            }
            foreach (Transform t in buildings.GetComponentsInChildren<Transform>())
            {
                // Only parts named exactly anim_arm count, and an arm that is already known is
                // skipped so that it keeps its current angle.
                if (t.name != "anim_arm" || cranes.Exists(c => c.arm == t))
                {
                    continue;
                }
                // The spout hangs out near the tip of the arm, so the middle of
                // what the part draws gives the direction it points at rest.
                Renderer r = t.GetComponentInChildren<Renderer>();
                if (r == null)
                {
                    continue;
                }
                // The offset from the arm's pivot to its drawn centre, turned into the layout's
                // axes and then flattened. For example, a centre 0.05 m out along layout x gives
                // restDir (1, 0, 0).
                Vector3 dir = Dir(r.bounds.center - t.position);
                dir.y = 0;
                // An arm drawn straight over its pivot has no horizontal direction to swing from,
                // so it is left out.
                if (dir.sqrMagnitude < 1e-10f)
                {
                    continue;
                }
                // The layout's rotation is taken out here so that Animate can put the current one
                // back in after any later turn of the layout.
                cranes.Add(new Crane { arm = t, rest = Quaternion.Inverse(FrameRotation) * t.rotation, restDir = dir.normalized });
            }
        }

        /// <summary>Each crane is swung towards a vehicle of a standing train that
        /// passes within reach of its spout, and back to rest otherwise.</summary>
        public void ApplyFrame(Frame f)
        {
            // The rescan runs on unscaled time, so pausing or slowing the simulation does not stop
            // new cranes from being found.
            if (Time.unscaledTime >= nextLook)
            {
                nextLook = Time.unscaledTime + 2f;
                Look();
            }
            foreach (Crane c in cranes)
            {
                if (c.arm == null)
                {
                    continue;
                }
                // The spout position in layout-local metres, the same space that Coords.ToUnity
                // gives the vehicle ends in.
                Vector3 spout = frame != null ? frame.InverseTransformPoint(c.arm.position) : c.arm.position;
                Vector3? hit = null;
                foreach (FrameTrain t in f.trains)
                {
                    // Trains moving faster than 0.5 mm/s in either direction are ignored.
                    if (System.Math.Abs(t.speed_mm_s) > 0.5)
                    {
                        continue;
                    }
                    foreach (FrameVehicle v in t.vehicles)
                    {
                        if (v.front == null || v.rear == null)
                        {
                            continue;
                        }
                        Vector3 a = Coords.ToUnity(v.front), b = Coords.ToUnity(v.rear);
                        Vector3 e = b - a;
                        // u is the spout's projection onto the front-to-rear segment as a fraction
                        // of its length, clamped to 0..1 so that the point stays on the vehicle; a
                        // zero-length vehicle uses its front. Example: a=(0,0,0), b=(0.2,0,0) and
                        // spout (0.05,0,0.03) give u=0.25 and on=(0.05,0,0), a horizontal distance
                        // of 0.03, which is within reach.
                        float u = e.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(spout - a, e) / e.sqrMagnitude) : 0;
                        Vector3 on = a + e * u;
                        Vector3 off = on - spout;
                        off.y = 0;
                        // Only horizontal distance counts, and if several vehicles are within
                        // reach the last one checked wins.
                        if (off.magnitude < Reach)
                        {
                            hit = on;
                        }
                    }
                }
                if (hit.HasValue)
                {
                    Vector3 d = hit.Value - spout;
                    d.y = 0;
                    // The target is the signed angle in the horizontal plane from the rest
                    // direction to the nearest point on the vehicle.
                    c.target = Vector3.SignedAngle(c.restDir, d, Vector3.up);
                }
                else
                {
                    c.target = 0;
                }
            }
        }

        /// <summary>
        /// Turns each arm by at most Speed*dt degrees towards its target, the shorter way round,
        /// then builds its rotation as the layout rotation, then the swing about up, then the rest
        /// rotation. With dt = 0.1 s, an arm moves at most 2 degrees.
        /// </summary>
        public void Animate(float dt)
        {
            foreach (Crane c in cranes)
            {
                if (c.arm == null)
                {
                    continue;
                }
                c.angle = Mathf.MoveTowardsAngle(c.angle, c.target, Speed * dt);
                c.arm.rotation = FrameRotation * Quaternion.AngleAxis(c.angle, Vector3.up) * c.rest;
            }
        }

        /// <summary>The layout may be turned, so directions are measured in its
        /// own axes.</summary>
        private Quaternion FrameRotation => frame != null ? frame.rotation : Quaternion.identity;
        /// <summary>
        /// Without a layout frame, world axes are used unchanged.
        /// </summary>
        private Vector3 Dir(Vector3 world) => frame != null ? frame.InverseTransformDirection(world) : world;
    }
}
