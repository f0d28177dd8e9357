// Stand-in for the game's properties (Il2CppScheduleOne.Property): a place with its code, name and
// price, the items built, the workers in it, its build grids and the boxes bounding its ground.
// Properties lists every place in the world and OwnedProperties the places the player owns.
// PropertyManager finds a place by code, loads a save's property data into it, and writes the
// places' data into a save, deleting the files of places it no longer writes. The methods the mods
// patch are real methods. The grids (.Tiles) and the registry of objects by id are here too.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new();
        public Property() { Properties.Add(this); }

        public string PropertyName;
        public string PropertyCode;
        public float Price;
        public bool OwnedByDefault;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> BuildableItems = new();
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee> Employees = new();
        /// <summary>The place's build grids and the boxes marking out its ground.</summary>
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> Grids = new();
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BoxCollider> propertyBoundsColliders = new(0);
        public bool IsOwned { get; set; }

        public void SetOwned()
        {
            if (IsOwned) return;
            IsOwned = true;
            OwnedProperties.Add(this);
        }

        /// <summary>Takes the saved state of the place: owned when saved owned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(PropertyData propertyData) { if (propertyData.IsOwned) SetOwned(); }

        internal PropertyData GetSaveData() => new PropertyData { PropertyCode = PropertyCode, IsOwned = IsOwned };
    }

    public sealed class PropertyManager : Singleton<PropertyManager>
    {
        readonly HashSet<string> _written = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Property GetProperty(string code)
        {
            foreach (var p in Property.Properties)
                if (p != null && p.PropertyCode == code) return p;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadProperty(PropertyData propertyData, string propertyDataString)
        {
            GetProperty(propertyData.PropertyCode)?.Load(propertyData);
        }

        /// <summary>Writes each place's data as Properties/&lt;name&gt;.json in the save folder.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteData(string parentFolderPath)
        {
            var dir = Path.Combine(parentFolderPath, "Properties");
            Directory.CreateDirectory(dir);
            _written.Clear();
            foreach (var p in Property.Properties)
            {
                if (p == null) continue;
                var file = (p.PropertyName ?? p.PropertyCode) + ".json";
                File.WriteAllText(Path.Combine(dir, file), JsonSerializer.Serialize(p.GetSaveData(), new JsonSerializerOptions { WriteIndented = true }));
                _written.Add(file);
            }
        }

        /// <summary>Deletes the files in Properties that the last WriteData did not write.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteUnapprovedFiles(string parentFolderPath)
        {
            var dir = Path.Combine(parentFolderPath, "Properties");
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, "*.json"))
                if (!_written.Contains(Path.GetFileName(f))) File.Delete(f);
        }

        /// <summary>The save load's part: each file in the save's Properties folder goes through LoadProperty.</summary>
        internal void LoadAll(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                var json = File.ReadAllText(f);
                var data = JsonSerializer.Deserialize<PropertyData>(json);
                if (data?.PropertyCode != null) LoadProperty(data, json);
            }
        }
    }

    public class Business : Property
    {
    }

    public sealed class SewerOffice : Property
    {
    }
}

namespace Il2CppScheduleOne.Tiles
{
    /// <summary>A build grid: its transform gives the grid's origin and facing; it keeps its size, id,
    /// tiles and the coordinate of each, and its lookup from coordinate to tile is rebuilt from those pairs.</summary>
    public class Grid : MonoBehaviour
    {
        public int _Width_k__BackingField, _Height_k__BackingField;
        public int Width { get => _Width_k__BackingField; set => _Width_k__BackingField = value; }
        public int Height { get => _Height_k__BackingField; set => _Height_k__BackingField = value; }
        public string _guid;
        public Il2CppSystem.Collections.Generic.List<Tile> Tiles = new();
        public Il2CppSystem.Collections.Generic.List<CoordinateTilePair> CoordinateTilePairs = new();
        public Il2CppSystem.Collections.Generic.Dictionary<Coordinate, Tile> _coordinateToTile = new();

        public void SetGUID(Il2CppSystem.Guid guid) { _guid = guid.ToString(); GUIDManager.Register(guid, this); }
        public void RegisterTile(Tile tile) { if (!Tiles.Contains(tile)) Tiles.Add(tile); }
        public void DeregisterTile(Tile tile) => Tiles.Remove(tile);
        public void ProcessCoordinateDataPairs()
        {
            foreach (var pair in CoordinateTilePairs) _coordinateToTile[pair.coord] = pair.tile;
        }
        public Tile GetTile(Coordinate coord) => _coordinateToTile.TryGetValue(coord, out var t) ? t : null;

        /// <summary>A copy has its own lists.</summary>
        internal override UnityEngine.Object CloneComponent()
        {
            var copy = (Grid)base.CloneComponent();
            copy.Tiles = new(Tiles); copy.CoordinateTilePairs = new(CoordinateTilePairs); copy._coordinateToTile = new();
            return copy;
        }
    }

    /// <summary>One cell of a grid: the built items standing on it.</summary>
    public class Tile : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> BuildableOccupants = new();

        public void InitializePropertyTile(int _x, int _y, float _available_Offset, Grid _ownerGrid) { }

        internal override UnityEngine.Object CloneComponent()
        {
            var copy = (Tile)base.CloneComponent();
            copy.BuildableOccupants = new();
            return copy;
        }
    }

    public struct Coordinate
    {
        public int x, y;
        public Coordinate(int _x, int _y) { x = _x; y = _y; }
    }

    public class CoordinateTilePair : Il2CppSystem.Object
    {
        public Coordinate coord;
        public Tile tile;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's registry of objects by id (a type of the game's global namespace, reached as
    /// Il2Cpp.GUIDManager through the alias the mods use).</summary>
    public static class GUIDManager
    {
        static readonly System.Collections.Generic.Dictionary<string, object> Objects = new();
        internal static void Register(Il2CppSystem.Guid guid, object o) => Objects[guid.ToString()] = o;
        public static T GetObject<T>(Il2CppSystem.Guid guid) where T : class => Objects.TryGetValue(guid.ToString(), out var o) ? o as T : null;
    }

    /// <summary>One tile of the ground an item stands on.</summary>
    public class FootprintTile : MonoBehaviour
    {
    }
}
