// Stand-in for the companion mod's API: the members ElleFen's FybLink calls. It keeps the settings
// set on it and the food trucks parked with it, the one thing it is asked about again; the areas
// handed to it are not kept. The mods only call it when they find the companion loaded, which they
// never do here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HoldTheFort
{
    public static class FortifyApi
    {
        static readonly HashSet<string> Trucks = new();

        public static int Level { get; set; }
        public static string Version { get; set; } = "";
        public static bool DevKeys { get; set; }
        public static KeyCode UseKey { get; set; } = KeyCode.E;
        public static IReadOnlyList<(string, AudioClip)> YourSongs { get; } = new List<(string, AudioClip)>();

        public static void LogEvent(string kind, string place, int crew, string outcome) { }
        public static void ReserveArea(string key, Vector3 centre, float radius, float lot) { }
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame) { }
        public static void RemoveBuildArea(string key) { }
        public static void AddShelter(string key, Func<Vector3, bool> inside) { }
        public static void RemoveShelter(string key) { }
        public static void AddTreeClearing(string key, Vector3 centre, float radius) { }
        public static void RemoveTreeClearing(string key) { }
        public static bool ParkFoodTruck(string key, Vector3 pos, float yaw) => Trucks.Add(key);
        public static void ReleaseFoodTruck(string key) => Trucks.Remove(key);
        public static bool FoodTruckParkedBy(string key) => Trucks.Contains(key);
        public static void DevView(Vector3 from, Vector3 at) { }
        public static void DevViewEnd() { }
    }
}
