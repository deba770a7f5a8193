/*
 * Binds a bundled body instance to a Humanoid and keeps it in step every frame. Each rig registers
 * itself in BeastBodyPatch's static rig set while enabled, publishes itself as the current rig in
 * LateUpdate, sets the bundle's active state and then runs bone and attachment syncing. A Harmony
 * postfix re-hides human body overlays after the equipment LOD group is rebuilt. BundleBindPoseMap
 * recovers each bone's rest matrix from skinned-mesh bindposes, and BundleMaterialSetup swaps or
 * clears renderer materials. Destroying the rig unpublishes it and tears down the bundle along
 * with its wing and tail state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Managers;

namespace BeastTribesFixesMod
{
    internal sealed class BeastBodyRig : MonoBehaviour
    {
        public Humanoid Host;
        public GameObject BundleInstance;
        public BeastBodyPatch.BonePair[] BonePairs;
        public bool SkeletonReady;
        public Vector3 GameHipsBindPlayerLocal;
        public Vector3 BundleHipsBindPlayerLocal;
        public bool HipsBindCaptured;
        /// <summary>
        /// Starts at -1, which is not a valid index into BonePairs.
        /// </summary>
        public int HipsPairIndex = -1;
        public readonly List<(Transform target, Vector3 bindPlayerLocal)> AdditionalHips =
            new List<(Transform target, Vector3 bindPlayerLocal)>();
        public bool UseFullXyzHipsSync;
        public readonly Dictionary<Transform, Matrix4x4> BindPosesPlayerLocal =
            new Dictionary<Transform, Matrix4x4>();
        public string ActiveBundleVariantKey;
        public readonly HashSet<SkinnedMeshRenderer> HiddenBodyOverlays =
            new HashSet<SkinnedMeshRenderer>();
        public Material BundleCleanMat;
        public bool PostSyncLogged;
        public bool VisibleRenderersLogged;
        public bool VerboseSetupLogged;
        public bool IsDigitigradeActive;
        public bool HideHumanBodyBundle;

        private void Awake() => BeastBodyPatch._activeRigs.Add(this);

        private void OnEnable() => BeastBodyPatch._activeRigs.Add(this);

        /// <summary>
        /// Removal on disable keeps inactive rigs out of the shared set until OnEnable adds them
        /// back.
        /// </summary>
        private void OnDisable() => BeastBodyPatch._activeRigs.Remove(this);

        private void Update() => DragonFlightAnimation.UpdatePlayer(Host);

        private void LateUpdate()
        {
            // SyncBones takes no rig argument, so this rig is published through the static field
            // right before it runs.
            BeastBodyPatch._currentRig = this;
            if (BundleInstance != null && Host != null)
            {
                // The bundle ends up active only while HideHumanBodyBundle is set and the host is
                // alive; SetActive runs only when the current state differs.
                bool show = !HideHumanBodyBundle || Host.IsDead();
                if (BundleInstance.activeSelf == show)
                    BundleInstance.SetActive(!show);
            }

            BeastBodyPatch.SyncBones();
            if (Host != null)
                HairAndHelmetFix.SyncHostAttachments(Host);
        }

        private void OnDestroy()
        {
            BeastBodyPatch._activeRigs.Remove(this);
            // Cleared only when it still points here, so another rig published since then keeps
            // its entry.
            if (BeastBodyPatch._currentRig == this)
                BeastBodyPatch._currentRig = null;
            if (BundleInstance != null)
            {
                // Wing and tail state keyed on the bundle is cleared before the bundle object is
                // destroyed.
                DragonFlightAnimation.Clear(BundleInstance, Host);
                TailPhysics.Clear(BundleInstance);
                try { UnityEngine.Object.Destroy(BundleInstance); } catch { }
                BundleInstance = null;
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    internal static class HumanBodyOverlayEquipPatch
    {
        [HarmonyPostfix]
        public static void Postfix(VisEquipment __instance)
        {
            var rig = __instance.GetComponent<BeastBodyRig>();
            // Overlays are hidden again after each LOD group update, but only for rigs in
            // digitigrade or hidden-body mode.
            if (rig == null || (!rig.IsDigitigradeActive && !rig.HideHumanBodyBundle))
                return;
            BeastBodyPatch.SetHumanBodyOverlaysHidden(__instance, rig, true);
        }
    }

    internal static class BundleBindPoseMap
    {
        /// <summary>
        /// Maps each bone to its world-space rest matrix. Because a bindpose is the bone's
        /// world-to-local matrix times the renderer's local-to-world matrix at bind time,
        /// renderer.localToWorldMatrix * bindpose.inverse yields the bone's local-to-world matrix,
        /// using the renderer's current placement.
        /// </summary>
        internal static Dictionary<Transform, Matrix4x4> Collect(GameObject instance)
        {
            var poses = new Dictionary<Transform, Matrix4x4>();
            var strengths = new Dictionary<Transform, int>();
            foreach (var renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = renderer.sharedMesh;
                if (mesh == null)
                    continue;
                var renderBones = renderer.bones;
                var pose = mesh.bindposes;
                // Renderers whose bone and bindpose arrays differ in length cannot be paired index
                // by index and are skipped.
                if (renderBones.Length != pose.Length)
                    continue;
                var weighted = WeightedBones(mesh, renderBones.Length);
                for (int i = 0; i < renderBones.Length; i++)
                {
                    var bone = renderBones[i];
                    if (bone == null)
                        continue;
                    // Strength ranks the evidence: 2 if some vertex is weighted to the bone, 1 for
                    // a non-identity bindpose, 0 for neither. For example, a bone that is merely
                    // listed in renderer A (1) but weighted in renderer B (2) takes B's matrix.
                    int strength = weighted[i] ? 2 : (!pose[i].isIdentity ? 1 : 0);
                    // Strength-0 bones are never stored; on ties the first renderer found keeps
                    // its matrix.
                    if (strength == 0 ||
                        (strengths.TryGetValue(bone, out int current) && current >= strength))
                        continue;
                    strengths[bone] = strength;
                    poses[bone] = renderer.localToWorldMatrix * pose[i].inverse;
                }
            }
            return poses;
        }

        internal static bool[] WeightedBones(Mesh mesh, int boneCount)
        {
            var weighted = new bool[boneCount];
            void Mark(int index, float weight)
            {
                // Zero weights and indices outside the bone array are ignored, so padding slots in
                // BoneWeight do not mark bone 0.
                if (weight > 0f && index >= 0 && index < weighted.Length)
                    weighted[index] = true;
            }
            foreach (var weight in mesh.boneWeights)
            {
                Mark(weight.boneIndex0, weight.weight0);
                Mark(weight.boneIndex1, weight.weight1);
                Mark(weight.boneIndex2, weight.weight2);
                Mark(weight.boneIndex3, weight.weight3);
            }
            return weighted;
        }
    }

    internal static class BundleMaterialSetup
    {
        internal static void ClearOverlays(Material material, Texture transparent)
        {
            // Each property is checked first, so shaders without a given slot are left alone.
            foreach (var property in new[]
            {
                "_ChestTex", "_ChestMetal", "_LegsTex", "_LegsMetal",
                "_ShoulderTex", "_ShoulderMetal", "_UtilityTex", "_UtilityMetal",
                "_ChestBumpMap", "_LegsBumpMap", "_ShoulderBumpMap", "_UtilityBumpMap",
            })
            {
                if (material.HasProperty(property))
                    material.SetTexture(property, transparent);
            }
            foreach (var property in new[]
            {
                "_ChestColor", "_LegsColor", "_ShoulderColor", "_UtilityColor",
            })
                if (material.HasProperty(property))
                    material.SetColor(property, Color.clear);
        }

        internal static void Assign(SkinnedMeshRenderer renderer, Material bodyMaterial,
            Texture transparent)
        {
            // Dragon wings keep their own frame/membrane material array; only their overlays are cleared.
            if (renderer.GetComponent<DragonWingMeshLifetime>() != null)
            {
                foreach (var material in renderer.sharedMaterials)
                    if (material != null)
                        ClearOverlays(material, transparent);
                return;
            }
            // A null body material leaves the renderer's materials unchanged.
            if (bodyMaterial != null)
                renderer.sharedMaterial = bodyMaterial;
        }
    }
}
