// Stand-in for the Scriptable Render Pipeline's volumes and settings (UnityEngine.Rendering) and the
// Universal Render Pipeline's effects, renderer features and camera data
// (UnityEngine.Rendering.Universal). Profiles and parameters keep what is set on them; nothing is
// rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    /// <summary>Ambient light as spherical harmonics; only its constant term (light from every direction) is kept.</summary>
    public struct SphericalHarmonicsL2
    {
        Color _ambient;
        public void AddAmbientLight(Color color) => _ambient += color;
    }

    public class RenderPipelineAsset : ScriptableObject
    {
    }

    /// <summary>
    /// currentRenderPipeline has a setter in this stub. In Unity it is read-only and follows the
    /// default and quality pipeline assets.
    /// </summary>
    public static class GraphicsSettings
    {
        /// <summary>The pipeline asset the game renders with; none is set up here.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class VolumeParameter<T>
    {
        protected T m_Value;
        public bool overrideState { get; set; }
        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    /// <summary>A float kept within its range.</summary>
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public readonly float min, max;
        public ClampedFloatParameter(float value, float min, float max) { this.min = min; this.max = max; m_Value = value; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();

        /// <summary>
        /// This stub ignores overrides and allows a second component of the same type. Unity sets
        /// every parameter's overrideState to overrides and throws InvalidOperationException when
        /// the type is already in the profile.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new();
    }

    public enum LightRenderingMode { Disabled = 0, PerVertex = 2, PerPixel = 1 }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList { get; set; } = new ScriptableRendererData[0];
    }

    public sealed class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new(100f, -200f, 200f);
        public ClampedFloatParameter redOutGreenIn = new(0f, -200f, 200f);
        public ClampedFloatParameter redOutBlueIn = new(0f, -200f, 200f);
        public ClampedFloatParameter greenOutRedIn = new(0f, -200f, 200f);
        public ClampedFloatParameter greenOutGreenIn = new(100f, -200f, 200f);
        public ClampedFloatParameter greenOutBlueIn = new(0f, -200f, 200f);
        public ClampedFloatParameter blueOutRedIn = new(0f, -200f, 200f);
        public ClampedFloatParameter blueOutGreenIn = new(0f, -200f, 200f);
        public ClampedFloatParameter blueOutBlueIn = new(100f, -200f, 200f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter contrast = new(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new(0f, -100f, 100f);
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }
}
