// Stand-in for the outside Greenhouse mod: the greenhouses placed in the world, none until one is
// placed. Each is a placed piece (P, its object Go) whose box is the room inside, and a growth
// boost in percent.
using System.Collections.Generic;
using UnityEngine;

namespace GreenhouseMod
{
    public sealed class Placed
    {
        public GameObject Go;
    }

    public sealed class Greenhouse
    {
        public Placed P;
        public float BoostPercent;
    }

    public static class Greenhouses
    {
        public static readonly List<Greenhouse> All = new();

        /// <summary>Places a greenhouse round a point, its room a box of the size given.</summary>
        public static Greenhouse Place(Vector3 at, Vector3 size, float boostPercent)
        {
            var go = new GameObject("Greenhouse");
            go.transform.position = at;
            var room = go.AddComponent<BoxCollider>();
            room.size = size; room.isTrigger = true;
            var g = new Greenhouse { P = new Placed { Go = go }, BoostPercent = boostPercent };
            All.Add(g);
            return g;
        }

        public static bool Inside(GameObject go, Vector3 pos) => go.GetComponent<BoxCollider>().bounds.Contains(pos);

        public static float Boost(Greenhouse g) => g.BoostPercent;
    }
}
