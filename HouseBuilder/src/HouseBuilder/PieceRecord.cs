namespace HouseBuilder
{
    /// <summary>One built thing: what it is and where it stands.</summary>
    internal sealed class PieceRecord
    {
        public string Id { get; set; }
        /// <summary>
        /// Pos and Rot are kept as plain float arrays, not Unity vectors.
        /// </summary>
        public float[] Pos { get; set; }
        public float[] Rot { get; set; }
        /// <summary>whether it is shut.</summary>
        public bool Closed { get; set; }
        /// <summary>which paint.</summary>
        public int Channel { get; set; }
    }
}
