/*
 * Connects a SimClient to the simulator, drains its queued JSON lines every Update and routes each
 * through Handle. Handle builds the layout from geometry messages and pushes frames into the
 * track, trains, buildings and water cranes. When no connection turns up within offlineAfter
 * seconds, the viewer plays offline instead: a layout saved on the device (in AR) or the bundled
 * demo, whose recorded frames Update replays in a loop, one every tenth of a second. Outside AR it
 * also drives the camera rig, keyboard and mouse input, the on-screen panel and photo overlays. In
 * AR those are skipped, and live geometry, models and frames go to SavedLayouts for later offline
 * use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>Assembles the connection, the track, the trains and the camera into the running viewer.</summary>
    public class Viewer : MonoBehaviour
    {
        /// <summary>
        /// Defaults only: Start overrides the port from the TA_SIM_PORT environment variable and
        /// then from --port, the host from --host, and Reconnect replaces both.
        /// </summary>
        public string host = "127.0.0.1";
        public int port = 7250;
        /// <summary>
        /// When set, no camera rig is created, input, camera and panel are skipped, live data is
        /// recorded on the device, and offline playback looks for saved layouts before the demo.
        /// </summary>
        public bool ar;
        /// <summary>Track and trains are built here. Under an AR plane it carries the plane's scale
        /// and alignment; left empty in the profile viewer, which is not placed on a plane.</summary>
        public Transform parent;

        private SimClient client;
        /// <summary>
        /// Session number last acted on; -1 makes the next connected Update treat the client's
        /// session as new, rewrite the status and ask the buildings for their models again.
        /// </summary>
        private int session = -1;
        private string status = "connecting";

        /// <summary>Geometry saved in this phone, for putting a layout on the plane without ta-sim.</summary>
        private readonly SavedLayouts saved = new SavedLayouts();

        /// <summary>The recorded demo from the server or bundled with the app: the geometry as sent
        /// on connect, and the frames a performance recorded of it.</summary>
        private bool offline;
        /// <summary>
        /// Recorded frame lines being replayed, the index of the next one and the time it is due.
        /// </summary>
        private string[] offlineFrames;
        private int offlineIndex;
        private float offlineNext;
        /// <summary>
        /// Name of the saved layout being played, or null while the bundled demo plays.
        /// </summary>
        private string playing;
        /// <summary>
        /// Set from live geometry in AR; once set, StartOffline plays only that layout and never
        /// falls back to another one or the demo.
        /// </summary>
        private string layoutName;
        /// <summary>
        /// Seconds without a connection, counted from seenLive, before StartOffline runs. seenLive
        /// starts at 0, so outside AR the fallback comes about three seconds after launch unless
        /// Reconnect resets it.
        /// </summary>
        public float offlineAfter = 3f;
        private float seenLive;
        /// <summary>
        /// Makes StartOffline run once per outage; only the AR branch of Update clears it again
        /// when the connection is seen.
        /// </summary>
        private bool offlineTried;
        /// <summary>Asked to play this layout rather than follow; never fall back to the recording.</summary>
        private bool held;

        /// <summary>Bounds the layout was framed on, as Unity (x, up, z). The map is sized from them.</summary>
        public Bounds? LayoutBounds { get; private set; }

        /// <summary>The connection changed: close it and come up again on the new backend.</summary>
        public void Reconnect(string newHost, int newPort)
        {
            // The old client is disposed before its replacement. session -1 lets the new session
            // be noticed, and seenLive restarts the offline timer so the fallback waits a full
            // offlineAfter from now.
            host = newHost;
            port = newPort;
            client?.Dispose();
            session = -1;
            status = "connecting";
            held = false;
            seenLive = Time.time;
            client = new SimClient(host, port);
            client.Start();
        }

        /// <summary>Play a saved layout offline. If its file is missing, fall back to the recording.</summary>
        public void PlaySaved(string name)
        {
            // The replacement client is not started, so Update sees no connection and no live line
            // can end the offline playback begun below.
            client?.Dispose();
            client = new SimClient(host, port);
            held = true;
            if (name == null || !Play(name)) PlayDemo();
        }

        /// <summary>
        /// Root of the built layout, destroyed and replaced on every Build.
        /// </summary>
        private GameObject layoutRoot;
        private TrackBuilder track;
        private readonly Show show = new Show();
        private readonly WaterCranes cranes = new WaterCranes();
        private BuildingViews buildings;
        private TrainViews trains;
        private CameraRig rig;
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Newest frame handled, live or recorded; the panel reads its time, power, speed and train
        /// list.
        /// </summary>
        private Frame last;
        private string followTrain;
        private bool xray;
        /// <summary>
        /// Time.time until which X-ray stays on after the followed train was last found under
        /// ground.
        /// </summary>
        private float underUntil;
        /// <summary>
        /// Connection state at the previous AR Update, so saved data is flushed once on the update
        /// where the connection drops.
        /// </summary>
        private bool wasLive;
        private bool framed;
        /// <summary>
        /// Name and Unity-space bounds of the plan the camera was last framed on, compared by
        /// OtherPlan on the next Build.
        /// </summary>
        private string framedName;
        private Bounds framedBounds;
        /// <summary>
        /// Frame number at which unused assets are unloaded, or -1 when none is scheduled.
        /// </summary>
        private int unloadAt = -1;
        private Vector2 clickFrom;
        private bool clicking;
        /// <summary>
        /// Height of the panel as last drawn, used by OverPanel to keep clicks on it from selecting
        /// track.
        /// </summary>
        private float panelHeight;
        private Texture2D photo;
        private float photoOpacity;

        private void Start()
        {
            // Uses the camera tagged MainCamera, creating and tagging one if the scene has none.
            var cam = Camera.main;
            if (cam == null)
            {
                var go = new GameObject("Main Camera");
                cam = go.AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            // Without an assigned parent the layout is built under the viewer's own object.
            if (parent == null) parent = transform;
            // The rig exists only outside AR; every later use of rig sits on a path that AR
            // returns from first, or is null-guarded.
            if (!ar)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.16f, 0.18f, 0.2f);
                rig = new CameraRig(cam);
            }
            // A soft-shadowed directional sun is added only when the scene has no light of any
            // kind.
            if (UnityEngine.Object.FindAnyObjectByType<Light>() == null)
            {
                var go = new GameObject("Sun");
                var l = go.AddComponent<Light>();
                l.type = LightType.Directional;
                l.shadows = LightShadows.Soft;
            }
            DayLight.Apply(cam);
            QualitySettings.shadowDistance = 15f;
            trains = new TrainViews(parent);
            cranes.frame = parent;
            // Buildings ask for a model through this callback; the answer comes back later as a
            // model QueryResult in Handle.
            buildings = new BuildingViews(delegate(string maker, string partNo)
            {
                client?.Send(ClientMessages.QueryModel(maker, partNo));
            });
            // The environment variable is read first, so a --port argument in the loop below wins
            // over it.
            if (int.TryParse(Environment.GetEnvironmentVariable("TA_SIM_PORT"), out var envPort)) port = envPort;
            var args = Environment.GetCommandLineArgs();
            // The bound i + 1 < Length guarantees every flag read here has a following value.
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port" && int.TryParse(args[i + 1], out var p)) port = p;
                if (args[i] == "--host") host = args[i + 1];
                if (args[i] == "--shot")
                {
                    // Syntax is --shot path [seconds], parsed culture-invariant with 12 s as
                    // default; "--shot a.png 20" waits 20 s, while "--shot a.png --host x" fails
                    // to parse "--host" and waits 12.
                    var after = i + 2 < args.Length && float.TryParse(args[i + 2],
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)
                        ? seconds : 12f;
                    StartCoroutine(Shot(args[i + 1], after));
                }
                // fx,fz,distance,pitch,yaw: a preset camera for screenshots of fixed scenes, where
                // leaving the rig where it started grabs whatever happens to be at the origin.
                if (args[i] == "--shot-view")
                    shotView = Array.ConvertAll(args[i + 1].Split(','),
                        v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
            }
            // The occupation overlay is on unless the stored preference is 0.
            TrackBuilder.showOccupied = PlayerPrefs.GetInt("view.occupied", 1) != 0;
            if (!ar) ScreenSize.Load(args);
            // When both --dusk and --night are given, the later one on the command line wins,
            // since each applies its time in turn.
            foreach (var a in args) if (a == "--dusk" || a == "--night") { DayLight.now = a == "--dusk" ? DayLight.Time.Dusk : DayLight.Time.Night; DayLight.Apply(cam); }
            if (!ar && Array.IndexOf(args, "--show") >= 0) show.Toggle(rig);
            // Created only after host and port are final, so the first connection goes to the
            // right backend.
            client = new SimClient(host, port);
            client.Start();
        }

        /// <summary>A fixed view of the layout, for screenshots of a scene whose train is the point.</summary>
        private float[] shotView;

        private IEnumerator Shot(string path, float after)
        {
            yield return new WaitForSeconds(after);
            // The preset needs exactly five values and known layout bounds; otherwise the shot is
            // taken from wherever the rig is.
            if (shotView != null && shotView.Length == 5 && LayoutBounds.HasValue)
            {
                // fx and fz are fractions across the bounds: 0.5, 0 aims at the middle in x, at
                // the minimum-z edge, on the floor height b.min.y, then converted to world space
                // through the layout parent.
                var b = LayoutBounds.Value;
                var p = parent != null ? parent : transform;
                rig.target = p.TransformPoint(new Vector3(
                    Mathf.Lerp(b.min.x, b.max.x, shotView[0]), b.min.y,
                    Mathf.Lerp(b.min.z, b.max.z, shotView[1])));
                rig.distance = shotView[2];
                rig.pitch = shotView[3];
                rig.yaw = shotView[4];
                // Half a second for the rig to reach the preset before capturing.
                yield return new WaitForSeconds(0.5f);
            }
            // Capturing at the end of the frame records a fully rendered image.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(path);
            // A second's wait before quitting gives the capture time to be written out.
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        /// <summary>The status line for the screen and the screenshot.</summary>
        public string Status => status;
        public bool Live => client != null && client.Connected;
        public bool Demo => offline;
        /// <summary>The layout asked for, or null when following the live simulator or playing the bundled demo.</summary>
        public string Playing => offline ? playing : null;
        public bool Held => held;

        /// <summary>
        /// In AR, what has been gathered for the saved layout is flushed when the app is paused.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (ar && paused) saved.Flush();
        }

        private void OnDestroy()
        {
            client?.Dispose();
        }

        /// <summary>
        /// A cheap prefix test on the raw text, without parsing. A frame written with another key
        /// order or spacing counts as a non-frame, so it is handled rather than dropped.
        /// </summary>
        private static bool IsFrame(string line) =>
            line.StartsWith("{\"type\":\"Frame\"", StringComparison.Ordinal);

        // Frames pile up behind the geometry on reconnect; only the newest matters.
        private readonly List<string> pending = new List<string>();

        private void Update()
        {
            // Unloading one frame after the Destroy in Build, because Destroy only takes effect at
            // the end of the current frame.
            if (unloadAt >= 0 && Time.frameCount >= unloadAt) { unloadAt = -1; Resources.UnloadUnusedAssets(); }
            if (ar)
            {
                // In AR, a live connection keeps the offline timer fresh and allows another
                // offline attempt after the next outage.
                if (client.Connected) { seenLive = Time.time; offlineTried = false; }
                else if (wasLive) saved.Flush();
                wasLive = client.Connected;
                saved.Update(Time.time);
            }
            // A live connection ends offline playback; resetting session makes the block below
            // announce it as a new session.
            if (client.Connected && offline)
            {
                offline = false;
                session = -1;
            }
            if (client.Connected && client.Session != session)
            {
                session = client.Session;
                status = "connected to " + host + ":" + port;
                buildings.AskAgain();
            }
            // Drains the whole queue, remembering the index of the last frame in this batch.
            pending.Clear();
            var lastFrame = -1;
            while (client.TryDequeue(out var line))
            {
                if (IsFrame(line)) lastFrame = pending.Count;
                pending.Add(line);
            }
            // Whatever arrived while the backend was gone is not going to be what is running now.
            for (var i = 0; i < pending.Count && !offline; i++)
                if (i == lastFrame || !IsFrame(pending[i])) Handle(pending[i]);

            // Falls back only when disconnected, not already offline and not yet tried, and past
            // offlineAfter since seenLive. Outside AR, a layout already built stays on screen
            // through a drop instead.
            if (!client.Connected && !offline && !offlineTried
                && (layoutRoot == null || ar) && Time.time > seenLive + offlineAfter)
            {
                offlineTried = true;
                StartOffline();
            }
            if (offline && offlineFrames != null && offlineFrames.Length > 0 && Time.time >= offlineNext)
            {
                // Replays at ten frames a second and wraps, so 50 recorded frames loop every 5
                // seconds.
                offlineNext = Time.time + TrainViews.FrameInterval;
                Handle(offlineFrames[offlineIndex]);
                offlineIndex = (offlineIndex + 1) % offlineFrames.Length;
            }

            // Animations advance every frame, online or offline, AR or not.
            track?.Animate(Time.deltaTime);
            buildings.Animate(Time.deltaTime);
            cranes.Animate(Time.deltaTime);
            trains.Update();
            if (ar) return;
            HandleKeys();
            HandleClick();
            // During the show, show.Step decides which train to follow; otherwise it is the one
            // chosen by Tab or the panel.
            var follow = show.on ? show.Step(rig, trains, Time.deltaTime, track != null && track.HasTunnels) : followTrain;
            var lead = follow != null ? trains.Lead(follow) : null;
            rig.Update(lead, follow != null && trains.Backwards(follow));
            // Tests the midpoint between the lead vehicle's front and rear; each hit pushes the
            // X-ray hold 1.5 s ahead, so it does not switch off the instant the train surfaces.
            if (lead != null && rig.mode == CameraMode.Follow && track != null &&
                track.UnderGround((lead.Front + lead.Rear) / 2f, 0.02f))
                underUntil = Time.time + 1.5f;
            // The layout root may be null before the first Build.
            XRay.Set(xray || (show.on && show.Inside) || Time.time < underUntil,
                     layoutRoot != null ? layoutRoot.transform : null);
        }

        /// <summary>The occupation overlay, on the screen or from a script: it is recorded in PlayerPrefs,
        /// and off it turns every section back to plain track, because the frames keep coming and would
        /// otherwise light one up again the next time a signals layer arrived.</summary>
        public void ShowOccupied(bool on)
        {
            TrackBuilder.showOccupied = on;
            PlayerPrefs.SetInt("view.occupied", on ? 1 : 0);
            PlayerPrefs.Save();
            // Only switching off touches sections; switching on leaves them to the next frames.
            if (!on && track != null)
                foreach (var s in track.sections.Values) s.SetActive(false);
        }

        /// <summary>The client had no backend in time: put a layout from this phone on the plane.</summary>
        private void StartOffline()
        {
            if (ar)
            {
                // Once a live layout was seen in this AR session, only it is tried; a missing file
                // leaves nothing playing and skips the demo.
                if (layoutName != null) { if (SavedLayouts.Has(layoutName)) Play(layoutName); return; }
                var remembered = PlayerPrefs.GetString("ar.layout", "");
                // Next the remembered layout, then the first one listed, and the bundled demo
                // last.
                if (SavedLayouts.Has(remembered) && Play(remembered)) return;
                var all = SavedLayouts.List();
                if (all.Count > 0 && Play(all[0].name)) return;
            }
            PlayDemo();
        }

        private bool Play(string name)
        {
            // A failed load changes nothing, so callers can try something else.
            if (!SavedLayouts.Load(name, out var geometry, out var models, out var frames)) return false;
            offline = true;
            playing = name;
            status = "no simulator: playing " + name + ", saved on this device";
            PlayerPrefs.SetString("ar.layout", name);
            // Geometry first, so the layout exists before the models are handed over; each model
            // is also registered with saved.Known.
            Handle(geometry);
            foreach (var m in models) { Handle(m); saved.Known(m); }
            offlineFrames = frames;
            offlineIndex = 0;
            return true;
        }

        private void PlayDemo()
        {
            var dir = Application.streamingAssetsPath;
            var geometry = System.IO.Path.Combine(dir, "demo-geometry.json");
            var frames = System.IO.Path.Combine(dir, "demo-frames.jsonl");
            // Without both files, offline stays false and offlineTried keeps Update from trying
            // again; the status tells the user why nothing is shown.
            if (!System.IO.File.Exists(geometry) || !System.IO.File.Exists(frames))
            {
                status = "no simulator on " + host + ":" + port + " and no recorded demo";
                return;
            }
            offline = true;
            playing = null;
            status = "no simulator: playing the recorded demo (start ta-sim serve to go live)";
            Handle(System.IO.File.ReadAllText(geometry));
            // Each line of the frames file is one frame message, replayed in file order.
            offlineFrames = System.IO.File.ReadAllLines(frames);
            offlineIndex = 0;
        }

        private void Handle(string line)
        {
            JObject msg;
            // A line that is not JSON is logged and dropped, and the rest of the batch still goes
            // on.
            try { msg = JObject.Parse(line); }
            catch (Exception e) { Debug.LogWarning("bad line from ta-sim: " + e.Message); return; }
            switch ((string)msg["type"])
            {
                case "QueryResult":
                    // In AR, live geometry is recorded as well, named after the layout or "layout"
                    // when it has no name, so it can be played without a connection later.
                    if ((string)msg["what"] == "geometry")
                    {
                        var geom = msg["data"].ToObject<Geometry>();
                        Build(geom);
                        if (ar && !offline)
                        {
                            layoutName = string.IsNullOrEmpty(geom.name) ? "layout" : geom.name;
                            PlayerPrefs.SetString("ar.layout", SavedLayouts.Folder(layoutName));
                            saved.Geometry(geom, line);
                        }
                    }
                    else if ((string)msg["what"] == "model")
                    {
                        // The answer is cached on the requester; the views remember it.
                        var data = msg["data"];
                        // Only model answers that carry glb data are recorded for offline use in
                        // AR.
                        buildings.ModelArrived(data);
                        if (ar && !offline && data["glb"] != null)
                            saved.Model((string)data["maker"], (string)data["part_no"], line);
                    }
                    break;
                case "Frame":
                    // The newest frame is remembered too: a performance asked for while no frame has
                    // arrived yet otherwise has nothing to draw, not even the layout's starting pose.
                    last = msg.ToObject<Frame>();
                    // Frames build the recorded performance in AR; recorded frames replayed
                    // offline are not recorded again.
                    if (ar && !offline) saved.Frame(line);
                    if (track != null) track.ApplyFrame(last);
                    trains.ApplyFrame(last);
                    buildings.ApplyFrame(last);
                    cranes.ApplyFrame(last);
                    break;
                case "LayoutChanged":
                    // The new geometry arrives later as a geometry QueryResult and rebuilds the
                    // layout.
                    client.Send(ClientMessages.Query("geometry"));
                    break;
                case "Photo":
                    // A photo field that is missing or not an object clears the overlay.
                    ShowPhoto(msg["photo"] as JObject);
                    break;
                case "Selection":
                {
                    if (track == null) break;
                    // A message without ids gives an empty list, which clears the selection.
                    var ids = msg["ids"] != null ? msg["ids"].ToObject<List<string>>() : new List<string>();
                    track.Select(ids);
                    // Asked for from an editor: bring the camera to the first selected piece.
                    if (msg["look_at"] != null && (bool)msg["look_at"] && ids.Count > 0)
                    {
                        var centre = track.EdgeCentre(ids[0]);
                        if (centre.HasValue) rig?.LookAt(centre.Value);
                    }
                    break;
                }
                case "Window":
                    PlaceWindow((int)msg["x"], (int)msg["y"], (int)msg["width"], (int)msg["height"]);
                    break;
                case "Sensor":
                    // Sensors reported with an interface field are left out; only plain addresses
                    // light track.
                    if (track == null || msg["interface"] != null) break;
                    track.SetSensor((int)msg["address"], (bool)msg["active"]);
                    break;
                case "Event":
                    if (track != null && msg["event"] != null) track.OnEvent(msg["event"]);
                    var kind = msg["event"] != null ? msg["event"]["kind"] : null;
                    // A string kind is shown as is; any other kind as compact JSON.
                    var label = kind == null ? "" : kind.Type == JTokenType.String ? (string)kind : kind.ToString(Newtonsoft.Json.Formatting.None);
                    events.Add(label);
                    // Only the six newest event labels are kept for the panel.
                    if (events.Count > 6) events.RemoveAt(0);
                    break;
                case "Error":
                    Debug.LogWarning("ta-sim: " + (string)msg["message"]);
                    break;
            }
        }

        /// <summary>A layout whose extent mostly does not overlap the one being viewed is a different plan.</summary>
        private bool OtherPlan(Geometry g)
        {
            // Geometry without bounds counts as the same plan, and a different name always as
            // another. Otherwise only the x and z footprint counts: height is ignored.
            if (g.bounds == null || g.bounds.min == null) return false;
            if (g.name != framedName) return true;
            var min = Coords.ToUnity(g.bounds.min);
            var max = Coords.ToUnity(g.bounds.max);
            var lo = Vector3.Min(min, max);
            var hi = Vector3.Max(min, max);
            var i = Vector3.Max(lo, framedBounds.min);
            var a = Vector3.Min(hi, framedBounds.max);
            float Area(Vector3 p, Vector3 q) => Mathf.Max(0f, q.x - p.x) * Mathf.Max(0f, q.z - p.z);
            // Framed 0..2 by 0..1 and new 1..3 by 0..1 overlap by 1, not below half the smaller
            // area (1), so the plan is the same; shifted to 1.5..3.5 the overlap 0.5 makes it
            // another plan. A footprint of no area is another plan too.
            var overlap = Area(i, a);
            var smaller = Mathf.Min(Area(lo, hi), Area(framedBounds.min, framedBounds.max));
            return smaller <= 1e-6f || overlap < 0.5f * smaller;
        }

        /// <summary>The window, moved and sized from the editor.</summary>
        private void PlaceWindow(int x, int y, int width, int height)
        {
            // Non-positive sizes are ignored; the window becomes windowed at that size, then moves
            // to (x, y) on the display it is on.
            if (width <= 0 || height <= 0) return;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            var display = Screen.mainWindowDisplayInfo;
            Screen.MoveMainWindowTo(ref display, new Vector2Int(x, y));
        }

        private void Build(Geometry g)
        {
            if (layoutRoot != null)
            {
                // The previous layout goes before the new one is built; X-ray drops what it held
                // from it, and unused assets are unloaded on the next frame.
                Destroy(layoutRoot);
                XRay.Forget();
                unloadAt = Time.frameCount + 1;
            }
            // The first plan comes from the saved layout, which is often a different one; only look at
            // it again when what arrives from the server is the same plan with changed detail. This is
            // decided before the rebuild, while the old plan's measurements are still in framedBounds.
            var keepFraming = framed && !OtherPlan(g);
            // A fresh TrackBuilder per build, so sections, selection and sensors from the old
            // layout do not carry over.
            track = new TrackBuilder();
            layoutRoot = track.Build(g, parent);
            buildings.Build(g.buildings, g.signals, layoutRoot.transform);
            // The vehicle models are replaced by this geometry's; a repeated id keeps the last
            // entry.
            trains.loader = buildings;
            trains.models.Clear();
            if (g.vehicles != null)
                foreach (var m in g.vehicles) trains.models[m.id] = m;
            if (g.bounds != null && g.bounds.min != null)
            {
                // Min and Max are taken per axis, so the size stays positive even if converted
                // corners come out swapped on an axis.
                var min = Coords.ToUnity(g.bounds.min);
                var max = Coords.ToUnity(g.bounds.max);
                LayoutBounds = new Bounds((min + max) / 2f,
                    Vector3.Max(min, max) - Vector3.Min(min, max));
            }
            // On the plane: no map behind the model.
            if (ar)
            {
                // In AR, objects named Floor are hidden and no framing or show bounds are set.
                foreach (var t in layoutRoot.GetComponentsInChildren<Transform>())
                    if (t.name == "Floor") t.gameObject.SetActive(false);
                return;
            }
            // The camera is framed only on a new plan, and the plan framed on is remembered for
            // the next OtherPlan check.
            if (!keepFraming && g.bounds != null && g.bounds.min != null)
            {
                framed = true;
                var min = Coords.ToUnity(g.bounds.min);
                var max = Coords.ToUnity(g.bounds.max);
                rig.Frame(Vector3.Min(min, max), Vector3.Max(min, max));
                framedName = g.name;
                framedBounds = new Bounds((min + max) / 2f, Vector3.Max(min, max) - Vector3.Min(min, max));
            }
            // The show gets the current bounds on every non-AR build, even when the framing is
            // kept.
            if (g.bounds != null && g.bounds.min != null)
            {
                var min = Coords.ToUnity(g.bounds.min);
                var max = Coords.ToUnity(g.bounds.max);
                show.Bounds(Vector3.Min(min, max), Vector3.Max(min, max));
            }
        }

        /// <summary>Click a piece of track to select it and tell the editor which one was meant.
        /// A press that moves more than a few pixels before release is not a selection.</summary>
        private void HandleClick()
        {
            // Selection needs a live editor connection, a built layout, and neither AR nor the
            // show.
            if (ar || show.on || track == null || !client.Connected) return;
            if (Input.GetMouseButtonDown(0))
            {
                clickFrom = Input.mousePosition;
                // A press that starts over the panel is not a click on the track, even if released
                // elsewhere.
                clicking = !OverPanel(Input.mousePosition);
            }
            if (Input.GetMouseButtonUp(0) && clicking)
            {
                clicking = false;
                // A release more than 5 pixels from the press is a drag of the camera and selects
                // nothing.
                if ((Vector2)Input.mousePosition - clickFrom != Vector2.zero &&
                    ((Vector2)Input.mousePosition - clickFrom).magnitude > 5) return;
                var cam = Camera.main;
                if (cam == null) return;
                // A miss gives an empty list, which clears the selection both in the editor and
                // here.
                var edge = track.Pick(cam, (Vector2)Input.mousePosition, 14f);
                var ids = edge != null ? new List<string> { edge } : new List<string>();
                client.Send(ClientMessages.Select(ids));
                track.Select(ids);
            }
        }

        /// <summary>Clicks over the readout and buttons do something else; without this, a speed
        /// button deselects whatever the editor had pointed out, which undoes its own command.</summary>
        private bool OverPanel(Vector2 mouse)
        {
            // Mouse y counts from the bottom and GUI y from the top; the box matches the panel
            // area drawn from (10, 10), 360 wide, down to its measured height.
            var y = Screen.height - mouse.y;
            return mouse.x >= 10 && mouse.x <= 370 && y >= 10 && y <= 10 + panelHeight;
        }

        /// <summary>Keyboard camera. Keyboard rather than on-screen buttons only while the plan is open:
        /// once a plan is on the plane the rig is never used, and a button there would say otherwise.</summary>
        private void HandleKeys()
        {
            // These keys work during the show too; the train and camera keys below do not.
            if (Input.GetKeyDown(KeyCode.S)) show.Toggle(rig);
            if (Input.GetKeyDown(KeyCode.F11)) ScreenSize.Apply(!Screen.fullScreen);
            if (Input.GetKeyDown(KeyCode.N)) DayLight.Next(Camera.main);
            if (Input.GetKeyDown(KeyCode.X)) xray = !xray;
            if (Input.GetKeyDown(KeyCode.H)) ShowOccupied(!TrackBuilder.showOccupied);
            if (show.on) return;
            if (Input.GetKeyDown(KeyCode.Tab) && trains.trains.Count > 0)
            {
                // FindIndex gives -1 when nothing is followed, so Tab starts at the first train,
                // and from the last train it wraps: with 3 trains, index 2 goes to 0.
                var i = trains.trains.FindIndex(t => t.id == followTrain);
                followTrain = trains.trains[(i + 1) % trains.trains.Count].id;
                // Only from the free orbit does Tab switch to following at 0.8; follow and cab
                // stay as they are.
                if (rig.mode == CameraMode.Orbit) { rig.mode = CameraMode.Follow; rig.distance = 0.8f; }
            }
            if (Input.GetKeyDown(KeyCode.F) && followTrain != null) rig.mode = CameraMode.Follow;
            if (Input.GetKeyDown(KeyCode.C) && followTrain != null)
                rig.mode = rig.mode == CameraMode.Cab ? CameraMode.Follow : CameraMode.Cab;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.O)) rig.mode = CameraMode.Orbit;
        }

        private void ShowPhoto(JObject p)
        {
            // Each photo message frees the previous texture; an empty one also resets the rig's
            // field of view.
            if (photo != null) { Destroy(photo); photo = null; }
            if (p == null) { if (rig != null) rig.fov = null; return; }
            var path = (string)p["path"];
            try
            {
                // LoadImage resizes the texture to the image. A failed read leaves no photo and
                // shows the error, but the camera is still posed.
                var t = new Texture2D(2, 2);
                if (t.LoadImage(System.IO.File.ReadAllBytes(path))) photo = t;
            }
            catch (Exception e) { status = "photo: " + e.Message; }
            // Opacity defaults to 0.5 and the field of view to 40 degrees; camera and target
            // positions are required.
            photoOpacity = p["opacity"] != null ? (float)p["opacity"] : 0.5f;
            var cam = p["camera"].ToObject<double[]>();
            var target = p["target"].ToObject<double[]>();
            rig?.Pose(Coords.ToUnity(cam), Coords.ToUnity(target),
                      p["fov_deg"] != null ? (float)p["fov_deg"] : 40f);
        }

        private void OnGUI()
        {
            // The photo goes under everything else, stretched over the full height of the screen.
            if (photo != null)
            {
                // The width follows the photo's aspect at full screen height: a 1000 by 500 photo
                // on a 1080-high screen is 2160 wide, centred, and cropped at the sides of a
                // narrower screen. Max(1, ...) avoids dividing by zero.
                var h = (float)Screen.height;
                var w = h * photo.width / Mathf.Max(1, photo.height);
                var c = GUI.color;
                GUI.color = new Color(1, 1, 1, photoOpacity);
                GUI.DrawTexture(new Rect((Screen.width - w) / 2f, 0f, w, h), photo,
                                ScaleMode.StretchToFill, true);
                // The previous GUI colour is restored so the panel is not drawn translucent.
                GUI.color = c;
            }
            // Without the panel there is nothing to click on, which is why HandleClick and the
            // panel share these conditions.
            if (show.on || ar) return;
            GUILayout.BeginArea(new Rect(10, 10, 360, Screen.height - 20));
            GUILayout.Label("Trainroom Architect 3D: " + status);
            if (last != null)
            {
                // Simulated time arrives in milliseconds and is shown in seconds.
                GUILayout.Label(string.Format("t = {0:F1} s   power {1}   {2}   x{3}",
                    last.sim_time_ms / 1000.0, last.power ? "on" : "OFF",
                    last.running ? "running" : "paused", last.time_factor));
                // Pause and speed buttons only when a live simulator can act on them.
                if (!offline && client.Connected)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(last.running ? "Pause" : "Play"))
                        client.Send(ClientMessages.SimControl(last.running ? "pause" : "play"));
                    foreach (var f in new double[] { 1, 2, 5, 10 })
                        if (GUILayout.Button("x" + f))
                            client.Send(ClientMessages.TimeFactor(f));
                    GUILayout.EndHorizontal();
                }
                xray = GUILayout.Toggle(xray, "X-ray (X): see through the ground");
                var occupied = GUILayout.Toggle(TrackBuilder.showOccupied, "Occupied sections (H)");
                if (occupied != TrackBuilder.showOccupied) ShowOccupied(occupied);
                if (GUILayout.Button("Resolution: " + ScreenSize.Label)) ScreenSize.Next();
                // Train rows are buttons styled as labels; clicking one follows that train at 0.8.
                foreach (var t in last.trains)
                {
                    var mark = t.id == followTrain ? "> " : "   ";
                    if (GUILayout.Button(string.Format("{0}{1}   {2:F0} mm/s", mark, t.id, t.speed_mm_s),
                                         GUI.skin.label))
                    {
                        followTrain = t.id;
                        rig.mode = CameraMode.Follow;
                        rig.distance = 0.8f;
                    }
                }
            }
            foreach (var e in events) GUILayout.Label("event: " + e);
            GUILayout.Label("click: select in the plan, right drag: turn, shift/middle drag: pan, wheel: zoom\nTab: next train, F: follow, C: cab, O/Esc: free, N: day/dusk/night, X: x-ray, S: show, F11: full screen");
            // Measured after the drawing, so the click area matches what is shown.
            if (Event.current.type == EventType.Repaint)
                panelHeight = GUILayoutUtility.GetLastRect().yMax + 4;
            GUILayout.EndArea();
            // Labels over each train.
            var cam = Camera.main;
            // Labels are left out in the cab view; each sits 5 cm above the lead vehicle, only
            // when it is in front of the camera (z > 0), with y flipped for GUI.
            if (cam != null && rig.mode != CameraMode.Cab)
            {
                foreach (var t in trains.trains)
                {
                    var lead = trains.Lead(t.id);
                    if (lead == null) continue;
                    var p = cam.WorldToScreenPoint(lead.go.transform.position + Vector3.up * 0.05f);
                    if (p.z > 0)
                        GUI.Label(new Rect(p.x - 40, Screen.height - p.y - 20, 80, 20), t.id);
                }
            }
        }
    }

    /// <summary>Creates the viewer before the first scene loads, so the prefab is not needed.</summary>
    public static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            // Runs once the first scene has loaded, and adds a viewer only if the scene has
            // neither a Viewer nor an ArStage, so scenes that bring their own keep them.
            if (UnityEngine.Object.FindAnyObjectByType<Viewer>() != null) return;
            if (UnityEngine.Object.FindAnyObjectByType<ArStage>() != null) return;
            new GameObject("TrainArchitect").AddComponent<Viewer>();
        }
    }
}
