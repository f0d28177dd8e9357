using System.Collections.Generic;
using UnityEngine;
using ElleFen;

namespace ZenroLix
{
    /// <summary>
    /// The hidden root the item templates live under, plus the kit's material and icon helpers.
    /// </summary>
    internal static class Models
    {
        private static GameObject _root;
        public static Transform Root
        {
            // Made at first use and kept inactive, so templates under it neither render nor run; it
            // survives scene loads and is made again if it was destroyed.
            get { if (_root == null) { _root = new GameObject(Kit.Prefix + "Templates"); _root.SetActive(false); Object.DontDestroyOnLoad(_root); } return _root.transform; }
        }

        /// <summary>A shared lit material by key, or the emissive one when an emission is given.</summary>
        public static Material Mat(string key, Color c, float metallic = 0f, float smooth = 0.3f, Color? emission = null)
            => emission == null ? FortifyApi.Mat(key, c, metallic, smooth) : FortifyApi.Emissive(key, c, emission.Value, smooth);

        /// <summary>Solid meshes: every mesh under root whose object's name starts with prefix gets a collider of its own shape.</summary>
        public static void MeshColliders(GameObject root, string prefix)
        {
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.gameObject.name.StartsWith(prefix) && mf.GetComponent<MeshCollider>() == null)
                    mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
        }

        /// <summary>Dark bare steel, for small metal parts such as casters and axles.</summary>
        public static Material SteelDark => Mat(Kit.Prefix + "steel_dark", new Color(0.18f, 0.18f, 0.2f), 0.85f, 0.5f);

        /// <summary>A carving box that keeps NPCs' paths off the piece; a failure leaves the piece without one.</summary>
        public static void NavBlock(GameObject go, Vector3 center, Vector3 size)
        {
            try { var ob = go.AddComponent<UnityEngine.AI.NavMeshObstacle>(); ob.shape = UnityEngine.AI.NavMeshObstacleShape.Box; ob.center = center; ob.size = size; ob.carving = true; } catch { }
        }

        /// <summary>Merges the part meshes under a model into one mesh on its root, one sub-mesh per
        /// material, and drops the parts, so a piece built from many primitives draws in a few calls.
        /// The root's own colliders and nav block stay.</summary>
        public static void Combine(Transform root)
        {
            var byMat = new Dictionary<Material, List<CombineInstance>>();
            var toRoot = root.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = mf.GetComponent<MeshRenderer>();
                if (mf.transform == root || r == null || r.sharedMaterial == null || mf.sharedMesh == null) continue;
                if (!byMat.TryGetValue(r.sharedMaterial, out var list)) byMat[r.sharedMaterial] = list = new List<CombineInstance>();
                list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = toRoot * mf.transform.localToWorldMatrix });
                Object.Destroy(mf.gameObject);
            }
            var parts = new List<CombineInstance>();
            foreach (var list in byMat.Values)
            {
                var m = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                m.CombineMeshes(list.ToArray(), true, true);
                parts.Add(new CombineInstance { mesh = m });
            }
            var mesh = new Mesh { name = root.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(parts.ToArray(), false, false);
            root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            root.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new List<Material>(byMat.Keys).ToArray();
        }

        /// <summary>A plain square icon in the given colour with a darker rim.</summary>
        public static Sprite FallbackIcon(Color color)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var clear = new Color(0, 0, 0, 0);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    bool inShape = x > 6 && x < 57 && y > 6 && y < 57;
                    bool rim = inShape && (x < 11 || x > 52 || y < 11 || y > 52);
                    t.SetPixel(x, y, !inShape ? clear : rim ? color * 0.55f : color);
                }
            t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset; return s;
        }
    }
}
