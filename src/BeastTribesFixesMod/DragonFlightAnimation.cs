/*
 * Swaps a flying player's body Animator to an override controller whose clips are all replaced by
 * one of two bundled humanoid clips, and drives the wing and tail bones of a rig from a separately
 * instantiated wing Animator. UpdatePlayer decides per player whether flight is on and calls Begin
 * or End. Tick works per rig: it feeds the wing Animator from values synced on the player's ZDO,
 * then copies its bone poses onto each matching bone set in the rig. Both halves first call Load,
 * which reads the embedded asset bundle once and caches the clips and prefab. Per-object state
 * lives in weak tables keyed by player and rig, and End and Clear put back the saved values before
 * dropping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>Dragon flight clips on the body plus the native BT wing Animator.</summary>
    internal static class DragonFlightAnimation
    {
        /// <summary>
        /// Weak keys let a destroyed player's entry be collected even if End is never called.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, BodyState> Bodies =
            new ConditionalWeakTable<Player, BodyState>();
        /// <summary>
        /// Keyed by the rig object. An entry outlives a flight so the same driver is reused when
        /// flight resumes.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, WingState> Wings =
            new ConditionalWeakTable<GameObject, WingState>();

        private static AssetBundle _bundle;
        private static AnimationClip _accelerate;
        private static AnimationClip _elevate;
        private static GameObject _wingPrefab;
        /// <summary>
        /// Set before the first attempt, so a failed load is not retried every frame and Load keeps
        /// returning false.
        /// </summary>
        private static bool _loadAttempted;

        /// <summary>
        /// Returns false when the bundle is unusable or the player has no controller, and otherwise
        /// returns true with the flight controller installed. A call while already active on the
        /// same animator, with the flight controller still assigned, changes nothing, so this can
        /// run every frame.
        /// </summary>
        internal static bool Begin(Player player)
        {
            if (!Load() || player.m_animator == null || player.m_animator.runtimeAnimatorController == null)
            {
                return false;
            }

            Animator animator = player.m_animator;
            BodyState state = Bodies.GetValue(player, _ => new BodyState());
            if (state.Active && state.Animator == animator &&
                animator.runtimeAnimatorController == state.Flight)
            {
                return true;
            }

            // Undoes any earlier setup first, for example on a different animator, so that
            // Original captures the current controller rather than a stale override.
            RestoreBody(state);
            state.Animator = animator;
            state.Original = animator.runtimeAnimatorController;
            state.Culling = animator.cullingMode;
            // The visual transform's rotation is saved because UpdatePlayer overwrites it for
            // remote players during flight.
            state.Visual = player.m_visEquipment != null ? player.m_visEquipment.transform : null;
            if (state.Visual != null)
            {
                state.VisualRotation = state.Visual.localRotation;
            }

            // Built over the original so its states and transitions stay the same and only the
            // clips change.
            state.Flight = new AnimatorOverrideController(state.Original)
            {
                name = "BeastFlightRAC",
            };
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                new List<KeyValuePair<AnimationClip, AnimationClip>>();
            state.Flight.GetOverrides(overrides);
            // Every clip of the original is remapped: a clip named Flex gets the elevate clip and
            // any other gets the accelerate clip, so the body plays flight motion in whatever
            // state it is in.
            for (int i = 0; i < overrides.Count; i++)
            {
                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(
                    overrides[i].Key,
                    overrides[i].Key.name == "Flex" ? _elevate : _accelerate);
            }

            state.Flight.ApplyOverrides(overrides);
            animator.runtimeAnimatorController = state.Flight;
            // Keeps the override animating off screen. RestoreBody resets culling only if it still
            // reads AlwaysAnimate, so a mode changed elsewhere is left alone.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            state.Active = true;
            return true;
        }

        /// <summary>
        /// Humanoids that are not players are ignored. Flight needs both the dragon-flying check
        /// and a SpeciesController reporting dragon, so a player without that component always
        /// takes the End branch.
        /// </summary>
        internal static void UpdatePlayer(Humanoid host)
        {
            Player player = host as Player;
            if (player == null)
            {
                return;
            }

            bool flying = SpeciesPerks.IsDragonFlying(player) &&
                          player.GetComponent<SpeciesController>()?.CurrentSpecies == "dragon";
            if (flying)
            {
                Begin(player);
                // For players other than the local one, the visual rotation comes from the synced
                // ZDO quaternion. It falls back to the player's own rotation when the key is
                // absent. The local player's visual is not touched here.
                if (player != Player.m_localPlayer && player.m_visEquipment != null)
                {
                    player.m_visEquipment.transform.rotation = player.m_nview.GetZDO()
                        .GetQuaternion("BTR.DragonFlightRotation",
                            player.transform.rotation);
                }
            }
            else
            {
                End(player);
            }
        }

        /// <summary>
        /// Does nothing for a player that was never begun. Removing the entry makes the next Begin
        /// capture fresh original values.
        /// </summary>
        internal static void End(Player player)
        {
            if (!Bodies.TryGetValue(player, out BodyState state))
            {
                return;
            }

            RestoreBody(state);
            Bodies.Remove(player);
        }

        /// <summary>
        /// Puts back the controller, culling mode and visual rotation only while active, and the
        /// first two only if they still hold what Begin set. It then destroys the override. Begin
        /// calls this on a fresh state too, where Flight is null and Active is false.
        /// </summary>
        private static void RestoreBody(BodyState state)
        {
            if (state.Active && state.Animator != null)
            {
                if (state.Animator.runtimeAnimatorController == state.Flight)
                {
                    state.Animator.runtimeAnimatorController = state.Original;
                }

                if (state.Animator.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                {
                    state.Animator.cullingMode = state.Culling;
                }

                if (state.Visual != null)
                {
                    state.Visual.localRotation = state.VisualRotation;
                }
            }

            if (state.Flight != null)
            {
                UnityEngine.Object.Destroy(state.Flight);
            }

            state.Flight = null;
            state.Active = false;
        }

        /// <summary>
        /// Per-frame wing update for one rig. When the player stops dragon-flying, the bones of an
        /// already-bound rig return to rest once and the driver is kept. The driver is created by
        /// Bind on the first flying tick.
        /// </summary>
        internal static void Tick(GameObject rig, Humanoid host)
        {
            if (rig == null || !(host is Player player) || player.m_nview == null || !player.m_nview.IsValid())
            {
                return;
            }

            if (!SpeciesPerks.IsDragonFlying(player))
            {
                if (Wings.TryGetValue(rig, out WingState stale) && stale.Active)
                {
                    RestoreWings(stale);
                    stale.Active = false;
                }
                return;
            }
            if (!Load())
            {
                return;
            }

            WingState state = Wings.GetValue(rig, Bind);
            ZDO zdo = player.m_nview.GetZDO();
            // These three values are change-detected: Trigger fires the matching animator trigger
            // only when a value moves to a new nonzero value.
            long forward = zdo.GetLong("BeastAdditionalItemAnimatorFlyForward");
            long elevate = zdo.GetLong("BeastAdditionalItemAnimatorFlyElevate");
            long notFlying = zdo.GetLong("BeastAdditionalItemAnimatorNotFlying");

            // On activation the wing animator is reset to its default pose and the remembered
            // values are zeroed, so any nonzero synced value fires its trigger on this tick.
            if (!state.Active)
            {
                state.Animator.Rebind();
                state.Animator.Update(0f);
                state.Active = true;
                state.Forward = state.Elevate = state.NotFlying = 0L;
            }

            state.Animator.SetBool("Flying", zdo.GetBool("BeastAdditionalItemAnimatorFlying"));
            state.Animator.SetBool("Decelerating", zdo.GetBool("BeastAdditionalItemAnimatorDecelerating"));
            state.Animator.SetFloat("Velocity", zdo.GetFloat("BeastAdditionalItemAnimatorVelocity"));
            Trigger(state.Animator, "FlyForward", forward, ref state.Forward);
            Trigger(state.Animator, "FlyElevate", elevate, ref state.Elevate);
            Trigger(state.Animator, "NotFlying", notFlying, ref state.NotFlying);
            // The animator is disabled in Bind, so it advances only through this manual Update,
            // after the parameters above are set.
            state.Animator.Update(Time.deltaTime);

            // Retargets the driver pose onto each bound bone set. The delta maps driver rest to
            // target rest and is applied to the driver's current rotation. The driver's offset
            // from rest is scaled, rotated by the delta and added to the target rest position. For
            // a driver bone at rest, delta times SourceRest equals TargetRest and the offset is
            // zero, so the target stays at rest.
            for (int targetIndex = 0; targetIndex < state.Targets.Length; targetIndex++)
            {
                for (int i = 0; i < state.Sources.Length; i++)
                {
                    if (state.Targets[targetIndex][i] != null)
                    {
                        Quaternion delta = state.TargetRest[targetIndex][i] *
                                           Quaternion.Inverse(state.SourceRest[i]);
                        state.Targets[targetIndex][i].localRotation =
                            delta * state.Sources[i].localRotation;
                        state.Targets[targetIndex][i].localPosition =
                            state.TargetPosition[targetIndex][i] +
                            delta * ((state.Sources[i].localPosition -
                                      state.SourcePosition[i]) *
                                     state.PositionScale[targetIndex][i]);
                    }
                }
            }
        }

        /// <summary>
        /// Example: with previous 3, a value of 4 sets the trigger and stores 4, and 4 again does
        /// nothing. A value of 0 is stored without triggering, so a later 4 fires again.
        /// </summary>
        private static void Trigger(Animator animator, string name, long value, ref long previous)
        {
            if (value == previous)
            {
                return;
            }

            previous = value;
            if (value != 0L)
            {
                animator.SetTrigger(name);
            }
        }

        /// <summary>
        /// Called once per rig through Wings.GetValue. The driver is a separate instance, not
        /// parented to the rig, and DragonWingDriverLifetime removes it once the rig is gone.
        /// </summary>
        private static WingState Bind(GameObject rig)
        {
            WingState state = new WingState();
            state.Driver = UnityEngine.Object.Instantiate(_wingPrefab);
            state.Driver.name = "BT_DragonWingDriver";
            DragonWingDriverLifetime lifetime =
                state.Driver.AddComponent<DragonWingDriverLifetime>();
            lifetime.Rig = rig;
            state.Animator = state.Driver.GetComponent<Animator>();
            // Disabled so Unity never advances it on its own; Tick drives it manually instead.
            state.Animator.enabled = false;
            state.Animator.Rebind();
            state.Animator.Update(0f);

            // Qualifying bones under Visual/Armature are collected depth first. The same relative
            // paths then locate the matching bones in the rig.
            Transform driverRoot = state.Driver.transform.Find("Visual/Armature");
            List<string> paths = new List<string>();
            List<Transform> driverBones = new List<Transform>();
            List<Quaternion> driverRest = new List<Quaternion>();
            CollectWingBones(driverRoot, "", paths, driverBones, driverRest);
            // Exactly 22 bones are required. Otherwise the exception leaves Bind and passes up
            // through Tick's GetValue call.
            if (driverBones.Count != 22)
            {
                throw new InvalidDataException("BT wing driver must expose 22 wing/tail bones");
            }

            state.Sources = driverBones.ToArray();
            state.SourceRest = driverRest.ToArray();
            state.SourcePosition = new Vector3[driverBones.Count];
            for (int i = 0; i < driverBones.Count; i++)
            {
                state.SourcePosition[i] = driverBones[i].localPosition;
            }

            List<Transform[]> targets = new List<Transform[]>();
            List<Quaternion[]> rest = new List<Quaternion[]>();
            List<Vector3[]> restPositions = new List<Vector3[]>();
            List<float[]> positionScale = new List<float[]>();
            // Each transform named Hips in the rig, inactive ones included, that has a parent and
            // lies outside the driver is a candidate skeleton. Paths are resolved from its parent,
            // which stands where the driver's Armature does.
            foreach (Transform hips in rig.GetComponentsInChildren<Transform>(true))
            {
                if (hips.name != "Hips" || hips.parent == null || hips.IsChildOf(state.Driver.transform))
                {
                    continue;
                }

                Transform[] bones = new Transform[paths.Count];
                Quaternion[] targetRest = new Quaternion[paths.Count];
                Vector3[] targetPosition = new Vector3[paths.Count];
                float[] scale = new float[paths.Count];
                int count = 0;
                for (int i = 0; i < paths.Count; i++)
                {
                    bones[i] = hips.parent.Find(paths[i]);
                    if (bones[i] != null)
                    {
                        targetRest[i] = bones[i].localRotation;
                        targetPosition[i] = bones[i].localPosition;
                        // Scale is the ratio of rest offset lengths. For example, a target bone
                        // 0.3 from its parent against a driver bone 0.6 away gives 0.5, halving
                        // driver translations. Near-zero driver lengths use 1 to avoid dividing by
                        // zero.
                        scale[i] = state.SourcePosition[i].magnitude > 0.00001f
                            ? targetPosition[i].magnitude / state.SourcePosition[i].magnitude
                            : 1f;
                        count++;
                    }
                }

                // Skeletons that match none of the paths are dropped. Partial matches are kept
                // with null slots, which Tick and RestoreWings skip.
                if (count != 0)
                {
                    targets.Add(bones);
                    rest.Add(targetRest);
                    restPositions.Add(targetPosition);
                    positionScale.Add(scale);
                    Plugin.Log.LogInfo($"[DragonFlightAnimation] Native BT wing controller bound {count}/{paths.Count} bones.");
                }
            }

            state.Targets = targets.ToArray();
            state.TargetRest = rest.ToArray();
            state.TargetPosition = restPositions.ToArray();
            state.PositionScale = positionScale.ToArray();
            return state;
        }

        /// <summary>
        /// Recurses through every descendant, including those below excluded bones. It adds names
        /// that contain Wing or start with Tail, except names ending in _end. Paths are
        /// slash-joined names relative to the starting transform.
        /// </summary>
        private static void CollectWingBones(
            Transform parent, string path, List<string> paths,
            List<Transform> bones, List<Quaternion> rest)
        {
            foreach (Transform child in parent)
            {
                string childPath = path.Length == 0 ? child.name : path + "/" + child.name;
                if (!child.name.EndsWith("_end", StringComparison.Ordinal) &&
                    (child.name.Contains("Wing") || child.name.StartsWith("Tail", StringComparison.Ordinal)))
                {
                    paths.Add(childPath);
                    bones.Add(child);
                    rest.Add(child.localRotation);
                }

                CollectWingBones(child, childPath, paths, bones, rest);
            }
        }

        /// <summary>
        /// Writes the saved rest rotation and position back to every bound target bone; the
        /// driver's own pose is not changed.
        /// </summary>
        private static void RestoreWings(WingState state)
        {
            for (int targetIndex = 0; targetIndex < state.Targets.Length; targetIndex++)
            {
                for (int i = 0; i < state.Sources.Length; i++)
                {
                    if (state.Targets[targetIndex][i] != null)
                    {
                        state.Targets[targetIndex][i].localRotation = state.TargetRest[targetIndex][i];
                        state.Targets[targetIndex][i].localPosition = state.TargetPosition[targetIndex][i];
                    }
                }
            }
        }

        /// <summary>
        /// Full teardown for a rig and its host. It undoes body flight, restores the wing bones,
        /// destroys the driver and forgets the rig, so the next flying Tick binds anew.
        /// </summary>
        internal static void Clear(GameObject rig, Humanoid host)
        {
            if (host is Player player)
            {
                End(player);
            }

            if (rig == null || !Wings.TryGetValue(rig, out WingState state))
            {
                return;
            }

            RestoreWings(state);
            if (state.Driver != null)
            {
                UnityEngine.Object.Destroy(state.Driver);
            }

            Wings.Remove(rig);
        }

        /// <summary>
        /// Reads the embedded resource into memory and loads the bundle once. On any failure, a
        /// partly loaded bundle is unloaded together with its loaded assets and the error is
        /// logged. Because _loadAttempted stays set, later calls return false without retrying.
        /// </summary>
        private static bool Load()
        {
            if (_bundle != null)
            {
                return true;
            }

            if (_loadAttempted)
            {
                return false;
            }

            _loadAttempted = true;
            try
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "BeastTribesFixesMod.assets.bundles.dragonflight.bundle"))
                {
                    if (resource == null)
                    {
                        throw new InvalidDataException("Missing BeastTribesFixesMod.assets.bundles.dragonflight.bundle");
                    }

                    using (MemoryStream output = new MemoryStream())
                    {
                        resource.CopyTo(output);
                        _bundle = AssetBundle.LoadFromMemory(output.ToArray());
                        if (_bundle == null)
                        {
                            throw new InvalidDataException("Cannot load BT flight bundle");
                        }

                        _accelerate = _bundle.LoadAsset<AnimationClip>("Dragon_FlyAccelerate");
                        _elevate = _bundle.LoadAsset<AnimationClip>("Dragon_FlyElevate");
                        _wingPrefab = _bundle.LoadAsset<GameObject>("DragonWingDriver");
                        // Both clips must be humanoid and non-empty to stand in for the body
                        // controller's clips, and the prefab must exist for Bind.
                        if (_accelerate == null || _elevate == null || _wingPrefab == null ||
                            !_accelerate.humanMotion || !_elevate.humanMotion ||
                            _accelerate.empty || _elevate.empty)
                        {
                            throw new InvalidDataException("BT flight bundle has missing humanoid/wing motion");
                        }

                        Plugin.Log.LogInfo("[DragonFlightAnimation] Loaded original BT humanoid clips and native wing Animator.");
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                if (_bundle != null)
                {
                    _bundle.Unload(true);
                }

                _bundle = null;
                Plugin.Log.LogError($"[DragonFlightAnimation] Flight unavailable: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Values captured in Begin for RestoreBody to put back.
        /// </summary>
        private sealed class BodyState
        {
            internal Animator Animator;
            internal RuntimeAnimatorController Original;
            internal AnimatorOverrideController Flight;
            internal AnimatorCullingMode Culling;
            internal bool Active;
            internal Transform Visual;
            internal Quaternion VisualRotation;
        }

        /// <summary>
        /// Index i in the Sources arrays lines up with the path list built in Bind. Each row of
        /// Targets, TargetRest, TargetPosition and PositionScale uses the same index. The empty
        /// defaults let the loops run over an unbound state without null checks.
        /// </summary>
        private sealed class WingState
        {
            internal GameObject Driver;
            internal Animator Animator;
            /// <summary>
            /// Last values seen for the three trigger keys, compared in Trigger.
            /// </summary>
            internal long Forward;
            internal long Elevate;
            internal long NotFlying;
            internal bool Active;
            internal Transform[] Sources = Array.Empty<Transform>();
            internal Quaternion[] SourceRest = Array.Empty<Quaternion>();
            internal Vector3[] SourcePosition = Array.Empty<Vector3>();
            internal Transform[][] Targets = Array.Empty<Transform[]>();
            internal Quaternion[][] TargetRest = Array.Empty<Quaternion[]>();
            internal Vector3[][] TargetPosition = Array.Empty<Vector3[]>();
            internal float[][] PositionScale = Array.Empty<float[]>();
        }
    }

    /// <summary>
    /// Sits on the wing driver and destroys it on the first Update after its rig is destroyed,
    /// since the driver is not under the rig.
    /// </summary>
    internal sealed class DragonWingDriverLifetime : MonoBehaviour
    {
        internal GameObject Rig;

        private void Update()
        {
            if (Rig == null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
