/*
 * Checks the track and train views on their own, with no connection. Newtonsoft.Json parses the
 * geometry and frames, TrackBuilder builds them and applies frames, and TrainViews places the
 * vehicles. Results are read back from their public dictionaries and GameObjects, and the last
 * test also feeds a vehicle model through BuildingViews.
 */
using System.Linq;
using Newtonsoft.Json;
using TrainArchitect;
using UnityEngine;
using Xunit;

public class LayoutTests
{
    /// <summary>
    /// Two edges of 2000 mm, the second turning off the far end of the first, and one section lying
    /// along the first.
    /// </summary>
    const string Loop = @"{ ""name"": ""loop"", ""edges"": [
        { ""id"": ""e1"", ""length_mm"": 2000, ""points"": [[0,0,0],[1000,0,0],[2000,0,0]] },
        { ""id"": ""e2"", ""length_mm"": 2000, ""points"": [[2000,0,0],[2000,1000,0],[2000,2000,0]] } ],
      ""sections"": [ { ""id"": ""s1"", ""parts"": [[[0,0,0],[2000,0,0]]] } ] }";

    [Fact]
    public void GeometryBuildsTrackWithEdgesAndSections()
    {
        var g = JsonConvert.DeserializeObject<Geometry>(Loop);
        var track = new TrackBuilder();
        GameObject root = track.Build(g, null);

        Assert.Equal("Layout loop", root.name);
        // The expected centres are each edge's middle point scaled from mm to metres, with sim y
        // turned into negative Unity z, so e2's (2000,1000,0) becomes (2,0,-1).
        Assert.Equal(new Vector3(1f, 0f, 0f), track.EdgeCentre("e1"));
        Assert.Equal(new Vector3(2f, 0f, -1f), track.EdgeCentre("e2"));
        Assert.True(track.sections.ContainsKey("s1"));
        Assert.Null(track.EdgeCentre("nope"));
    }

    [Fact]
    public void ShippedDemoBuildsAndItsFramesShowTheTrains()
    {
        var dir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "StreamingAssets");
        var result = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "demo-geometry.json")));
        var track = new TrackBuilder();
        // The shipped geometry file holds a whole QueryResult message, so the layout sits under
        // its data key.
        track.Build(result["data"].ToObject<Geometry>(), null);
        var frame = JsonConvert.DeserializeObject<Frame>(System.IO.File.ReadAllLines(System.IO.Path.Combine(dir, "demo-frames.jsonl"))[0]);
        track.ApplyFrame(frame);
        var trains = new TrainViews(null);
        trains.ApplyFrame(frame);

        Assert.Equal("QueryResult", (string)result["type"]);
        Assert.True(track.sections["s3"].activeSelf);
        Assert.False(track.sections["s1"].activeSelf);
        Assert.Equal(3, trains.vehicles.Count);
        Assert.True(track.turnouts.ContainsKey("t1"));
    }

    [Fact]
    public void AVehicleModelKeepsTheBoxesHiddenWhenTheVehicleGainsAJoint()
    {
        World.Reset();
        // The model request callback does nothing, so the model arrives only through the
        // ModelArrived call below.
        var loader = new BuildingViews((maker, partNo) => { });
        var trains = new TrainViews(null) { loader = loader };
        trains.models["B1"] = new VehicleModelGeom { id = "B1", maker = "demo", part_no = "house", length_mm = 120 };
        trains.ApplyFrame(JsonConvert.DeserializeObject<Frame>(World.Frames[0]));
        var glb = System.Convert.ToBase64String(System.IO.File.ReadAllBytes(System.IO.Path.Combine(World.Assets, "demo-house.glb")));
        loader.ModelArrived(Newtonsoft.Json.Linq.JObject.Parse("{\"maker\":\"demo\",\"part_no\":\"house\",\"glb\":\"" + glb + "\"}"));
        // The same frame is applied again with a joint added after the front point (870,-80,0),
        // and the placeholder boxes must stay hidden.
        trains.ApplyFrame(JsonConvert.DeserializeObject<Frame>(World.Frames[0].Replace("\"front\":[870,-80,0]", "\"front\":[870,-80,0],\"joints\":[[810,-80,0]]")));

        var boxes = trains.vehicles["B1"].go.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("B1 body")).ToList();
        Assert.Equal(2, boxes.Count);
        Assert.All(boxes, b => Assert.False(b.gameObject.activeSelf));
    }
}
