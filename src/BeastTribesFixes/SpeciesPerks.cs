/*
 * Grants skill-scaled perks to players wearing certain beast species bodies by patching game
 * methods with Harmony: a jump boost, quieter and stealthier sneaking, lower run stamina drain,
 * stronger melee swings, a stamina-driven dragon flight mode and deep lizard swimming. Each patch
 * first calls TryResolve, which matches the equipped species against a name list and yields an
 * effective skill level (100 with no chest, leg or helmet armour) plus a configured disable flag.
 * Map then turns that level into a perk value. Changed fields are tracked per player in weakly
 * keyed tables (Applied for stat perks, DragonState and DragonVisualState for flight), so patches
 * and ClearAppliedEffects can restore them. Dragon flight runs as a prefix to
 * Character.UpdateMotion on the local owner. Other patches zero the regular controls, skip
 * face-look and replace mouse pitch during flight, and flight state is published through the
 * player's ZDO.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Behavioral perks granted by beast species, dependent on the equipped
    /// species skill level.
    /// </summary>
    internal static class SpeciesPerks
    {
        // Perk ranges from skill 0 to skill 100.
        internal const float JumpBoostMin = 0f, JumpBoostMax = 2f;
        /// <summary>
        /// Each Min/Max pair gives the perk value at skill 0 and at skill 100, and Map interpolates
        /// between them. Several pairs fall as skill rises; for example, the noise cap at skill 60
        /// is 20 + 0.6 × (5 − 20) = 11.
        /// </summary>
        internal const float NoiseCapMinSkill = 20f, NoiseCapMaxSkill = 5f;
        internal const float StealthCapMinSkill = 0.8f, StealthCapMaxSkill = 0.2f;
        internal const float SprintDrainMinSkill = 8f, SprintDrainMaxSkill = 2f;
        internal const float MeleeMinSkill = 2f, MeleeMaxSkill = 5f;
        /// <summary>
        /// Dive drain falls from 2.5 to 0.625 stamina per second. At skill 50 it is 2.5 + 0.5 ×
        /// (0.625 − 2.5) = 1.5625, before any speed multiplier.
        /// </summary>
        internal const float DiveDrainMinSkill = 2.5f, DiveDrainMaxSkill = 2.5f / 4f;
        internal const float SurfaceRecoveryMinSkill = 5f, SurfaceRecoveryMaxSkill = 25f;
        /// <summary>
        /// Swim speeds are fixed, not skill-scaled: a lizard swims at 2, or at 4 while run is held,
        /// written into m_swimSpeed on each motion update.
        /// </summary>
        internal const float LizardSwimSpeed = 2f;
        internal const float LizardFastSwimSpeed = 4f;
        /// <summary>
        /// LizardSurfaceDepth is both the starting swim depth and the smallest depth ever applied.
        /// A lizard counts as submerged once its position is more than LizardSubmergedDepth below
        /// m_waterLevel.
        /// </summary>
        internal const float LizardSurfaceDepth = 1.5f;
        internal const float LizardSubmergedDepth = 1.95f;
        /// <summary>
        /// Depth change per second while crouch or jump is held; with a 0.02 s step that is 0.05
        /// per update.
        /// </summary>
        internal const float DiveDepthSpeed = 2.5f;
        /// <summary>
        /// Keys written to the player's ZDO so flight state travels with the player over the
        /// network; IsDragonFlying reads the controller key back for players not covered by the
        /// local flight state.
        /// </summary>
        internal const string DragonFlyingZdo = "BeastAdditionalItemAnimatorFlying";
        internal const string DragonVelocityZdo = "BeastAdditionalItemAnimatorVelocity";
        internal const string DragonForwardZdo = "BeastAdditionalItemAnimatorFlyForward";
        internal const string DragonElevateZdo = "BeastAdditionalItemAnimatorFlyElevate";
        internal const string DragonDeceleratingZdo = "BeastAdditionalItemAnimatorDecelerating";
        internal const string DragonNotFlyingZdo = "BeastAdditionalItemAnimatorNotFlying";
        internal const string DragonControllerZdo = "RaceAnimationController";
        internal const string DragonRotationZdo = "BTR.DragonFlightRotation";
        /// <summary>
        /// Flight push force is 10 normally and 20 while run is held. The HUD reuses both values as
        /// speed colour thresholds and the slow value as an altitude threshold.
        /// </summary>
        internal const float DragonFlightSlowSpeed = 10f;
        internal const float DragonFlightFastSpeed = 20f;
        /// <summary>
        /// Stamina per flap component, mapped by skill: at skill 50 a flap costs 6.5, and 13 while
        /// running.
        /// </summary>
        internal const float DragonFlapCostLowSkill = 10f;
        internal const float DragonFlapCostHighSkill = 3f;

        /// <summary>
        /// Ends any active flight, then drops the per-player DragonState entirely. The next flight
        /// therefore starts from fresh defaults such as LastJump = -10 and FlapTimer = 0. Does
        /// nothing when no state exists.
        /// </summary>
        private static void ClearDragonFlight(Player player)
        {
            if (!DragonStates.TryGetValue(player, out var state))
                return;

            EndDragonFlight(player, state);
            DragonStates.Remove(player);
        }

        /// <summary>
        /// Undoes every perk for one player. Dragon flight ends first, then each tracked field goes
        /// to its record's Restore, and noise and stealth are republished so the ZDO matches the
        /// restored fields. The Applied record is removed last, so a later perk update starts a new
        /// one.
        /// </summary>
        internal static void ClearAppliedEffects(Player player)
        {
            ClearDragonFlight(player);

            // No Applied record means no stat perk has changed this player, so there is nothing to
            // put back.
            if (!_applied.TryGetValue(player, out Applied applied))
                return;

            applied.Sprint.Restore(ref player.m_runStaminaDrain);
            applied.Noise.Restore(ref player.m_noiseRange);
            applied.Stealth.Restore(ref player.m_stealthFactor);
            applied.SwimDepth.Restore(ref player.m_swimDepth);
            applied.SwimSpeed.Restore(ref player.m_swimSpeed);
            // Melee is tied to the single Attack the wolf perk last modified; without one, no
            // multiplier was changed.
            if (applied.Attack != null)
                applied.Melee.Restore(ref applied.Attack.m_damageMultiplier);

            ZNetView view = player.m_nview;
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set("noise", player.m_noiseRange);
                view.GetZDO().Set("Stealth", player.m_stealthFactor);
            }

            _applied.Remove(player);
        }

        /// <summary>
        /// Per-player record of modified stats, keyed weakly so an entry disappears with its Player
        /// object instead of keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Applied> _applied =
            new ConditionalWeakTable<Player, Applied>();

        /// <summary>
        /// Names are matched exactly and case-sensitively against SpeciesController.CurrentSpecies
        /// in TryResolve. _leopards and _stealthers share no entry, so BTleopard03 gets only the
        /// stealth perk and not the sprint perk.
        /// </summary>
        private static readonly string[] _lizards = { "BTlizard01" };
        private static readonly string[] _foxes = { "BTfox01", "BTfox02" };
        private static readonly string[] _stealthers = { "BTlynx01", "BTleopard03" };
        private static readonly string[] _leopards = { "BTleopard01", "BTleopard02" };
        private static readonly string[] _wolves = { "BTwolf01" };
        private static readonly string[] _dragons = { "dragon" };
        /// <summary>
        /// Created only by the flight prefix for an eligible local dragon. It is removed when
        /// eligibility fails, on death or destroy, or by ClearAppliedEffects, and its mere presence
        /// switches SetMouseLook to the flight handling.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, DragonState> DragonStates =
            new ConditionalWeakTable<Player, DragonState>();

        /// <summary>
        /// Resolves the equipped species and its effective skill level.
        /// The character must have a species body equipped and be one of the
        /// given behavioral species.
        /// </summary>
        private static bool TryResolve(Player player, string[] validSpecies,
            out string species, out float effectiveLevel, out bool disabled)
        {
            // Outputs are set before any early return, so a false result leaves disabled true,
            // level 0 and an empty species.
            species = "";
            effectiveLevel = 0f;
            disabled = true;

            if (player == null)
                return false;

            SpeciesController controller = player.GetComponent<SpeciesController>();
            if (controller == null || controller.BodyItem == null)
                return false;

            string currentSpecies = controller.CurrentSpecies;
            if (string.IsNullOrEmpty(currentSpecies))
                return false;

            // A plain linear scan over the short name list; an unmatched species returns false
            // with the defaults above.
            bool known = false;
            for (int i = 0; i < validSpecies.Length; i++)
            {
                if (currentSpecies == validSpecies[i])
                {
                    known = true;
                    break;
                }
            }
            if (!known)
                return false;

            species = currentSpecies;

            // Without chest, legs and head armor the perks are always at their maximum.
            bool isFullyNaked = player.m_chestItem == null && player.m_legItem == null && player.m_helmetItem == null;

            if (isFullyNaked)
            {
                effectiveLevel = 100f;
            }
            else
            {
                // With any armour piece worn, the level SkillsManager reports for the species name
                // is used instead of the fixed 100.
                effectiveLevel = SkillsManager.GetLevel(player, currentSpecies);
            }

            // The disable flag is looked up by the player name from SpeciesEquip and returned
            // separately. This lets callers still raise the skill while the perk itself is off.
            string playerName = SpeciesEquip.GetHumanoidPlayerName(player);
            disabled = SpeciesPerksConfig.EffectivelyDisabled(playerName);
            return true;
        }

        /// <summary>
        /// Linear interpolation from the 0..100 skill range.
        /// </summary>
        private static float Map(float value, float inMin, float inMax, float outMin, float outMax)
        {
            // The output is not clamped: inputs outside inMin..inMax extrapolate, so callers that
            // need a range wrap the result in Mathf.Clamp. Example: Map(25, 0, 100, 8, 2) gives t
            // = 0.25 and 8 + 0.25 × (2 − 8) = 6.5.
            float t = (value - inMin) / (inMax - inMin);
            return outMin + t * (outMax - outMin);
        }

        /// <summary>
        /// One record per player. Each AppliedPerkValue tracks one player field a perk overwrote.
        /// Swimming marks that the lizard depth perk is active, so depth carries over between
        /// updates.
        /// </summary>
        private sealed class Applied
        {
            internal bool Swimming;
            /// <summary>
            /// The Attack whose m_damageMultiplier the wolf perk last changed. A different attack
            /// first gets the old one handed to Restore.
            /// </summary>
            internal Attack Attack;
            internal readonly AppliedPerkValue Sprint = new AppliedPerkValue();
            internal readonly AppliedPerkValue Noise = new AppliedPerkValue();
            internal readonly AppliedPerkValue Stealth = new AppliedPerkValue();
            internal readonly AppliedPerkValue Melee = new AppliedPerkValue();
            internal readonly AppliedPerkValue SwimDepth = new AppliedPerkValue();
            internal readonly AppliedPerkValue SwimSpeed = new AppliedPerkValue();
        }

        // --- Fox: high passive jump ------------------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        internal static class Character_Jump_FoxPatch
        {
            // The game's jump only fires from the ground (or when forced).
            private static void Prefix(Character __instance, out bool __state)
            {
                // Ground state is captured before the original jump runs, because the original may
                // change it. Harmony passes the value to the Postfix through __state.
                __state = __instance.IsOnGround();
            }

            private static void Postfix(Character __instance, bool force, bool __state)
            {
                // Non-players, and jumps that neither started on the ground nor were forced, get
                // no boost and no skill gain.
                if (!(__instance is Player player) || !(__state || force))
                    return;

                if (!TryResolve(player, _foxes, out string species, out float level, out bool disabled))
                    return;

                // Skill is raised on every qualifying jump, even while the perk is disabled, so
                // training continues.
                SkillsManager.Raise(player, species, SkillsManager.IncreaseOneShot);

                if (disabled)
                    return;

                Rigidbody body = player.m_body;
                if (body == null)
                    return;

                // The boost is added on top of the vertical velocity the original jump just set.
                // At skill 50, Map(50, 0, 100, 0, 2) adds 1 m/s upward; at full level it adds 2.
                Vector3 velocity = body.linearVelocity;
                velocity.y += Map(level, 0f, 100f, JumpBoostMin, JumpBoostMax);
                body.linearVelocity = velocity;
            }
        }

        // --- Lynx / Leopard: quieter, stealthier sneaking --------------------------

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateStealth))]
        internal static class Player_UpdateStealth_StealthPatch
        {
            /// <summary>
            /// Runs after every stealth update, so the caps are reapplied on each call. The skill
            /// rises only while sneaking, but the caps apply whether or not the player sneaks.
            /// </summary>
            private static void Postfix(float dt, Player __instance)
            {
                if (!TryResolve(__instance, _stealthers, out string species, out float level, out bool disabled))
                    return;
                if (__instance.IsSneaking())
                    SkillsManager.Raise(__instance, species, SkillsManager.IncreaseFrequent);

                if (disabled)
                    return;

                // Values that are already lower than the cap are kept.
                Applied applied = _applied.GetValue(__instance, _ => new Applied());
                // The noise cap falls from 20 at skill 0 to 5 at skill 100, and the stealth factor
                // cap from 0.8 to 0.2. At skill 50 they are 12.5 and 0.5.
                applied.Noise.Apply(ref __instance.m_noiseRange,
                    Mathf.Min(__instance.m_noiseRange, Map(level, 0f, 100f, NoiseCapMinSkill, NoiseCapMaxSkill)));
                applied.Stealth.Apply(ref __instance.m_stealthFactor,
                    Mathf.Min(__instance.m_stealthFactor, Map(level, 0f, 100f, StealthCapMinSkill, StealthCapMaxSkill)));

                // Publish the capped values to the network.
                ZNetView view = __instance.m_nview;
                if (view != null && view.IsValid())
                {
                    ZDO zdo = view.GetZDO();
                    zdo.Set("noise", __instance.m_noiseRange);
                    zdo.Set("Stealth", __instance.m_stealthFactor);
                }
            }
        }

        // --- Leopard: lower run stamina drain --------------------------------------

        [HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
        internal static class Player_CheckRun_SprintPatch
        {
            /// <summary>
            /// Skill rises while the rigidbody moves faster than 6 units per second; the check uses
            /// body speed alone.
            /// </summary>
            private static void Postfix(Vector3 moveDir, float dt, Player __instance)
            {
                if (!TryResolve(__instance, _leopards, out string species, out float level, out bool disabled))
                    return;

                Rigidbody body = __instance.m_body;
                if (body != null && body.linearVelocity.magnitude > 6f)
                    SkillsManager.Raise(__instance, species, SkillsManager.IncreaseFrequent);

                // A disabled perk hands any earlier sprint change to Restore, but leaves the other
                // tracked stats alone.
                if (disabled)
                {
                    if (_applied.TryGetValue(__instance, out Applied disabledApplied))
                        disabledApplied.Sprint.Restore(ref __instance.m_runStaminaDrain);
                    return;
                }

                // Drain is mapped from 8 at skill 0 to 2 at skill 100 and reapplied on every call;
                // at skill 25 it is 6.5.
                _applied.GetValue(__instance, _ => new Applied()).Sprint.Apply(
                    ref __instance.m_runStaminaDrain,
                    Map(level, 0f, 100f, SprintDrainMinSkill, SprintDrainMaxSkill));
            }
        }

        // --- Wolf: more melee damage -----------------------------------------------

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        internal static class Attack_DoMeleeAttack_WolfPatch
        {
            /// <summary>
            /// Runs before the swing is resolved, so the changed damage multiplier already applies
            /// to this hit.
            /// </summary>
            private static void Prefix(Attack __instance)
            {
                if (__instance == null)
                    return;

                if (!(__instance.m_character is Player player))
                    return;

                // If the wielder is no longer a wolf, the multiplier is handed back only when this
                // Attack is the one previously changed; other attacks are left untouched.
                if (!TryResolve(player, _wolves, out string species, out float level, out bool disabled))
                {
                    if (_applied.TryGetValue(player, out Applied restoreApplied) && restoreApplied.Attack == __instance)
                        restoreApplied.Melee.Restore(ref __instance.m_damageMultiplier);
                    return;
                }

                // Skill rises on each wolf melee swing, before the disable check.
                SkillsManager.Raise(player, species, SkillsManager.IncreaseIntermittent);

                if (disabled)
                {
                    if (_applied.TryGetValue(player, out Applied disabledApplied) && disabledApplied.Attack == __instance)
                        disabledApplied.Melee.Restore(ref __instance.m_damageMultiplier);
                    return;
                }

                // Only one Attack is tracked per player. Switching to another attack hands the old
                // one's multiplier to Restore before the new one is changed, so no boost stays on
                // an attack that is no longer tracked.
                Applied applied = _applied.GetValue(player, _ => new Applied());
                if (applied.Attack != __instance)
                {
                    if (applied.Attack != null)
                        applied.Melee.Restore(ref applied.Attack.m_damageMultiplier);
                    applied.Attack = __instance;
                }

                // The multiplier maps from 2 at skill 0 to 5 at skill 100; at skill 40 it is 2 +
                // 0.4 × 3 = 3.2.
                applied.Melee.Apply(ref __instance.m_damageMultiplier,
                    Map(level, 0f, 100f, MeleeMinSkill, MeleeMaxSkill));
            }
        }

        // --- Dragon: custom flight mode -----------------------------------------

        private sealed class DragonState
        {
            /// <summary>
            /// True between a successful flight start and EndDragonFlight. The motion prefix takes
            /// the flight branch only while this holds and the player is off the ground.
            /// </summary>
            internal bool Flying;
            /// <summary>
            /// JumpHeld, FlapHeld and AutoFlyHeld keep the previous frame's button state, so
            /// presses are detected only on their rising edge.
            /// </summary>
            internal bool JumpHeld;
            internal bool FlapHeld;
            /// <summary>
            /// Toggled by AutoRun presses and cleared by any movement, jump, crouch or run input.
            /// While on, it levels the dragon in the view direction and forces flaps near the
            /// surface.
            /// </summary>
            internal bool AutoFly;
            internal bool AutoFlyHeld;
            /// <summary>
            /// Set after a crash hit so damage is dealt once per low pass. It is cleared when the
            /// clearance exceeds 3 again, or when flight ends.
            /// </summary>
            internal bool Crashed;
            /// <summary>
            /// Seconds since the last successful flap or since the state was created. A normal flap
            /// needs more than 1 s; a forced autofly flap needs more than 0.5 s.
            /// </summary>
            internal float FlapTimer;
            /// <summary>
            /// Time of the last jump press. Starting at -10 keeps the first press from pairing with
            /// an earlier one as a double jump.
            /// </summary>
            internal float LastJump = -10f;
            /// <summary>
            /// Movement values captured at flight start and written back by EndDragonFlight, since
            /// flight overrides them every frame.
            /// </summary>
            internal float Speed;
            internal float RunSpeed;
            internal float AirControl;
            internal float TurnSpeed;
            internal float RunTurnSpeed;
            /// <summary>
            /// FinalRotation is the smoothed target for the visual model's rotation. OldRotation is
            /// the previous frame's visual rotation and gives the yaw change that drives banking.
            /// </summary>
            internal Quaternion FinalRotation = Quaternion.identity;
            internal Quaternion OldRotation = Quaternion.identity;
            internal readonly List<FlightImpulse> Impulses = new List<FlightImpulse>();
            /// <summary>
            /// The last 50 speed samples, with the horizontal part halved, averaged to judge crash
            /// damage.
            /// </summary>
            internal readonly Queue<float> RecentSpeed = new Queue<float>();
            /// <summary>
            /// The last value handed out by NextFlightEvent; it only grows.
            /// </summary>
            internal long EventId;
        }

        /// <summary>
        /// A push along the player's local axes: Direction.x is forward, Direction.y up and
        /// Direction.z right. Remaining is the time left in seconds; -1 marks a one-frame push
        /// applied at full strength.
        /// </summary>
        private struct FlightImpulse
        {
            internal Vector3 Direction;
            internal float Remaining;

            internal FlightImpulse(Vector3 direction, float remaining)
            {
                Direction = direction;
                Remaining = remaining;
            }
        }

        /// <summary>
        /// Replaces ground movement with flight for the local dragon player while airborne. The
        /// prefix returns void, so the original UpdateMotion still runs after it.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        internal static class Character_UpdateMotion_DragonFlight
        {
            internal static void Prefix(Character __instance, float dt)
            {
                // Only the local owner is updated; other players' controllers are not touched.
                if (!(__instance is Player player) || player != Player.m_localPlayer)
                    return;

                // Any failing condition ends flight and removes the state, including a disabled
                // perk or a species other than dragon. The ordered checks also ensure m_nview and
                // m_body exist before they are used.
                if (player.IsDead()
                    || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()
                    || player.m_body == null
                    || !TryResolve(player, _dragons, out string species, out float skill, out bool disabled)
                    || disabled
                    || player.InIntro() || player.InCutscene() || player.IsTeleporting()
                    || player.IsAttached() || player.IsSwimming() || player.IsRiding() || player.IsSitting()
                    || player.IsSleeping() || player.IsDebugFlying())
                {
                    ClearDragonFlight(player);
                    return;
                }

                DragonState state = DragonStates.GetValue(player, _ => new DragonState());
                // Buttons only count while the player takes input.
                bool inputReady = player.TakeInput();
                bool jump = inputReady && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
                bool down = inputReady && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
                bool run = inputReady && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
                bool forward = inputReady && (ZInput.GetButton("Forward") || ZInput.GetButton("JoyLStickUp"));
                bool backward = inputReady && (ZInput.GetButton("Backward") || ZInput.GetButton("JoyLStickDown"));
                bool autoRun = inputReady && ZInput.GetButton("AutoRun");
                bool doubleJump = false;
                // Double jumps are detected only on the press edge. For example, presses at 3.0 s
                // and 3.3 s give an interval of 0.3, which lies within 0.1..0.5, so doubleJump is
                // true. The lower bound rejects presses closer than 0.1 s apart.
                if (jump && !state.JumpHeld)
                {
                    // A quick second jump press arms flight.
                    float interval = Time.time - state.LastJump;
                    doubleJump = interval > 0.1f && interval < 0.5f;
                    state.LastJump = Time.time;
                }
                state.JumpHeld = jump;
                // A flap fires when jump is down, the timer exceeds one second and FlapHeld was
                // false last frame. FlapHeld turns true only once the timer passes 1, so holding
                // jump flaps again about once per second after each reset.
                bool flap = jump && state.FlapTimer > 1f && !state.FlapHeld;
                state.FlapHeld = jump && state.FlapTimer > 1f;
                // AutoRun toggles autofly on its press edge. Any movement, jump, crouch or run
                // input switches it off again, including in the same frame.
                if (autoRun && !state.AutoFlyHeld)
                    state.AutoFly = !state.AutoFly;
                state.AutoFlyHeld = autoRun;
                if (forward || backward || down || jump || run)
                    state.AutoFly = false;

                Vector3 velocity = player.m_body.linearVelocity;
                // Horizontal components are halved before sampling, so vertical speed weighs more.
                // Velocity (10, -15, 0) samples as about 15.8 instead of 18.0.
                Vector3 halvedVelocity = velocity;
                halvedVelocity.x *= 0.5f;
                halvedVelocity.z *= 0.5f;
                state.RecentSpeed.Enqueue(halvedVelocity.magnitude);
                // At most 50 samples are kept. The crash average divides by the count, which is at
                // least 1 because a sample is added just above.
                if (state.RecentSpeed.Count > 50)
                    state.RecentSpeed.Dequeue();
                player.GetGroundHeight(player.transform.position, out float groundHeight, out _);
                // Vertical distance between the player and the ground height below, used as
                // clearance. Above 1 it enables lift and flight motion, below 1 it triggers
                // autofly flaps, and at 3 or less it triggers the crash check.
                float obstacle = Mathf.Abs(groundHeight - player.transform.position.y);
                // Height above the liquid level at the player's position; below 1 it counts as
                // near the surface for autofly and forward flaps.
                float altitude = player.transform.position.y - player.GetLiquidLevel();
                ZDO zdo = player.m_nview.GetZDO();
                // Flight steers by the camera; without a camera, the player's own rotation is
                // used.
                Quaternion viewRotation = GameCamera.instance != null
                    ? GameCamera.instance.transform.rotation : player.transform.rotation;

                // Landing ends flight: on the ground this branch is skipped and, without a new
                // double jump, control reaches EndDragonFlight below.
                if (state.Flying && !player.IsOnGround())
                {
                    Transform visual = player.m_visEquipment.transform;
                    Quaternion visualRotation = visual.rotation;
                    Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);

                    // Near ground or water (under one unit), autofly turns into a forced upward
                    // flap once more than half a second has passed since the last flap, without
                    // the usual one-second wait.
                    if (state.AutoFly && (obstacle < 1f || altitude < 1f) && state.FlapTimer * 2f > 1f)
                    {
                        forward = false;
                        jump = true;
                        flap = true;
                    }

                    // These keys are rewritten on every flight frame, so the ZDO carries the
                    // current horizontal speed.
                    zdo.Set(DragonControllerZdo, 1);
                    zdo.Set(DragonFlyingZdo, true);
                    zdo.Set(DragonVelocityZdo, horizontal.magnitude);

                    float pushForce = run
                        ? DragonFlightFastSpeed : DragonFlightSlowSpeed;
                    // The lift lasts one frame; impulses are only spent above one metre.
                    if (obstacle > 1f)
                        state.Impulses.Add(new FlightImpulse(
                            new Vector3(0f, Mathf.Clamp(horizontal.magnitude, 0f, 10f), 0f), -1f));
                    bool stopSlowDrop = false;
                    bool forceBrake = false;
                    if (flap)
                    {
                        float flapCost = Map(skill, 0f, 100f, DragonFlapCostLowSkill,
                            DragonFlapCostHighSkill);
                        // Jump or forward pays one flap cost and running pays another. Because a
                        // flap implies jump, the first term always applies: at skill 50 that is
                        // 6.5, or 13 when running.
                        float cost = (jump || forward ? flapCost : 0f) + (run ? flapCost : 0f);
                        // With too little stamina, the bar flashes and the flap is skipped: no
                        // impulse and no timer reset. Since FlapHeld stays true while jump is
                        // held, the next try needs a release and a new press.
                        if (player.GetStamina() < cost)
                        {
                            FlashDragonStamina();
                        }
                        else
                        {
                            player.AddStamina(-cost);
                            if (forward)
                            {
                                // Forward flaps push only while speed is under 100 or the dragon
                                // is within one unit of ground or water. Otherwise flap is
                                // cleared, so no skill gain, sound, trigger or timer reset
                                // follows.
                                if (velocity.magnitude < 100f || obstacle < 1f || altitude < 1f)
                                {
                                    zdo.Set(DragonForwardZdo, NextFlightEvent(state));
                                    // The forward push is a fifth of the push force forward and
                                    // half of it upward: (2, 5, 0) normally, (4, 10, 0) when
                                    // running, spread over one second.
                                    state.Impulses.Add(new FlightImpulse(
                                        new Vector3(pushForce / 5f, pushForce / 2f, 0f), 1f));
                                }
                                else
                                {
                                    flap = false;
                                }
                            }
                            else if (jump)
                            {
                                // A jump flap without forward lifts straight up at full push
                                // force, 10 or 20, over one second.
                                zdo.Set(DragonElevateZdo, NextFlightEvent(state));
                                state.Impulses.Add(new FlightImpulse(
                                    new Vector3(0f, pushForce, 0f), 1f));
                            }

                            if (flap)
                            {
                                SkillsManager.Raise(player, species, SkillsManager.IncreaseIntermittent);
                                // A successful flap trains the skill, zeroes the fall timer and
                                // restarts the one-second flap wait. Holding backward suppresses
                                // the flap animation trigger but not the sound.
                                player.m_fallTimer = 0f;
                                state.FlapTimer = 0f;
                                if (!backward)
                                    player.m_zanim.SetTrigger("emote_flex");
                                PlayDragonFlapSound(player);
                            }
                        }
                    }
                    else if (down)
                    {
                        // Crouch in flight writes the not-flying event and clears the ZDO flying
                        // flag; the flag is set again at the start of the next flight frame.
                        // stopSlowDrop skips this frame's velocity blend, while state.Flying stays
                        // true until landing.
                        zdo.Set(DragonNotFlyingZdo, NextFlightEvent(state));
                        zdo.Set(DragonFlyingZdo, false);
                        player.m_zanim.SetTrigger("emote_stop");
                        stopSlowDrop = true;
                    }
                    else if (backward)
                    {
                        // Backward brakes: blocking is switched on, the falling animation flag is
                        // set, and forceBrake is published below as the decelerating flag. Above
                        // speed 5, the motion target is also halved further down.
                        player.m_blocking = true;
                        player.m_zanim.SetTrigger("emote_stop");
                        player.m_zanim.SetBool("blocking", false);
                        player.m_zanim.SetBool("falling", true);
                        forceBrake = true;
                    }

                    // At one unit of ground clearance or less, velocity, rotation and impulses are
                    // left alone for this frame, so queued impulses wait.
                    if (obstacle > 1f)
                    {
                        // The target motion starts as the current speed along the model's facing,
                        // so flight keeps its momentum in the direction the dragon points.
                        Vector3 motion = visualRotation * Vector3.forward * velocity.magnitude;
                        int impulseIndex = 0;
                        while (impulseIndex < state.Impulses.Count)
                        {
                            FlightImpulse impulse = state.Impulses[impulseIndex];
                            // Timed impulses follow a sine envelope over their remaining time: 1.0
                            // s left gives sin(π) ≈ 0, 0.5 s gives 1 and 0.25 s about 0.71, so
                            // each push eases in and out. One-frame impulses (-1) use full
                            // strength and are removed after one step.
                            float progress = impulse.Remaining > -1f
                                ? Mathf.Sin(impulse.Remaining * Mathf.PI) : 1f;
                            motion += player.transform.forward * (impulse.Direction.x * progress);
                            motion += player.transform.up * (impulse.Direction.y * progress);
                            motion += player.transform.right * (impulse.Direction.z * progress);
                            // Entries are removed in place, so the index advances only when the
                            // current impulse is kept.
                            impulse.Remaining -= dt;
                            if (impulse.Remaining > 0f)
                            {
                                state.Impulses[impulseIndex] = impulse;
                                ++impulseIndex;
                            }
                            else
                            {
                                state.Impulses.RemoveAt(impulseIndex);
                            }
                        }

                        // Horizontal components beyond the push force are eased back toward it
                        // rather than cut. With motion.x = 30, push 10 and dt 0.02, the result is
                        // 30 + 0.1 × (10 − 30) = 28.
                        if (Mathf.Abs(motion.x) > pushForce)
                            motion.x = Mathf.Lerp(motion.x, Mathf.Sign(motion.x) * pushForce, dt * 5f);
                        if (Mathf.Abs(motion.z) > pushForce)
                            motion.z = Mathf.Lerp(motion.z, Mathf.Sign(motion.z) * pushForce, dt * 5f);

                        // Forward or backward input steers toward the camera view, and autofly
                        // uses the view yaw with pitch flattened to 0.1 degrees. Otherwise the
                        // previous target is kept.
                        if (forward || backward)
                        {
                            state.FinalRotation = viewRotation;
                        }
                        else if (state.AutoFly)
                        {
                            Vector3 autoEuler = viewRotation.eulerAngles;
                            autoEuler.x = 0.1f;
                            state.FinalRotation = Quaternion.Euler(autoEuler);
                        }

                        // The target is approached from the current visual rotation at dt × 2 per
                        // frame, so turns take effect gradually.
                        state.FinalRotation = Quaternion.Slerp(visualRotation, state.FinalRotation, dt * 2f);
                        Vector3 euler = state.FinalRotation.eulerAngles;
                        // The yaw change since the last frame is wrapped into -180..180. C# %
                        // keeps the dividend's sign, hence the extra correction. Example: old yaw
                        // 0 and new yaw 350 give (−170 % 360) − 180 = −350, corrected to 10.
                        float turnDelta = (state.OldRotation.eulerAngles.y - euler.y + 180f) % 360f - 180f;
                        if (turnDelta < -180f)
                            turnDelta += 360f;
                        // Banking roll is 40 degrees per degree of turn, clamped to ±89. A
                        // 1-degree turn rolls 40 degrees, and anything beyond about 2.2 degrees
                        // saturates.
                        euler.z = Mathf.Clamp(turnDelta * 40f, -89f, 89f);
                        state.FinalRotation = Quaternion.Slerp(state.FinalRotation, Quaternion.Euler(euler), dt * 2f);
                        visual.rotation = state.FinalRotation;
                        zdo.Set(DragonRotationZdo, state.FinalRotation);

                        if (backward && velocity.magnitude > 5f)
                            motion = Vector3.Lerp(motion, Vector3.zero, 0.5f);
                        // Velocity blends toward the target motion at dt × 2 per frame (0.04 at dt
                        // 0.02). It is then capped at 100 even when the blend was skipped.
                        if (!stopSlowDrop)
                            player.m_body.linearVelocity = Vector3.Lerp(velocity, motion, dt * 2f);
                        player.m_body.linearVelocity = Vector3.ClampMagnitude(player.m_body.linearVelocity, 100f);

                        // Stored after use, so the next frame's yaw difference is measured against
                        // this frame's visual rotation.
                        state.OldRotation = visualRotation;
                    }

                    // Each flight frame zeroes walking and running speed and air control, switches
                    // off run and crouch, and takes a flat 0.1 stamina per call. EndDragonFlight
                    // writes back the values saved at flight start.
                    player.HideHandItems(false, false);
                    player.m_speed = 0f;
                    player.m_runSpeed = 0f;
                    player.AddStamina(-0.1f);
                    player.SetRun(false);
                    player.SetCrouch(false);
                    player.m_zanim.SetBool(Character.s_onGround, true);
                    player.m_zanim.SetFloat(Character.s_forwardSpeed, 0f);
                    player.m_airControl = 0f;
                    // Turn speed falls as speed rises: Map(16, 0, 32, 150, 50) = 100, and at speed
                    // 40 the mapped value of 25 is clamped to 50.
                    player.m_turnSpeed = Mathf.Clamp(Map(velocity.magnitude, 0f, 32f, 150f, 50f), 50f, 150f);
                    player.m_runTurnSpeed = player.m_turnSpeed;
                    zdo.Set(DragonDeceleratingZdo, forceBrake);
                    UpdateDragonFlightVisuals(player, velocity);

                    // Within 3 units of the ground, the air altitude is pinned to the clearance
                    // and the crash check runs.
                    if (obstacle <= 3f)
                    {
                        player.m_maxAirAltitude = obstacle;
                        float recentSpeed = 0f;
                        foreach (float speed in state.RecentSpeed)
                            recentSpeed += speed;
                        // Average of the recent samples: an average of 20 deals 4 damage with push
                        // force 20, and averages below 10 do nothing.
                        recentSpeed /= state.RecentSpeed.Count;
                        if (recentSpeed >= 10f && !state.Crashed)
                        {
                            // Crashing into the ground at speed hurts, once until the dragon climbs again.
                            state.Crashed = true;
                            HitData hit = new HitData { m_dir = velocity, m_pushForce = recentSpeed, m_point = player.transform.position };
                            hit.m_damage.m_damage = recentSpeed / 5f;
                            player.Damage(hit);
                        }
                    }
                    else
                        state.Crashed = false;
                }
                else if (doubleJump && !player.IsOnGround())
                {
                    // Flight only starts once the flight animation is ready.
                    bool animationReady = true;
                    // ready takes the result of DragonFlightAnimation.Begin. If it reports false,
                    // the state stays grounded and another double jump is needed.
                    PrepareDragonFlightAnimation(player, ref animationReady);
                    if (animationReady)
                    {
                        // Movement settings are saved before the first flight frame overwrites
                        // them.
                        state.Speed = player.m_speed;
                        state.RunSpeed = player.m_runSpeed;
                        state.AirControl = player.m_airControl;
                        state.TurnSpeed = player.m_turnSpeed;
                        state.RunTurnSpeed = player.m_runTurnSpeed;
                        state.Flying = true;
                        state.FlapHeld = false;
                        state.FinalRotation = viewRotation;
                        state.OldRotation = player.m_visEquipment.transform.rotation;

                        zdo.Set(DragonForwardZdo, NextFlightEvent(state));
                        zdo.Set(DragonFlyingZdo, true);
                        zdo.Set(DragonControllerZdo, 1);
                        zdo.Set(DragonRotationZdo, state.OldRotation);
                        // Visual state (base FOV, sounds, HUD) is created here and removed by
                        // RestoreDragonFlightVisuals when flight ends.
                        StartDragonFlightVisuals(player);
                    }
                }
                else
                {
                    // Reached when the dragon is neither flying in the air nor starting flight.
                    // EndDragonFlight returns at once unless a flight was active.
                    EndDragonFlight(player, state);
                }

                // FlapTimer advances on every eligible update, flying or not.
                state.FlapTimer += dt;
            }
        }

        /// <summary>
        /// Example: with EventId 1000 and a clock of 1000 ms the result is 1001; a later clock of
        /// 1500 yields 1500.
        /// </summary>
        private static long NextFlightEvent(DragonState state)
        {
            // Keep one persistent ZDO key and still let every forward or
            // elevation request produce a strictly changed value for client receivers.
            // When two requests occur in one millisecond, advance by one instead of
            // retaining the same value.
            return state.EventId = Math.Max(state.EventId + 1L,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        /// <summary>
        /// Does nothing unless flying, so it can run on every grounded frame. It resets the flight
        /// flags, writes back the movement values saved at start, clears the ZDO flight keys and
        /// tears down the visuals. The DragonState itself stays.
        /// </summary>
        private static void EndDragonFlight(Player player, DragonState state)
        {
            if (!state.Flying)
                return;

            state.Flying = false;
            state.Impulses.Clear();
            state.AutoFly = false;
            state.Crashed = false;
            player.m_speed = state.Speed;
            player.m_runSpeed = state.RunSpeed;
            player.m_airControl = state.AirControl;
            player.m_turnSpeed = state.TurnSpeed;
            player.m_runTurnSpeed = state.RunTurnSpeed;

            // Only the owner publishes the ZDO cleanup.
            if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                ZDO zdo = player.m_nview.GetZDO();
                zdo.Set(DragonFlyingZdo, false);
                zdo.Set(DragonVelocityZdo, 0f);
                zdo.Set(DragonDeceleratingZdo, false);
                zdo.Set(DragonControllerZdo, 0);
            }

            RestoreDragonFlightVisuals(player);
        }

        /// <summary>
        /// Tells whether a humanoid is in dragon flight. The local owner with a state uses its
        /// in-memory flag; anyone else uses the controller key published in the ZDO.
        /// </summary>
        internal static bool IsDragonFlying(Humanoid host)
        {
            if (!(host is Player player) || player.IsDead()
                || player.m_nview == null || !player.m_nview.IsValid())
                return false;

            if (player == Player.m_localPlayer && player.m_nview.IsOwner()
                && DragonStates.TryGetValue(player, out DragonState state))
                return state.Flying;

            // A player counts as flying while its ZDO holds controller value 1. The flight code
            // sets that value during flight and resets it to 0 at the end.
            return player.m_nview.GetZDO().GetInt(DragonControllerZdo, 0) == 1;
        }
        private static void PrepareDragonFlightAnimation(Player player, ref bool ready) => ready = DragonFlightAnimation.Begin(player);
        /// <summary>
        /// Flashes the HUD stamina bar when a flap cannot be paid; does nothing without a HUD.
        /// </summary>
        private static void FlashDragonStamina()
        { if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); }

        /// <summary>
        /// Per-player presentation state for one flight: the base camera FOV, the model's local
        /// rotation before flight, two added audio sources, the flap clip and the HUD text object.
        /// </summary>
        private sealed class DragonVisualState
        {
            internal float Fov;
            internal Quaternion VisualRotation;
            internal AudioSource Wind;
            internal AudioSource FlapSource;
            internal AudioClip Flap;
            internal GameObject Hud;
        }

        private static readonly ConditionalWeakTable<Player, DragonVisualState> DragonVisualStates =
            new ConditionalWeakTable<Player, DragonVisualState>();

        private static void StartDragonFlightVisuals(Player player)
        {
            DragonVisualState state = DragonVisualStates.GetValue(player, _ => new DragonVisualState());
            // A base FOV of 0 (no camera) later disables both the FOV changes and the FOV restore.
            state.Fov = GameCamera.instance != null ? GameCamera.instance.m_fov : 0f;
            state.VisualRotation = player.m_visEquipment.transform.localRotation;

            try
            {
                // Clips are looked up in Jotunn's prefab cache. A missing clip skips only its own
                // audio source and logs a warning.
                state.Flap = PrefabManager.Cache.GetPrefab<AudioClip>("Flap_Wing12");
                AudioClip wind = PrefabManager.Cache.GetPrefab<AudioClip>("Wind_BlowingLoop3");
                if (state.Flap != null)
                {
                    state.FlapSource = player.gameObject.AddComponent<AudioSource>();
                    state.FlapSource.playOnAwake = false;
                    state.FlapSource.volume = 1f;
                }
                if (wind != null)
                {
                    // The wind loop starts at once at volume 0 and becomes audible only when
                    // UpdateDragonFlightVisuals raises its volume with speed.
                    state.Wind = player.gameObject.AddComponent<AudioSource>();
                    state.Wind.clip = wind;
                    state.Wind.loop = true;
                    state.Wind.playOnAwake = false;
                    state.Wind.volume = 0f;
                    state.Wind.Play();
                }
                if (wind == null || state.Flap == null)
                    Plugin.Log.LogWarning($"[DragonFlight] Missing original audio: flap={state.Flap != null}, wind={wind != null}.");
            }
            catch (Exception error)
            {
                // Any exception during audio setup is logged and caught here, so flight continues
                // without sound.
                Plugin.Log.LogWarning($"[DragonFlight] Wing/wind audio unavailable: {error.Message}");
            }
        }

        private static void PlayDragonFlapSound(Player player)
        {
            // Each flap adds noise of 15 to the player, even when no sound can play.
            player.AddNoise(15f);
            // A flap sound that is still playing is not layered or restarted; each new one gets a
            // random pitch between 0.75 and 1.25.
            if (DragonVisualStates.TryGetValue(player, out DragonVisualState state) &&
                state.Flap != null && state.FlapSource != null && !state.FlapSource.isPlaying)
            {
                state.FlapSource.pitch = UnityEngine.Random.Range(0.75f, 1.25f);
                state.FlapSource.PlayOneShot(state.Flap);
            }
        }

        private static void UpdateDragonFlightVisuals(Player player, Vector3 velocity)
        {
            if (!DragonVisualStates.TryGetValue(player, out DragonVisualState state))
                return;

            float rawSpeed = velocity.magnitude;
            // Speed drives several effects. FOV widens by up to 30, reached at speed 30, eased
            // toward base + offset by 1% per call. Camera shake uses the raw speed and a range of
            // offset / 50.
            float fov = Mathf.Clamp(rawSpeed, 0f, 30f);
            if (GameCamera.instance != null && state.Fov > 0f)
            {
                GameCamera.instance.AddShake(player.transform.position, rawSpeed, fov / 50f, false);
                GameCamera.instance.m_fov = Mathf.Lerp(GameCamera.instance.m_fov, state.Fov + fov, 0.01f);
            }
            if (state.Wind != null)
            {
                // Wind volume is speed / 50 (0.5 at speed 25). Pitch maps 30..133 onto 0.75..1.5,
                // clamped; at 81.5 it is 1.125.
                state.Wind.volume = rawSpeed / 50f;
                state.Wind.pitch = Mathf.Clamp(Map(rawSpeed, 30f, 133f, 0.75f, 1.5f), 0.75f, 1.5f);
            }
            UpdateDragonFlightHud(player, state);
        }

        /// <summary>
        /// Always ends the flight animation and stops the emote. If a visual state exists, the
        /// model rotation and base FOV are put back, the added audio sources and HUD object are
        /// destroyed, and the entry is removed so the next flight records fresh values.
        /// </summary>
        private static void RestoreDragonFlightVisuals(Player player)
        {
            DragonFlightAnimation.End(player);
            player.m_zanim.SetTrigger("emote_stop");

            if (DragonVisualStates.TryGetValue(player, out DragonVisualState state))
            {
                if (player.m_visEquipment != null)
                    player.m_visEquipment.transform.localRotation = state.VisualRotation;
                if (GameCamera.instance != null && state.Fov > 0f)
                    GameCamera.instance.m_fov = state.Fov;
                if (state.Wind != null)
                    UnityEngine.Object.Destroy(state.Wind);
                if (state.FlapSource != null)
                    UnityEngine.Object.Destroy(state.FlapSource);
                if (state.Hud != null)
                    UnityEngine.Object.Destroy(state.Hud);
                DragonVisualStates.Remove(player);
            }
        }

        private static void UpdateDragonFlightHud(Player player, DragonVisualState state)
        {
            string Colored(float value, string unit, string color)
            {
                return $"<color={color}>{value:F1} {unit}</color>";
            }

            // The HUD text is created lazily once per flight under Jotunn's custom GUI root,
            // anchored 12.5% across and at mid-height. If either GUI object is missing, no HUD is
            // drawn.
            if (state.Hud == null && Jotunn.Managers.GUIManager.Instance != null && Jotunn.Managers.GUIManager.CustomGUIBack != null)
            {
                state.Hud = Jotunn.Managers.GUIManager.Instance.CreateText(
                    "",
                    Jotunn.Managers.GUIManager.CustomGUIBack.transform,
                    new Vector2(0.125f, 0.5f),
                    new Vector2(0.125f, 0.5f),
                    Vector2.zero,
                    Jotunn.Managers.GUIManager.Instance.AveriaSerif,
                    20,
                    Color.white,
                    true,
                    Color.black,
                    400f,
                    160f,
                    false);
                state.Hud.name = "FlightHUD";
            }

            if (state.Hud == null || GameCamera.instance == null)
                return;

            Text text = state.Hud.GetComponent<Text>();
            float speed = player.m_body.linearVelocity.magnitude;
            float altitude = player.transform.position.y - player.GetLiquidLevel();
            if (altitude > 10030f) altitude -= 10030f;
            var eulerAngles = player.transform.rotation.eulerAngles;
            float pitch = -eulerAngles.x;
            // The HUD pitch is the negated X euler angle wrapped to -180..180: euler.x of 350
            // shows as 10, and 20 shows as -20.
            if (pitch < -180f) pitch += 360f;
            bool autoFly = DragonStates.TryGetValue(player, out DragonState flightState) && flightState.AutoFly;

            // Colour thresholds: speed above 20 is red, above 10 orange, otherwise green; altitude
            // above 20 is green, above 10 orange, otherwise red. The labels come from Loc.T keys.
            text.text = 
                $"{Loc.T("btfix_flight_speed")}:\t{Colored(speed, "m/s", speed > DragonFlightFastSpeed ? "red" : (speed > DragonFlightSlowSpeed ? "orange" : "green"))}\n" +
                $"{Loc.T("btfix_flight_altitude")}:\t{Colored(altitude, "m", altitude > 20f ? "green" : (altitude > DragonFlightSlowSpeed ? "orange" : "red"))}\n" +
                $"{Loc.T("btfix_flight_auto")}:\t{(autoFly ? "<color=green>" + Loc.T("btfix_flight_yes") : "<color=red>" + Loc.T("btfix_flight_no"))}</color>" +
                $"\n{Loc.T("btfix_flight_heading")}:\t{eulerAngles.y:F1}°\n{Loc.T("btfix_flight_pitch")}:\t{pitch:F1}°\n{Loc.T("btfix_flight_roll")}:\t{eulerAngles.z:F1}°";

            Vector2 size = text.rectTransform.sizeDelta;
            // Position is recomputed each call from the text size and camera height. A 400 × 160
            // box on a 1080-pixel-high camera sits at (250, 510).
            state.Hud.transform.position = new Vector2(
                size.x / 2f + 50f, GameCamera.instance.m_camera.scaledPixelHeight / 2f - size.y / 2f + 50f);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        internal static class Player_DragonFlightDeath
        {
            /// <summary>
            /// Death ends flight and drops the flight state, writing back the saved movement
            /// values.
            /// </summary>
            private static void Postfix(Player __instance) => ClearDragonFlight(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        internal static class Player_DragonFlightDestroy
        {
            /// <summary>
            /// Runs before the game's own OnDestroy handling, so flight state, visuals and added
            /// audio sources are cleared first.
            /// </summary>
            private static void Prefix(Player __instance) => ClearDragonFlight(__instance);
        }

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        internal static class PlayerController_DragonFlight
        {
            /// <summary>
            /// While the local player flies, the controller's regular input pass is replaced by an
            /// all-zero SetControls call and skipped; otherwise it runs unchanged.
            /// </summary>
            internal static bool Prefix(PlayerController __instance)
            {
                Player player = __instance.m_character;
                if (player == null || player != Player.m_localPlayer ||
                    !DragonStates.TryGetValue(player, out DragonState state) || !state.Flying)
                    return true;

                // While flying, the regular controls are zeroed.
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        internal static class Player_DragonFlightMouseLook
        {
            /// <summary>
            /// Replaces mouse look whenever a flight state exists. Yaw turns by mouse x, and pitch
            /// is first normalised to -180..180.
            /// </summary>
            internal static bool Prefix(Player __instance, Vector2 mouseLook)
            {
                if (!DragonStates.TryGetValue(__instance, out DragonState state))
                    return true;

                __instance.m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
                float pitch = Mathf.Repeat(__instance.m_lookPitch + 180f, 360f) - 180f;
                // In flight, pitch wraps freely, which allows loops. With a state but not flying,
                // pitch moves a quarter of the way toward the ±89 limit per call; for example, a
                // raw 100 becomes 97.25.
                if (state.Flying)
                    pitch = Mathf.Repeat(pitch - mouseLook.y + 180f, 360f) - 180f;
                else
                    pitch = Mathf.Lerp(pitch - mouseLook.y, Mathf.Clamp(pitch - mouseLook.y, -89f, 89f), 0.25f);
                __instance.m_lookPitch = pitch;
                __instance.UpdateEyeRotation();
                __instance.m_lookDir = __instance.m_eye.forward;
                // Any mouse movement cancels a pending look transition, and returning false skips
                // the original method.
                if (__instance.m_lookTransitionTime > 0f && mouseLook != Vector2.zero)
                    __instance.m_lookTransitionTime = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "FaceLookDirection")]
        internal static class Player_DragonFlightFaceLook
        {
            internal static bool Prefix(Player __instance)
            {
                // Skips the game's face-look step only while flying; otherwise the original runs.
                return !DragonStates.TryGetValue(__instance, out DragonState state) || !state.Flying;
            }
        }

        // --- Lizard: deep owner-only swimming --------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        internal static class Character_UpdateMotion_LizardPatch
        {
            /// <summary>
            /// Sets swim depth and speed from input on each motion update of the owned lizard. When
            /// it is not swimming, is disabled or is otherwise ineligible, changed swim fields go
            /// back through RestoreSwimming.
            /// </summary>
            internal static void Prefix(Character __instance, float dt)
            {
                if (!(__instance is Player player) || !IsOwnedPlayer(player))
                    return;

                // The perk also stands down when the liquid level reads above m_waterLevel, or
                // while attached, teleporting or in the intro.
                if (!TryResolve(player, _lizards, out string species, out float level, out bool disabled) ||
                    disabled || !player.IsSwimming() || player.InIntro() || player.IsTeleporting() ||
                    player.IsAttached() || player.GetLiquidLevel() > player.m_waterLevel)
                {
                    RestoreSwimming(player);
                    return;
                }

                Applied applied = _applied.GetValue(player, _ => new Applied());
                // Depth continues from the last applied m_swimDepth while the perk is active, and
                // restarts at 1.5 on the first swimming update.
                float depth = applied.Swimming ? player.m_swimDepth : LizardSurfaceDepth;
                applied.Swimming = true;
                // Touching the bottom without being submerged resets depth to the surface value.
                if (player.IsOnGround() && !IsSubmerged(player))
                    depth = LizardSurfaceDepth;

                // Dive and speed input counts only while the player takes input and is outside
                // place mode.
                bool owner = player.TakeInput() && !player.InPlaceMode();
                if (owner)
                {
                    if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"))
                        depth += DiveDepthSpeed * dt;
                    else if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"))
                        depth -= DiveDepthSpeed * dt;
                }
                // Running out of stamina forces the lizard back to surface depth.
                if (!player.HaveStamina(0f))
                    depth = LizardSurfaceDepth;

                // The dive depth never reaches below the ground.
                if (player.GetGroundHeight(player.transform.position, out float groundHeight, out _))
                    depth = Mathf.Min(depth, Mathf.Max(LizardSurfaceDepth, player.m_waterLevel - groundHeight));

                // Example: water at 30 and ground at 27 limit depth to 3, while ground at 29 gives
                // max(1.5, 1) = 1.5. The final Max never lets the applied depth drop below 1.5, so
                // holding jump stops at surface depth.
                applied.SwimDepth.Apply(ref player.m_swimDepth, Mathf.Max(LizardSurfaceDepth, depth));
                bool fast = owner && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
                // Run doubles swim speed from 2 to 4.
                applied.SwimSpeed.Apply(ref player.m_swimSpeed, fast ? LizardFastSwimSpeed : LizardSwimSpeed);

                // While submerged, ground contact is dropped.
                if (IsSubmerged(player))
                {
                    // Clearing ground contact and setting m_lastGroundTouch to 1 keeps a submerged
                    // lizard from counting as grounded.
                    player.m_groundContact = false;
                    player.m_lastGroundTouch = 1f;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSwimming))]
        internal static class Player_OnSwimming_LizardPatch
        {
            /// <summary>
            /// Adjusts stamina on each swimming step of the owned lizard; steps with dt of 0 or
            /// less return early.
            /// </summary>
            internal static void Prefix(Player __instance, Vector3 targetVel, float dt)
            {
                if (!IsOwnedPlayer(__instance) || dt <= 0f)
                    return;

                if (!TryResolve(__instance, _lizards, out string species, out float level, out bool disabled))
                    return;

                if (__instance.GetLiquidLevel() > __instance.m_waterLevel)
                    return;

                bool submerged = IsSubmerged(__instance);
                // Skill gain scales with step length: a 0.02 s step adds IncreaseFrequent, and a
                // 0.04 s step adds twice that.
                if (submerged)
                    SkillsManager.Raise(__instance, species, SkillsManager.IncreaseFrequent * dt / 0.02f);

                if (disabled)
                {
                    RestoreSwimming(__instance);
                    return;
                }

                // A missing rigidbody counts as speed 0.
                float speed = __instance.m_body?.linearVelocity.magnitude ?? 0f;
                if (submerged)
                {
                    float depthDrain = Map(level, 0f, 100f, DiveDrainMinSkill, DiveDrainMaxSkill);
                    // Moving fast under water multiplies the drain by 1 + speed. At skill 50 and
                    // speed 4, that is 1.5625 × 5 = 7.8125 per second.
                    if (speed > 3f && targetVel.magnitude > 0.1f)
                        depthDrain *= 1f + speed;
                    __instance.UseStamina(depthDrain * dt);
                }
                else if (speed < 3f)
                {
                    // Floating slowly at the surface regains stamina at 5 per second at skill 0 up
                    // to 25 at skill 100 (15 at skill 50). Faster surface swimming gets neither
                    // drain nor bonus.
                    __instance.AddStamina(Map(level, 0f, 100f, SurfaceRecoveryMinSkill,
                        SurfaceRecoveryMaxSkill) * dt);
                }
            }
        }

        // While a lizard dives, the camera may follow it below the water surface.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        internal static class GameCamera_GetCameraPosition_LizardPatch
        {
            /// <summary>
            /// __state stays null unless the local lizard is submerged and eligible. In that case
            /// the original distance is saved and the minimum water distance is lifted for this
            /// camera calculation.
            /// </summary>
            internal static void Prefix(GameCamera __instance, out float? __state)
            {
                __state = null;
                Player player = Player.m_localPlayer;
                if (player == null || !IsOwnedPlayer(player) || !player.IsSwimming() || !IsSubmerged(player) ||
                    player.GetLiquidLevel() > player.m_waterLevel ||
                    !TryResolve(player, _lizards, out _, out _, out bool disabled) || disabled)
                    return;

                __state = __instance.m_minWaterDistance;
                __instance.m_minWaterDistance = float.NegativeInfinity;
            }

            /// <summary>
            /// Harmony finalizers run even if the original throws, so the saved distance is put
            /// back. The write is skipped if the field no longer holds negative infinity.
            /// </summary>
            internal static void Finalizer(GameCamera __instance, float? __state)
            {
                if (__state.HasValue && float.IsNegativeInfinity(__instance.m_minWaterDistance))
                    __instance.m_minWaterDistance = __state.Value;
            }
        }

        /// <summary>
        /// Owned means the local player, with a valid view it owns, and alive.
        /// </summary>
        private static bool IsOwnedPlayer(Player player) => player == Player.m_localPlayer &&
            player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner() && !player.IsDead();

        /// <summary>
        /// Example: with m_waterLevel at 30, any position below y = 28.05 counts as submerged.
        /// </summary>
        private static bool IsSubmerged(Player player) =>
            player.transform.position.y < player.m_waterLevel - LizardSubmergedDepth;

        /// <summary>
        /// Hands lizard swim depth and speed to Restore and clears Swimming, so the next dive
        /// restarts at surface depth. Other tracked stats are left as they are.
        /// </summary>
        private static void RestoreSwimming(Player player)
        {
            if (!_applied.TryGetValue(player, out Applied applied))
                return;

            applied.SwimDepth.Restore(ref player.m_swimDepth);
            applied.SwimSpeed.Restore(ref player.m_swimSpeed);
            applied.Swimming = false;
        }
    }
}
