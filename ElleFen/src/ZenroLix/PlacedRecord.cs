namespace ZenroLix
{
    /// <summary>One placed item as it is saved: what it is, where it stands and its own state.</summary>
    internal sealed class PlacedRecord
    {
        public string Id { get; set; }
        /// <summary>
        /// Pos is x, y, z and Rot is x, y, z, w, kept as plain float arrays.
        /// </summary>
        public float[] Pos { get; set; }
        public float[] Rot { get; set; }
        /// <summary>whether it is on; a record written without it counts as on.</summary>
        public bool Active { get; set; } = true;
        public int Channel { get; set; }
        public string Text { get; set; }
        /// <summary>the item's extra points, flattened as x, y, z triples.</summary>
        public float[] Extra { get; set; }
    }
}
