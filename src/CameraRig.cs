/*
 * Drives one camera in three modes. Orbit circles a target point using yaw, pitch and distance;
 * follow eases the target towards the lead vehicle; cab sets the camera from the lead vehicle's
 * ends. Pose, Frame and LookAt set the orbit values. Update reads mouse input unless a GUI control
 * is active or auto is set, then places the camera. Without a lead vehicle it falls back to orbit.
 */
using UnityEngine;

namespace TrainArchitect
{
    public class CameraRig
    {
        public CameraMode mode;
        public Vector3 target;
        public float yaw;
        public bool auto;
        /// <summary>
        /// Field of view for orbit and follow; null means 50, while the cab always uses 70.
        /// </summary>
        public float? fov;
        public float distance = 3f;
        public float pitch = 55f;
        private readonly Camera cam;

        public CameraRig(Camera cam)
        {
            this.cam = cam;
            cam.nearClipPlane = 0.005f;
            cam.farClipPlane = 200f;
        }

        public void LookAt(Vector3 p)
        {
            target = p;
            mode = CameraMode.Orbit;
            // Only ever brings the camera closer: a distance of 3 becomes 1.2, while one of 0.8
            // stays.
            distance = Mathf.Min(distance, 1.2f);
        }

        /// <summary>
        /// Put the camera where it was in the cut: looking at its target from the
        /// given place, as wide as the cut says.
        /// </summary>
        public void Pose(Vector3 from, Vector3 to, float fieldOfView)
        {
            Vector3 offset = to - from;
            if (offset.sqrMagnitude < 1e-8f) return;     // from and to the same point
            mode = CameraMode.Orbit;
            target = to;
            distance = offset.magnitude;
            Vector3 e = Quaternion.LookRotation(offset.normalized, Vector3.up).eulerAngles;
            // Euler angles come back from 0 to 360, so a pitch of 350, which looks upwards,
            // becomes -10.
            pitch = e.x > 180f ? e.x - 360f : e.x;
            yaw = e.y;
            fov = fieldOfView;
        }

        public void Frame(Vector3 min, Vector3 max)
        {
            target = (min + max) / 2f;
            // Takes the largest horizontal extent, at least 0.5: a box 4 wide and 2 deep gives a
            // distance of 4.4.
            float size = Mathf.Max(max.x - min.x, max.z - min.z, 0.5f);
            distance = size * 1.1f;
            yaw = 0f;
            pitch = 55f;
            mode = CameraMode.Orbit;
        }

        /// <summary>
        /// Mouse: the right button orbits, the middle one (or the right with a
        /// shift key held) pans, and the wheel zooms. In the cab the camera sits
        /// just behind and above the lead vehicle's leading end, looking along it.
        /// </summary>
        public void Update(VehicleView lead, bool backwards = false)
        {
            if (GUIUtility.hotControl == 0 && !auto)
            {
                bool pans = Input.GetMouseButton(2)
                    || Input.GetMouseButton(1) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                if (pans && mode == CameraMode.Orbit)
                {
                    // slide the pivot over the ground, faster the farther away
                    float step = distance * 0.002f * 10f;
                    Vector3 right = cam.transform.right;
                    // The cross product of the camera's right and world up is a level forward
                    // direction, so panning keeps the pivot's height.
                    Vector3 up = Vector3.Cross(right, Vector3.up);
                    target -= right * Input.GetAxis("Mouse X") * step + up * Input.GetAxis("Mouse Y") * step;
                }
                else if (Input.GetMouseButton(1))
                {
                    yaw += Input.GetAxis("Mouse X") * 3f;
                    pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3f, -10f, 89f);
                }
                float wheel = Input.GetAxis("Mouse ScrollWheel");
                // A wheel value of 0.1 scales the distance by 0.85, and the result is kept between
                // 0.05 and 100.
                if (wheel != 0f) distance = Mathf.Clamp(distance * Mathf.Pow(0.85f, wheel * 10f), 0.05f, 100f);
            }
            if (lead == null && mode != CameraMode.Orbit) mode = CameraMode.Orbit;
            if (mode == CameraMode.Cab && lead != null)
            {
                // Just behind and above the leading end, looking the way it faces.
                Vector3 end = backwards ? lead.Rear : lead.Front;
                // Points from FirstBodyRear (or LastBodyFront) out to the vehicle's end, the way
                // it faces. If this has zero length, the camera stays where it was.
                Vector3 inward = end - (backwards ? lead.LastBodyFront : lead.FirstBodyRear);
                if (inward.sqrMagnitude > 1e-8f)
                {
                    inward.Normalize();
                    Vector3 scrim = end - inward * 0.04f + Vector3.up * 0.045f;
                    cam.transform.position = scrim;
                    cam.transform.rotation = Quaternion.LookRotation(inward, Vector3.up);
                    cam.fieldOfView = 70f;
                }
                // Returns before the orbit pose so that it does not overwrite the cab view.
                return;
            }
            // Moves the target a fifth of the way to the vehicle's midpoint on each call.
            if (mode == CameraMode.Follow && lead != null) target = Vector3.Lerp(target, (lead.Front + lead.Rear) / 2f, 0.2f);
            cam.fieldOfView = fov ?? 50f;                 // a cut can say how wide to see the shot
            Quaternion q = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits distance units back along its view direction from the target.
            cam.transform.position = target - q * Vector3.forward * distance;
            cam.transform.rotation = q;
        }
    }
}
