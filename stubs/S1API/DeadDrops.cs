// Stand-in for S1API's dead drops (S1API.DeadDrops): the drops the loaded world has, with their
// guid, name, region and position.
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
        public static readonly List<DeadDropInstance> All = new();
    }
}
