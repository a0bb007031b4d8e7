/*
 * Gives the scene a dithered grayscale look and leaves some objects with their own shading. A
 * repeating scan runs while the component is enabled. Sosig renderers get a red-leaning _Color
 * tint through a shared property block, and other FVRPhysicalObject renderers get a blue-leaning
 * one. Renderers under tokens, health pickups and horseshoe pickups are marked so the environment
 * pass skips them. Every other MeshRenderer and SkinnedMeshRenderer has its opaque materials
 * swapped for cached dither copies. m_categorized is the shared record that stops a renderer from
 * being handled twice, and RestoreAll undoes every change when the component is disabled.
 */
using UnityEngine;
using System.Collections.Generic;
using FistVR;

namespace MelteRen
{
    public class CustomDitherGlassesEffect : MonoBehaviour
    {
        private const string ShaderName = "Hidden/MelteRen/MonochromeDither";
        /// <summary>
        /// Unity's AlphaTest queue value; a material with a higher queue, such as Transparent at
        /// 3000, keeps its own material.
        /// </summary>
        private const int MaxOpaqueRenderQueue = 2450;

        public Shader DitherShader;

        public Color SosigTint = new Color(1.4f, 0.55f, 0.55f, 1f);
        public Color InteractableTint = new Color(0.85f, 0.85f, 1.25f, 1f);

        public float RescanInterval = 1f;
        public float GrayLevels = 16f;
        [Range(0f, 1f)] public float DitherStrength = 1f;

        /// <summary>
        /// Holds the original sharedMaterials only for renderers that had at least one material
        /// replaced, so RestoreAll can put them back.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> m_originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Keyed by original material, so renderers sharing one material also share one dither
        /// copy.
        /// </summary>
        private readonly Dictionary<Material, Material> m_ditherMatCache = new Dictionary<Material, Material>();
        /// <summary>
        /// Every renderer already tinted, dithered, checked or marked as a collectible; scans skip
        /// it until RestoreAll clears the set.
        /// </summary>
        private readonly HashSet<Renderer> m_categorized = new HashSet<Renderer>();
        private readonly HashSet<Renderer> m_tintedRenderers = new HashSet<Renderer>();

        private MaterialPropertyBlock m_sosigBlock;
        private MaterialPropertyBlock m_interactableBlock;

        private void Awake()
        {
            // If neither the inspector nor Shader.Find supplies a shader, RescanAndApply returns
            // at once and nothing is changed.
            if (DitherShader == null)
            {
                DitherShader = Shader.Find(ShaderName);
            }

            m_sosigBlock = new MaterialPropertyBlock();
            // The tint colours are copied into the blocks here, so changing SosigTint or
            // InteractableTint later has no effect.
            m_sosigBlock.SetColor("_Color", SosigTint);

            m_interactableBlock = new MaterialPropertyBlock();
            m_interactableBlock.SetColor("_Color", InteractableTint);
        }

        private void OnEnable()
        {
            // The first scan runs at once, and the interval is read only on enable with a floor of
            // 0.1 s, so a RescanInterval of 0 scans ten times a second.
            InvokeRepeating("RescanAndApply", 0f, Mathf.Max(0.1f, RescanInterval));
        }

        private void OnDisable()
        {
            CancelInvoke("RescanAndApply");
            RestoreAll();
        }

        private void OnDestroy()
        {
            // After OnDisable the collections are already empty, so this second call only matters
            // if the object is destroyed while still enabled.
            RestoreAll();
        }

        private void RescanAndApply()
        {
            if (DitherShader == null)
            {
                return;
            }

            // Rebuilt on every scan so the interactable pass below never gives a sosig renderer
            // the interactable tint.
            HashSet<Renderer> sosigRenderers = new HashSet<Renderer>();

            foreach (Sosig sosig in FindObjectsOfType<Sosig>())
            {
                Renderer[] renderers = sosig.Renderers;
                if (renderers == null)
                {
                    continue;
                }
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null)
                    {
                        continue;
                    }
                    sosigRenderers.Add(r);
                    if (!m_categorized.Contains(r))
                    {
                        TintRenderer(r, m_sosigBlock);
                    }
                }
            }

