using UnityEngine;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>Definition of a crafting station and the recipes it offers.</summary>
    internal sealed class StationSpec
    {
        /// <summary>
        /// Station definition; Recipes defaults to empty, not null.
        /// </summary>
        public string Id, Name, Description, Model;
        public float Price;
        public string[] Spin, Bob, Slide;
        public string Lamp, Tray, Busy;
        public string Verb = "Working";
        public RecipeSpec[] Recipes = System.Array.Empty<RecipeSpec>();
        /// <summary>
        /// Default size 1.2 by 1 by 0.7.
        /// </summary>
        public Vector3 Box = new Vector3(1.2f, 1f, 0.7f);
    }
}
