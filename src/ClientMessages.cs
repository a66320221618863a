/*
 * Builds the JSON messages the viewer sends, with one static method for each kind. Each method
 * returns a compact single-line string ending in a newline, so a receiver can split the stream at
 * line breaks.
 */
using Newtonsoft.Json.Linq;

namespace TrainArchitect
{
    /// <summary>The messages the viewer sends, each one line of JSON, kept
    /// together so that their shapes are all in one place.</summary>
    public static class ClientMessages
    {
        /// <summary>
        /// Identifies the viewer with fixed client, version and role values.
        /// </summary>
        public static string Hello()
        {
            return Line(new JObject
            {
                ["type"] = "Hello",
                ["client"] = "unity",
                ["version"] = 1,
                ["role"] = "viewer",
            });
        }

        public static string Query(string what)
        {
            return Line(new JObject
            {
                ["type"] = "Query",
                ["what"] = what,
            });
        }

        public static string QueryModel(string maker, string partNo)
        {
            return Line(new JObject
            {
                ["type"] = "Query",
                ["what"] = "model",
                ["args"] = new JObject { ["maker"] = maker, ["part_no"] = partNo },
            });
        }

        /// <summary>
        /// Asks for the given ids to be selected, with look_at always set to true.
        /// </summary>
        public static string Select(System.Collections.Generic.List<string> ids)
        {
            return Line(new JObject
            {
                ["type"] = "Select",
                ["ids"] = new JArray(ids.ToArray()),
                ["look_at"] = true,
            });
        }

        /// <summary>
        /// The action sits in its own object under "action"; TimeFactor uses the same shape with an
        /// added factor field.
        /// </summary>
        public static string SimControl(string action)
        {
            return Line(new JObject
            {
                ["type"] = "SimControl",
                ["action"] = new JObject { ["action"] = action },
            });
        }

        public static string TimeFactor(double factor)
        {
            return Line(new JObject
            {
                ["type"] = "SimControl",
                ["action"] = new JObject { ["action"] = "time_factor", ["factor"] = factor },
            });
        }

        /// <summary>
        /// Formatting.None keeps the object on one line, so the appended newline is the only line
        /// break in the message.
        /// </summary>
        private static string Line(JObject o)
        {
            return o.ToString(Newtonsoft.Json.Formatting.None) + "\n";
        }
    }
}
