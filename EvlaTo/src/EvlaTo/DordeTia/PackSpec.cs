using UnityEngine;

namespace EvlaTo.DordeTia
{
    // A packaging look described in the designs file: optional fields, so a designs
    // file can be small.
    internal sealed class PackSpec
    {
        /// <summary>
        /// Fields the designs file leaves out keep the defaults below.
        /// </summary>
        public string Id;
        public string Name;                                     // the game's item menu
        public string Description;                              // what hovering over it says
        public string Model;
        public string Template = "jar";
        public float Price = 3f;
        public Color Tint = new Color(0.10f, 0.10f, 0.12f);
    }
}
