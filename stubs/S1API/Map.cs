// Stand-in for S1API's map points (S1API.Map): a pin keeps its label. Nothing is drawn, so placing
// or removing a pin changes nothing else.
using UnityEngine;

namespace S1API.Map
{
    public sealed class MapPOI
    {
        public string Label { get; internal set; }
        public void Remove() { }
    }

    public sealed class MapPOIBuilder
    {
        readonly MapPOI _poi;
        public MapPOIBuilder(string id) { _poi = new MapPOI(); }
        public MapPOIBuilder WithLabel(string label) { _poi.Label = label; return this; }
        public MapPOIBuilder WithPosition(Vector3 position) => this;
        public MapPOI Build() => _poi;
    }
}
