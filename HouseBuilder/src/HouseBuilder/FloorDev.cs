using UnityEngine;

namespace HouseBuilder
{
    /// <summary>Developer console helper that lays an n by n grid of 2 m
    /// floor pieces.</summary>
    internal static class FloorDev
    {
        /// <summary>
        /// Tiles step 2 m along x and z from the given corner; n of zero or less places nothing.
        /// </summary>
        public static string DevFloor(float x, float y, float z, int n)
        {
            var done = 0;
            for (var i = 0; i < n; i++)
                for (var j = 0; j < n; j++)
                {
                    Placement.DevPlace("hb_floor", new Vector3(x + i * 2f, y, z + j * 2f), Quaternion.identity);
                    done++;
                }
            // Reports n*n, the count of placement calls made.
            return "floors " + done;
        }
    }
}
