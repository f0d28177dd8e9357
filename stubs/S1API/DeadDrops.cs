// Stand-in for S1API's dead drops (S1API.DeadDrops): the drops the loaded world has, with their
// guid, name, description, region and position.
using System.Collections.Generic;
using UnityEngine;

namespace S1API.DeadDrops
{
    public sealed class DeadDropInstance
    {
        public string GUID, Name, Description;
        public S1API.Map.Region Region;
        public Vector3 Position;
    }

    public static class DeadDropManager
    {
        static readonly List<DeadDropInstance> Known = new();
        /// <summary>The game's dead drops, each once, and any added here.</summary>
        public static List<DeadDropInstance> All
        {
            get
            {
                foreach (var d in Il2CppScheduleOne.Economy.DeadDrop.DeadDrops)
                    if (!Known.Exists(i => i.GUID == d.GUID))
                        Known.Add(new DeadDropInstance { GUID = d.GUID, Name = d.DeadDropName, Description = d.DeadDropDescription, Position = d.transform.position });
                return Known;
            }
        }
    }
}
