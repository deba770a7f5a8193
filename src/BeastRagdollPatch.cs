/*
 * Dresses a freshly created ragdoll in the beast bundle body the live humanoid wore, so the corpse
 * keeps the beast's look. The Harmony postfix checks the humanoid's BeastBodyRig for an active
 * bundle variant and looks up that variant's assets. BuildBundleOnRagdoll then hides the ragdoll's
 * own renderers and instantiates the prefab under it. It re-shades the bundle from a non-URP
 * material and pairs bundle bones with ragdoll bones by name. The pairs and their rest rotations
 * go into a BeastRagdollRig on the ragdoll, whose LateUpdate copies ragdoll motion onto the bundle
 * each frame and whose OnDestroy removes the bundle.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using static BeastTribesFixesMod.Plugin;
using static BeastTribesFixesMod.BeastBodyRig;

namespace BeastTribesFixesMod
{
    // Corpse / ragdoll appearance.
    //
    // On death Humanoid.OnRagdollCreated creates a Ragdoll. This patch mounts the
    // body's active bundle variant onto the freshly-created ragdoll, hides the
    // ragdoll's own renderers and drives the bundle bones from the ragdoll bones,
    // so the corpse looks like the live body did.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
    internal static class BeastRagdollPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) return;

            // Everything runs inside this try so any failure while mounting is logged instead of
            // escaping into the game's ragdoll creation.
            try
            {
                var rig = __instance.GetComponent<BeastBodyRig>();
                if (rig == null)
                {
                    // Not a mod body. Skip.
                    return;
                }

                string key = rig.ActiveBundleVariantKey;
                // Without a variant key, or when the human body is not being hidden, the ragdoll
                // keeps its own renderers untouched.
                if (string.IsNullOrEmpty(key) || !rig.HideHumanBodyBundle)
                {
                    Log.LogInfo($"[BeastRagdollPatch] No active bundle variant on '{__instance.name}' — skipping ragdoll bundle.");
                    return;
                }

                // A registered key whose prefab is null counts as missing; skin and normal may
                // still be null and are simply not applied later.
                if (!BeastBodyPatch.TryGetVariantAssets(key,
                        out var prefab, out var skin, out var normal) || prefab == null)
                {
                    Log.LogWarning($"[BeastRagdollPatch] No variant asset registered for key '{key}'.");
                    return;
                }

                BuildBundleOnRagdoll(ragdoll, prefab, skin, normal, key);
            }
            catch (Exception ex)
            {
                Log.LogError($"[BeastRagdollPatch] Postfix threw: {ex}");
            }
        }

        // =================== ragdoll-side bundle build ===================

        private static void BuildBundleOnRagdoll(Ragdoll ragdollComp, GameObject prefab,
                                                  Texture2D skin, Texture2D normal, string variantKey)
        {
            var ragRoot = ragdollComp.transform;
            var ragdollGO = ragdollComp.gameObject;

            // Build bind-rot map keyed by bone name from the live ragdoll's mesh SMRs.
            var bindRotByName = BuildBindRotMap(ragRoot, null);

            // Hide all source mesh renderers on the ragdoll.
            var nameMap = new Dictionary<string, Transform>();
            // First transform found under each name wins and later duplicates are ignored;
            // inactive objects are included.
            foreach (var t in ragRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!nameMap.ContainsKey(t.name)) nameMap[t.name] = t;
            }
            // Renderers are disabled before the bundle is instantiated, so the bundle's own
            // renderers stay enabled.
            foreach (var r in ragRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null) r.enabled = false;
            }

            // Parented to the ragdoll root and reset to identity, so the bundle root sits exactly
            // on the ragdoll root.
            var bundleInstance = UnityEngine.Object.Instantiate(prefab, ragRoot);
            bundleInstance.name = "btfix_ragdoll_bundle";
            bundleInstance.transform.localPosition = Vector3.zero;
            bundleInstance.transform.localRotation = Quaternion.identity;
            bundleInstance.transform.localScale = Vector3.one;

            // Dragon variants get a wing mesh attached if missing; the male
            // variant uses the female prefab as its reference.
            if (variantKey.StartsWith("dragon_", StringComparison.Ordinal))
            {
                GameObject wingSource = null;
                // Only dragon_M borrows the dragon_F prefab as wing source; other dragon keys pass
                // null.
                if (variantKey == "dragon_M")
                    BeastBodyPatch.TryGetVariantAssets("dragon_F", out wingSource, out _, out _);
                DragonWingMesh.AttachIfMissing(bundleInstance, wingSource);
            }

            // Disabled so no Animator poses the bundle bones; BeastRagdollRig is then the only
            // thing moving them.
            foreach (var a in bundleInstance.GetComponentsInChildren<Animator>(true)) a.enabled = false;

            SwapBundleShadersOnRagdoll(bundleInstance,
                ragdollComp.m_mainModel as SkinnedMeshRenderer, skin, normal);

            // Strips an optional trailing _digits and then an optional .digits, e.g. "Spine_1" →
            // "Spine", "Spine.001" → "Spine", "Spine_2.003" → "Spine".
            var selfSuffix = new Regex(@"(_\d+)?(\.\d+)?$");
            var bundleBind = BundleBindPoseMap.Collect(bundleInstance);
            var pairs = new System.Collections.Generic.List<BeastBodyPatch.BonePair>();
            var bundleAll = bundleInstance.GetComponentsInChildren<Transform>(true);
            int matched = 0, unmatched = 0;
            foreach (var bt in bundleAll)
            {
                // Strip our own `_N` / `.N` suffix, then also try the name with
                // `_` treated as `.` as a fallback lookup.
                string stripped = selfSuffix.Replace(bt.name, "");
                string dotForm = stripped.Replace('_', '.');
                // The stripped name is tried first, then its dotted form ("Left_Arm" →
                // "Left.Arm"); bundle bones with neither match are left in their instantiated
                // pose.
                if (!nameMap.TryGetValue(stripped, out var rt) &&
                    !nameMap.TryGetValue(dotForm, out rt))
                {
                    unmatched++; continue;
                }
                // When no ragdoll SMR lists this bone, its current world rotation stands in as
                // rest.
                if (!bindRotByName.TryGetValue(rt.name, out var bindRotWorld))
                    bindRotWorld = rt.rotation;
                // Same fallback for the bundle side: the bone's current rotation if
                // BundleBindPoseMap has no entry.
                Quaternion bundleBindRotWorld = bundleBind.TryGetValue(bt, out var btBindWorld)
                    ? btBindWorld.rotation : bt.rotation;

                // LateUpdate computes bundle = game * inverse(gameRest) * bundleRest, applying the
                // ragdoll bone's rotation away from its rest onto the bundle's rest; with the
                // ragdoll bone at rest the bundle bone gets exactly bundleRest.
                pairs.Add(new BeastBodyPatch.BonePair
                {
                    Game = rt,
                    Bundle = bt,
                    GameRestWorldInv = Quaternion.Inverse(bindRotWorld),
                    BundleRestWorld = bundleBindRotWorld,
                });
                matched++;
            }

            // First pair whose ragdoll bone is named Hips; -1 means no bundle bone is ever
            // positioned, only rotated.
            int hipsIdx = -1;
            for (int i = 0; i < pairs.Count; i++)
                if (pairs[i].Game != null && pairs[i].Game.name == "Hips") { hipsIdx = i; break; }

            var rig = ragdollGO.AddComponent<BeastRagdollRig>();
            rig.BundleInstance = bundleInstance;
            rig.BonePairs = pairs.ToArray();
            rig.HipsPairIndex = hipsIdx;

            // Further bundle bones paired with Hips keep their offset relative
            // to the main Hips bundle bone.
            if (hipsIdx >= 0)
            {
                // Suffix stripping can map several bundle bones onto the ragdoll Hips; each extra
                // one stores its position in the main hips bundle bone's local space, captured in
                // the instantiated pose.
                for (int i = 0; i < pairs.Count; i++)
                {
                    if (i == hipsIdx) continue;
                    if (pairs[i].Game?.name != "Hips") continue;
                    if (pairs[i].Bundle == null) continue;
                    rig.AdditionalHips.Add((
                        pairs[i].Bundle,
                        pairs[hipsIdx].Bundle.InverseTransformPoint(pairs[i].Bundle.position)));
                }
            }

            // The key is split at its last underscore, e.g. "dragon_M" → "dragon" and 'M'; a key
            // without '_' makes Substring throw, which the Postfix catch logs after the bundle and
            // rig are already in place.
            TailPhysics.BindToBundle(bundleInstance, variantKey.Substring(0, variantKey.LastIndexOf('_')), variantKey[variantKey.Length - 1]);

            Log.LogInfo($"[BeastRagdollPatch] Mounted bundle '{variantKey}' on ragdoll: " +
                        $"{matched} bone pairs, {unmatched} unmatched bundle bones (ears/tail are OK to miss), " +
                        $"hipsIdx={hipsIdx}.");
        }

        // Walk a hierarchy's skinned mesh renderers and return bone name →
        // bind-pose world rotation.
        private static Dictionary<string, Quaternion> BuildBindRotMap(Transform root, Regex suffixStrip)
        {
            // A null root yields an empty map.
            var map = new Dictionary<string, Quaternion>();
            if (root == null) return map;

            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null || smr.bones == null) continue;
                var bindposes = smr.sharedMesh.bindposes;
                // Bindposes are indexed like bones, so a renderer whose counts differ is skipped
                // rather than misaligned.
                if (bindposes == null || bindposes.Length != smr.bones.Length) continue;
                var rendererLocalToWorld = smr.localToWorldMatrix;
                // World bind rotation is the renderer's local-to-world times the inverse bindpose;
                // the first renderer listing a name keeps it.
                for (int i = 0; i < smr.bones.Length; i++)
                {
                    var t = smr.bones[i];
                    if (t == null) continue;
                    // Optionally strip a suffix from the bone name.
                    string name = suffixStrip != null ? suffixStrip.Replace(t.name, "") : t.name;
                    if (map.ContainsKey(name)) continue;
                    // Bind-pose world-space rotation: R_world(bone) = R(renderer) * R(invBind[i]).
                    // The first encountered SMR claims a slot.
                    map[name] = (rendererLocalToWorld * bindposes[i].inverse).rotation;
                }
            }
            return map;
        }

        // Find the live ragdoll's existing (non-URP) material and copy properties
        // onto every distinct bundle material via Material.CopyPropertiesFromMaterial,
        // then apply the variant's textures.
        private static void SwapBundleShadersOnRagdoll(GameObject bundleInstance,
                                                       SkinnedMeshRenderer refSmr,
                                                       Texture2D skin, Texture2D normal)
        {
            if (bundleInstance == null) return;

            Material referenceMat = null;
            // A material counts as a usable reference only if its shader name lacks "Universal
            // Render Pipeline".
            if (refSmr != null && refSmr.sharedMaterial != null && refSmr.sharedMaterial.shader != null &&
                refSmr.sharedMaterial.shader.name.IndexOf("Universal Render Pipeline", StringComparison.Ordinal) < 0)
            {
                referenceMat = refSmr.sharedMaterial;
            }
            if (referenceMat == null && refSmr != null)
            {
                // Searches the whole top-level hierarchy of the reference renderer, not only the
                // ragdoll; a null refSmr skips this search.
                foreach (var smr in refSmr.transform.root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMaterial == null) continue;
                    var s = smr.sharedMaterial.shader;
                    if (s == null) continue;
                    if (s.name.IndexOf("Universal Render Pipeline", StringComparison.Ordinal) >= 0) continue;
                    referenceMat = smr.sharedMaterial; break;
                }
            }
            if (referenceMat == null)
            {
                Log.LogWarning("[BeastRagdollPatch] No non-URP reference material found on ragdoll — bundle will render pink.");
                // Returning here leaves the bundle's materials untouched.
                return;
            }

            int mainId = Shader.PropertyToID("_MainTex");
            int skinBumpId = Shader.PropertyToID("_SkinBumpMap");
            int bumpId = Shader.PropertyToID("_BumpMap");

            // Instance IDs make a material shared by several renderers converted only once.
            var done = new HashSet<int>();
            foreach (var smr in bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (var m in smr.sharedMaterials)
                {
                    if (m == null) continue;
                    if (!done.Add(m.GetInstanceID())) continue;
                    var beastTex = skin;
                    var beastNormalTex = normal;
                    // May replace the textures for this renderer and material; otherwise the
                    // variant's skin and normal are used.
                    DragonWingMesh.Textures(smr, m, ref beastTex, ref beastNormalTex);

                    // The shader is swapped before copying so the copied properties land on the
                    // reference shader; a failed copy skips texture assignment for this material.
                    if (referenceMat.shader != null) m.shader = referenceMat.shader;
                    try { m.CopyPropertiesFromMaterial(referenceMat); }
                    catch (Exception ex)
                    {
                        Log.LogError($"[BeastRagdollPatch] CopyProperties failed on '{m.name}': {ex.Message}");
                        continue;
                    }

                    if (beastTex != null)
                    {
                        if (m.HasProperty(mainId)) m.SetTexture(mainId, beastTex);
                        m.mainTexture = beastTex;
                    }
                    // The normal map is written to _SkinBumpMap and _BumpMap wherever each exists.
                    if (beastNormalTex != null)
                    {
                        if (m.HasProperty(skinBumpId)) m.SetTexture(skinBumpId, beastNormalTex);
                        if (m.HasProperty(bumpId)) m.SetTexture(bumpId, beastNormalTex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per-frame driver that makes the bundle follow the ragdoll bones it was paired with.
    /// </summary>
    internal sealed class BeastRagdollRig : MonoBehaviour
    {
        public GameObject BundleInstance;
        public int HipsPairIndex = -1;
        public BeastBodyPatch.BonePair[] BonePairs;
        /// <summary>
        /// Extra bundle bones paired with Hips, with positions in the main hips bundle bone's local
        /// space.
        /// </summary>
        public readonly List<(Transform bundle, Vector3 localPos)> AdditionalHips = new List<(Transform, Vector3)>();

        private void LateUpdate()
        {
            // Without pairs nothing runs, tail physics included.
            if (BonePairs == null) return;

            for (int i = 0; i < BonePairs.Length; i++)
            {
                // All rotations are written first, so the hips TransformPoint below uses this
                // frame's hips rotation.
                ref var p = ref BonePairs[i];
                if (p.Game == null || p.Bundle == null) continue;
                p.Bundle.rotation = p.Game.rotation * p.GameRestWorldInv * p.BundleRestWorld;
            }

            if (HipsPairIndex >= 0 && HipsPairIndex < BonePairs.Length)
            {
                ref var p = ref BonePairs[HipsPairIndex];
                if (p.Game != null && p.Bundle != null)
                {
                    // Only the hips are positioned; other bundle bones follow through the bundle
                    // hierarchy.
                    p.Bundle.position = p.Game.position;
                    foreach (var h in AdditionalHips)
                    {
                        if (h.bundle == null) continue;
                        h.bundle.position = p.Bundle.TransformPoint(h.localPos);
                    }
                }
            }

            // Tail physics runs after the bones are posed, always in non-flying mode.
            TailPhysics.Tick(BundleInstance, flying: false);
        }

        private void OnDestroy()
        {
            if (BundleInstance != null)
            {
                // Tail physics for this bundle is cleared before the bundle itself is destroyed.
                TailPhysics.Clear(BundleInstance);
                try { UnityEngine.Object.Destroy(BundleInstance); }
                catch { }
                BundleInstance = null;
            }
        }
    }
}
