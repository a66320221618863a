// Stand-in for the train-layout simulator server, written from the viewer's side of the protocol: one JSON
// message a line over TCP (--port, 7250). It answers Query geometry with a QueryResult carrying its geometry file
// (a QueryResult line, as the demo's), Query model with the .glb of a model it was given (--model maker part_no
// file.glb, base64, with the animation and lamps of a file.json beside it), Select with a Selection of the same
// ids, and anything else unknown with an Error. It plays the frames file (one Frame line each) at 10 Hz times the
// last SimControl time_factor; on pause it holds the frame and its time, marked not running, until play. It sends
// LayoutChanged when the geometry file is written to, and each line typed on its stdin to every viewer as it is
// (Photo, Window, Sensor, Event ... as the real server would send them). It simulates nothing: the frames are a recording.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Sim
{
    static string geometryPath = "src/StreamingAssets/demo-geometry.json";
    static string[] frames;
    static readonly Dictionary<string, string> models = new Dictionary<string, string>();
    static readonly List<StreamWriter> clients = new List<StreamWriter>();
    static bool running = true;
    static double factor = 1, simMs;

    static int Main(string[] args)
    {
        var port = 7250;
        var framesPath = "src/StreamingAssets/demo-frames.jsonl";
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--geometry") geometryPath = args[i + 1];
            if (args[i] == "--frames") framesPath = args[i + 1];
            if (args[i] == "--model" && i + 3 < args.Length) models[Key(args[i + 1], args[i + 2])] = args[i + 3];
        }
        frames = File.ReadAllLines(framesPath).Where(l => l.Trim().Length > 0).ToArray();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"sim: listening on {IPAddress.Loopback}:{port}, {frames.Length} frames, {models.Count} models");
        new Thread(Play) { IsBackground = true }.Start();
        new Thread(() => { string typed; while ((typed = Console.ReadLine()) != null) if (typed.Trim().Length > 0) Send(typed); }) { IsBackground = true }.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static string Key(string maker, string partNo) => (maker ?? "").ToLowerInvariant() + ":" + partNo;

    /// <summary>Reads one client's lines and answers each of them.</summary>
    static void Serve(TcpClient client)
    {
        Console.WriteLine("sim: client " + client.Client.RemoteEndPoint);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        lock (clients) clients.Add(writer);
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var answer = Answer(line);
                if (answer != null) lock (clients) writer.WriteLine(answer.ToString(Formatting.None));
            }
        }
        catch (IOException) { }
        lock (clients) clients.Remove(writer);
        client.Close();
        Console.WriteLine("sim: client gone");
    }

    /// <summary>The answer to one message, or null when it needs none.</summary>
    static JObject Answer(string line)
    {
        JObject msg;
        try { msg = JObject.Parse(line); }
        catch (JsonException e) { return Error("bad line: " + e.Message); }
        Console.WriteLine("sim: <- " + line);
        var type = (string)msg["type"];
        switch (type)
        {
            case "Hello":
                return null;
            case "Query" when (string)msg["what"] == "geometry":
                return new JObject { ["type"] = "QueryResult", ["what"] = "geometry",
                    ["data"] = JObject.Parse(File.ReadAllText(geometryPath))["data"] };
            case "Query" when (string)msg["what"] == "model":
            {
                string maker = (string)msg["args"]?["maker"], partNo = (string)msg["args"]?["part_no"];
                var data = new JObject { ["maker"] = maker, ["part_no"] = partNo };
                if (!models.TryGetValue(Key(maker, partNo), out var glb))
                    data["error"] = "no model for " + maker + " " + partNo;
                else
                {
                    data["glb"] = Convert.ToBase64String(File.ReadAllBytes(glb));
                    var side = Path.ChangeExtension(glb, ".json");
                    if (File.Exists(side)) data.Merge(JObject.Parse(File.ReadAllText(side)));
                }
                return new JObject { ["type"] = "QueryResult", ["what"] = "model", ["data"] = data };
            }
            case "Query":
                return Error("unknown query " + (string)msg["what"]);
            case "Select":
                return new JObject { ["type"] = "Selection", ["ids"] = msg["ids"] ?? new JArray(),
                    ["look_at"] = msg["look_at"] ?? false };
            case "SimControl":
            {
                var action = msg["action"];
                switch ((string)action?["action"])
                {
                    case "pause": running = false; return null;
                    case "play": running = true; return null;
                    case "time_factor" when (double?)action["factor"] > 0: factor = (double)action["factor"]; return null;
                    default: return Error("unknown action " + action?.ToString(Formatting.None));
                }
            }
            default:
                return Error("unknown message type " + type);
        }
    }

    static JObject Error(string message) => new JObject { ["type"] = "Error", ["message"] = message };

    /// <summary>The frame due at the simulated time, stamped with that time and the running state.</summary>
    static JObject Current()
    {
        var f = JObject.Parse(frames[(int)(simMs / 100) % frames.Length]);
        f["sim_time_ms"] = (long)simMs;
        f["running"] = running;
        f["time_factor"] = factor;
        return f;
    }

    static void Send(JObject message) => Send(message.ToString(Formatting.None));

    static void Send(string line)
    {
        lock (clients)
            foreach (var c in clients.ToList())
                try { c.WriteLine(line); }
                catch (IOException) { clients.Remove(c); }
    }

    /// <summary>Every tenth of a second: the current frame, its time held while paused, and LayoutChanged when the
    /// geometry file changed.</summary>
    static void Play()
    {
        var written = File.GetLastWriteTimeUtc(geometryPath);
        while (true)
        {
            Thread.Sleep(100);
            var now = File.GetLastWriteTimeUtc(geometryPath);
            if (now != written)
            {
                written = now;
                Console.WriteLine("sim: geometry changed");
                Send(new JObject { ["type"] = "LayoutChanged" });
            }
            if (running) simMs += 100 * factor;
            Send(Current());
        }
    }
}
