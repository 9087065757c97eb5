using System;
using UnityEngine;

namespace CorewoodFortified
{
    // Shared visuals and sounds: the trolley riders hang below, the rope
    // material the posts already carry, and the grappling pull sound the
    // zipline borrows.
    internal static class ZiplineVisuals
    {
        internal static GameObject TrolleyPrefab;
        private static Material s_ropeMaterial;
        private static bool s_soundSearched;
        private static GameObject s_pullSound;

        // The material the post coils are built with, so ropes match the
        // rest of the CoreWood look. Falls back to a plain brown colour.
        internal static Material RopeMaterial
        {
            get
            {
                // The fallback is only built when FindRopeMaterial found nothing before first use,
                // so the warning shows once.
                if (s_ropeMaterial == null)
                {
                    // "Sprites/Default" is used when the Standard shader cannot be found.
                    Material mat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
                    mat.name = "mm_zipline_rope";
                    mat.color = new Color(0.55f, 0.42f, 0.26f);
                    s_ropeMaterial = mat;
                    ZiplineMessages.LogWarning("The zipline post has no rope material on its coils, ropes use a plain colour.");
                }
                return s_ropeMaterial;
            }
        }

        internal static void FindRopeMaterial(GameObject post)
        {
            Transform coil = Utils.FindChild(post.transform, "coil_0", Utils.IterativeSearchType.DepthFirst);
            MeshRenderer renderer = coil != null ? coil.GetComponent<MeshRenderer>() : null;
            // An earlier material is kept when this post has no usable coil.
            if (renderer != null && renderer.sharedMaterial != null)
            {
                s_ropeMaterial = renderer.sharedMaterial;
            }
        }

        // The pull sound is taken from a grappling point, looked up first on
        // the items' attack projectiles and then on any registered prefab.
        internal static GameObject PullSoundPrefab
        {
            get
            {
                FindPullSound();
                return s_pullSound;
            }
        }

        private static void FindPullSound()
        {
            // Returns without setting the flag, so the search is retried once both databases
            // exist.
            if (s_soundSearched || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            // Set before searching, so the search runs only once even if it finds nothing or
            // throws. After that a null result stays null.
            s_soundSearched = true;
            try
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData?.m_shared == null)
                    {
                        continue;
                    }
                    // The primary attack is tried before the secondary.
                    s_pullSound = FromProjectile(drop.m_itemData.m_shared.m_attack)
                        ?? FromProjectile(drop.m_itemData.m_shared.m_secondaryAttack);
                    if (s_pullSound != null)
                    {
                        return;
                    }
                }
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    GrapplingPoint point = prefab != null ? prefab.GetComponentInChildren<GrapplingPoint>(true) : null;
                    if (point != null && point.m_pullSound != null)
                    {
                        s_pullSound = point.m_pullSound;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ZiplineMessages.LogWarning("Finding the zipline ride sound failed: " + e.Message);
            }
        }

        private static GameObject FromProjectile(Attack attack)
        {
            if (attack == null || attack.m_attackProjectile == null)
            {
                return null;
            }
            GrapplingPoint point = attack.m_attackProjectile.GetComponentInChildren<GrapplingPoint>(true);
            return point != null ? point.m_pullSound : null;
        }

        // Spawns the trolley riders hang below and hands back its strap
        // and bar.
        internal static GameObject MakeTrolley(out Transform strap, out Transform bar)
        {
            strap = null;
            bar = null;
            // Both outs are null when there is no trolley prefab.
            if (TrolleyPrefab == null)
            {
                return null;
            }
            GameObject trolley = UnityEngine.Object.Instantiate(TrolleyPrefab);
            // Find only looks at direct children. A missing strap or bar comes back as null.
            strap = trolley.transform.Find("strap");
            bar = trolley.transform.Find("bar");
            return trolley;
        }
    }
}
