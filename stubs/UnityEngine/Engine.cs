// Stand-in for the Unity player loop, with Time, Screen, Application, PlayerPrefs, Debug, ScreenCapture and
// the other engine statics src/ calls. Engine.Frame runs one frame the way Unity orders it: Awake when a
// behaviour is added, Start before its first Update, Update, coroutines, LateUpdate, OnGUI, end of frame, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in one list and queues destroyed ones until the frame's end. Frame
    /// advances Time, wakes and starts the live behaviours, and sends each message by reflection.
    /// Coroutines are resumed twice: after Update for null, time and coroutine waits, and after
    /// OnGUI for WaitForEndOfFrame. A coroutine is a stack of enumerators, so a yielded IEnumerator
    /// runs nested until it ends.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroying = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public static bool QuitRequested { get; internal set; }
        /// <summary>Exceptions thrown by scripts: logged, and the frame goes on, as in Unity.</summary>
        public static int Exceptions { get; private set; }

        /// <summary>A clean world: no objects, time zero.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) DestroyNow(g);
            objects.Clear(); destroying.Clear(); coroutines.Clear();
            Time.time = 0; Time.frameCount = 0; QuitRequested = false; Exceptions = 0;
        }

        static object Call(MonoBehaviour b, string method, params object[] args)
        {
            var m = b.GetType().GetMethod(method, Any, null, args.Select(a => a.GetType()).ToArray(), null);
            if (m == null) return null;
            try { return m.Invoke(b, args); }
            catch (TargetInvocationException e) { Exceptions++; Debug.LogException(e.InnerException); return null; }
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
        }

        /// <summary>
        /// Only enabled behaviours on active objects are listed, so the Frame pass never wakes a
        /// disabled behaviour, whereas Unity runs Awake on it once its object is active.
        /// </summary>
        static IEnumerable<MonoBehaviour> Live() =>
            objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().Where(b => b != null && b.enabled);

        /// <summary>A behaviour added after the frame's Start pass waits for the next one's: Start always comes first.</summary>
        static IEnumerable<MonoBehaviour> Started() => Live().Where(b => b.started);

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in Live())
            {
                Awake(b);
                if (b.started) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            foreach (var b in Started()) Call(b, "Update");
            Resume(false);
            foreach (var b in Started()) Call(b, "LateUpdate");
            GUI.BeginFrame();
            foreach (var b in Started()) Call(b, "OnGUI");
            GUI.EndFrame();
            Resume(true);
            foreach (var o in destroying.ToArray()) DestroyNow(o);
            destroying.Clear();
            Input.EndFrame();
        }

        /// <summary>The app going to the background or coming back (OnApplicationPause).</summary>
        public static void Pause(bool paused) { foreach (var b in Live()) Call(b, "OnApplicationPause", paused); }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                bool more;
                try { more = c.stack.Peek().MoveNext(); }
                catch (Exception e) { Exceptions++; Debug.LogException(e); c.stack.Clear(); break; }
                if (!more) { c.stack.Pop(); continue; }
                var y = c.stack.Peek().Current;
                if (y is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.wait = y is WaitForSeconds w ? (object)(Time.time + w.seconds) : y;
                return;
            }
            c.done = true;
            coroutines.Remove(c);
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                // Only an owner that compares equal to null drops its coroutine; deactivating the
                // owner's object does not stop it here, whereas Unity stops its coroutines.
                if (c.owner == null) { coroutines.Remove(c); continue; }
                var ready = endOfFrame ? c.wait is WaitForEndOfFrame
                          : c.wait == null || c.wait is float due && Time.time >= due || c.wait is Coroutine other && other.done;
                if (ready) Step(c);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) DestroyNow(child.gameObject);
                foreach (var b in g.components.OfType<MonoBehaviour>()) if (b.awoken) Call(b, "OnDestroy");
                foreach (var c in g.components) c.destroyed = true;
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Transform) return;
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) { this.loadType = loadType; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Equal to time here because there is no timeScale; in Unity the two differ once timeScale
        /// is not 1.
        /// </summary>
        public static float unscaledTime => time;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Application
    {
        /// <summary>The runner plays the AR scene as the editor's play mode does; the viewer runs as a player.</summary>
        public static bool isEditor { get; set; }
        public static int targetFrameRate = -1;
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrainArchitect");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// Quits even when isEditor is true, whereas Unity ignores Application.Quit in the editor.
        /// </summary>
        public static void Quit() { Debug.Log("quit"); Engine.QuitRequested = true; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }
    public struct DisplayInfo { public int width, height; public string name; }
    public class AsyncOperation { public bool isDone => true; }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        static bool full;
        public static bool fullScreen { get => full; set { full = value; Debug.Log("screen: " + (value ? "full screen" : "windowed")); } }
        /// <summary>
        /// A fixed 96, unlike Unity, which reports the device's DPI.
        /// </summary>
        public static float dpi => 96f;
        public static int sleepTimeout = SleepTimeout.SystemSetting;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080, name = "display" };
        public static Vector2Int mainWindowPosition { get; private set; }
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; full = mode != FullScreenMode.Windowed;
            Debug.Log($"screen: {w} x {h} {mode}");
        }
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            mainWindowPosition = position;
            Debug.Log($"window moved to {position.x}, {position.y} on {display.name}");
            return new AsyncOperation();
        }
    }

    /// <summary>Kept in a JSON file in persistentDataPath, written on Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string File => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, object> Values()
        {
            if (values != null) return values;
            values = new Dictionary<string, object>();
            if (System.IO.File.Exists(File))
                foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(File)).Properties())
                    values[p.Name] = p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (object)(int)p.Value
                                   : p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Float ? (float)p.Value : (string)p.Value;
            return values;
        }
        /// <summary>Forgets what was read, so the next read comes from the file of the current persistentDataPath.</summary>
        public static void Reload() => values = null;
        public static int GetInt(string key, int fallback = 0) => Values().TryGetValue(key, out var v) && v is int i ? i : fallback;
        public static float GetFloat(string key, float fallback = 0) => Values().TryGetValue(key, out var v) && v is float f ? f : fallback;
        public static string GetString(string key, string fallback = "") => Values().TryGetValue(key, out var v) && v is string s ? s : fallback;
        public static void SetInt(string key, int v) => Values()[key] = v;
        public static void SetFloat(string key, float v) => Values()[key] = v;
        public static void SetString(string key, string v) => Values()[key] = v;
        public static bool HasKey(string key) => Values().ContainsKey(key);
        /// <summary>
        /// The file is written only here, whereas Unity also writes PlayerPrefs to disk when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, Newtonsoft.Json.JsonConvert.SerializeObject(Values(), Newtonsoft.Json.Formatting.Indented));
        }
    }

    public enum ColorSpace { Gamma, Linear }
    public static class QualitySettings
    {
        public static float shadowDistance = 150f;
        public static ColorSpace activeColorSpace = ColorSpace.Linear;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientSkyColor, ambientEquatorColor, ambientGroundColor;
    }

    /// <summary>Nothing is rendered, so the shot is the screen's size in the main camera's background colour.</summary>
    public static class ScreenCapture
    {
        /// <summary>
        /// The PNG is written at once during the call, whereas Unity writes it after the frame has
        /// rendered.
        /// </summary>
        public static void CaptureScreenshot(string path)
        {
            var cam = Camera.main;
            var c = cam != null ? cam.backgroundColor : Color.black;
            int w = Screen.width, h = Screen.height;
            byte B(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            var raw = new MemoryStream();
            for (var y = 0; y < h; y++) { raw.WriteByte(0); for (var x = 0; x < w; x++) { raw.WriteByte(B(c.r)); raw.WriteByte(B(c.g)); raw.WriteByte(B(c.b)); } }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            Big(ihdr, 0, w); Big(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 2;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, png.ToArray());
            Debug.Log($"screenshot {path} ({w} x {h})");
        }
        static void Big(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; Big(head, 0, data.Length);
            for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var b in head.Skip(4).Concat(data)) { crc ^= b; for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var tail = new byte[4]; Big(tail, 0, (int)~crc); s.Write(tail);
        }
    }

    public enum TouchScreenKeyboardType { Default, NumbersAndPunctuation }
    /// <summary>No on-screen keyboard on this host: isSupported is false, so src/ uses its text field.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        public string text;
        public Status status = Status.Visible;
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType type, bool autocorrection, bool multiline, bool secure, bool alert, string placeholder) =>
            new TouchScreenKeyboard { text = text };
    }
}
