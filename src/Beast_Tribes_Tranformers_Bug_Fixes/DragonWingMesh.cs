/*
 * Gives a male dragon bundle instance a skinned wing mesh whose membrane is visible from both
 * sides. If a skinned "Wings" renderer already exists, it is only split into frame and membrane
 * submeshes. Otherwise the female prefab's wing mesh is cloned and rebound to male bones matched
 * by name with numeric suffixes stripped, and its bindposes are rebuilt from BundleBindPoseMap
 * rest matrices. Any rigid "Wings" MeshRenderer is disabled. Every mesh and material created here
 * is owned by a DragonWingMeshLifetime, which destroys them and removes their entries from the
 * per-material texture cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BeastTribesFixesMod
{
    internal static class DragonWingMesh
    {
        /// <summary>
        /// Strips a trailing "_digits" and/or ".digits", so "Wing_L.001" and "Wing_L_2" both become
        /// "Wing_L".
        /// </summary>
        private static readonly Regex Suffix = new Regex(@"(_\d+)?(\.\d+)?$");
        private static readonly Dictionary<int, (Texture2D skin, Texture2D normal)> OriginalTextures =
            new Dictionary<int, (Texture2D skin, Texture2D normal)>();

        internal static void AttachIfMissing(GameObject instance, GameObject femalePrefab)
        {
            var existing = instance.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name == "Wings");
            var skinnedWings = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(s => s.name == "Wings");
            if (skinnedWings != null)
            {
                // The male naming is used only when a rigid wing renderer is present alongside the
                // skinned one.
                RestoreMembrane(skinnedWings, existing != null);
                if (existing != null) existing.enabled = false;
                return;
            }

            // A null female prefab falls through to the warning below.
            var source = femalePrefab?.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(s => s.name == "Wings");
            if (source == null || source.sharedMesh == null)
            {
                Plugin.Log.LogWarning(
                    "[DragonWingMesh] Male dragon has no wing renderer and female wing source is unavailable.");
                return;
            }
            var maleBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            var bundlePoses = BundleBindPoseMap.Collect(instance);
            foreach (var t in instance.GetComponentsInChildren<Transform>(true))
            {
                string key = Suffix.Replace(t.name, "");
                // On name collisions the first transform in hierarchy order wins.
                if (!maleBones.ContainsKey(key))
                    maleBones.Add(key, t);
            }
            // Every female wing bone must map to a male bone; one miss aborts before any object is
            // created, so no half-built renderer is left behind.
            var boneSet = new Transform[source.bones.Length];
            for (int i = 0; i < boneSet.Length; i++)
            {
                var femaleBone = source.bones[i];
                if (femaleBone == null ||
                    !maleBones.TryGetValue(Suffix.Replace(femaleBone.name, ""), out boneSet[i]))
                {
                    Plugin.Log.LogWarning(
                        $"[DragonWingMesh] Wing bone '{femaleBone?.name ?? "null"}' absent on male rig; skipping renderer.");
                    return;
                }
            }

            var host = new GameObject("Wings");
            host.transform.SetParent(instance.transform, false);
            // The new host copies the source's local transform, but relative to the bundle root.
            host.transform.localPosition = source.transform.localPosition;
            host.transform.localRotation = source.transform.localRotation;
            host.transform.localScale    = source.transform.localScale;
            var renderer = host.AddComponent<SkinnedMeshRenderer>();
            var mesh = UnityEngine.Object.Instantiate(source.sharedMesh);
            mesh.name = "DragonMale_Wings";
            var bindPoses = new Matrix4x4[boneSet.Length];
            for (int i = 0; i < boneSet.Length; i++)
            {
                // Authored rest matrices are preferred; the fallback uses the bone's current
                // transform, which bakes whatever pose it is in at that moment into the rest pose.
                Matrix4x4 boneToWorld = bundlePoses.TryGetValue(boneSet[i], out var authored)
                    ? authored
                    : boneSet[i].localToWorldMatrix;
                // Standard bindpose: mesh space to world through the host, then into bone space at
                // rest.
                bindPoses[i] = boneToWorld.inverse * host.transform.localToWorldMatrix;
            }
            mesh.bindposes = bindPoses;
            renderer.sharedMesh = mesh;
            // The lifetime owns the clone from above; RestoreMembrane then destroys it once the
            // split copy replaces it.
            host.AddComponent<DragonWingMeshLifetime>().Mesh = mesh;
            // Materials from the rigid renderer win over the female ones.
            renderer.sharedMaterials = existing != null
                ? existing.sharedMaterials
                : source.sharedMaterials;
            renderer.bones = boneSet;
            // The root bone is remapped the same way; if no match is found, the renderer keeps its
            // default root.
            if (source.rootBone != null &&
                maleBones.TryGetValue(Suffix.Replace(source.rootBone.name, ""), out var root))
                renderer.rootBone = root;
            renderer.updateWhenOffscreen = source.updateWhenOffscreen;
            RestoreMembrane(renderer, true);
            if (existing != null) existing.enabled = false;
            Plugin.Log.LogInfo(
                $"[DragonWingMesh] Attached female wing mesh to {boneSet.Length} male bones with remapped bindposes " +
                $"({bundlePoses.Count} authored rest matrices available); disabled original rigid wing renderer.");
        }

        private static void RestoreMembrane(SkinnedMeshRenderer renderer, bool male)
        {
            var source = renderer.sharedMesh;
            var existingMaterial = renderer.sharedMaterial;
            if (source == null || existingMaterial == null)
                return;
            // Only the known 443-vertex, 1512-index wing mesh is split: the first 852 indices stay
            // as the frame submesh, the remaining 660 form the membrane, appended a second time
            // with reversed winding so it is visible from both sides.
            if (source.subMeshCount != 1 || source.vertexCount != 443) return;
            int[] indices = source.GetTriangles(0);
            if (indices.Length != 1512) return;

            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_FrameMembrane";
            var frame = new int[852];
            var membrane = new int[1320];
            Array.Copy(indices, 0, frame, 0, frame.Length);
            Array.Copy(indices, frame.Length, membrane, 0, 660);
            // Each membrane triangle is copied with its last two indices swapped: (a, b, c) at
            // slot i becomes (a, c, b) at slot 660 + i.
            for (int i = 0; i < 660; i += 3)
            {
                membrane[660 + i] = membrane[i];
                membrane[660 + i + 1] = membrane[i + 2];
                membrane[660 + i + 2] = membrane[i + 1];
            }
            mesh.subMeshCount = 2;
            mesh.SetTriangles(frame, 0);
            mesh.SetTriangles(membrane, 1);
            renderer.sharedMesh = mesh;

            // The frame keeps a clone of the original material; the membrane clones the frame
            // and gets the bundled wing textures.
            Material frameMaterial = new Material(existingMaterial) {
                name = male ? "DragonWings_Male_Frame" : "DragonWings_Female_Frame" };
            Material membraneMaterial = new Material(frameMaterial) {
                name = male ? "DragonWings_Male_Membrane" : "DragonWings_Female_Membrane" };
            string textureName = male ? "Dragon02 1" : "Dragon02";
            string normalName = male ? "Dragon02_Material_OriginalUV_Normal_Decoded 1"
                : "Dragon02_Material_OriginalUV_Normal_Decoded";
            // All bundle textures are loaded on every call; a null bundle leaves both textures
            // null, producing the warning below and no bump map.
            var textures = BeastBodyPatch.BeastsBundle?.LoadAllAssets<Texture2D>();
            var skin = textures?.FirstOrDefault(t => t.name == textureName);
            var normal = textures?.FirstOrDefault(t => t.name == normalName);
            if (skin != null)
            {
                membraneMaterial.SetTexture("_BaseMap", skin);
                membraneMaterial.SetTexture("_MainTex", skin);
            }
            else
            {
                Plugin.Log.LogWarning($"[DragonWingMesh] Missing membrane atlas '{textureName}'.");
            }
            // A missing normal map is skipped without a warning.
            if (normal != null) membraneMaterial.SetTexture("_BumpMap", normal);
            renderer.sharedMaterials = new[] { frameMaterial, membraneMaterial };
            var lifetime = renderer.GetComponent<DragonWingMeshLifetime>();
            if (lifetime == null) lifetime = renderer.gameObject.AddComponent<DragonWingMeshLifetime>();
            // Destroys the mesh this renderer previously owned (for example the clone from
            // AttachIfMissing) now that the split copy is in use.
            if (lifetime.Mesh != null) UnityEngine.Object.Destroy(lifetime.Mesh);
            lifetime.Mesh = mesh;
            lifetime.Materials = new[] { frameMaterial, membraneMaterial };
            Plugin.Log.LogInfo(
                $"[DragonWingMesh] Restored frame/membrane submeshes and '{textureName}' on {renderer.name}.");
        }

        // Captures the original wing textures once per material instance and hands them back,
        // falling back to the given textures where none were found.
        internal static void Textures(SkinnedMeshRenderer smr, Material mat,
            ref Texture2D skin, ref Texture2D normal)
        {
            if (smr.name != "Wings") return;
            if (mat.name.IndexOf("DragonWings", StringComparison.OrdinalIgnoreCase) < 0) return;
            int id = mat.GetInstanceID();
            // The cache is filled once per material instance, so later texture changes on the same
            // material are not picked up.
            if (!OriginalTextures.TryGetValue(id, out var cached))
            {
                Texture2D s = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") as Texture2D
                    : mat.mainTexture as Texture2D;
                Texture2D n = mat.HasProperty("_BumpMap") ? mat.GetTexture("_BumpMap") as Texture2D : null;
                cached = (s, n);
                OriginalTextures[id] = cached;
            }
            // Cached entries that were null leave the caller's textures untouched.
            skin   = cached.skin   ?? skin;
            normal = cached.normal ?? normal;
        }

        /// <summary>
        /// Called as the owning component destroys a material, so the cache does not keep entries
        /// for destroyed materials.
        /// </summary>
        internal static void Forget(Material material) =>
            OriginalTextures.Remove(material.GetInstanceID());
    }

    internal sealed class DragonWingMeshLifetime : MonoBehaviour
    {
        internal Mesh Mesh;
        /// <summary>
        /// Empty by default, since RestoreMembrane can return early without assigning materials,
        /// which keeps the loop in OnDestroy valid.
        /// </summary>
        internal Material[] Materials = Array.Empty<Material>();
        private void OnDestroy()
        {
            if (Mesh != null)
                UnityEngine.Object.Destroy(Mesh);
            foreach (var material in Materials)
            {
                if (material == null) continue;
                DragonWingMesh.Forget(material);
                UnityEngine.Object.Destroy(material);
            }
        }
    }
}
