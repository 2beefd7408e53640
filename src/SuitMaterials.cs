/*
 * Replaces every material on a model's renderers with clones of a native game material, set up for
 * HDRP with only the original's base color texture. Each slot gets a role from its texture name
 * and its renderer name, and slots that share role and texture share one clone. A missing texture
 * throws after destroying the clones made so far. It also sets each renderer's layer mask and
 * makes skins update offscreen, then returns the distinct clones it made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace KaineSuit
{
    internal static class SuitMaterials
    {
        internal static Material[] Apply(GameObject model, Material native)
        {
            if (!model || !native)
                throw new Exception("Kaine material setup needs a model and native game material");
            // Keyed by role and texture, so materials share a clone only when both match.
            var byRole = new Dictionary<(string, Texture), Material>();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    Material original = materials[i];
                    if (!original) continue;
                    // _BaseColorMap is read first, then mainTexture. A material with neither
                    // aborts the whole setup, and the clones made so far are destroyed.
                    Texture sourceTexture = original.HasProperty("_BaseColorMap")
                        ? original.GetTexture("_BaseColorMap") : original.mainTexture;
                    if (!sourceTexture) sourceTexture = original.mainTexture;
                    if (!sourceTexture)
                    {
                        foreach (Material clone in byRole.Values) UnityEngine.Object.Destroy(clone);
                        throw new Exception("Missing Kaine texture on " + original.name);
                    }
                    // Family comes from a case-sensitive match on the texture name: a texture
                    // named "Kaine_Hair_D" is Hair, one with "Face" is Face, anything else is
                    // Body.
                    string textureName = sourceTexture.name;
                    string family = textureName.Contains("Hair") ? "Hair"
                        : textureName.Contains("Face") ? "Face" : "Body";
                    // An eye is a renderer whose name contains "eye" but not "eyelash"; the match
                    // is case-sensitive, so "Eye" is not caught.
                    bool eye = renderer.name.Contains("eye") && !renderer.name.Contains("eyelash");
                    bool cutout = family != "Face";
                    // Only Face is opaque, so roles look like "Hair_Cutout", "Body_Cutout_Eye" or
                    // "Face_Opaque".
                    string role = family + (cutout ? "_Cutout" : "_Opaque") + (eye ? "_Eye" : "");
                    Material material;
                    if (!byRole.TryGetValue((role, sourceTexture), out material))
                    {
                        // Cloning the native material keeps the game's shader; the original
                        // material's shader is not used.
                        material = new Material(native);
                        material.name = "Kaine_Game_" + role;
                        // Detail textures and their keywords are cleared so only the base color
                        // texture shapes the surface.
                        foreach (string removed in new[] {
                            "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap" })
                            if (material.HasProperty(removed))
                                material.SetTexture(removed, null);
                        foreach (string keyword in new[] {
                            "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_EMISSIVE_COLOR_MAP",
                            "_DETAIL_MAP", "_SURFACE_TYPE_TRANSPARENT" })
                            material.DisableKeyword(keyword);
                        material.SetTexture("_BaseColorMap", sourceTexture);
                        material.SetColor("_BaseColor", Color.white);
                        material.SetTextureScale("_BaseColorMap", Vector2.one);
                        material.SetTextureOffset("_BaseColorMap", Vector2.zero);
                        // UV channel 0 with plain mapping, so the model's own UVs place the
                        // texture.
                        Set(material, "_UVBase", 0);
                        material.SetVector("_UVMappingMask", new Vector4(1, 0, 0, 0));
                        material.DisableKeyword("_MAPPING_PLANAR");
                        material.DisableKeyword("_MAPPING_TRIPLANAR");
                        Set(material, "_Metallic", 0);
                        Set(material, "_Smoothness", eye ? 0.35f : 0.25f);
                        Set(material, "_NormalScale", 0);
                        Set(material, "_AORemapMin", 1);
                        Set(material, "_AORemapMax", 1);
                        // The surface stays opaque; Hair and Body get their holes from alpha
                        // clipping at 0.4 instead of blending.
                        Set(material, "_SurfaceType", 0);
                        Set(material, "_AlphaRemapMin", 0);
                        Set(material, "_AlphaRemapMax", 1);
                        Set(material, "_AlphaCutoffEnable", cutout ? 1 : 0);
                        Set(material, "_AlphaCutoff", 0.4f);
                        Set(material, "_AlphaCutoffShadow", 0.4f);
                        Set(material, "_AlphaCutoffPrepass", 0.4f);
                        Set(material, "_AlphaCutoffPostpass", 0.4f);
                        // Double-sided with culling off, so back faces of thin parts such as hair
                        // still draw.
                        Set(material, "_DoubleSidedEnable", 1);
                        Set(material, "_DoubleSidedNormalMode", 1);
                        Set(material, "_CullMode", 0);
                        Set(material, "_CullModeForward", 0);
                        Set(material, "_OpaqueCullMode", 0);
                        // Eyes get a faint emission, with their own texture as the emissive map
                        // that was cleared above; other roles emit black.
                        if (material.HasProperty("_EmissiveColor"))
                            material.SetColor("_EmissiveColor",
                                eye ? new Color(.015f, .015f, .015f) : Color.black);
                        if (eye) material.SetTexture("_EmissiveColorMap", sourceTexture);
                        // The queue, tag and alpha-test keyword are set after validation, so these
                        // are the values left on the clone.
                        HDMaterial.ValidateMaterial(material);
                        // 2450 is Unity's AlphaTest queue and 2000 its Geometry queue.
                        material.renderQueue = cutout ? 2450 : 2000;
                        material.SetOverrideTag("RenderType",
                            cutout ? "TransparentCutout" : "Opaque");
                        if (cutout) material.EnableKeyword("_ALPHATEST_ON");
                        else material.DisableKeyword("_ALPHATEST_ON");
                        material.EnableKeyword("_DOUBLESIDED_ON");
                        byRole.Add((role, sourceTexture), material);
                    }
                    materials[i] = material;
                }
                // sharedMaterials hands out a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
                renderer.renderingLayerMask = 513u;
                SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                // Bounds are recomputed every frame, so an animated skin is not culled on the
                // bounds of its bind pose.
                if (skin) skin.updateWhenOffscreen = true;
            }
            Material[] clones = new Material[byRole.Count];
            byRole.Values.CopyTo(clones, 0);
            return clones;
        }

        /// <summary>
        /// Writes only properties the shader has, so the same settings work on native shaders that
        /// lack some of them.
        /// </summary>
        private static void Set(Material m, string name, float value)
        {
            if (m.HasProperty(name)) m.SetFloat(name, value);
        }
    }
}
