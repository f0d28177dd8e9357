/*
 * Settings for one custom item, covering id, text, a stack of 20 by default, price, model and icon
 * looks.
 */
using UnityEngine;

namespace EvlaTo.DordeTia
{
    sealed class ItemDef
    {
        public string Id, Name, Description;
        public int Stack = 20;
        public Color Color = Color.gray;
        public float Scale = 1f;
        public string Model;
        public float Price;
        public Color? Tint;
        public Vector3? IconTilt;
        public int IconCopies = 1;
    }
}
