/*
 * Runs an automatic camera tour by setting a CameraRig each frame. Toggle starts or stops the
 * tour, and Bounds supplies the ground plan that the orbit shots circle. Step, called with the
 * frame time, moves through the shots in enum order, picks a moving train for the follow shots and
 * returns that train's id.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrainArchitect
{
    public class Show
    {
        enum Shot { Overview, Follow, Cab, FollowNext, Inside }
        public bool on;
        Shot shot = Shot.Overview;
        float shotEnd;
        Vector3 centre;
        float size = 2f;
        bool wasFull;

        // How long each shot holds, in seconds.
        static float Length(Shot s)
        {
            switch (s)
            {
                case Shot.Cab: case Shot.Inside: return 14f;
                case Shot.Overview: return 22f;
                default: return 18f;
            }
        }

        public bool Inside { get { return on && shot == Show.Shot.Inside; } }

        // The layout's ground plan.
        public void Bounds(Vector3 min, Vector3 max)
        {
            centre = (min + max) / 2f;
            // At least 0.5, so a tiny or empty plan still gives the orbit a distance.
            size = Mathf.Max(max.x - min.x, max.z - min.z, 0.5f);
        }

        public void Toggle(CameraRig rig)
        {
            on = !on;
            if (on) wasFull = Screen.fullScreen;
            rig.auto = on;
            // shotEnd 0 makes the next Step begin with an opening overview.
            shot = Shot.Overview; shotEnd = 0f;
            // Full screen while on; back to what it was when off.
            ScreenSize.Apply(on || wasFull);
        }

        int trainIx = -1;

        // Drives the rig and returns the train it follows, if any.
        public string Step(CameraRig rig, TrainViews trains, float dt, bool tunnels)
        {
            if (Time.time >= shotEnd)
            {
                // Go "inside" only in a scene that has tunnels.
                shot = (Shot)(((int)shot + 1) % 5);
                if (shot == Shot.Inside && !tunnels) shot = Shot.Overview;
                if (shotEnd == 0f) shot = Shot.Overview;   // opening shot, not a preview
                shotEnd = Time.time + Length(shot);
                // Both follow shots move on to the next train, while Cab keeps the train that
                // Follow chose.
                if (shot == Shot.Follow || shot == Shot.FollowNext) trainIx = NextTrain(trains);
                switch (shot)
                {
                    case Shot.Overview:
                        rig.mode = CameraMode.Orbit; rig.target = centre;
                        // Example: a plan 4 m wide is orbited at 3.4 m.
                        rig.distance = size * 0.85f; rig.pitch = 38f; break;
                    case Shot.Cab: rig.mode = CameraMode.Cab; break;
                    case Shot.Inside:
                        rig.mode = CameraMode.Orbit; rig.target = centre;
                        rig.distance = size * 0.6f; rig.pitch = 58f; break;
                    default: rig.mode = CameraMode.Follow; rig.distance = 0.5f; rig.pitch = 34f; break;
                }
            }

            string resolved = trainIx >= 0 && trainIx < trains.trains.Count ? trains.trains[trainIx].id : null;
            // If the train is gone, a train shot turns into a full overview of 22 seconds.
            if (shot != Shot.Overview && shot != Shot.Inside && resolved == null)
            {
                // No train to follow: back to the overview.
                shot = Shot.Overview; shotEnd = Time.time + Length(shot);
                rig.mode = CameraMode.Orbit; rig.target = centre;
                rig.distance = size * 0.85f; rig.pitch = 38f;
            }
            // Orbit shots turn the yaw 5 per second and train shots 3.
            rig.yaw += (shot == Shot.Overview || shot == Shot.Inside ? 5f : 3f) * dt;

            return shot == Shot.Overview || shot == Shot.Inside ? null : resolved;
        }

        int NextTrain(TrainViews trains)
        {
            int count = trains.trains.Count;
            for (int step = 1; step <= count; step++)
            {
                // Starts after the current train and wraps; from -1 it starts at index 0.
                int candidate = (trainIx + step + count) % count;
                // Picks a train moving faster than 1 mm/s in either direction. If none is moving,
                // it takes the next train anyway, and -1 when there are no trains.
                if (Math.Abs(trains.trains[candidate].speed_mm_s) > 1) return candidate;
            }
            return count > 0 ? (trainIx + 1 + count) % count : -1;
        }
    }
}
