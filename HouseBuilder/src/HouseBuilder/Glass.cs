/*
 * Provides the materials for window glass. The pane material is built once through Models.Mat and
 * cached, and tinted variants are built per key. Clear turns a material into an alpha-blended
 * transparent one by setting whichever blend properties its shader has. IsGlass judges from a
 * name, alpha mode or alpha whether a material needs that treatment. Setup stops a renderer
 * casting shadows, and ForIcon gives every renderer under a "Glass" node in an icon copy the
 * opaque icon material.
 */
using System;
using UnityEngine;

namespace HouseBuilder
{
    internal static class Glass
    {
        public const string NodeName = "Glass";

        // a window pane as it sits on the model
        private static readonly Color PaneColor = new Color(0.70f, 0.84f, 0.88f, 0.18f);
        private const float PaneMetallic = 0.15f;
        private const float PaneSmoothness = 0.96f;

        private static Material _pane;
        private static Material _icon;
        /// <summary>
        /// Set once the missing-_Surface warning has been logged, so that warning appears at most
        /// once per run.
        /// </summary>
        private static bool _warned;

        public static Material Pane
        {
            get
            {
                if (_pane != null) return _pane;
                // If Models.Mat yields null, Clear returns null, the cache stays empty and the
                // next read tries again.
                _pane = Clear(Models.Mat("glass_clear", PaneColor, PaneMetallic, PaneSmoothness));
                return _pane;
            }
        }

        public static Material Icon => _icon ?? (_icon = Models.Mat(
            "glass_icon", new Color(0.55f, 0.72f, 0.8f), 0.3f, 0.9f));

        // a tinted glass - keep the colour's hue but never let it get too solid
        public static Material Tinted(string key, Color c, float metallic, float smoothness)
        {
            // Alpha is capped at 0.6: a colour with alpha 0.9 is drawn at 0.6, while one at 0.3
            // keeps 0.3.
            if (c.a > 0.6f) c.a = 0.6f;
            return Clear(Models.Mat("glass_" + key, c, metallic, smoothness));
        }

        // whether a material needs to be see-through
        public static bool IsGlass(string name, string alphaMode, float alpha)
        {
            if (name != null && name.IndexOf("glass", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (string.Equals(alphaMode, "BLEND", System.StringComparison.OrdinalIgnoreCase))
                return true;
            // Any one test is enough. A name containing "Glass", an alpha mode of "blend" in any
            // case, or an alpha of 0.98 each give true; an alpha of 1 with neither name nor mode
            // matching gives false.
            return alpha < 0.99f;
        }

        // switches a material to transparent rendering
        public static Material Clear(Material m)
        {
            if (m == null) return null;
            try
            {
                // A shader without _Surface still gets the rest of the setup; the warning only
                // marks that the pane may stay opaque.
                if (!m.HasProperty("_Surface") && !_warned)
                {
                    _warned = true;
                    HouseCore.Log?.Warning("Window glass: the shader '" +
                        (m.shader != null ? m.shader.name : "none") +
                        "' has no transparent mode, so windows may look solid.");
                }
                m.SetOverrideTag("RenderType", "Transparent");
                Set(m, "_Surface", 1f);
                Set(m, "_Blend", 0f);
                Set(m, "_BlendModePreserveSpecular", 0f);
                Set(m, "_AlphaClip", 0f);
                Set(m, "_SrcBlend", 5f);   // SrcAlpha
                Set(m, "_DstBlend", 10f);  // OneMinusSrcAlpha
                Set(m, "_SrcBlendAlpha", 1f);
                Set(m, "_DstBlendAlpha", 10f);
                // With depth writes off, panes don't hide objects drawn after them. _Cull 2 culls
                // back faces.
                Set(m, "_ZWrite", 0f);
                Set(m, "_Cull", 2f);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.DisableKeyword("_ALPHAMODULATE_ON");
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // plain Transparent queue
                m.renderQueue = 3000;
            }
            catch (Exception e)
            {
                HouseCore.Log?.Warning("Window glass setup: " + e.Message);
            }
            // no shadow or depth pass from it
            try
            {
                m.SetShaderPassEnabled("ShadowCaster", false);
                m.SetShaderPassEnabled("DepthOnly", false);
            }
            catch { }
            return m;
        }

        public static void Setup(Renderer r)
        {
            if (r == null) return;
            try { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; } catch { }
        }

        // the glass in the icon copy gets the icon's glass material
        public static void ForIcon(GameObject copy)
        {
            if (copy == null) return;
            try
            {
                foreach (var n in copy.GetComponentsInChildren<Transform>(true))
                    if (n.name == NodeName)
                        foreach (var r in n.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            // At least one slot is kept, so a renderer with no materials still
                            // gets the icon glass.
                            int len = Mathf.Max(1, r.sharedMaterials.Length);
                            var mats = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(len);
                            for (int i = 0; i < len; i++) mats[i] = Icon;
                            r.sharedMaterials = mats;
                        }
            }
            catch { }
        }

        private static void Set(Material m, string prop, float v)
        {
            if (m.HasProperty(prop))
                m.SetFloat(prop, v);
        }
    }
}
