// Stand-in for AR Foundation, ARSubsystems and XR Management. There is no device: the session comes up and
// reaches tracking a second after it starts, the plane manager finds one flat floor at y = 0, and raycasts
// hit it along the main camera's ray through the screen point.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARSubsystems
{
    [Flags] public enum TrackableType { None = 0, PlaneWithinPolygon = 1, PlaneWithinBounds = 2, PlaneWithinInfinity = 4 }
    public enum PlaneAlignment { None, HorizontalUp, HorizontalDown, Vertical }
    [Flags] public enum PlaneClassifications { None = 0, Wall = 1, Floor = 2, Ceiling = 4, Table = 8 }
    public enum NotTrackingReason { None, Initializing, Relocalizing, InsufficientLight, InsufficientFeatures, ExcessiveMotion, Unsupported }
    public enum EnvironmentDepthMode { Disabled, Fastest, Medium, Best }
    public enum OcclusionPreferenceMode { PreferEnvironmentOcclusion, PreferHumanOcclusion, NoOcclusion }
}

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState { None, Unsupported, CheckingAvailability, NeedsInstall, Installing, Ready, SessionInitializing, SessionTracking }
    public struct ARSessionStateChangedEventArgs { public ARSessionState state; }

    /// <summary>The session: started by XR Management's subsystems, tracking one second later.</summary>
    public class ARSession : MonoBehaviour
    {
        public static ARSessionState state { get; private set; }
        public static NotTrackingReason notTrackingReason { get; private set; } = NotTrackingReason.None;
        public static event Action<ARSessionStateChangedEventArgs> stateChanged;
        static float startedAt = -1f;
        internal static void Begin() { startedAt = Time.time; Set(ARSessionState.SessionInitializing, NotTrackingReason.Initializing); }
        static void Set(ARSessionState s, NotTrackingReason why)
        {
            if (state == s) return;
            state = s; notTrackingReason = why;
            stateChanged?.Invoke(new ARSessionStateChangedEventArgs { state = s });
        }
        void Update()
        {
            if (state == ARSessionState.SessionInitializing && Time.time - startedAt >= 1f) Set(ARSessionState.SessionTracking, NotTrackingReason.None);
        }
    }

    public class ARPlane : MonoBehaviour
    {
        public PlaneAlignment alignment = PlaneAlignment.HorizontalUp;
        public PlaneClassifications classifications = PlaneClassifications.Floor;
        /// <summary>Half the side of the detected square outline, in metres.</summary>
        public float extent = 2f;
    }

    public class TrackableCollection : IEnumerable<ARPlane>
    {
        internal readonly List<ARPlane> planes = new List<ARPlane>();
        public int count => planes.Count;
        public IEnumerator<ARPlane> GetEnumerator() => planes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => planes.GetEnumerator();
    }

    /// <summary>Detects the floor, at y = 0 under the origin, once the session tracks.</summary>
    public class ARPlaneManager : MonoBehaviour
    {
        public TrackableCollection trackables { get; } = new TrackableCollection();
        void Update()
        {
            if (trackables.count > 0 || ARSession.state != ARSessionState.SessionTracking) return;
            var floor = new GameObject("Floor plane");
            floor.transform.SetParent(transform, false);
            trackables.planes.Add(floor.AddComponent<ARPlane>());
            Debug.Log("AR: plane detected (floor at 0.00)");
        }
    }

    public struct ARRaycastHit { public Pose pose; public float distance; }

    public class ARRaycastManager : MonoBehaviour
    {
        /// <summary>Hits the detected horizontal planes along the main camera's ray, nearest first.</summary>
        public bool Raycast(Vector2 screen, List<ARRaycastHit> hits, TrackableType types)
        {
            hits.Clear();
            var cam = Camera.main;
            var planes = FindAnyObjectByType<ARPlaneManager>();
            if (cam == null || planes == null) return false;
            var ray = cam.ScreenPointToRay(screen);
            foreach (var p in planes.trackables)
            {
                var y = p.transform.position.y;
                if (Math.Abs(ray.direction.y) < 1e-6f) continue;
                var t = (y - ray.origin.y) / ray.direction.y;
                if (t <= 0) continue;
                var at = ray.GetPoint(t);
                var local = at - p.transform.position;
                var inside = Math.Abs(local.x) <= p.extent && Math.Abs(local.z) <= p.extent;
                if ((types & TrackableType.PlaneWithinInfinity) != 0 || inside && (types & (TrackableType.PlaneWithinPolygon | TrackableType.PlaneWithinBounds)) != 0)
                    hits.Add(new ARRaycastHit { pose = new Pose(at, Quaternion.identity), distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.Count > 0;
        }
    }

    public class AROcclusionManager : MonoBehaviour
    {
        public EnvironmentDepthMode requestedEnvironmentDepthMode;
        public OcclusionPreferenceMode requestedOcclusionPreferenceMode;
    }

    public class ARCameraBackground : MonoBehaviour { }
    public class ARAnchor : MonoBehaviour { }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader { }

    public class XRManagerSettings
    {
        public XRLoader activeLoader { get; private set; }
        /// <summary>
        /// InitializeLoader here always yields once and then sets a loader, whereas in Unity
        /// activeLoader stays null when no configured loader initializes.
        /// </summary>
        public IEnumerator InitializeLoader() { yield return null; activeLoader = new XRLoader(); }
        public void StartSubsystems() => ARFoundation.ARSession.Begin();
    }

    public class XRGeneralSettings
    {
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings();
        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }
}
