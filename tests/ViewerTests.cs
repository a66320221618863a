/*
 * Drives a started Viewer against a FakeSim on loopback. Live resets the world, creates the
 * Viewer, points it at the fake simulator, answers its geometry request with the demo layout and
 * first frame, and waits until the layout and the train label both show. Each test then pushes
 * simulator messages with Send or player input through InputFeed, pumps frames with World.Until or
 * World.Run, and checks the lines the viewer sent, the GUI.Screen text, the scene objects, Screen
 * or PlayerPrefs.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using TrainArchitect;
using UnityEngine;
using Xunit;

/// <summary>The Viewer as the player starts it, against a fake simulator.</summary>
public class ViewerTests
{
    /// <summary>A started viewer, reconnected to the fake simulator, with the demo layout and its first frame.</summary>
    static Viewer Live(FakeSim sim)
    {
        World.Reset();
        var viewer = new GameObject("TrainArchitect").AddComponent<Viewer>();
        // One frame runs before the connection is made.
        World.Run(1);
        viewer.Reconnect("127.0.0.1", sim.Port);
        Assert.True(World.Until(() => sim.Got("\"what\":\"geometry\"")));
        sim.Send(World.Geometry, World.Frames[0]);
        // Waiting for both the layout root and the "A @" label means the geometry and the frame
        // have both been applied.
        Assert.True(World.Until(() => Layout(viewer) != null && GUI.Screen.Contains("A @")));
        return viewer;
    }

    /// <summary>
    /// Looks only at the viewer's direct children, so it returns null once the layout is removed,
    /// which the last test relies on.
    /// </summary>
    static Transform Layout(Viewer v) => v.transform.Cast<Transform>().FirstOrDefault(t => t.name == "Layout demo");
    static Transform Find(Viewer v, string name) =>
        v.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    static Vector2 OnScreen(Vector3 world) => Camera.main.WorldToScreenPoint(world);

    [Fact]
    public void LiveGeometryBuildsTheLayoutAsksForModelsAndFramesPlaceTheTrains()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);

        Assert.True(sim.Got("\"type\":\"Hello\""));
        Assert.True(World.Until(() => sim.Count("\"what\":\"model\"") == 3));
        Assert.Equal("connected to 127.0.0.1:" + sim.Port, viewer.Status);
        Assert.True(Find(viewer, "s3").gameObject.activeSelf);
        Assert.False(Find(viewer, "s1").gameObject.activeSelf);
        Assert.True(viewer.LayoutBounds.HasValue);
        Assert.Contains("B @", GUI.Screen);
    }

    [Fact]
    public void AClickOnTrackSelectsItButADragOrAPressOnThePanelDoesNot()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);
        // The screen point over a piece of the demo track; the test expects a click there to pick
        // e2.
        var at = OnScreen(new Vector3(1.1f, 0f, 0f));

        // A press 30 px below the point with a release on it is a drag and must not select.
        InputFeed.Move(at + new Vector2(0, 30)); InputFeed.Press(0); World.Run(1);
        InputFeed.Move(at); InputFeed.Release(0); World.Run(1);
        // A press near the top-left corner, over the panel, with a release on the track must not
        // select either.
        InputFeed.Move(new Vector2(50, Screen.height - 30)); InputFeed.Press(0); World.Run(1);
        InputFeed.Move(at); InputFeed.Release(0); World.Run(1);
        // Only this press and release at the same spot count as a click; Single below proves that
        // the two earlier gestures sent no Select.
        InputFeed.Press(0); World.Run(1); InputFeed.Release(0);
        Assert.True(World.Until(() => sim.Got("\"type\":\"Select\"")));

        Assert.Equal(new[] { "e2" }, JObject.Parse(sim.received.Single(l => l.Contains("Select")))["ids"].ToObject<string[]>());
        Assert.NotNull(Find(viewer, "selected"));
    }

    [Fact]
    public void PauseAndSpeedButtonsSendSimControl()
    {
        using var sim = new FakeSim();
        Live(sim);

        InputFeed.Button("Pause");
        // A frame runs between the two button presses.
        World.Run(1);
        InputFeed.Button("x5");
        Assert.True(World.Until(() => sim.Got("time_factor")));

        Assert.True(sim.Got("{\"type\":\"SimControl\",\"action\":{\"action\":\"pause\"}}"));
        // The factor is expected in the form 5.0, not 5.
        Assert.True(sim.Got("{\"action\":\"time_factor\",\"factor\":5.0}"));
    }

    [Fact]
    public void LayoutChangedAsksForTheGeometryAgain()
    {
        using var sim = new FakeSim();
        Live(sim);

        sim.Send("{\"type\":\"LayoutChanged\"}");

        // A second geometry request proves the LayoutChanged message triggered a new query.
        Assert.True(World.Until(() => sim.Count("\"what\":\"geometry\"") == 2));
    }

    [Fact]
    public void APhotoIsLaidOverTheViewAndAnEmptyOneClearsIt()
    {
        using var sim = new FakeSim();
        Live(sim);
        var png = System.IO.Path.Combine(Application.persistentDataPath, "photo.png");
        // The screenshot has the 1280 x 720 size that Reset gives the window, which the overlay
        // text below reports.
        ScreenCapture.CaptureScreenshot(png);

        sim.Send("{\"type\":\"Photo\",\"photo\":{\"path\":" + Newtonsoft.Json.JsonConvert.SerializeObject(png) + ",\"opacity\":0.3,\"camera\":[600,-800,900],\"target\":[600,300,0]}}");
        Assert.True(World.Until(() => GUI.Screen.Contains("image 1280x720")));
        // The opacity 0.3 from the message shows on the panel as alpha 0.30.
        Assert.Contains("alpha 0.30", GUI.Screen);
        sim.Send("{\"type\":\"Photo\"}");
        Assert.True(World.Until(() => !GUI.Screen.Contains("image")));
    }

    [Fact]
    public void SelectionWithLookAtShowsThePieceAndTurnsTheCameraToIt()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);
        // Where the point projects before the selection; (640,360) below is the centre of the 1280
        // x 720 window.
        var before = OnScreen(new Vector3(0.6f, 0f, -0.6f));

        sim.Send("{\"type\":\"Selection\",\"ids\":[\"e4\"],\"look_at\":true}");
        Assert.True(World.Until(() => Find(viewer, "selected") != null));
        // Forty more frames give the camera time to turn toward the selected piece.
        World.Run(40);

        // After the turn the point must lie nearer the screen centre than it did before.
        Assert.True((OnScreen(new Vector3(0.6f, 0f, -0.6f)) - new Vector2(640, 360)).magnitude < (before - new Vector2(640, 360)).magnitude);
    }

    [Fact]
    public void WindowMessageSizesAndMovesTheWindow()
    {
        using var sim = new FakeSim();
        Live(sim);

        sim.Send("{\"type\":\"Window\",\"x\":50,\"y\":60,\"width\":800,\"height\":600}");

        Assert.True(World.Until(() => Screen.width == 800));
        Assert.Equal(600, Screen.height);
        Assert.Equal(new Vector2Int(50, 60), Screen.mainWindowPosition);
    }

    [Fact]
    public void SensorLightsItsDisc()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);
        // The disc is found by name and its material is kept, so the test can check whether the
        // sensor message swapped it.
        var disc = Find(viewer, "sensor k1").GetComponent<Renderer>();
        var off = disc.sharedMaterial;

        // A sensor message for another interface must leave the disc unchanged for three frames;
        // the same message with no interface then lights it.
        sim.Send("{\"type\":\"Sensor\",\"address\":1,\"active\":true,\"interface\":\"other\"}");
        World.Run(3);
        Assert.Same(off, disc.sharedMaterial);
        sim.Send("{\"type\":\"Sensor\",\"address\":1,\"active\":true}");

        Assert.True(World.Until(() => disc.sharedMaterial != off));
    }

    [Fact]
    public void ThePanelKeepsTheSixNewestEvents()
    {
        using var sim = new FakeSim();
        Live(sim);

        // Seven events go in; with room for six, k1 falls off and k2 through k7 remain.
        for (var i = 1; i <= 7; i++) sim.Send("{\"type\":\"Event\",\"event\":{\"kind\":\"k" + i + "\"}}");

        Assert.True(World.Until(() => GUI.Screen.Contains("event: k7")));
        Assert.DoesNotContain("event: k1", GUI.Screen);
        Assert.Contains("event: k2", GUI.Screen);
    }

    [Fact]
    public void BadLinesUnknownTypesErrorsAndOddEventsDoNotStopTheRestOfTheBatch()
    {
        using var sim = new FakeSim();
        Live(sim);

        // One batch mixes bad JSON, an unknown type, an error and odd events; the Window message
        // comes last, so the width reaching 1024 proves the lines before it did not stop the
        // batch.
        sim.Send("not json", "{\"type\":\"Nope\"}", "{\"type\":\"Error\",\"message\":\"failed\"}",
                 "{\"type\":\"Event\",\"event\":{\"kind\":{\"Derailed\":{\"train\":\"A\"}}}}",
                 "{\"type\":\"Event\",\"event\":{\"kind\":\"CarTrigger\",\"x\":600,\"y\":0}}",
                 "{\"type\":\"Window\",\"x\":0,\"y\":0,\"width\":1024,\"height\":768}");

        Assert.True(World.Until(() => Screen.width == 1024));
        // An event kind that is an object is shown as its JSON text.
        Assert.Contains("event: {\"Derailed\":{\"train\":\"A\"}}", GUI.Screen);
        Assert.Equal(0, Engine.Exceptions);
    }

    [Fact]
    public void AfterADropTheViewerReconnectsAndAsksAgain()
    {
        using var sim = new FakeSim();
        Live(sim);
        // Waiting for all three model requests first makes 3 the starting count.
        Assert.True(World.Until(() => sim.Count("\"what\":\"model\"") == 3));

        sim.Drop();

        // After the drop every request is expected once more: a second Hello, the geometry again
        // and three more model requests.
        Assert.True(World.Until(() => sim.Count("\"type\":\"Hello\"") == 2 && sim.Count("\"what\":\"model\"") == 6));
        Assert.Equal(2, sim.Count("\"what\":\"geometry\""));
    }

    [Fact]
    public void TrainRowsAndTabFollowATrainAndCabHidesTheLabels()
    {
        using var sim = new FakeSim();
        Live(sim);

        // The first C leaves the labels visible; after a train row is chosen and Tab moves on to
        // B, a second C hides them and O shows them again.
        InputFeed.Key(KeyCode.C);
        World.Run(2);
        Assert.Contains("A @", GUI.Screen);
        InputFeed.Button("A ");
        World.Run(2);
        Assert.Contains("> A", GUI.Screen);
        InputFeed.Key(KeyCode.Tab);
        World.Run(2);
        Assert.Contains("> B", GUI.Screen);
        InputFeed.Key(KeyCode.C);
        World.Run(2);
        Assert.DoesNotContain("A @", GUI.Screen);
        InputFeed.Key(KeyCode.O);
        World.Run(2);
        Assert.Contains("A @", GUI.Screen);
    }

    [Fact]
    public void OccupiedAndXRayToggleFromKeysAndPanelAndTheChoiceIsStored()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);

        InputFeed.Key(KeyCode.H);
        InputFeed.Key(KeyCode.X);
        World.Run(2);
        Assert.False(Find(viewer, "s3").gameObject.activeSelf);
        Assert.Contains("[ ] Occupied sections", GUI.Screen);
        Assert.Contains("[x] X-ray", GUI.Screen);
        // Reloading the preferences proves the off setting was written to storage, not just held
        // in memory.
        PlayerPrefs.Reload();
        Assert.Equal(0, PlayerPrefs.GetInt("view.occupied", 1));
        InputFeed.Button("Occupied sections");
        World.Run(2);
        Assert.Equal(1, PlayerPrefs.GetInt("view.occupied", 0));

        // A rebuild under X-ray hides the new layout's tunnels as it comes.
        sim.Send(World.Geometry.Replace("{\"id\":\"e2\",", "{\"id\":\"e2\",\"tunnel\":true,"));
        // The geometry is sent while X-ray is still on.
        Assert.True(World.Until(() => Find(viewer, "Tunnels") != null));
        Assert.False(Find(viewer, "Tunnels").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void ResolutionButtonStepsToTheNextSizeAndF11GoesFullScreen()
    {
        using var sim = new FakeSim();
        Live(sim);

        // From native the button steps to 1920 x 1080 and stores the choice in the form width x
        // height.
        InputFeed.Button("Resolution: native");
        World.Run(2);
        Assert.Equal(1920, Screen.width);
        Assert.Contains("Resolution: 1920 x 1080", GUI.Screen);
        Assert.Equal("1920x1080", PlayerPrefs.GetString("view.resolution"));
        InputFeed.Key(KeyCode.F11);
        World.Run(1);
        Assert.True(Screen.fullScreen);
    }

    [Fact]
    public void ShowHidesThePanelAndNSwitchesTheTimeOfDay()
    {
        using var sim = new FakeSim();
        Live(sim);
        // The time of day is saved here so the N key's change can be detected.
        var day = DayLight.now;

        InputFeed.Key(KeyCode.S);
        InputFeed.Key(KeyCode.N);
        World.Run(2);
        Assert.DoesNotContain("Trainroom Architect 3D", GUI.Screen);
        Assert.NotEqual(day, DayLight.now);
        InputFeed.Key(KeyCode.S);
        World.Run(2);
        Assert.Contains("Trainroom Architect 3D", GUI.Screen);
    }

    [Fact]
    public void RightDragTurnsAndTheWheelZoomsTheCamera()
    {
        using var sim = new FakeSim();
        Live(sim);
        // Twenty frames let the camera settle, so the start position is stable.
        World.Run(20);
        var cam = Camera.main.transform;
        var start = cam.position;

        // Mouse button 1 is held while the pointer moves 100 px to the right.
        InputFeed.Move(new Vector2(600, 300)); InputFeed.Press(1); World.Run(1);
        InputFeed.Move(new Vector2(700, 300)); World.Run(1);
        InputFeed.Release(1); World.Run(20);
        var turned = cam.position;
        InputFeed.Scroll(3f); World.Run(1);
        // The scroll is set back to zero so the wheel acts for one frame only.
        InputFeed.Scroll(0f); World.Run(20);

        Assert.NotEqual(start, turned);
        Assert.NotEqual(turned, cam.position);
    }

    [Fact]
    public void WithNoSimulatorTheBundledDemoPlays()
    {
        World.Reset();
        var viewer = new GameObject("TrainArchitect").AddComponent<Viewer>();
        World.Run(1);
        int closed;
        // The port was just freed when its FakeSim was disposed, so nothing is listening on it.
        using (var gone = new FakeSim()) closed = gone.Port;
        viewer.Reconnect("127.0.0.1", closed);

        Assert.True(World.Until(() => viewer.Demo));
        Assert.Null(viewer.Playing);
        Assert.StartsWith("no simulator: playing the recorded demo", viewer.Status);
        // The demo's clock reaching 1.0 s shows its recorded frames are playing; the Pause button
        // is not offered in the demo.
        Assert.True(World.Until(() => GUI.Screen.Contains("t = 1.0 s") && GUI.Screen.Contains("A @")));
        Assert.DoesNotContain("[Pause]", GUI.Screen);
    }

    [Fact]
    public void EmptyGeometryReplacesTheLayoutWithAnEmptyOne()
    {
        using var sim = new FakeSim();
        var viewer = Live(sim);

        // An empty data object is followed by a frame, so the frame must also be handled without a
        // layout present.
        sim.Send("{\"type\":\"QueryResult\",\"what\":\"geometry\",\"data\":{}}", World.Frames[1]);

        Assert.True(World.Until(() => Layout(viewer) == null));
        Assert.Equal(0, Engine.Exceptions);
    }
}