            foreach (FVRPhysicalObject interactable in FindObjectsOfType<FVRPhysicalObject>())
            {
                // Passing true includes inactive children, so hidden parts are tinted too.
                Renderer[] renderers = interactable.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (sosigRenderers.Contains(r) || m_categorized.Contains(r))
                    {
                        continue;
                    }
                    TintRenderer(r, m_interactableBlock);
                }
            }

            // Runs before the environment pass so pickup renderers are already in m_categorized
            // and keep their original materials.
            MarkCollectiblesCategorized<TNH_Token>();
            MarkCollectiblesCategorized<HealthPickUp>();
            MarkCollectiblesCategorized<wwHorseShoeGamePickup>();

            ApplyEnvironmentDither<MeshRenderer>();
            ApplyEnvironmentDither<SkinnedMeshRenderer>();
        }

        private void MarkCollectiblesCategorized<T>() where T : Component
        {
            T[] found = FindObjectsOfType<T>();
            for (int i = 0; i < found.Length; i++)
            {
                Renderer[] renderers = found[i].GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    m_categorized.Add(renderers[j]);
                }
            }
        }

        /// <summary>
        /// Called once for each renderer type, because FindObjectsOfType&lt;T&gt; only returns
        /// objects of the requested type.
        /// </summary>
        private void ApplyEnvironmentDither<T>() where T : Renderer
        {
            foreach (Renderer r in FindObjectsOfType<T>())
            {
                if (m_categorized.Contains(r) || m_originalMaterials.ContainsKey(r))
                {
                    continue;
                }

                Material[] originalMats = r.sharedMaterials;
                Material[] newMats = new Material[originalMats.Length];
                bool anyReplaced = false;
                for (int i = 0; i < originalMats.Length; i++)
                {
                    Material mat = originalMats[i];
                    // A material is kept when it is null, has no shader, already uses the dither
                    // shader, or renders after the AlphaTest queue.
                    if (mat == null || mat.shader == null || mat.shader.name == ShaderName ||
                        mat.renderQueue > MaxOpaqueRenderQueue)
                    {
                        newMats[i] = mat;
                        continue;
                    }
                    newMats[i] = GetOrCreateDitherMaterial(mat);
                    anyReplaced = true;
                }

                // The renderer is recorded in m_categorized even when nothing was swapped, so an
                // all-transparent renderer is checked only once.
                if (anyReplaced)
                {
                    m_originalMaterials[r] = originalMats;
                    r.materials = newMats;
                }

                m_categorized.Add(r);
            }
        }

        /// <summary>
        /// GrayLevels and DitherStrength are read only when a copy is first made, so later changes
        /// reach only materials created afterwards.
        /// </summary>
        private Material GetOrCreateDitherMaterial(Material original)
        {
            Material mat;
            if (m_ditherMatCache.TryGetValue(original, out mat))
            {
                return mat;
            }

            mat = new Material(DitherShader);
            mat.name = original.name + "_Dither";

            // Texture, colour and cutoff are copied only when the source shader declares them;
            // other properties fall back to the dither shader's defaults.
            if (original.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", original.GetTexture("_MainTex"));
            }
            if (original.HasProperty("_Color"))
            {
                mat.SetColor("_Color", original.GetColor("_Color"));
            }
            if (original.HasProperty("_Cutoff"))
            {
                mat.SetFloat("_Cutoff", original.GetFloat("_Cutoff"));
            }
            mat.SetFloat("_Levels", GrayLevels);
            mat.SetFloat("_DitherStrength", DitherStrength);
            // Keeping the original queue preserves the draw order of alpha-tested materials.
            mat.renderQueue = original.renderQueue;

            m_ditherMatCache[original] = mat;
            return mat;
        }

        private void TintRenderer(Renderer r, MaterialPropertyBlock block)
        {
            // A property block overrides _Color for this renderer without creating a material
            // instance, so clearing it later restores the original look.
            r.SetPropertyBlock(block);
            m_tintedRenderers.Add(r);
            m_categorized.Add(r);
        }

        private void RestoreAll()
        {
            foreach (KeyValuePair<Renderer, Material[]> kvp in m_originalMaterials)
            {
                // Unity reports a destroyed renderer as null, so renderers removed from the scene
                // are skipped.
                if (kvp.Key != null)
                {
                    kvp.Key.materials = kvp.Value;
                }
            }
            m_originalMaterials.Clear();

            foreach (Renderer r in m_tintedRenderers)
            {
                if (r != null)
                {
                    r.SetPropertyBlock(null);
                }
            }
            m_tintedRenderers.Clear();
            // Clearing this lets the next enable treat every renderer as new.
            m_categorized.Clear();

            // Dither copies are destroyed only after every renderer has been given its originals
            // back.
            foreach (Material mat in m_ditherMatCache.Values)
            {
                if (mat != null)
                {
                    Destroy(mat);
                }
            }
            m_ditherMatCache.Clear();
        }
    }
}
