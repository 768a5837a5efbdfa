/*
 * Holds a fixed table that describes a saddle bag as a set of shaped parts, one row per part. Each
 * row gives name, shape, tag, position, scale, rotation angles and material, in the order of the
 * column comment. Rows are untyped object arrays, so any reader must index each column by position
 * and cast it to the type shown.
 */
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// Positions share one origin, with y 0 at the body's top face: the body cube is centred at y
    /// -0.22 with height 0.44, so it reaches from 0 down to -0.44. The front flap at x 0.136 sits
    /// just outside the body's front face at 0.12. Straps, buckles, bars and hangers come in pairs
    /// that are the same except for z, at -0.18 and 0.18, and the rings sit at z -0.27 and 0.27, so
    /// a change to one side needs the same change to its mirror row.
    /// </summary>
    internal static class SaddleBagModel
    {
        internal const float Scale = 1f;

        // name, shape, tag, x, y, z, scaleX, scaleY, scaleZ, x-angle, y-angle, z-angle, material
        internal static readonly object[][] Parts =
        {
            new object[] { "body",      "Cube",     "",    0f,    -0.22f, 0f,    0.24f, 0.44f, 0.62f, 0f,  0f,   0f,  "Leather" },

            new object[] { "bottom",    "Cylinder", "",    0f,    -0.435f, 0f,    0.228f, 0.302f, 0.140f,     90f, 0f,   0f,  "Leather" },

            // Flap over the top.
            new object[] { "flapTop",   "Cube",     "",    0.005f, 0.016f, 0f,    0.270f, 0.030f, 0.650f, 0f,  0f,   0f,  "Coal" },

            // Flap down the front.
            new object[] { "flapFront", "Cube",     "",    0.136f, -0.110f, 0f,   0.030f, 0.240f, 0.665f, 0f,  0f,   0f,  "Coal" },
            new object[] { "flapEdge",  "Cube",     "",    0.144f, -0.235f, 0f,   0.030f, 0.025f, 0.680f, 0f,  0f,   0f,  "Coal" },

            // Two straps with buckles.
            new object[] { "strap",     "Cube",     "",    0.160f, -0.240f, -0.180f,    0.016f, 0.36f, 0.055f,      0f, 0f,   0f,  "Coal" },
            new object[] { "buckle",    "Cube",     "",    0.174f, -0.20f, -0.180f,    0.014f, 0.065f, 0.075f,     0f, 0f,   0f,  "Iron" },
            new object[] { "buckleBar", "Cube",     "",    0.186f, -0.20f, -0.180f,    0.012f, 0.014f, 0.088f,     0f, 0f,   0f,  "Iron" },
            new object[] { "hanger",    "Cube",     "",   -0.090f, 0.080f, -0.180f,    0.035f, 0.13f, 0.060f,      0f, 0f,   0f,  "Coal" },

            new object[] { "strap", "Cube", "", 0.160f, -0.240f, 0.180f, 0.016f, 0.36f, 0.055f, 0f, 0f, 0f, "Coal" },
            new object[] { "buckle", "Cube", "", 0.174f, -0.20f, 0.180f, 0.014f, 0.065f, 0.075f, 0f, 0f, 0f, "Iron" },
            new object[] { "buckleBar", "Cube", "", 0.186f, -0.20f, 0.180f, 0.012f, 0.014f, 0.088f, 0f, 0f, 0f, "Iron" },
            new object[] { "hanger", "Cube", "", -0.090f, 0.080f, 0.180f, 0.035f, 0.13f, 0.060f, 0f, 0f, 0f, "Coal"},

            // Small front pouch low down.
            new object[] { "pouch",     "Cube",     "",    0.160f, -0.340f, 0f,   0.070f, 0.150f, 0.210f, 0f,  0f,   0f,  "Leather" },
            new object[] { "pouchFlap", "Cube",     "",    0.203f, -0.285f, 0f,   0.018f, 0.060f, 0.225f, 0f,  0f,   0f,  "Coal" },
            new object[] { "ring",      "Cylinder", "",    0.135f, -0.410f, -0.27f,   0.070f, 0.008f, 0.070f,  0f,   0f,   90f, "Iron" },
            new object[] { "ring",      "Cylinder", "",    0.135f, -0.410f, 0.27f,    0.070f, 0.008f, 0.070f,  0f,   0f,   90f, "Iron" },
        };
    }
}
