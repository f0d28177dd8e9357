// Stand-in for S1API's map points (S1API.Map): a pin keeps its id, label and place, and whether it
// was removed. Nothing is drawn.
using UnityEngine;

namespace S1API.Map
{
    public sealed class MapPOI
    {
        public string Id { get; internal set; }
        public string Label { get; internal set; }
        public Vector3 Position { get; internal set; }
        public bool Removed { get; private set; }
        public void Remove() => Removed = true;
    }

    public sealed class MapPOIBuilder
    {
        readonly MapPOI _poi;
        public MapPOIBuilder(string id) { _poi = new MapPOI { Id = id }; }
        public MapPOIBuilder WithLabel(string label) { _poi.Label = label; return this; }
        public MapPOIBuilder WithPosition(Vector3 position) { _poi.Position = position; return this; }
        public MapPOI Build() => _poi;
    }
}
