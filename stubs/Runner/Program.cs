// Stand-in for the Unity player: loads the TrainArchitect assembly, runs its [RuntimeInitializeOnLoadMethod]
// methods around the (unwritten) scene, then runs frames at 30 a second until the app quits. The command
// line passes through to the code (Environment.GetCommandLineArgs). --ar builds the AR scene's objects
// (session, origin with plane, raycast and occlusion managers, AR camera) and an ArStage instead of the
// Viewer; -screen-width and -screen-height size the screen. Lines typed on stdin are the devices:
//   key S | hold LeftShift | release LeftShift | click x y | drag button x1 y1 x2 y2 | scroll d
//   button <label> | type <text> | touch x1 y1 x2 y2 | touch | wait <seconds> | pause | resume | screen | quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

public static class Runner
{
    static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
    static readonly Queue<Action> steps = new Queue<Action>();
    static float waitUntil;

    static int Main(string[] args)
    {
        int Option(string name, int fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var v) ? v : fallback; }
        var ar = args.Contains("--ar");
        Application.isEditor = ar;
        Screen.SetResolution(Option("-screen-width", 1280), Option("-screen-height", 720), FullScreenMode.Windowed);

        var code = Assembly.Load("TrainArchitect");
        var init = code.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null).ToList();
        foreach (var (m, _) in init.Where(x => x.a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad)) m.Invoke(null, null);
        if (ar) ArScene(code);
        foreach (var (m, _) in init.Where(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) m.Invoke(null, null);

        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        var last = 0.0;
        while (!Engine.QuitRequested)
        {
            if (steps.Count == 0 && Time.time >= waitUntil && typed.TryDequeue(out var command)) Plan(command.Trim());
            if (steps.Count > 0) steps.Dequeue()();
            var now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)Math.Max(now - last, 1e-4));
            last = now;
            var sleep = 1.0 / 30 - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }
        Console.WriteLine(GUI.Screen);
        return 0;
    }

    /// <summary>The AR scene's objects, as the scene file would hold them.</summary>
    public static void ArScene(Assembly code)
    {
        new GameObject("AR Session").AddComponent<ARSession>();
        var origin = new GameObject("XR Origin");
        origin.SetActive(false);
        origin.AddComponent<ARPlaneManager>();
        origin.AddComponent<AROcclusionManager>();
        var raycasts = origin.AddComponent<ARRaycastManager>();
        var cam = new GameObject("AR Camera") { tag = "MainCamera" };
        cam.transform.SetParent(origin.transform, false);
        // Held at eye level 1.2 m back from the origin, looking down at the floor in front.
        cam.transform.localPosition = new Vector3(0f, 1.4f, -1.2f);
        cam.transform.localRotation = Quaternion.Euler(40f, 0f, 0f);
        cam.AddComponent<Camera>();
        cam.AddComponent<ARCameraBackground>();
        var type = code.GetType("TrainArchitect.ArStage");
        var stage = new GameObject("AR Stage").AddComponent(type);
        type.GetField("arRoot").SetValue(stage, origin);
        type.GetField("raycasts").SetValue(stage, raycasts);
    }

    static Vector2 At(string[] w, int i) => new Vector2(F(w[i]), F(w[i + 1]));
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Turns a typed line into the frames it takes.</summary>
    static void Plan(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        var rest = line.Substring(w[0].Length).Trim();
        try
        {
            switch (w[0])
            {
                case "key": steps.Enqueue(() => InputFeed.Key(Enum.Parse<KeyCode>(w[1]))); break;
                case "hold": steps.Enqueue(() => InputFeed.Hold(Enum.Parse<KeyCode>(w[1]), true)); break;
                case "release": steps.Enqueue(() => InputFeed.Hold(Enum.Parse<KeyCode>(w[1]), false)); break;
                case "click":
                    steps.Enqueue(() => { InputFeed.Move(At(w, 1)); InputFeed.Press(0); });
                    steps.Enqueue(() => InputFeed.Release(0));
                    break;
                case "drag":
                {
                    var b = int.Parse(w[1]); Vector2 from = At(w, 2), to = At(w, 4);
                    steps.Enqueue(() => InputFeed.Move(from));
                    steps.Enqueue(() => InputFeed.Press(b));
                    for (var i = 1; i <= 10; i++) { var p = from + (to - from) * (i / 10f); steps.Enqueue(() => InputFeed.Move(p)); }
                    steps.Enqueue(() => InputFeed.Release(b));
                    break;
                }
                case "scroll": steps.Enqueue(() => InputFeed.Scroll(F(w[1]))); break;
                case "button": steps.Enqueue(() => InputFeed.Button(rest)); break;
                case "type": steps.Enqueue(() => InputFeed.Type(rest)); break;
                case "touch": steps.Enqueue(() => InputFeed.Touches(Enumerable.Range(0, (w.Length - 1) / 2).Select(i => At(w, 1 + 2 * i)).ToArray())); break;
                case "wait": waitUntil = Time.time + F(w[1]); break;
                case "pause": steps.Enqueue(() => Engine.Pause(true)); break;
                case "resume": steps.Enqueue(() => Engine.Pause(false)); break;
                case "screen": steps.Enqueue(() => Console.WriteLine("---- screen ----\n" + GUI.Screen)); break;
                case "quit": steps.Enqueue(Application.Quit); break;
                default: Console.WriteLine("runner: unknown command " + w[0]); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine("runner: cannot read \"" + line + "\": " + e.Message);
        }
    }
}
