// Test helpers: a fake simulator on a free loopback port that records what the viewer sends and sends what a test
// gives it, and a clean world whose frames run until a condition holds.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public sealed class FakeSim : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
    TcpClient client;
    StreamWriter writer;
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public FakeSim()
    {
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    lock (received) { client = c; writer = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" }; }
                    new Thread(() =>
                    {
                        try { var r = new StreamReader(c.GetStream()); string l; while ((l = r.ReadLine()) != null) received.Enqueue(l); }
                        catch (IOException) { } catch (ObjectDisposedException) { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { } catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    public void Send(params string[] lines) { lock (received) foreach (var l in lines) writer.WriteLine(l); }
    public bool Got(string part) => received.Any(l => l.Contains(part));
    public int Count(string part) => received.Count(l => l.Contains(part));
    /// <summary>Closes the viewer's connection; the listener stays for its retry.</summary>
    public void Drop() { lock (received) client?.Close(); }
    public void Dispose() { listener.Stop(); Drop(); }
}

public static class World
{
    public static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
    public static string Geometry => File.ReadAllText(Path.Combine(Assets, "demo-geometry.json"));
    public static string[] Frames => File.ReadAllLines(Path.Combine(Assets, "demo-frames.jsonl"));

    /// <summary>No objects, time zero, empty settings in a fresh data folder, a 1280 x 720 window.</summary>
    public static void Reset()
    {
        Engine.Reset();
        Application.isEditor = false;
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ta-tests", Guid.NewGuid().ToString("N"));
        PlayerPrefs.Reload();
        Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
    }

    /// <summary>Runs frames of 50 ms until the condition holds, for at most 10 s of wall time.</summary>
    public static bool Until(Func<bool> done, float seconds = 10f)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Engine.Frame(0.05f);
            Thread.Sleep(2);
        }
        return true;
    }

    public static void Run(int frames) { for (var i = 0; i < frames; i++) { Engine.Frame(0.05f); Thread.Sleep(2); } }
}
