using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CorewoodFortified
{
    /// <summary>
    /// The shared materials for chain pieces and for the overlays drawn over their placement ghosts.
    /// <para>
    /// The steel is taken from the game's own "Ironbeam_mat" on the <c>woodiron_pole</c> piece, with
    /// the <c>metalwall</c> and <c>iron</c> materials as stand-bys.
    /// </para>
    /// </summary>
    internal static class ChainMaterials
    {
        /// <summary>
        /// These are built lazily on first access and kept until Unload.
        /// </summary>
        private static Material s_chain;
        private static Material s_preview;
        private static Material s_overlay;

        /// <summary>
        /// Found material per name or "piece/material" request, so repeat requests are free.
        /// Cleared with the other materials by <see cref="Unload"/>.
        /// </summary>
        private static readonly Dictionary<string, Material> s_found = new Dictionary<string, Material>();

        /// <summary>
        /// The iron material of the wood-iron pole, or the first stand-by that is found.
        /// </summary>
        public static Material Iron
        {
            get
            {
                // The piece's own material is preferred; the name search through loaded resources
                // is only the stand-by.
                Material fromPost = OfPiece("woodiron_pole", "Ironbeam_mat");
                return fromPost != null ? fromPost : First("Ironbeam_mat", "metalwall", "iron");
            }
        }

        /// <summary>
        /// The shared chain material - a copy of <see cref="Iron"/> - or null when no steel material
        /// is available yet. The copy is our own, so the original material is left unchanged.
        /// </summary>
        public static Material Chain
        {
            get
            {
                // A Unity null check, so a material that has been destroyed is rebuilt rather than
                // returned.
                if (s_chain != null)
                {
                    return s_chain;
                }
                Material iron = Iron;
                if (iron == null)
                {
                    // Not cached, so a later access can try again once the game's materials are
                    // loaded.
                    return null;
                }
                s_chain = new Material(iron) { name = "CWChain_chain" };
                // These settings only change the private copy; the game's iron material keeps its
                // own values.
                s_chain.EnableKeyword("_MOVEABLEOBJECT_ON");
                if (s_chain.HasProperty("_TriplanarLocalPos"))
                {
                    s_chain.SetFloat("_TriplanarLocalPos", 1f);
                }
                if (s_chain.HasProperty("_ValueNoise"))
                {
                    s_chain.SetFloat("_ValueNoise", 0f);
                }
                return s_chain;
            }
        }

        /// <summary>
        /// The translucent material for chain previews, on Sprites/Default, the legacy alpha-blended
        /// particle shader or the shader of "item_particle", whichever is found first.
        /// </summary>
        public static Material Preview
        {
            get
            {
                if (s_preview != null)
                {
                    return s_preview;
                }
                // The ?? is only reached when Shader.Find returns a real null, which is what it
                // does when no shader matches.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (shader == null)
                {
                    Material item = Find("item_particle");
                    shader = item != null ? item.shader : null;
                }
                if (shader == null)
                {
                    // Returning null leaves s_preview unset, so the lookup is tried again on the
                    // next access.
                    return null;
                }
                s_preview = new Material(shader) { name = "CWChain_preview" };
                return s_preview;
            }
        }

        /// <summary>
        /// The overlay for the placement ghost, drawn the way UI is drawn: on top, without depth test.
        /// Falls back to <see cref="Preview"/> when the UI shader is not found.
        /// </summary>
        public static Material Overlay
        {
            get
            {
                if (s_overlay != null)
                {
                    return s_overlay;
                }
                Shader shader = Shader.Find("UI/Default");
                if (shader == null)
                {
                    // The fallback is not stored in s_overlay, so the UI shader is looked for
                    // again on the next access.
                    return Preview;
                }
                // A queue of 4000 places the overlay in the overlay range, after the geometry and
                // transparent queues.
                s_overlay = new Material(shader) { name = "CWChain_overlay", renderQueue = 4000 };
                // Setting the UI shader's depth test to Always keeps the ghost visible through
                // walls and terrain.
                s_overlay.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                return s_overlay;
            }
        }

        /// <summary>
        /// The material of this name, found anywhere in the loaded resources. The result is cached
        /// and checked on the way out, since a found material can be destroyed with its scene.
        /// </summary>
        public static Material Find(string name)
        {
            Material cached;
            // A cached entry that was destroyed compares equal to null, so the search runs again
            // and overwrites it.
            if (s_found.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }
            // FindObjectsOfTypeAll also returns assets that are not in use by any scene, and the
            // first matching name is the one used. It is a costly scan, which is why results are
            // cached.
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material != null && material.name == name)
                {
                    s_found[name] = material;
                    return material;
                }
            }
            return null;
        }

        public static Material First(params string[] names)
        {
            // Names are tried in order, so the first name has priority; no names or no match gives
            // null.
            for (int i = 0; i < names.Length; i++)
            {
                Material found = Find(names[i]);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The shared material of this name on the renderers of a prefab, or null when the prefab or
        /// the material is not found. Cached by prefab and material name.
        /// </summary>
        public static Material OfPiece(string prefab, string material)
        {
            // The slash in the key keeps these entries separate from plain-name entries in the
            // same dictionary.
            string key = prefab + "/" + material;
            Material cached;
            if (s_found.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }
            GameObject template = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (template == null)
            {
                return null;
            }
            // Passing true includes inactive children, so materials on renderers that are switched
            // off are also searched.
            foreach (Renderer renderer in template.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material candidate in renderer.sharedMaterials)
                {
                    if (candidate != null && candidate.name == material)
                    {
                        s_found[key] = candidate;
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the references are dropped; the copies made here are not destroyed.
        /// </summary>
        public static void Unload()
        {
            s_chain = null;
            s_preview = null;
            s_overlay = null;
            s_found.Clear();
        }
    }
}
