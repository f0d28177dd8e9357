// Stand-in for S1API's characters (S1API.Entities): the NPC wrappers S1API keeps, each made for a
// game character or added by a mod, listed in All.
using System.Collections.Generic;
using UnityEngine;

namespace S1API.Entities
{
    public abstract class NPC
    {
        static readonly List<NPC> Made = new();
        public static IReadOnlyList<NPC> All => Made;
        protected NPC() { Made.Add(this); }
        public GameObject gameObject { get; protected set; }
    }
}
