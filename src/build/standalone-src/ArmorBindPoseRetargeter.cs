/*
 * Moves skinning data from its source bind poses onto a target skeleton whose rest poses are given
 * in model space. TryRebase builds one bind pose for each bone. SetRootAndBounds then sets the
 * root bone and recomputes localBounds in that root's rest space. Both methods use
 * TransformBounds, which maps an axis-aligned box through a matrix by transforming its eight
 * corners.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Rebases a vanilla armor SkinnedMeshRenderer onto the beast skeleton.
    /// </summary>
    internal static class ArmorBindPoseRetargeter
    {
        /// <summary>
        /// Succeeds only when every weighted bone has a target rest pose. Unweighted bones without
        /// one keep their source bind pose.
        /// </summary>
        internal static bool TryRebase(
            Mesh source,
            Transform[] bones,
            IReadOnlyDictionary<Transform, Matrix4x4> targetRestInModel,
            Matrix4x4 meshToModel,
            out Matrix4x4[] poses,
            out string error)
        {
            poses = source.bindposes;
            error = "";
            // Bind poses and bones are paired by index, so their counts must match. On a mismatch,
            // poses still holds the source array unchanged.
            if (poses.Length != bones.Length)
            {
                error = "bone/bindpose count mismatch";
                return false;
            }

            // Holds one flag per bone index. Only a flagged bone makes a missing target rest pose
            // fatal.
            bool[] weighted = BundleBindPoseMap.WeightedBones(source, bones.Length);
            for (int i = 0; i < bones.Length; i++)
            {
                // Worked example: with meshToModel as the identity and a target rest pose that
                // translates by (0,1,0), the pose becomes a translation by (0,-1,0). A vertex at
                // (0,1,0) then lands on the bone origin.
                if (bones[i] != null
                    && targetRestInModel.TryGetValue(bones[i], out Matrix4x4 targetRest))
                    poses[i] = targetRest.inverse * meshToModel;
                else if (weighted[i])
                {
                    // Returns on the first failing bone. Entries before it in poses have already
                    // been overwritten.
                    error = $"weighted bone {i} '{(bones[i]?.name ?? "missing")}' has no target bindpose";
                    return false;
                }
            }

            return true;
        }

        internal static void SetRootAndBounds(
            SkinnedMeshRenderer renderer,
            Transform root,
            Matrix4x4 rootRestInModel,
            Bounds sourceBounds,
            Matrix4x4 meshToModel)
        {
            Bounds bounds = TransformBounds(sourceBounds, meshToModel);
            // Always cover a 4 m box centred 1 m above the model origin so the armor
            // isn't frustum-culled while the body moves.
            bounds.Encapsulate(new Bounds(Vector3.up, new Vector3(4f, 4f, 4f)));
            renderer.rootBone = root;
            // localBounds is expressed in the root bone's space, so the model-space box is mapped
            // through the inverse of the root's rest pose.
            renderer.localBounds = TransformBounds(bounds, rootRestInModel.inverse);
        }

        private static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
        {
            // The box grows from the transformed centre to cover all eight transformed corners. A
            // rotated box therefore gets larger: a unit cube turned 45° about Y gets x and z
            // extents of about 0.707.
            Bounds transformed = new Bounds(matrix.MultiplyPoint3x4(bounds.center), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        transformed.Encapsulate(matrix.MultiplyPoint3x4(
                            bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z))));
            return transformed;
        }
    }
}
