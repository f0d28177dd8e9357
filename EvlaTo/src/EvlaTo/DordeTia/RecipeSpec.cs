using System;

namespace EvlaTo.DordeTia
{
    // A recipe described in the labs file: its inputs, its output, and how long it takes.
    internal sealed class RecipeSpec
    {
        public string Name, Note;
        public string OutProduct, OutItem;
        public int OutQty = 1;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public InputSpec[] Inputs = Array.Empty<InputSpec>();
        /// <summary>
        /// Defaults to 60 minutes with one output.
        /// </summary>
        public float Minutes = 60f;
        public int Quality = 2;     // an EQuality value (2 is Standard)
        public int Boost;
    }
}
