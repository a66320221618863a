using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TrainArchitect;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using Xunit;

/// <summary>The AR scene's ArStage on the AR stand-ins, saved layouts, and the player run with its command line.</summary>
public class ArStageTests
{
    /// <summary>The AR scene as the player builds it, running until the layout is placed.</summary>
    static void Scene()
    {
        World.Reset();
        Application.isEditor = true;
        Runner.ArScene(typeof(ArStage).Assembly);
        Assert.True(World.Until(() => GameObject.Find("Layout anchor") != null));
    }

    static Transform Stage => GameObject.Find("Layout stage").transform;

    [Fact]
    public void TheLayoutIsPlacedOnTheFloorMovedPutDownAgainAndPinchedSmaller()
    {
        Scene();
        var first = GameObject.Find("Layout anchor");
        Assert.NotNull(first.GetComponent<ARAnchor>());

        InputFeed.Button("Move");
        World.Run(2);
        Assert.Contains("[Place here]", GUI.Screen);
        InputFeed.Button("Place here");
        World.Run(2);
        Assert.True(first == null);
        InputFeed.Button("Settings"); World.Run(1);
        InputFeed.Button("1:4"); World.Run(1);
        InputFeed.Button("Close"); World.Run(1);
        InputFeed.Touches(new Vector2(500, 300), new Vector2(700, 300)); World.Run(1);
        InputFeed.Touches(new Vector2(450, 300), new Vector2(750, 300)); World.Run(1);
        InputFeed.Touches(); World.Run(1);

        // The pinch widens the touches from 200 to 300 pixels apart, a factor of 1.5, and 0.375 is
        // 1.5 times 0.25, the 1:4 size.
        Assert.Equal(0.375f, Stage.localScale.x, 3);
        Assert.Equal(0.375f, PlayerPrefs.GetFloat("ar.size"), 3);
        Assert.Contains("[Move]", GUI.Screen);
    }

    [Fact]
    public void ALiveLayoutIsRecordedOnTheDeviceAndPlayedBackWhenTheSimulatorIsGone()
    {
        Scene();
        var sim = new FakeSim();
        Assert.True(World.Until(() => !GUI.Screen.Contains("Connecting to")));
        // The menu offers whichever of the two buttons is on screen.
        InputFeed.Button(GUI.Screen.Contains("Live") ? "Live" : "Demo"); World.Run(1);
        InputFeed.Type("127.0.0.1:" + sim.Port); World.Run(1);
        InputFeed.Button("Connect");
        Assert.True(World.Until(() => sim.Got("\"what\":\"geometry\"")));
        var glb = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(World.Assets, "demo-house.glb")));
        var model = "{\"type\":\"QueryResult\",\"what\":\"model\",\"data\":{\"maker\":\"demo\",\"part_no\":\"house\",\"glb\":\"" + glb + "\"}}";
        sim.Send(World.Geometry, model, World.Frames[0]);
        Assert.True(World.Until(() => GUI.Screen.Contains("Live · 127.0.0.1")));
        World.Run(2);
        sim.Send(World.Frames[1]);
        World.Run(5);

        Engine.Pause(true);
        Assert.True(SavedLayouts.Has("demo"));
        Assert.True(SavedLayouts.Load("demo", out var geometry, out var models, out var frames));
        Assert.Equal(World.Geometry.Trim(), geometry.Trim());
        Assert.Equal(new[] { model }, models);
        Assert.Equal(2, frames.Length);
        Assert.Equal("127.0.0.1", PlayerPrefs.GetString("ar.host"));

        sim.Dispose();
        Assert.True(World.Until(() => GUI.Screen.Contains("Saved · demo")));
        Assert.Empty(Discovery.List());
    }

    [Fact]
    public void SavedLayoutsKeepALongerRecordingOnDiskAndNameFoldersSafely()
    {
        World.Reset();
        var g = Newtonsoft.Json.Linq.JObject.Parse(World.Geometry)["data"].ToObject<Geometry>();
        var first = new SavedLayouts();
        first.Geometry(g, World.Geometry);
        foreach (var f in World.Frames.Take(3)) first.Frame(f);
        first.Flush();
        var second = new SavedLayouts();
        second.Geometry(g, World.Geometry);
        second.Frame(World.Frames[5]);
        second.Flush();

        Assert.True(SavedLayouts.Load("demo", out _, out _, out var frames));
        // The second recording's single frame does not replace the three frames already saved for
        // the same layout.
        Assert.Equal(World.Frames.Take(3), frames);
        // Spaces are trimmed and slash and colon become underscores; a blank name falls back to
        // "layout".
        Assert.Equal("a_b_c", SavedLayouts.Folder(" a/b:c "));
        Assert.Equal("layout", SavedLayouts.Folder("  "));
        Assert.False(SavedLayouts.Has("other"));
        Assert.Equal("demo", SavedLayouts.List().Single().name);

        // A write that fails, here on a file standing where the folder goes, is made by the next.
        g.name = "blocked";
        File.WriteAllText(Path.Combine(SavedLayouts.Dir, "blocked"), "");
        var third = new SavedLayouts();
        third.Geometry(g, World.Geometry);
        third.Frame(World.Frames[0]);
        third.Flush();
        File.Delete(Path.Combine(SavedLayouts.Dir, "blocked"));
        third.Flush();
        Assert.True(SavedLayouts.Load("blocked", out _, out _, out frames));
        Assert.Single(frames);
    }

    [Fact]
    public async System.Threading.Tasks.Task ThePlayerTakesTheShotAtNightInTheGivenSizeAndQuits()
    {
        var shot = Path.Combine(Path.GetTempPath(), "ta-tests", Guid.NewGuid().ToString("N"), "shot.png");
        int closed;
        // The port of a simulator that is already disposed, so nothing listens there and the
        // player falls back to the recorded demo.
        using (var gone = new FakeSim()) closed = gone.Port;
        var run = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Runner.dll") +
            " --shot " + shot + " 4 --shot-view 0.5,0,2,30,0 --night --resolution 640x480 --port " + closed)
            { RedirectStandardOutput = true, RedirectStandardInput = true };
        // Points the XDG data folder at the shot's fresh temporary folder, away from the user's
        // own.
        run.Environment["XDG_DATA_HOME"] = Path.GetDirectoryName(shot);
        using var player = Process.Start(run);
        // Reading output before waiting keeps a full pipe from stalling the player.
        var output = player.StandardOutput.ReadToEndAsync();

        Assert.True(player.WaitForExit(30000));
        var text = await output;
        Assert.Contains("playing the recorded demo", text);
        var png = File.ReadAllBytes(shot);
        // PNG width and height are big-endian at bytes 16–19 and 20–23; the low two bytes suffice
        // below 65536.
        Assert.Equal(640, png[18] << 8 | png[19]);
        Assert.Equal(480, png[22] << 8 | png[23]);
        var idat = png.AsSpan().IndexOf("IDAT"u8);
        using var pixels = new System.IO.Compression.ZLibStream(new MemoryStream(png, idat + 4, png.Length - idat - 4), System.IO.Compression.CompressionMode.Decompress);
        var row = new byte[4];
        // The first decompressed byte is the row's filter type, so row[1] is the red of the
        // top-left pixel, the sky.
        pixels.ReadExactly(row);
        Assert.True(row[1] < 30, "a night sky, not the day's grey");
        Assert.Contains("quit", text);
    }
}
