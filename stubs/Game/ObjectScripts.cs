// Stand-in for the game's station objects (Il2CppScheduleOne.ObjectScripts, .Temperature,
// .UI.Stations): the mixing station and its operation, the packaging station, air conditioners,
// drying racks and beds (the earliest sleep time, 0 unless set), and the temperature at a point.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace Il2CppScheduleOne.Temperature
{
    public struct TemperatureEmitterInfo
    {
        public float Temperature, SqrRange;
        public Vector3 Position;
        public TemperatureEmitterInfo(float temperature, float sqrRange, Vector3 position) { Temperature = temperature; SqrRange = sqrRange; Position = position; }
    }

    public class TemperatureEmitter : MonoBehaviour
    {
        public const float DefaultAmbientTemperature = 20f;
        public float Temperature = DefaultAmbientTemperature;
        public float Range = 5f;
    }

    public static class TemperatureUtility
    {
        public static bool TemperatureSystemEnabled = true;
    }

    public static class TemperatureAlgorithm
    {
        /// <summary>The nearest emitter in range sets the temperature; out of every range it is the ambient.</summary>
        public static float GetTemperatureAtPoint(float ambient, Vector3 point, Vector3 origin, Il2CppStructArray<TemperatureEmitterInfo> emitters)
        {
            float best = float.MaxValue, t = ambient;
            foreach (var e in emitters)
            {
                float d = (e.Position - point).sqrMagnitude;
                if (d <= e.SqrRange && d < best) { best = d; t = e.Temperature; }
            }
            return t;
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class AirConditioner : MonoBehaviour
    {
        public enum EMode { Off, Cooling, Heating }
        public EMode CurrentMode;
        public Temperature.TemperatureEmitter TemperatureEmitter;
    }

    public class Bed : MonoBehaviour
    {
        public static int MIN_SLEEP_TIME;
    }

    public class DryingRack : MonoBehaviour
    {
        public const float WARMTH_MIN_THRESHOLD = 20f;
        public const float WARMTH_MAX_THRESHOLD = 30f;
        public const float MAX_DRY_MULTIPLIER = 2f;
    }

    public class PackagingStation : MonoBehaviour
    {
    }

    public class MixOperation : Il2CppSystem.Object
    {
        public string ProductID;
        public string IngredientID;
        public MixOperation(string productID, EQuality quality, string ingredientID, int quantity) { ProductID = productID; IngredientID = ingredientID; }

        /// <summary>The product with the output's effects, if the game knows one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsOutputKnown(out ProductDefinition knownProduct)
        {
            var p = Registry.GetItem<ProductDefinition>(ProductID);
            GetOutput(out var effects);
            knownProduct = p == null ? null : DevUtilities.NetworkSingleton<ProductManager>.Instance?.GetKnownProduct(p.DrugType, effects);
            return knownProduct != null;
        }

        /// <summary>The output's effects: the product's own, plus the mixer's effect.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetOutput(out Il2CppSystem.Collections.Generic.List<Effects.Effect> properties)
        {
            properties = new Il2CppSystem.Collections.Generic.List<Effects.Effect>();
            var p = Registry.GetItem<ProductDefinition>(ProductID);
            if (p != null) foreach (var e in p.Properties) properties.Add(e);
            var m = Registry.GetItem<PropertyItemDefinition>(IngredientID);
            if (m != null) foreach (var e in m.Properties) if (!properties.Contains(e)) properties.Add(e);
        }
    }

    public class MixingStation : MonoBehaviour
    {
        public MixOperation CurrentMixOperation;
        public ItemSlot ProductSlot = new();

        public ProductItemInstance GetProduct() => ProductSlot.ItemInstance as ProductItemInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanStartMix() => GetProduct() != null && CurrentMixOperation == null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MixingStart() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MixingDone() { CurrentMixOperation = null; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryCreateOutputItems() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsCurrentMixingOperationComplete() => CurrentMixOperation == null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoesOutputHaveSpace() => true;
    }

    public class MixingStationMk2 : MixingStation
    {
    }
}

namespace Il2CppScheduleOne.UI.Stations
{
    public class MixingStationInterface : MonoBehaviour
    {
        public ObjectScripts.MixingStation Station;
    }
}
