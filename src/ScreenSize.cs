/*
 * Holds the chosen window size, cycles it through a fixed list and applies it through
 * Screen.SetResolution; a size of (0, 0) means native. Load restores it from PlayerPrefs or the
 * command line, and Next advances it and stores it. Show also calls Apply with the full-screen
 * flag it wants.
 */
using System;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace TrainArchitect
{
    public static class ScreenSize
    {
        // (0, 0) is native: in full screen, the display's own resolution.
        static readonly Vector2Int[] Choices =
        {
            new Vector2Int(0, 0), new Vector2Int(1920, 1080), new Vector2Int(1600, 900),
            new Vector2Int(1280, 800), new Vector2Int(1280, 720),
            new Vector2Int(1024, 768), new Vector2Int(800, 600),
        };
        static Vector2Int size;

        public static string Label
        {
            get { return size.x > 0 ? size.x + " x " + size.y : "native"; }
        }

        // The last choice, overridden by the command line; the Editor renders at its own size.
        public static void Load(string[] args)
        {
            size = Parse(PlayerPrefs.GetString("view.resolution", ""));
            int i = Array.IndexOf(args, "--resolution");
            // Example: --resolution 1280x720. An unreadable value gives native.
            if (i >= 0 && i + 1 < args.Length) size = Parse(args[i + 1]);
            // A native size at start leaves the window as it launched.
            if (size.x > 0) Apply(Screen.fullScreen);
        }

        public static void Next()
        {
            // A size not in the list, such as one from the command line, gives -1 here and wraps
            // to native. 1280 x 720 at index 4 moves to 1024 x 768.
            int at = Array.IndexOf(Choices, size);
            size = Choices[(at + 1) % Choices.Length];
            PlayerPrefs.SetString("view.resolution", size.x <= 0 ? "" : size.x + "x" + size.y);
            PlayerPrefs.Save();
            Apply(Screen.fullScreen);
        }

        // At native size, full screen takes the display's resolution and windowed just
        // leaves full screen.
        public static void Apply(bool full)
        {
            if (Application.isEditor) return;
            int w = size.x, h = size.y;
            if (w <= 0)
            {
                if (!full) { Screen.fullScreen = false; return; }
                var d = Screen.mainWindowDisplayInfo;
                w = d.width; h = d.height;
            }
            Screen.SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        static Vector2Int Parse(string s)
        {
            var p = s.ToLowerInvariant().Split('x');
            // Case-insensitive, so "1600X900" parses. Anything else, or a side that is not
            // positive, gives zero, which means native.
            return p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) && w > 0 && h > 0
                ? new Vector2Int(w, h) : Vector2Int.zero;
        }
    }
}
