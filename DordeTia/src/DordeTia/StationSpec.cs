/*
 * Data for one station: texts, model, Spin, Bob and Slide lists, lamp and tray, price, recipes and
 * a default box size.
 */
using System.Text.Json;
using ZenroLix;
using UnityEngine;

namespace DordeTia
{
    internal sealed class StationSpec
    {
        public string Id, Name, Description, Model;
        public string[] Spin, Bob, Slide;
        public string Lamp, Tray, Busy;
        public string Verb = "Working";
        public float Price;
        public RecipeSpec[] Recipes = System.Array.Empty<RecipeSpec>();
        public Vector3 Box = new(1.2f, 1f, 0.7f);
    }
}
