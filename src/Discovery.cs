using System.Collections.Generic;
#if UNITY_IOS && !UNITY_EDITOR
using System.Runtime.InteropServices;
#endif

namespace TrainArchitect
{
    public static class Discovery
    {
        public struct Found
        {
            public string name, host, layout;
            public int port;
        }

#if UNITY_IOS && !UNITY_EDITOR
        [DllImport("__Internal")] static extern void ta_discovery_start();
        [DllImport("__Internal")] static extern string ta_discovery_list();
#else
        static void ta_discovery_start() { }
        static string ta_discovery_list() { return ""; }
#endif

        public static void Start() { ta_discovery_start(); }

        public static List<Found> List()
        {
            var result = new List<Found>();
            foreach (var line in ta_discovery_list().Split('\n'))
            {
                var parts = line.Split('\t');
                if (parts.Length < 4) continue;
                // a line with a port that is not a number is not a layout
                if (!int.TryParse(parts[2], out int port)) continue;
                result.Add(new Found { name = parts[0], host = parts[1], port = port, layout = parts[3] });
            }
            return result;
        }
    }
}
