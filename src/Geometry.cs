/*
 * Plain data classes for the layout's static geometry and for each step of the simulation, with
 * public fields in snake_case, a shape that Newtonsoft.Json fills by matching member names.
 * Geometry holds what stays fixed: track edges, sections, blocks, turnouts, scenery, roads,
 * terrain and vehicle models. Frame holds what changes each step: trains and their vehicles,
 * turnout and signal states, turntables, cable cars and road cars. Positions are in plan
 * millimetres unless marked otherwise, and Coords.ToUnity converts them to Unity metres.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TrainArchitect
{
    /// <summary>
    /// List fields with an initialiser stay empty when the data leaves them out. Fields without
    /// one, such as guide_tapes, cable_cars, magnets, ir_beacons, trees, catenary and terrain, stay
    /// null in that case, so they need a check before use.
    /// </summary>
    public class Geometry
    {
        public string name;
        public Bounds3 bounds;
        public double scale;
        public List<EdgeGeom> edges = new List<EdgeGeom>();
        public List<SectionGeom> sections = new List<SectionGeom>();
        public List<BlockGeom> blocks = new List<BlockGeom>();
        public List<TurnoutGeom> turnouts = new List<TurnoutGeom>();
        public List<TrackEndGeom> ends = new List<TrackEndGeom>();
        public List<SensorGeom> sensors = new List<SensorGeom>();
        public List<TableGeom> tables = new List<TableGeom>();
        public List<BoardGeom> boards = new List<BoardGeom>();
        public List<WallGeom> walls = new List<WallGeom>();
        public List<PortalGeom> portals = new List<PortalGeom>();
        /// <summary>The measured guide dots on the street, plan coordinates.</summary>
        public List<TapeGeom> guide_tapes;
        public List<PierGeom> piers = new List<PierGeom>();
        public List<WaterGeom> waters = new List<WaterGeom>();
        public List<FallGeom> falls = new List<FallGeom>();
        public List<BuildingGeom> buildings = new List<BuildingGeom>();
        public List<SignalGeom> signals = new List<SignalGeom>();
        public List<SupportGeom> supports = new List<SupportGeom>();
        public double[][] trees;        // base centres in millimetres
        public List<string> tree_kinds = new List<string>();
        public List<RoadGeom> roads = new List<RoadGeom>();
        public List<SquareGeom> squares = new List<SquareGeom>();
        public List<CoverGeom> covers = new List<CoverGeom>();
        /// <summary>
        /// FrameGeom is mesh data made of points and triangle indices, not the per-step Frame
        /// declared further down.
        /// </summary>
        public List<FrameGeom> frames = new List<FrameGeom>();
        public double[][] poles;
        public CatenaryGeom catenary;
        public List<CableGeom> cable_cars;
        public List<VehicleModelGeom> vehicles = new List<VehicleModelGeom>();
        public List<MagnetGeom> magnets;
        public List<BeaconGeom> ir_beacons;
        /// <summary>Whether the layout ships guide dots of its own.</summary>
        public bool guide_painted;
        public double[] tunnel_mm;
        public BallastGeom ballast;
        public float bridge_deck_mm;
        public TerrainGeom terrain;
        public bool water_moves;
    }

    public class MagnetGeom
    {
        public string id;
        public string code;
        public string pole;
        public double[] pos;
    }

    public class BeaconGeom
    {
        public string id;
        public string module;
        public double[] pos;
        public double aim;
        public double range_mm;
        public double short_range_mm;
        public double cone_deg;
    }

    /// <summary>
    /// Its maker and part_no have the same form as the two arguments that ClientMessages.QueryModel
    /// takes.
    /// </summary>
    public class VehicleModelGeom
    {
        public string id;
        public string maker;
        public string part_no;
        public double length_mm;
    }

    public class BallastGeom
    {
        /// <summary>
        /// None of the colour tables has an initialiser, so each is null when absent. Every colour
        /// is a bare double array whose channel count and range are set by the data.
        /// </summary>
        public Dictionary<string, double[]> colours;
        public double sleeper_pitch_mm;
        public double sleeper_width_mm;
        public double sleeper_height_mm;
        public Dictionary<string, double[]> sleeper_colours;
        public double own_sleeper_mm;
        /// <summary>
        /// Each entry splits a rail's colour into side and head, the same split as the per-edge
        /// rail_side_rgb and rail_head_rgb fields.
        /// </summary>
        public Dictionary<string, RailColours> rail_colours;
    }

    public class RailColours
    {
        public double[] side;
        public double[] head;
    }

    public class SupportGeom
    {
        public string maker;
        public string part_no;
        public string style;
        public double[][] points;
    }

    public class SignalGeom
    {
        public string id;
        public string kind;
        public string maker;
        public string part_no;
        public double[] pos;
        public double heading;
        public string aspect;
    }

    public class BuildingGeom
    {
        public string id;
        public string maker;
        public string part_no;
        public double[] pos;
        public double heading;
        public string output;
        public double scale;
    }

    public class WallGeom
    {
        public double thickness_mm;
        public double[][] foot;
        public double[][] top;
        public string style;
    }

    public class PortalGeom
    {
        public string node;
        public double[] pos;
        public double heading;
        public double width_mm;
        public double height_mm;
        public string style;
    }

    public class PierGeom
    {
        public double[] pos;
        public double heading;
        public double top;
        public double width_mm;
        /// <summary>
        /// Kept as a raw JSON array rather than a typed list, so its entries keep whatever shape
        /// the data gives them.
        /// </summary>
        public JArray stack;
    }

    /// <summary>A road: its spine, width and surface.</summary>
    public class RoadGeom
    {
        public bool guide;
        public string surface;
        public int[][] bridges;
        public double width_mm;
        public double[][] points;     // plan x_mm, y_mm
        public List<CrossingGeom> crossings;
        /// <summary>
        /// A plain int, so an absent address reads as 0 rather than null, unlike the nullable
        /// addresses of sections and sensors.
        /// </summary>
        public int barrier_address;
        public List<MarkingGeom> lines;
    }

    /// <summary>
    /// The measured guide dots on the street, one run of them along the centre.
    /// </summary>
    public class TapeGeom
    {
        public double[][] points;     // plan x_mm, y_mm, in flow order
    }

    /// <summary>One line of the road's own markings, solid or dashed.</summary>
    public class MarkingGeom
    {
        public double[][] points;     // plan coordinates, in flow order
        public bool dashed;
    }

    public class CrossingGeom
    {
        public List<PoseGeom> tracks;
        public List<PoseGeom> sides;
    }

    public class PoseGeom
    {
        public double[] pos;          // plan, millimetres
        public double heading;        // compass degrees
    }

    public class FrameGeom
    {
        public string id;
        public double[][] points;
        public int[] triangles;
    }

    public class CoverGeom
    {
        public string kind;
        public double[][] outline;     // plan x_mm, y_mm
    }

    /// <summary>A kind of ground, and the outline it lies in.</summary>
    public class SquareGeom
    {
        public string surface;
        public double[][] outline;   // plan x_mm, y_mm
        public int[] triangles;
    }

    public class FallGeom
    {
        public double[][] top;        // plan x_mm, y_mm
        public double[][] foot;
    }

    /// <summary>A body of water: its outline in plan coordinates and its triangles.</summary>
    public class WaterGeom
    {
        public double[][] outline;    // plan x_mm, y_mm
        public int[] triangles;
    }

    /// <summary>
    /// The terrain underneath everything: a grid of heights and its mesh.
    /// </summary>
    public class TerrainGeom
    {
        public double[] origin;
        public double cell_mm;        // grid spacing
        public int nx;
        public int ny;
        /// <summary>
        /// Heights are nullable, so each entry must be checked for null before use.
        /// </summary>
        public double?[] z;
        public TerrainMesh mesh;
    }

    public class TerrainMesh
    {
        /// <summary>
        /// A flat array of numbers, unlike the one-array-per-point fields elsewhere in these
        /// classes.
        /// </summary>
        public double[] points;
        public int[] triangles;
    }

    public class BoardGeom
    {
        public string name;
        public double thickness_mm;
        public double[][] outline;
        /// <summary>
        /// Three levels deep: several runs, each a list of points.
        /// </summary>
        public double[][][] backdrop;
        public double backdrop_mm;
    }

    public class Bounds3
    {
        public double[] min;
        public double[] max;
    }

    public class EdgeGeom
    {
        public string id;
        public bool guide;
        /// <summary>
        /// Nullable, so an edge without a lane stays null instead of 0.
        /// </summary>
        public int? lane;
        public string layer;
        public string plan;
        public double length_mm;
        public double[][] points;
        public bool tunnel;
        public bool bridge;
        /// <summary>
        /// Several separate paths, each an array of points, so an edge can have more than one
        /// tunnel run.
        /// </summary>
        public double[][][] tunnel_paths;
        public string support;
        public string bed;
        public double sleeper_mm;
        /// <summary>
        /// Colours given as arrays of colour arrays, whereas bed_rgb is a single colour.
        /// </summary>
        public double[][] ballast_rgb;
        public string sleepers;
        public string rails;
        public double[][] rail_side_rgb;
        public double[][] rail_head_rgb;
        public double[] bed_rgb;
    }

    /// <summary>A track section: the unit whose occupancy is reported.</summary>
    public class SectionGeom
    {
        public string id;
        public string block;
        /// <summary>
        /// Nullable, so a section without an address is told apart from address 0.
        /// </summary>
        public int? address;
        /// <summary>
        /// Each part is its own run of points, so a section can consist of several separate pieces.
        /// </summary>
        public double[][][] parts;
    }

    public class BlockGeom
    {
        public string id;
        public List<string> sections;
        public double[][][] parts;
    }

    public class TurnoutGeom
    {
        public string id;
        public bool guide;
        public string part_no;       // nullable in the source
        public double[] pos;
        public List<LegGeom> legs;
        public List<TurnoutPositionGeom> positions;
        public List<RailGeom> rails;
        /// <summary>
        /// Three levels deep: a list of sleepers, each a list of points.
        /// </summary>
        public double[][][] sleepers;
        public string sleeper_kind;
        public string rail_look;
    }

    public class RailGeom
    {
        public string kind;
        public double[][] points;
        public double[][] open;
        /// <summary>
        /// Nullable, so a rail can leave its leg unset instead of reading as 0.
        /// </summary>
        public int? leg;
        public double[][] side_rgb;
        public double[][] head_rgb;
    }

    public class LegGeom
    {
        public string name;
        public string edge;
        public double[][] points;
    }

    public class TurnoutPositionGeom
    {
        public string name;
        public int leg;
    }

    /// <summary>
    /// A track end, in millimetres, with its heading.
    /// </summary>
    public class TrackEndGeom
    {
        public string node;
        public bool buffer;
        public double[] pos;
        public double heading;
    }

    public class SensorGeom
    {
        public string id;
        /// <summary>
        /// Nullable, so a sensor without an address stays null.
        /// </summary>
        public int? address;
        public double[] pos;
    }

    public class CableGeom
    {
        public string id;
        public string name;
        public double[][] floors;
        public double[][] holds;
        public double[][] masts;
        public double[][] rope;
    }

    /// <summary>
    /// The catenary: its masts, portals and wires.
    /// </summary>
    public class CatenaryGeom
    {
        public double[][] masts;
        public double[][] portals;
        /// <summary>
        /// A list of wires, each its own polyline of points.
        /// </summary>
        public double[][][] wires;
        public bool mast_model;
    }

    public class FrameCable
    {
        public string id;
        public bool running;
        /// <summary>
        /// Each cabin is a bare double array, and the list starts empty, so a frame without cabins
        /// gives an empty list.
        /// </summary>
        public List<double[]> cabins = new List<double[]>();
    }

    public class TableGeom
    {
        public string id;
        public string kind;
        public double bridge_width_mm;
        public double[][] outline;
        public double[] centre;
        public List<TablePos> positions = new List<TablePos>();
    }

    public class TablePos
    {
        public string name;
        public string edge;
        /// <summary>
        /// Nullable, so a position without an angle is told apart from 0 degrees.
        /// </summary>
        public double? angle_deg;
    }

    /// <summary>
    /// One frame of the simulation's state.
    /// </summary>
    public class Frame
    {
        /// <summary>
        /// Unsigned milliseconds, so it can never be negative.
        /// </summary>
        public ulong sim_time_ms;
        public bool running;
        public double time_factor;
        public bool power;
        /// <summary>
        /// Has no initialiser, unlike the other lists in Frame, so it is null when the frame leaves
        /// it out.
        /// </summary>
        public List<int> barriers_down;
        public List<FrameTrain> trains = new List<FrameTrain>();
        /// <summary>
        /// Turnout, signal and infrared states arrive as raw JSON arrays rather than typed objects,
        /// so the order of their elements is set by the data.
        /// </summary>
        public List<JArray> turnouts = new List<JArray>();
        /// <summary>The sections with a train on them, by their own ids.</summary>
        public List<string> occupied = new List<string>();
        public List<JArray> signals = new List<JArray>();
        public List<string> lights = new List<string>();
        public List<FrameTable> tables = new List<FrameTable>();
        public List<FrameCable> cable_cars = new List<FrameCable>();
        public List<FrameCar> cars = new List<FrameCar>();
        public List<string> ir_lit = new List<string>();
        public List<JArray> ir_states = new List<JArray>();
    }

    /// <summary>One of the street's own vehicles.</summary>
    public class FrameCar
    {
        public string id;
        public string vehicle;
        public double[] front;
        public double[] rear;
        public double steering_deg;
        public double speed_mm_s;
        public string state;
        public List<string> functions = new List<string>();
        /// <summary>
        /// Each trailer is given by its own front and rear points, as the car itself is.
        /// </summary>
        public List<FrameLink> trailers = new List<FrameLink>();
    }

    public class FrameLink
    {
        public double[] front;
        public double[] rear;
    }

    public class FrameTable
    {
        public string id;
        public string position;
        /// <summary>
        /// Nullable, so a frame can leave the angle unset, which is different from 0 degrees.
        /// </summary>
        public double? angle_deg;
        public bool moving;
    }

    public class FrameTrain
    {
        public string id;
        /// <summary>
        /// Signed; WaterCranes treats any absolute value up to 0.5 mm/s as standing.
        /// </summary>
        public double speed_mm_s;
        public bool backwards;
        /// <summary>
        /// Nullable, so a frame can leave the headlights unset, which is different from false.
        /// </summary>
        public bool? headlights;
        public List<FrameVehicle> vehicles = new List<FrameVehicle>();
    }

    /// <summary>
    /// One vehicle, given by its ends.
    /// </summary>
    public class FrameVehicle
    {
        public string id;
        public bool detected;
        /// <summary>
        /// WaterCranes skips a vehicle when either end is null and otherwise passes both ends to
        /// Coords.ToUnity, so each end needs at least three values.
        /// </summary>
        public double[] front;
        public double[] rear;
        public double[][] joints;
        public bool reversed;
    }
}
