/*
 * Plain data for one item, with no logic; unset fields default to a stack of 20, gray, scale one
 * and a single icon copy, while Tint and IconTilt stay null until given.
 */
using System.Collections.Generic;
using S1API.Products;
using MelonLoader;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>An item's definition.</summary>
    internal sealed class ItemDef
    {
        public string Id, Name, Description, Model;
        public int Stack = 20;
        public float Price;
        public Color Color = Color.gray;
        public Color? Tint;
        public float Scale = 1f;
        public Vector3? IconTilt;
        public int IconCopies = 1;
    }
}
