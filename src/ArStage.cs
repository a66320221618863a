/*
 * Places a layout drawn by a Viewer into the AR scene, keeps the viewer's settings in PlayerPrefs
 * and draws a touch-sized IMGUI overlay. Awake reads the saved settings and builds a two-level
 * hierarchy: a stage that carries yaw and scale, and a content child that Update shifts so the
 * layout's bounds sit on the placement point. Start brings XR up, finds the AR managers, creates
 * the Viewer under content and starts network discovery; until then Update and OnGUI do nothing.
 * Each frame Update places the layout on the first surface found, follows the screen centre while
 * moving, turns, scales and offsets it, and sets the camera's field of view. Once a second it
 * polls discovered simulators and reconnects to the chosen one. StartMoving detaches the stage
 * from its anchor, and PlaceHere or CancelMove hand it back to a new or the old anchor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Management;

namespace TrainArchitect
{
    // The AR version of the iPad App: the iPad camera image in AR, with the layout on a plane (or the table).
    public class ArStage : MonoBehaviour
    {
        /// <summary>
        /// Switched on in Start; the plane, occlusion and background managers are looked up among
        /// its children, so each of them may stay null.
        /// </summary>
        public GameObject arRoot;                      // AR Foundation: session, origin, planes, camera, lights.
        /// <summary>
        /// Hit returns no place while this is null or disabled.
        /// </summary>
        public ARRaycastManager raycasts;              // On it: finds the plane aimed at.

        ARPlaneManager planes;                         // The detected planes: where the floor is.
        AROcclusionManager occlusion;                  // Depth: lets walls and furniture hide the layout.
        ARCameraBackground background;                 // The live AR image from the camera.
        Camera arCamera;                               // Its camera.
        bool cameraImage;                              // Off: the AR image is hidden and only the layout is shown.
        /// <summary>
        /// Index into Zooms and LensNames; Awake clamps the stored value to 0..2.
        /// </summary>
        int lens;                                      // No live image: AR runs its own camera, with a wide, normal or tele lens.
        static readonly float[] Zooms = { 0.5f, 1f, 2f };
        static readonly string[] LensNames = { "Wide 0.5×", "Normal", "Tele 2×" };
        /// <summary>
        /// Only refreshed while the camera image is on, so the last value read is kept and used
        /// once the image is off; 50 stands until the first read.
        /// </summary>
        float normalFov = 50f;                         // The normal vertical field of view (taken from the AR camera's projection).

        const float DayCycleSeconds = 180f;            // Unless stopped, the time of day moves on every three minutes.
        /// <summary>
        /// Pushed a full cycle ahead on every change of day, by hand or by itself, and whenever the
        /// cycle is switched.
        /// </summary>
        float nextDay;                                 // Unity time at which the day changes.
        /// <summary>
        /// Only used when the layout stands on the floor at real size; Awake clamps it to 0..2 m
        /// and the slider moves it in 5 cm steps.
        /// </summary>
        float boardHeight;                             // How far above the floor, in metres, when the layout is shown at its full size (0 = on the floor).
        /// <summary>
        /// A button counts as selected when boardHeight is within 5 mm of its value.
        /// </summary>
        static readonly float[] Heights = { 0.75f, 0.9f };  // "Table height" and "Counter height"; the slider in between lets you set any height.
        bool onTable;                                  // Shown on the surface aimed at, instead of raised to boardHeight over the floor.
        bool turntable;                                // Off by default: the layout stays where it's put. On: turns slowly, like a turntable.
        bool dayCycle;                                 // Day turns to dusk, then night, by itself. On by default; off: the layout keeps the time of day chosen in AR.
        bool roomHides;                                // Depth: walls and furniture hide the layout behind them (occlusion in AR).
        GUIStyle slider, thumb;                        // Big, touch-friendly slider for the height.
        /// <summary>
        /// 360° in 240 s gives 1.5° a second added to yaw.
        /// </summary>
        const float TurntableSecondsPerTurn = 240f;

        // ---------------- The layout: Viewer (sized small, and later shifted) ----------------

        Viewer viewer;
        Transform stage;               // Yaw applied to all of the layout's content: for turning it on the table.
        Transform content;             // The layout's objects; shifted so the layout sits on the anchor.
        /// <summary>
        /// Null until the first placement; each placement destroys the previous one and makes a new
        /// one.
        /// </summary>
        GameObject anchor;             // XR Anchor where the layout was put down.
        /// <summary>
        /// placed turns true at the first Anchor and only back to false when a move is cancelled
        /// without any anchor; moving is true between StartMoving and PlaceHere or CancelMove.
        /// </summary>
        bool placed, moving;
        bool aimed;                    // Aiming at a valid surface: the Place button is only active then.
        /// <summary>
        /// Pinching keeps it between 1:8 and 1:2; only the size buttons select real size.
        /// </summary>
        float scale;                   // Smaller than life-size: 1:2, 1:4, 1:8; or Real size (1).
        float yaw;                     // Degrees, around the vertical through the layout's middle.
        /// <summary>
        /// The two fingers' distance and angle from the previous frame; each frame's change is
        /// applied as a ratio and a turn.
        /// </summary>
        float pinchDistance, pinchAngle; bool pinching;
        /// <summary>
        /// Unity time of the next once-a-second poll in Update.
        /// </summary>
        float nextLook;
        float searchSince = -1f;       // Unity time the search for a first place began; negative while not searching.
        /// <summary>
        /// Which panel is open; gestures are ignored while any is.
        /// </summary>
        Panel panel;
        /// <summary>
        /// The host:port text shown and edited in the Connect panel; Connect splits it.
        /// </summary>
        string address;
        string service;                // The discovered service name chosen last: found again wherever it has moved to.
        /// <summary>
        /// Both lists are refreshed in Update once a second; the saved list only while the Connect
        /// panel is open.
        /// </summary>
        List<Discovery.Found> found = new List<Discovery.Found>();
        List<SavedLayouts.Entry> savedList = new List<SavedLayouts.Entry>();
        /// <summary>
        /// The open on-screen keyboard, polled every frame by Keyboard; null when none is open.
        /// </summary>
        TouchScreenKeyboard keyboard;

        // ---------------- UI ----------------

        float k; GUIStyle button, primary, chip, panelStyle, title, text, hint;
        Texture2D dotLive, dotDemo, dotWait, reticle;

        /// <summary>
        /// Reads each setting with its default: real size, 90 cm, day cycle, occlusion and camera
        /// image on, normal lens.
        /// </summary>
        void Awake()
        {
            Application.targetFrameRate = 60;
            // Keeps the screen lit while the AR view is in use.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            scale = Prefs.Get("ar.size", 1f);
            boardHeight = Mathf.Clamp(Prefs.Get("ar.height", 0.9f), 0f, 2f);
            onTable = Prefs.Get("ar.ontable", 0f) > 0f;
            turntable = Prefs.Get("ar.turntable", 0f) > 0f;
            dayCycle = Prefs.Get("ar.daycycle", 1f) > 0f;
            roomHides = Prefs.Get("ar.roomhides", 1f) > 0f;
            cameraImage = Prefs.Get("ar.camera", 1f) > 0f;
            // Stored as a float, so it is rounded back to an index and clamped to the lenses there
            // are.
            lens = Mathf.Clamp(Mathf.RoundToInt(Prefs.Get("ar.lens", 1f)), 0, Zooms.Length - 1);
            stage = new GameObject("Layout stage").transform;   // Stays at the world origin: it's what gets carried while the layout is being moved.
            content = new GameObject("Layout").transform;
            content.SetParent(stage, false);
            stage.gameObject.SetActive(false);                  // Until the plane it's being placed on is found.
        }

        /// <summary>
        /// A coroutine: Update and OnGUI return early until the viewer is created below, after the
        /// wait for XR.
        /// </summary>
        IEnumerator Start()
        {
            // Starts XR if it isn't running yet.
            var manager = XRGeneralSettings.Instance != null ? XRGeneralSettings.Instance.Manager : null;
            // Only initialises XR when no loader is active yet, and starts the subsystems only if
            // a loader came up.
            if (manager != null && manager.activeLoader == null)
            {
                yield return manager.InitializeLoader();
                if (manager.activeLoader != null) manager.StartSubsystems();
            }

            if (arRoot != null)
            {
                arRoot.SetActive(true);
                planes = arRoot.GetComponentInChildren<ARPlaneManager>();
                occlusion = arRoot.GetComponentInChildren<AROcclusionManager>();
                background = arRoot.GetComponentInChildren<ARCameraBackground>();
                // The AR camera is the Camera on the same object as the background component.
                arCamera = background != null ? background.GetComponent<Camera>() : null;
                // Applies the stored depth setting now that the occlusion manager is known.
                RoomHides(roomHides);
            }

            var go = new GameObject("TrainArchitect");
            go.transform.SetParent(transform, false);
            viewer = go.AddComponent<Viewer>();
            viewer.ar = true;
            // The Viewer builds its objects under content, so the stage's yaw and scale and
            // content's offset all apply to them.
            viewer.parent = content;

            // Last host and port used, with a loopback default in the editor.
            viewer.host = PlayerPrefs.GetString("ar.host", Application.isEditor ? "127.0.0.1" : "192.168.1.10");
            viewer.port = PlayerPrefs.GetInt("ar.port", 7250);
            address = viewer.host + ":" + viewer.port;
            // Empty means no service chosen: AutoConnect then only follows a single found service
            // while not live.
            service = PlayerPrefs.GetString("ar.service", "");
            Discovery.Start();

            nextDay = Time.time + DayCycleSeconds;
            // Applies the stored image setting now that the AR camera is known, which also sets
            // its clear flags and day colour.
            CameraImage(cameraImage);
            // Static handler, removed again in OnDestroy.
            ARSession.stateChanged += SessionState;
        }

        /// <summary>
        /// Logs each session state, with the reason while tracking is lost.
        /// </summary>
        static void SessionState(ARSessionStateChangedEventArgs e)
        {
            Debug.Log("AR: session " + e.state +
                (ARSession.notTrackingReason != NotTrackingReason.None ? " (" + ARSession.notTrackingReason + ")" : ""));
        }

        void OnDestroy()
        {
            ARSession.stateChanged -= SessionState;
            // Update sets DayLight.scale to the layout's scale every frame; it goes back to 1 when
            // this viewer is gone.
            DayLight.scale = 1f;
        }

        /// <summary>
        /// Order per frame: touches and keyboard, the once-a-second poll, placement or moving,
        /// turning and scaling, offset, field of view, then the day cycle.
        /// </summary>
        void Update()
        {
            if (viewer == null) return;

            Gestures();
            Keyboard();

            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 1f;
                found = Discovery.List();
                AutoConnect();
                // The saved list is only read from storage while the Connect panel shows it.
                if (panel == Panel.Connect) savedList = SavedLayouts.List();
                // Searches inactive objects too, every second, so a Floor built later when a
                // layout loads is switched within a second.
                foreach (var t in content.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Floor") t.gameObject.SetActive(!cameraImage);   // The baseboard floor is off when the real floor shows through.
            }

            // The screen centre is the aim point; OnGUI draws the reticle at the same spot.
            var screen = new Vector2(Screen.width / 2f, Screen.height / 2f);

            if (moving)
            {
                // Following the viewfinder: the layout comes down to the board or the floor where you point, and is put down there.
                Pose pose;
                // late is always true here, so extended planes and an estimated floor are accepted
                // straight away while moving.
                aimed = Aim(screen, out pose, true);
                // The stage is unparented while moving, so this is a world pose: facing away from
                // the camera, then turned by yaw.
                if (aimed) stage.SetPositionAndRotation(pose.position, FacingCamera(pose.position) * Quaternion.Euler(0f, yaw, 0f));
                // Hidden while there is no surface under the aim point.
                stage.gameObject.SetActive(aimed);
            }
            else if (!placed && ARSession.state == ARSessionState.SessionTracking)
            {
                // Timed from the first tracking frame; CancelMove without an anchor sets it back
                // to -1 to start a new search.
                if (searchSince < 0) searchSince = Time.time;
                Pose pose;
                // Strict at first, lenient after 2 s (5 s on the floor): then extended planes, the
                // lowest upward plane or a floor 1.3 m below the camera are taken.
                if (Aim(screen, out pose, Time.time - searchSince > (FromFloor ? 5f : 2f)))
                    Anchor(pose.position, FacingCamera(pose.position));
            }

            // 1.5° a second; paused while moving so the aimed facing stays.
            if (placed && turntable && !moving) yaw += 360f / TurntableSecondsPerTurn * Time.deltaTime;
            // Once placed, the stage's rotation relative to its anchor is just yaw; while moving,
            // the aim above sets it instead.
            if (placed && !moving) stage.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Applied in every state; real size is a scale of 1, so layout units are metres.
            stage.localScale = Vector3.one * scale;
            DayLight.scale = scale;

            var bounds = viewer.LayoutBounds;
            if (bounds.HasValue)
            {
                var b = bounds.Value;
                // Three cases in the stage's (scaled) space. On the floor: centred across, raised
                // by boardHeight, front edge (min z) on the anchor; e.g. bounds centre x 1.2, min
                // z -0.5 at 90 cm give (-1.2, 0.9, 0.5). Real size on a table: bottom on the
                // surface, front edge on the anchor. Smaller: bottom on the surface, centred in
                // both directions.
                content.localPosition = FromFloor ? new Vector3(-b.center.x, boardHeight, -b.min.z)      // The anchor is the middle of the front edge.
                                     : RealSize ? new Vector3(-b.center.x, -b.min.y, -b.min.z)
                                     : new Vector3(-b.center.x, -b.min.y, -b.center.z);
            }

            // The AR camera's vertical field of view: with the live image on, it is read from the camera's own
            // projection; while the image is hidden, AR runs its own camera, so its field of view is the normal
            // one, changed with a factor for the wide and tele lenses.
            if (arCamera != null)
            {
                // Only while the image is on does the camera's projection come from AR, so that is
                // when the normal field of view is read.
                if (cameraImage)
                {
                    var p = arCamera.projectionMatrix;
                    // m11 is 1/tan(half the vertical angle): 2.1445 gives 2·atan(0.4663) = 50°.
                    // Values at or below 0.1 are skipped.
                    if (p.m11 > 0.1f) normalFov = 2f * Mathf.Atan(1f / p.m11) * Mathf.Rad2Deg;
                }
                else
                {
                    // Divides the half-angle's tangent by the zoom: from 50°, tan 25° = 0.466
                    // gives 86° for wide (÷0.5) and 26° for tele (÷2).
                    arCamera.fieldOfView = 2f * Mathf.Atan(Mathf.Tan(normalFov * 0.5f * Mathf.Deg2Rad) / Zooms[lens]) * Mathf.Rad2Deg;
                }
            }

            if (dayCycle && Time.time >= nextDay) NextDayTime();
        }

        // Real size stands on the floor unless set on the table; anything smaller stands on the surface it's put on.
        bool RealSize => scale > 0.99f;
        /// <summary>
        /// Decides how Aim finds a place, how long the first search waits, the content offset and
        /// the prompt text.
        /// </summary>
        bool FromFloor => RealSize && !onTable;

        // The live camera image: off, the AR image is hidden and the projection is set back to the camera's own.
        void CameraImage(bool on)
        {
            // Occlusion goes off with the image and stays off after it comes back on; roomHides is
            // not changed.
            cameraImage = on;
            if (background != null) background.enabled = on;
            if (occlusion != null) occlusion.enabled = on;        // Its silhouettes no longer match the layout without the image.
            if (arCamera != null)
            {
                // Hands the projection back to the camera's own fieldOfView, which Update sets
                // from the lens while the image is off.
                arCamera.ResetProjectionMatrix();
                // Solid colour in either state; with the image off, that colour is all that shows
                // behind the layout.
                arCamera.clearFlags = CameraClearFlags.SolidColor;
                DayLight.Apply(arCamera);                            // Day, dusk or night: the background goes with it.
            }
        }

        void RoomHides(bool on)
        {
            // The flag is kept even without an occlusion manager, so the setting is stored either
            // way.
            roomHides = on;
            if (occlusion == null) return;
            // On: best environment depth and environment occlusion preferred; off: depth disabled,
            // human occlusion preferred.
            occlusion.requestedEnvironmentDepthMode = on ? EnvironmentDepthMode.Best : EnvironmentDepthMode.Disabled;
            occlusion.requestedOcclusionPreferenceMode = on ? OcclusionPreferenceMode.PreferEnvironmentOcclusion : OcclusionPreferenceMode.PreferHumanOcclusion;
        }

        void NextDayTime()
        {
            // Restarts the timer, so a change by hand also holds off the next automatic one for a
            // full cycle.
            nextDay = Time.time + DayCycleSeconds;
            DayLight.Next(Camera.main);
        }

        // ---------------- Where it goes: a detected plane, or (with Real size) wherever you're pointing ----------------

        // Aims for a valid place: a plane under the aim point, or (with Real size on the floor) the floor along the camera's view.
        bool Aim(Vector2 screen, out Pose pose, bool late)
        {
            // Off the floor: only a raycast against planes; late also allows planes extended past
            // their edges.
            if (!FromFloor) return Hit(screen, out pose, late);

            pose = default;
            var cam = Camera.main;
            if (cam == null) return false;
            // Early on only a plane classified as floor counts; late, the lowest upward plane as
            // well.
            var known = Floor(late, out var floorY);
            if (!known)
            {
                if (!late) return false;                      // First look down: wait for the floor to be detected.
                floorY = cam.transform.position.y - 1.3f;    // Then an estimate: 1.3 m below the camera.
            }
            var ray = cam.ScreenPointToRay(screen);
            // Distance along the ray to the floor, only when looking down more than about 3°; e.g.
            // camera 1.4 m above the floor, direction y -0.5: t = 2.8, 2.42 m out horizontally,
            // under 2.5, so accepted.
            var t = ray.direction.y < -0.05f ? (floorY - ray.origin.y) / ray.direction.y : -1f;
            // A negative t stays at the camera; that point is replaced below.
            var point = ray.origin + ray.direction * Mathf.Max(t, 0f);
            var flat = point - cam.transform.position; flat.y = 0f;
            if (t <= 0f || flat.magnitude >= 2.5f)           // Horizontal, or aimed at the floor too far away.
            {
                var ahead = cam.transform.forward; ahead.y = 0f;
                // 1.2 m ahead on the floor; Vector3.forward when the camera looks straight up or
                // down and has no horizontal heading.
                point = cam.transform.position + (ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector3.forward) * 1.2f;
                point.y = floorY;                                // Straight ahead on the floor instead, nearer the foot.
            }
            // Logged during the first search only, not while moving.
            if (!moving) Debug.Log("AR: floor at " + floorY.ToString("0.00") + (known ? "" : " (estimated)")
                + ", camera at " + cam.transform.position.y.ToString("0.00") + ", planes " + (planes != null ? planes.trackables.count : 0));
            // Rotation is left flat; callers add the facing with FacingCamera.
            pose = new Pose(point, Quaternion.identity);
            return true;
        }

        // The floor's height: the lowest upward plane classified as floor; with lowest, else the lowest upward plane.
        bool Floor(bool lowest, out float y)
        {
            // y collects floor-classified planes and below every upward plane, both as the lowest
            // height found.
            y = float.MaxValue;
            var below = float.MaxValue;
            if (planes == null) return false;
            foreach (var plane in planes.trackables)
            {
                if (plane.alignment != PlaneAlignment.HorizontalUp) continue;
                // The plane's pose height; e.g. planes at 0.02 m (floor) and 0.74 m (unclassified)
                // give 0.02, or 0.74 for a lenient search if the floor plane is missing.
                var height = plane.transform.position.y;
                below = Mathf.Min(below, height);
                if ((plane.classifications & PlaneClassifications.Floor) != 0)
                    y = Mathf.Min(y, height);
            }
            if (y == float.MaxValue && lowest) y = below;    // No floor classified yet: the lowest plane.
            // False with no planes, or when strict and nothing is classified as floor.
            return y < float.MaxValue;
        }

        // A plane under the screen point; with beyond, also the plane extended past its detected edges.
        bool Hit(Vector2 screen, out Pose pose, bool beyond)
        {
            // hits is a field reused on every call, so each frame's raycast refills the same list.
            pose = default;
            if (raycasts == null || !raycasts.isActiveAndEnabled) return false;
            // Inside a plane's detected outline first; the plane extended without bounds only when
            // beyond is set and that misses.
            if (!raycasts.Raycast(screen, hits, TrackableType.PlaneWithinPolygon)
                && (!beyond || !raycasts.Raycast(screen, hits, TrackableType.PlaneWithinInfinity)))
                return false;
            // The first hit in the list is taken.
            pose = hits[0].pose;
            return true;
        }

        // Turned so its front faces the camera, around the vertical only.
        static Quaternion FacingCamera(Vector3 at)
        {
            var cam = Camera.main;
            if (cam == null) return Quaternion.identity;
            // Flattened so the facing is a turn about the vertical only.
            var towards = at - cam.transform.position;
            towards.y = 0f;
            // The negated test also rejects NaN; straight below the camera there is no heading, so
            // no turn.
            if (!(towards.sqrMagnitude > 1e-6f)) return Quaternion.identity;
            // +z points away from the camera, so the layout's min z, its front edge, is the side
            // nearest the viewer.
            return Quaternion.LookRotation(towards.normalized, Vector3.up);
        }

        // ---------------- Where it goes ----------------

        // Puts the layout down where it was aimed, on a new anchor.
        void Anchor(Vector3 position, Quaternion facing)
        {
            // Unparenting first keeps the stage from being destroyed along with the old anchor.
            stage.SetParent(null);                         // Leaves any old anchor behind, so it doesn't carry with it or get destroyed under it.
            if (anchor != null) Destroy(anchor);

            anchor = new GameObject("Layout anchor");
            anchor.transform.SetPositionAndRotation(position, facing);
            // ARAnchor keeps this object fixed to the tracked world as tracking adjusts.
            anchor.AddComponent<ARAnchor>();

            // Local values are reset next, so yaw is applied on top of the anchor's facing.
            stage.SetParent(anchor.transform, false);
            stage.localPosition = Vector3.zero;
            stage.localRotation = Quaternion.Euler(0f, yaw, 0f);
            stage.gameObject.SetActive(true);
            placed = true;
            // Camera.main is dereferenced here without a check.
            Debug.Log("AR: layout placed at " + position + ", camera at " + Camera.main.transform.position);
        }

        // Changing the height between floor and table size wants the aim again, from the other surface; the slider changes it
        // every frame, so this only re-aims when that really changes.
        void SetHeight(float metres, bool table)
        {
            // FromFloor before the change, to see whether the surface to aim at changes; e.g. real
            // size on a table, then 90 cm pressed: table to floor, so it re-aims.
            var fromFloor = FromFloor;
            boardHeight = metres;
            onTable = table;
            Prefs.Set("ar.height", boardHeight);
            Prefs.Set("ar.ontable", onTable ? 1f : 0f);
            if (placed && fromFloor != FromFloor) StartMoving();      // Real size: off the floor again, or back down on it.
        }

        void StartMoving()
        {
            moving = true;
            // Closes the panel so two-finger turning works while aiming.
            panel = Panel.None;
            // The old anchor stays, so a cancel can return to it.
            stage.SetParent(null);                        // Carried with the viewfinder while it's being moved.
        }

        void PlaceHere()
        {
            // The button is disabled without a surface too; this also covers any other caller.
            if (!aimed) return;
            moving = false;
            // stage.rotation is facing·yaw, so multiplying by -yaw leaves the facing alone.
            Anchor(stage.position, stage.rotation * Quaternion.Euler(0f, -yaw, 0f));   // Keeps its facing: Anchor applies its yaw again.
        }

        void CancelMove()
        {
            moving = false;
            // With an old anchor the stage returns to it, and Update restores the yaw next frame;
            // without one the first search starts over from scratch.
            if (anchor != null) { stage.SetParent(anchor.transform, false); stage.localPosition = Vector3.zero; stage.gameObject.SetActive(true); }
            else { placed = false; searchSince = -1; stage.gameObject.SetActive(false); }
        }

        // ---------------- Two fingers ----------------

        void Gestures()
        {
            if (panel != Panel.None) return;   // Text fields and text would fight over touches.

            // Two touches size and turn; the size is saved only once all fingers have lifted.
            if (Input.touchCount == 2)
            {
                var a = Input.GetTouch(0); var b = Input.GetTouch(1);
                var d = (b.position - a.position);
                var distance = d.magnitude;
                var angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                // The first two-finger frame only records the fingers; the 1 px minimum keeps the
                // ratio from a near-zero distance.
                if (pinching && pinchDistance > 1f)
                {
                    // The change in finger distance is a ratio: 200 px to 300 px takes 1:4 (0.25)
                    // to 0.375. Real size is never pinched, and pinching stops at 1:2.
                    if (!RealSize) scale = Mathf.Clamp(scale * distance / pinchDistance, Scales[0], Scales[Scales.Length - 2]);
                    // DeltaAngle gives the signed change across ±180°, so turning past the wrap
                    // doesn't jump.
                    yaw -= Mathf.DeltaAngle(pinchAngle, angle);
                }
                pinchDistance = distance; pinchAngle = angle; pinching = true;
                // Skips the editor controls while two fingers are down.
                return;
            }
            else if (pinching && Input.touchCount == 0) { pinching = false; Prefs.Set("ar.size", scale); }
            // One finger lifted: the next two-finger frame records the fingers afresh.
            else if (Input.touchCount == 1) pinchDistance = 0f;

            if (Application.isEditor)   // Mouse-wheel zoom helps testing without a touch screen.
            {
                var wheel = Input.GetAxis("Mouse ScrollWheel");
                // One wheel notch of 0.1 scales by 1.1^1 = ×1.1, clamped like a pinch.
                if (wheel != 0f && !RealSize) scale = Mathf.Clamp(scale * Mathf.Pow(1.1f, wheel * 10f), Scales[0], Scales[Scales.Length - 2]);
                // Q and E turn at 60° a second.
                yaw += ((Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f)) * 60f * Time.deltaTime;
            }
        }

        // ---------------- The half-scale steps ----------------

        static readonly float[] Scales = { 0.125f, 0.25f, 0.5f, 1f };   // 1:8, 1:4, 1:2, and real size.

        // ---------------- Editing the address ----------------

        // The on-screen keyboard for the address: connects when it's done.
        void Keyboard()
        {
            if (keyboard == null) return;
            // Done trims the text and connects; a keyboard cancelled or lost is dropped without
            // connecting.
            if (keyboard.status == TouchScreenKeyboard.Status.Done) { address = keyboard.text.Trim(); keyboard = null; Connect(); }
            else if (keyboard.status != TouchScreenKeyboard.Status.Visible) keyboard = null;
        }

        void EditAddress()
        {
            // Only where the platform has a touch keyboard; the editor uses a text field in the
            // panel instead.
            if (TouchScreenKeyboard.isSupported) keyboard = TouchScreenKeyboard.Open(address, TouchScreenKeyboardType.NumbersAndPunctuation, false, false, false, false, "192.168.1.20:7250");
        }

        // ---------------- Connecting ----------------

        // Unless the viewer holds on to what it shows: follows the chosen service to wherever it's found.
        void AutoConnect()
        {
            // While the viewer holds what it shows, nothing is reconnected.
            if (viewer.Held) return;
            var i = -1;
            // The last entry with the chosen name wins; an empty name matches nothing.
            for (var k = 0; k < found.Count; k++) if (service.Length > 0 && found[k].name == service) i = k;
            if (i < 0 && !viewer.Live && found.Count == 1) i = 0;       // Nothing chosen yet: the only Mac on the network.
            // Reconnects only when host or port differ, so the once-a-second call leaves an
            // unchanged connection alone.
            if (i >= 0 && (found[i].host != viewer.host || found[i].port != viewer.port)) Use(found[i]);
        }

        void Use(Discovery.Found f)
        {
            // The name is stored so the same service is found again if its host or port change.
            service = f.name;
            PlayerPrefs.SetString("ar.service", service);
            Save(f.host, f.port);
        }

        void Save(string host, int port)
        {
            address = host + ":" + port;
            PlayerPrefs.SetString("ar.host", host);
            PlayerPrefs.SetInt("ar.port", port);
            // Flushed at once so the address survives the app being closed.
            PlayerPrefs.Save();
            Debug.Log("AR: connecting to " + (service.Length > 0 ? service + " at " : "") + address);
            viewer.Reconnect(host, port);
        }

        void Connect()
        {
            // Split at the last colon: "host:7300" gives port 7300; "host" alone or "host:abc"
            // keep the whole text as host with port 7250; i > 0 means a leading colon isn't split
            // off.
            var host = address; var port = 7250;
            var i = address.LastIndexOf(':');
            if (i > 0 && int.TryParse(address.Substring(i + 1), out var given)) { host = address.Substring(0, i); port = given; }
            // Empty host: nothing is changed and nothing connects.
            if (host.Length == 0) return;
            service = ""; PlayerPrefs.SetString("ar.service", "");     // Given by hand: not any particular Mac on the network.
            Save(host, port);
        }

        // ---------------- UI ----------------

        void Styles()
        {
            // 132 when the dpi is unknown; e.g. 264 dpi gives k = 2 and 32-point button text.
            var dpi = Screen.dpi > 0 ? Screen.dpi : 132f;
            var scale = Mathf.Max(1f, dpi / 132f);
            // Rebuilt only on the first call or when k changes; each rebuild makes new textures.
            if (button != null && Mathf.Approximately(scale, k)) return;
            k = scale;
            var font = Mathf.RoundToInt(16f * k);
            var padding = new RectOffset(Mathf.RoundToInt(16f * k), Mathf.RoundToInt(16f * k), Mathf.RoundToInt(11f * k), Mathf.RoundToInt(11f * k));
            button = Style(Rounded(new Color(0.08f, 0.09f, 0.1f, 0.72f)), Rounded(new Color(0.25f, 0.27f, 0.3f, 0.85f)), font, padding, Color.white);
            primary = Style(Rounded(new Color(0.16f, 0.52f, 0.9f, 0.95f)), Rounded(new Color(0.3f, 0.62f, 0.95f, 1f)), font, padding, Color.white);
            // A button with its image left of the text, for the status dot.
            chip = new GUIStyle(button) { imagePosition = ImagePosition.ImageLeft };
            panelStyle = Style(Rounded(new Color(0.07f, 0.08f, 0.09f, 0.9f)), null, font, new RectOffset(Mathf.RoundToInt(20f * k), Mathf.RoundToInt(20f * k), Mathf.RoundToInt(18f * k), Mathf.RoundToInt(18f * k)), Color.white);
            title = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(19f * k), fontStyle = FontStyle.Bold, wordWrap = true }; title.normal.textColor = Color.white;
            text = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14f * k), wordWrap = true }; text.normal.textColor = new Color(0.82f, 0.84f, 0.87f);
            hint = new GUIStyle(button) { alignment = TextAnchor.MiddleCenter };
            slider = new GUIStyle { border = new RectOffset(12, 12, 12, 12), fixedHeight = 10f * k, margin = new RectOffset(Mathf.RoundToInt(14f * k), Mathf.RoundToInt(14f * k), Mathf.RoundToInt(18f * k), Mathf.RoundToInt(18f * k)) };
            slider.normal.background = Rounded(new Color(0.3f, 0.32f, 0.35f, 0.9f));
            // The thumb is three times the track's height; the negative top margin pulls it up to
            // sit centred on the track.
            thumb = new GUIStyle { border = new RectOffset(12, 12, 12, 12), fixedWidth = 30f * k, fixedHeight = 30f * k, margin = new RectOffset(0, 0, Mathf.RoundToInt(-10f * k), 0) };
            thumb.normal.background = thumb.hover.background = thumb.active.background = Rounded(new Color(0.16f, 0.52f, 0.9f, 1f));
            var dot = Mathf.RoundToInt(10f * k);
            dotLive = Disc(dot, new Color(0.3f, 0.85f, 0.45f), 0f);
            dotDemo = Disc(dot, new Color(0.98f, 0.72f, 0.2f), 0f);
            dotWait = Disc(dot, new Color(0.6f, 0.62f, 0.65f), 0f);
            // A ring with a small dot in the middle, 36 px at k = 1.
            reticle = Disc(Mathf.RoundToInt(36f * k), Color.white, 0.12f);
        }

        static GUIStyle Style(Texture2D normal, Texture2D active, int font, RectOffset padding, Color colour)
        {
            // Without a pressed texture the normal one is used; the 12 px border matches Rounded's
            // corner radius.
            return new GUIStyle
            {
                fontSize = font,
                padding = padding,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(12, 12, 12, 12),
                margin = new RectOffset(4, 4, 4, 4),
                wordWrap = false,
                normal = { background = normal, textColor = colour },
                hover = { background = normal, textColor = colour },
                active = { background = active ?? normal, textColor = colour },
            };
        }

        void OnGUI()
        {
            if (viewer == null) return;
            // Styles copy GUI.skin, which is only usable inside OnGUI, so they are built here.
            Styles();

            var safe = Screen.safeArea;
            var left = safe.xMin;
            var right = safe.xMax;
            // E.g. screen 2048 px high, safe yMin 40: the bar's bottom is at 2008 from the top.
            var bottom = Screen.height - safe.yMin;     // The screen's safe area counts from the bottom; GUI's from the top.
            var top = Screen.height - safe.yMax;
            var m = 14f * k;
            // The bottom bar's height; the panel area is sized to stay above it.
            var h = 56f * k;

            if (moving)   // The viewfinder the layout follows, and whether a surface is found under it.
            {
                var c = new Vector2(Screen.width / 2f, Screen.height / 2f);
                // The same screen centre Update aims from.
                GUI.DrawTexture(new Rect(c.x - reticle.width / 2f, c.y - reticle.height / 2f, reticle.width, reticle.height), reticle);
                string prompt;
                if (!aimed) prompt = FromFloor ? "Aim at the floor" : "Aim at the floor or a table";
                else     prompt = RealSize ? "The mark is the middle of the front edge · two fingers turn it" : "Two fingers size and turn it";
                var sz = hint.CalcSize(new GUIContent(prompt));
                GUI.Label(new Rect((Screen.width - sz.x) / 2f, top + m, sz.x, sz.y), prompt, hint);
            }

            GUILayout.BeginArea(new Rect(left + m, bottom - m - h, right - left - 2 * m, h));
            GUILayout.BeginHorizontal();
            // Dot: live, demo or saved playback, otherwise waiting.
            if (GUILayout.Button(new GUIContent("  " + ConnectionText(), viewer.Live ? dotLive : viewer.Demo ? dotDemo : dotWait), chip))
            {
                // Each press also refreshes the address text and the saved list.
                panel = panel == Panel.Connect ? Panel.None : Panel.Connect;
                address = viewer.host + ":" + viewer.port;
                savedList = SavedLayouts.List();
            }
            GUILayout.FlexibleSpace();
            if (moving)
            {
                // Place here only works over a surface.
                GUI.enabled = aimed;
                if (GUILayout.Button("Place here", primary)) PlaceHere();
                GUI.enabled = true;
                if (GUILayout.Button("Cancel", button)) CancelMove();
            }
            else if (GUILayout.Button("Move", button)) StartMoving();
            // The label is the current time of day; pressing moves to the next.
            if (GUILayout.Button(DayLight.now.ToString(), button)) NextDayTime();
            if (GUILayout.Button("Settings", button)) panel = panel == Panel.Settings ? Panel.None : Panel.Settings;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            if (panel == Panel.None) return;
            var w = Mathf.Min(440f * k, right - left - 2 * m);
            // Above the bar with one margin between; the flexible space pushes the panel down to
            // the bottom of its area.
            GUILayout.BeginArea(new Rect(left + m, top + m, w, bottom - top - 3 * m - h));
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(panelStyle);
            if (panel == Panel.Connect) ConnectPanel();
            else SettingsPanel();
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

        string ConnectionText()
        {
            // Saved playback names the layout; the built-in demo shows "not connected".
            if (viewer.Live) return "Live · " + Name();
            if (viewer.Demo) return viewer.Playing == null ? "Demo · not connected" : "Saved · " + viewer.Playing;
            return "Connecting to " + Name() + " …";
        }

        string Name()
        {
            // The service name when one was chosen, otherwise the host.
            return service.Length > 0 ? service : viewer.host;
        }

        void ConnectPanel()
        {
            GUILayout.Label("Simulator on the Mac", title);
            GUILayout.Label(viewer.Live ? "Connected: the trains run live; the layout is saved on this iPad." : viewer.Playing != null ? "Not connected: playing " + viewer.Playing + " as saved on this iPad." : viewer.Demo ? "Not connected: playing the recorded demo." : "Trying to connect …", text);
            GUILayout.Space(10f * k);
            GUILayout.Label(found.Count > 0 ? "Found on the network:" : "Looking for simulators on the network …", text);
            foreach (var f in found)
            {
                // Highlighted when it is the current connection and the viewer isn't holding what
                // it shows.
                var held = !viewer.Held && f.host == viewer.host && f.port == viewer.port;
                if (GUILayout.Button(f.layout.Length > 0 ? f.name + " · " + f.layout : f.name, held ? primary : button)) Use(f);
            }
            GUILayout.Space(10f * k);
            GUILayout.Label("Or the Mac's address (Trainroom Architect started with --bind 0.0.0.0):", text);
            if (TouchScreenKeyboard.isSupported)
            {
                // Shows the text being typed while the keyboard is open.
                if (GUILayout.Button(keyboard != null ? keyboard.text : address, button)) EditAddress();
            }
            else address = GUILayout.TextField(address, button);
            GUILayout.Space(10f * k);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Connect", primary)) Connect();
            GUILayout.EndHorizontal();
            GUILayout.Space(14f * k);
            GUILayout.Label("Saved on this iPad", title);
            GUILayout.Label(savedList.Count > 0 ? "Each layout shown live, with its last three minutes of trains: shown without the Mac." : "None yet: each layout shown live is saved here, with its last three minutes of trains.", text);
            foreach (var s in savedList)
            {
                var curr = viewer.Playing == s.name;
                // The highlighted entry is the one playing.
                if (GUILayout.Button(s.name + " · " + s.saved.ToString("d MMM HH:mm"), curr ? primary : button)) viewer.PlaySaved(s.name);
            }
            var demo = viewer.Demo && viewer.Playing == null;
            // null plays the built-in demo.
            if (GUILayout.Button("The built-in demo", demo ? primary : button)) viewer.PlaySaved(null);
            GUILayout.Space(10f * k);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", button)) panel = Panel.None;
            GUILayout.EndHorizontal();
        }

        void SettingsPanel()
        {
            GUILayout.Label("Settings", title);
            GUILayout.Label("Size", text);
            GUILayout.BeginHorizontal();
            foreach (var size in Scales)
            {
                var curr = Mathf.Abs(scale - size) < 0.005f;
                // 0.125 shows as "1:8" from round(1/size); a choice is stored at once.
                if (GUILayout.Button(size > 0.99f ? "Real size" : "1:" + Mathf.RoundToInt(1f / size), curr ? primary : button)) { scale = size; Prefs.Set("ar.size", scale); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(RealSize ? (onTable ? "Height: on the table" : "Height of the boards: " + Mathf.RoundToInt(boardHeight * 100f) + " cm over the floor") : "Height: a smaller layout stands on the surface", text);
            // The height controls only apply at real size; otherwise they are greyed out.
            GUI.enabled = RealSize;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("On the table", onTable && RealSize ? primary : button)) SetHeight(boardHeight, true);
            foreach (var height in Heights)
            {
                var curr = !onTable && Mathf.Abs(boardHeight - height) < 0.005f;
                if (GUILayout.Button(Mathf.RoundToInt(height * 100f) + " cm", curr && RealSize ? primary : button)) SetHeight(height, false);
            }
            GUILayout.EndHorizontal();
            // The same slider for any height between 0 cm (on the floor) and 2 m.
            var value = GUILayout.HorizontalSlider(boardHeight * 100f, 0f, 200f, slider, thumb);
            // E.g. 87 cm becomes 85.
            value = Mathf.Round(value / 5f) * 5f;      // Steps of 5 cm.
            // Only a real change reaches SetHeight, so an idle slider doesn't rewrite the settings
            // each frame; any drag also takes it off the table.
            if (Mathf.Abs(value / 100f - boardHeight) > 0.001f) SetHeight(value / 100f, false);
            GUI.enabled = true;
            GUILayout.Space(8f * k);
            if (GUILayout.Button("Turn slowly: " + (turntable ? "on" : "off"), turntable ? primary : button))
            {
                turntable = !turntable;
                Prefs.Set("ar.turntable", turntable ? 1f : 0f);
            }
            if (GUILayout.Button("Day, dusk and night in turn: " + (dayCycle ? "on" : "off"), dayCycle ? primary : button))
            {
                dayCycle = !dayCycle;
                // Restarts the timer, so the next change is a full cycle away.
                nextDay = Time.time + DayCycleSeconds;
                Prefs.Set("ar.daycycle", dayCycle ? 1f : 0f);
            }
            var occupied = TrackBuilder.showOccupied;
            if (GUILayout.Button("Occupied sections in red: " + (occupied ? "on" : "off"), occupied ? primary : button))
                viewer.ShowOccupied(!occupied);
            GUI.enabled = cameraImage;                       // Occlusion only with the camera image on.
            if (GUILayout.Button("Walls and furniture hide the layout: " + (roomHides ? "on" : "off"), roomHides && cameraImage ? primary : button))
            {
                RoomHides(!roomHides);
                Prefs.Set("ar.roomhides", roomHides ? 1f : 0f);
            }
            GUI.enabled = true;
            GUILayout.Space(8f * k);
            // The camera image on: the real room shows through (the iPad's normal field of view, occlusion
            // available). Off: only the layout, on AR's own camera, with a wide, normal or tele lens.
            if (GUILayout.Button("Camera image: " + (cameraImage ? "on" : "off (only the layout)"), cameraImage ? primary : button))
            {
                CameraImage(!cameraImage);
                Prefs.Set("ar.camera", cameraImage ? 1f : 0f);
            }
            GUILayout.Label(cameraImage ? "Lens: with the camera image on, AR uses the iPad's normal camera." : "Lens", text);
            // Lens buttons only work with the image off; Update applies the chosen zoom.
            GUI.enabled = !cameraImage;
            GUILayout.BeginHorizontal();
            for (var i = 0; i < Zooms.Length; i++)
            {
                if (GUILayout.Button(LensNames[i], i == lens && !cameraImage ? primary : button))
                {
                    lens = i;
                    Prefs.Set("ar.lens", lens);
                }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            GUILayout.Space(8f * k);
            if (GUILayout.Button("Close", button)) panel = Panel.None;
        }

        // ---------------- Textures ----------------

        static Texture2D Rounded(Color c)
        {
            // For each pixel the distance outside the inner square of corners: at (0,0) dx = dy =
            // 11.5, 16.3 from the corner centre, alpha 0; at the middle both are 0, alpha 1.
            const int n = 32; const float r = 12f;       // Radius in pixels: 9-slice keeps the corners intact.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (var y = 0; y < n; y++) for (var x = 0; x < n; x++)
            {
                var dx = Mathf.Max(0f, Mathf.Max(r - x - 0.5f, x + 0.5f - (n - r)));
                var dy = Mathf.Max(0f, Mathf.Max(r - y - 0.5f, y + 0.5f - (n - r)));
                var a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                px[y * n + x] = new Color(c.r, c.g, c.b, c.a * a);
            }
            // Clamped so stretching doesn't bleed the opposite edge in.
            t.SetPixels(px); t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        static Texture2D Disc(int n, Color c, float ring)   // Anti-aliased round: solid, or a ring with a dot in the middle (ring 0 for a solid dot).
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            // E.g. n = 10: centre 4.5, radius 4.5; alpha fades over one pixel at the edge.
            var centre = (n - 1) / 2f;
            var outer = n / 2f - 0.5f;
            for (var y = 0; y < n; y++) for (var x = 0; x < n; x++)
            {
                var dist = new Vector2(x - centre, y - centre).magnitude;
                var a = Mathf.Clamp01(outer - dist + 0.5f);
                if (ring > 0f)
                {
                    // The ring's inner edge is ring·n inside: for 36 px, radius 17.5 minus 4.32, a
                    // ring about 4.3 px wide.
                    a *= Mathf.Clamp01(dist - (outer - ring * n) + 0.5f);
                    // Radius 6% of the size: 2.2 px for a 36 px reticle.
                    a = Mathf.Max(a, Mathf.Clamp01(n * 0.06f - dist + 0.5f));   // Small dot in the middle.
                }
                px[y * n + x] = new Color(c.r, c.g, c.b, c.a * a);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Floats saved and flushed on each Set; on/off settings are stored as 1 or 0 and read as
        /// above 0.
        /// </summary>
        static class Prefs
        {
            public static float Get(string key, float fallback) { return PlayerPrefs.GetFloat(key, fallback); }
            public static void Set(string key, float value) { PlayerPrefs.SetFloat(key, value); PlayerPrefs.Save(); }
        }

        enum Panel { None, Connect, Settings }

        /// <summary>
        /// Reused by every raycast in Hit.
        /// </summary>
        readonly List<ARRaycastHit> hits = new List<ARRaycastHit>();
    }
}
