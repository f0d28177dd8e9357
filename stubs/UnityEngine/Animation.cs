// Stand-in for Unity's animation: an Animator keeps whether it is on and, for a humanoid, which
// transform under it stands for each body bone (by name, so a copy finds its own bones). Nothing is
// animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15,
        RightLowerArm = 16, LeftHand = 17, RightHand = 18, UpperChest = 54,
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>The humanoid's bones: each body bone's transform name.</summary>
        internal Dictionary<HumanBodyBones, string> Bones = new();
        public bool isHuman => Bones.Count > 0;

        /// <summary>The transform under the animator that stands for the bone, or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!Bones.TryGetValue(bone, out var name)) return null;
            foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }
    }
}
