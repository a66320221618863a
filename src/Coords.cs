/*
 * Converts plan points in millimetres to Unity metres, mapping plan (x, y, z) to Unity (x, z, -y);
 * for example, (1000, 2000, 50) becomes (1, 0.05, -2).
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// The conversion to Unity coordinates: millimetres to metres, the plan's z
    /// up, and the plan's y negated into Unity's z. The layout's origin stays
    /// where the plan's own does.
    /// </summary>
    public static class Coords
    {
        public static Vector3 ToUnity(double[] p)
        {
            return new Vector3((float)(p[0] / 1000.0), (float)(p[2] / 1000.0), (float)(-p[1] / 1000.0));
        }

        /// <summary>
        /// Keeps the input order; every point must have at least three values.
        /// </summary>
        public static List<Vector3> ToUnity(double[][] points)
        {
            List<Vector3> v = new List<Vector3>(points.Length);
            foreach (double[] p in points)
            {
                v.Add(ToUnity(p));
            }
            return v;
        }
    }
}
