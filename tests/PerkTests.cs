/*
 * Checks each race perk by playing frames through the game loop. Each test enters a character and
 * sets its race in custom data. `SetLevel` sets armour and skill level, `Hold` and `Press` set the
 * buttons, and `GameHost.Frames` advances the game before the asserts read player fields and ZDO
 * values. `Map` computes the expected value for a skill level by linear interpolation. Every test
 * ends in a `finally` that calls `Done`, so buttons and the session are reset even when an assert
 * fails.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    /// <summary>Race perks through the patched game loop: the host holds buttons and runs frames.</summary>
    public class PerkTests
    {
        // Skill level with armour worn, or null: no armour (full strength).
        private static readonly float?[] Levels = { 0f, 100f, null };

        /// <summary>
        /// Enters a session, then goes through `SetRace`, so the character already has its species
        /// before the test starts.
        /// </summary>
        private static Player Enter(string name, string race)
        {
            Player p = GameHost.Enter(name);
            SetRace(p, race);
            return p;
        }

        /// <summary>
        /// Writes the race under `RaceIdentity.Key`, gives the controller 12 frames, and fails the
        /// test if `CurrentSpecies` has not switched by then.
        /// </summary>
        private static void SetRace(Player p, string race)
        {
            p.m_customData[RaceIdentity.Key] = race;
            GameHost.Frames(12);   // SpeciesController picks it up
            Assert.Equal(race, p.GetComponent<SpeciesController>().CurrentSpecies);
        }

        /// <summary>
        /// `.Value` on the nullable skill type throws if no skill is registered for that race name.
        /// </summary>
        private static Skills.Skill Skill(Player p, string race) => p.m_skills.GetSkill(SkillsManager.Get(race).Value);

        /// <summary>
        /// A null level takes off all items and still sets the skill to 0, while `Map` treats null
        /// as 100. So the no-armour case expects full strength even at skill 0. A numeric level
        /// equips the bronze chest only when the chest slot is empty. The accumulator is zeroed so
        /// the level-0 checks can see new skill progress.
        /// </summary>
        private static void SetLevel(Player p, string race, float? level)
        {
            if (level == null)
                p.UnequipAllItems();
            else if (p.m_chestItem == null)
                p.EquipItem("ArmorBronzeChest");
            Skill(p, race).m_level = level ?? 0f;
            Skill(p, race).m_accumulator = 0f;
        }

        /// <summary>
        /// Linear between the values at 0 and 100, with null counted as 100. For example, `Map(50,
        /// 8, 2)` gives 8 + 0.5 × (2 − 8) = 5, and `Map(null, 8, 2)` gives 2.
        /// </summary>
        private static float Map(float? level, float at0, float at100) => at0 + (level ?? 100f) / 100f * (at100 - at0);

        /// <summary>
        /// Clears every button first, so only the listed ones stay down; `Hold()` with no arguments
        /// releases everything.
        /// </summary>
        private static void Hold(params string[] buttons)
        {
            ZInput.ResetButtons();
            foreach (string b in buttons)
                ZInput.SetButton(b, true);
        }

        /// <summary>
        /// The buttons are down for exactly one frame and released before the next.
        /// </summary>
        private static void Press(params string[] buttons)
        {
            Hold(buttons);
            GameHost.Frames(1);
            Hold();
        }

        private static void Done()
        {
            ZInput.ResetButtons();
            GameHost.Leave();
        }

        [Fact]
        public void FoxesJumpHigherWithSkill()
        {
            Player p = Enter("PerkFox", "BTfox01");
            try
            {
                foreach (string race in new[] { "BTfox01", "BTfox02" })
                {
                    SetRace(p, race);
                    // `Append` adds a fourth case after the other three: 0, 100, null, then 50,
                    // which puts the bronze chest back on after the no-armour case.
                    foreach (float? level in Levels.Append(50f))
                    {
                        SetLevel(p, race, level);
                        // A fixed stamina so each jump starts from the same state.
                        p.m_stamina = 50f;
                        Hold("Jump");
                        GameHost.Frames(1);
                        // The first frame of the jump adds 0 to 2 over the base jump force; level
                        // 50 gives `m_jumpForce` + 1.
                        Assert.Equal(p.m_jumpForce + Map(level, 0f, 2f), p.m_body.linearVelocity.y, 4);
                        Hold();
                        // Two frames after release the character is still rising, which gives a
                        // reference for the press in the air.
                        GameHost.Frames(2);
                        float rising = p.m_body.linearVelocity.y;
                        Hold("Jump");   // a press in the air: no jump, so no boost
                        GameHost.Frames(1);
                        Assert.True(p.m_body.linearVelocity.y < rising);
                        Hold();
                        GameHost.Frames(120);   // lands again
                        Assert.True(p.IsOnGround());
                        // The level-0 jumps must leave the skill at exactly level 1.
                        if (level == 0f)
                            Assert.Equal(1f, Skill(p, race).m_level);
                    }
                }
            }
            finally { Done(); }
        }

        [Fact]
        public void LynxAndSnowLeopardCapNoiseAndStealthWhileSneaking()
        {
            Player p = Enter("PerkLynx", "BTlynx01");
            try
            {
                foreach (string race in new[] { "BTlynx01", "BTleopard03" })
                {
                    SetRace(p, race);
                    // Crouch and Forward stay down through the whole level loop, so the character
                    // keeps sneaking while the level changes.
                    Hold("Crouch", "Forward");
                    foreach (float? level in Levels)
                    {
                        SetLevel(p, race, level);
                        // Five frames to get into the sneaking state before the values are set.
                        GameHost.Frames(5);
                        Assert.True(p.IsSneaking());
                        p.m_noiseRange = 30f;   // the game's values before this tick
                        p.m_stealthFactor = 1f;
                        GameHost.Frames(1);
                        // Noise goes from 20 down to 5 and stealth from 0.8 down to 0.2; level 0
                        // expects 20 and 0.8, while no armour expects 5 and 0.2.
                        float noise = Map(level, 20f, 5f), stealth = Map(level, 0.8f, 0.2f);
                        Assert.Equal(noise, p.m_noiseRange, 4);
                        Assert.Equal(stealth, p.m_stealthFactor, 4);
                        // The same capped values must also be in the player's ZDO under "noise"
                        // and "Stealth" after that frame.
                        Assert.Equal(noise, p.m_nview.GetZDO().GetFloat("noise"), 4);
                        Assert.Equal(stealth, p.m_nview.GetZDO().GetFloat("Stealth"), 4);
                        if (level == 0f)
                            Assert.True(Skill(p, race).m_accumulator > 0f);
                    }
                }
            }
            finally { Done(); }
        }

        [Fact]
        public void LeopardAndPantherDrainLessStaminaWhenRunning()
        {
            Player p = Enter("PerkLeopard", "BTleopard01");
            try
            {
                foreach (string race in new[] { "BTleopard01", "BTleopard02" })
                {
                    SetRace(p, race);
                    Hold("Run", "Forward");
                    foreach (float? level in Levels)
                    {
                        SetLevel(p, race, level);
                        p.m_stamina = 50f;
                        GameHost.Frames(2);
                        // Drain goes from 8 down to 2, so level 50 expects 5. `before` is read
                        // after two frames of running so the next frame measures one tick only.
                        float drain = Map(level, 8f, 2f), before = p.m_stamina;
                        Assert.Equal(drain, p.m_runStaminaDrain, 4);
                        GameHost.Frames(1);
                        // One frame takes drain × 0.02 stamina, which treats a frame as 0.02 s; at
                        // level 0 that is 8 × 0.02 = 0.16.
                        Assert.Equal(drain * 0.02f, before - p.m_stamina, 4);
                        if (level == 0f)
                            Assert.True(Skill(p, race).m_accumulator > 0f);
                    }
                }
            }
            finally { Done(); }
        }

        [Fact]
        public void WolfMeleeMultiplierGrowsAndThePreviousAttackGetsItsValueBack()
        {
            Player p = Enter("PerkWolf", "BTwolf01");
            try
            {
                foreach (float? level in Levels)
                {
                    SetLevel(p, "BTwolf01", level);
                    // Kept so the test can check that the earlier attack loses the boosted
                    // multiplier once a new one starts.
                    Attack previous = p.m_currentAttack;
                    Press("Attack");
                    GameHost.Frames(1);
                    // The hit uses 2× to 5× the unarmed damage; level 0 expects 2 ×
                    // `m_unarmedDamage`.
                    Assert.Equal(Map(level, 2f, 5f) * p.m_unarmedDamage, p.m_currentAttack.m_lastHitDamage, 4);
                    if (previous != null)
                        Assert.Equal(1f, previous.m_damageMultiplier);
                    if (level == 0f)
                        Assert.True(Skill(p, "BTwolf01").m_accumulator > 0f);
                }
            }
            finally { Done(); }
        }

        [Fact]
        public void LizardDivesAboveTheGroundSwimsFastAndUsesStaminaUnderwater()
        {
            Player p = Enter("PerkLizard", "BTlizard01");
            // The world's water level is saved here and put back in `finally`, because the test
            // raises it to 5.
            float water = World.WaterLevel;
            try
            {
                World.WaterLevel = 5f;
                foreach (float? level in Levels)
                {
                    SetLevel(p, "BTlizard01", level);
                    Hold("Jump");
                    GameHost.Frames(150);   // back at the surface
                    Hold();
                    GameHost.Frames(50);
                    Assert.True(p.IsSwimming());
                    // At the surface the swim depth stays at 1.5.
                    Assert.Equal(1.5f, p.m_swimDepth, 4);
                    p.m_stamina = 20f;
                    GameHost.Frames(1);
                    // Stamina per second at the surface, taken from one 0.02 s frame: 5 at level
                    // 0, 25 at full strength.
                    Assert.Equal(Map(level, 5f, 25f), (p.m_stamina - 20f) / 0.02f, 2);

                    Hold("Crouch");
                    GameHost.Frames(150);
                    // With the water at 5, a depth of 5 puts the lizard at the ground and no
                    // deeper.
                    Assert.Equal(5f, p.m_swimDepth, 4);   // the ground, not below
                    Assert.True(GameCamera.instance.transform.position.y < World.WaterLevel);
                    float before = p.m_stamina;
                    GameHost.Frames(1);
                    // Underwater drain per second goes from 2.5 down to 0.625; level 50 expects
                    // 1.5625.
                    Assert.Equal(Map(level, 2.5f, 0.625f), (before - p.m_stamina) / 0.02f, 1);
                    if (level == 0f)
                        Assert.True(Skill(p, "BTlizard01").m_accumulator > 0f);

                    // Jump lifts the lizard off the bottom; after 20 frames it is 4 below the
                    // surface.
                    Hold("Jump");
                    GameHost.Frames(20);
                    Assert.Equal(4f, p.m_swimDepth, 3);
                    // Run doubles the swim speed from 2 to 4 for as long as it is held, and
                    // releasing it brings back 2 on the next frame.
                    Hold("Run");
                    GameHost.Frames(1);
                    Assert.Equal(4f, p.m_swimSpeed);
                    Hold();
                    GameHost.Frames(1);
                    Assert.Equal(2f, p.m_swimSpeed);
                }
            }
            finally
            {
                World.WaterLevel = water;
                Done();
            }
        }

        // Double jump: a jump from the ground, then a second press in the air within half a second.
        private static void StartFlight(Player p)
        {
            // The first press is a normal ground jump, so flight must not start yet.
            Press("Jump");
            GameHost.Frames(10);
            Assert.False(SpeciesPerks.IsDragonFlying(p));
            // A known stamina amount for the second press.
            p.m_stamina = 40f;
            Hold("Jump");
            GameHost.Frames(1);
            Assert.True(SpeciesPerks.IsDragonFlying(p));
        }

        /// <summary>
        /// Reads a long from the player's ZDO; the dragon tests compare it before and after a frame
        /// to see whether a flap wrote a new value.
        /// </summary>
        private static long Key(Player p, string key) => p.m_nview.GetZDO().GetLong(key);

        [Fact]
        public void DragonFliesOnADoubleJumpFlapsForStaminaAndCrouchEndsTheFlight()
        {
            Player p = Enter("PerkDragon", "dragon");
            try
            {
                ZDO zdo = p.m_nview.GetZDO();
                // The ground speed before flying, compared after each landing to check that flight
                // put it back.
                float speed = p.m_speed;
                foreach (float? level in Levels)
                {
                    SetLevel(p, "dragon", level);
                    GameHost.Frames(60);   // the wings rest between flaps
                    StartFlight(p);
                    // Flying sets a ZDO flag and sets the controller entry to 1.
                    Assert.True(zdo.GetBool(SpeciesPerks.DragonFlyingZdo));
                    Assert.Equal(1, zdo.GetInt(SpeciesPerks.DragonControllerZdo));
                    long elevate = Key(p, SpeciesPerks.DragonElevateZdo);
                    float before = p.m_stamina;
                    GameHost.Frames(1);   // Jump still held: a flap upward
                    // One upward flap costs 10 stamina at level 0 and 3 at full strength, plus a
                    // further 0.1; level 0 expects 10.1.
                    Assert.Equal(Map(level, 10f, 3f) + 0.1f, before - p.m_stamina, 3);
                    Assert.NotEqual(elevate, Key(p, SpeciesPerks.DragonElevateZdo));
                    if (level == 0f)
                        Assert.True(Skill(p, "dragon").m_accumulator > 0f);

                    // Crouch brings the dragon down; 200 frames is enough to land. The flag, the
                    // controller entry, the velocity and `m_speed` must then all be back.
                    Hold("Crouch");
                    GameHost.Frames(200);
                    Assert.False(SpeciesPerks.IsDragonFlying(p));
                    Assert.False(zdo.GetBool(SpeciesPerks.DragonFlyingZdo));
                    Assert.Equal(0, zdo.GetInt(SpeciesPerks.DragonControllerZdo));
                    Assert.Equal(0f, zdo.GetFloat(SpeciesPerks.DragonVelocityZdo));
                    Assert.Equal(speed, p.m_speed);
                    Hold();
                }

                // A running take-off below one metre: the lift is not saved up for a burst above it.
                p.m_stamina = 40f;
                // Twenty frames of running forward before the two Jump taps.
                Hold("Run", "Forward");
                GameHost.Frames(20);
                // The first tap is followed by 5 frames, the second by none, so both fall inside
                // the half-second window.
                foreach (int wait in new[] { 5, 0 })
                {
                    Hold("Run", "Forward", "Jump");
                    GameHost.Frames(1);
                    Hold("Run", "Forward");
                    GameHost.Frames(wait);
                }
                Assert.True(SpeciesPerks.IsDragonFlying(p) && p.transform.position.y < 1f);
                // Over ten frames the vertical speed must drop every frame; any stored lift
                // released above one metre would break this.
                for (int i = 0; i < 10; i++)
                {
                    float rising = p.m_body.linearVelocity.y;
                    GameHost.Frames(1);
                    Assert.True(p.m_body.linearVelocity.y < rising);
                }
                Assert.True(p.transform.position.y > 1f);
            }
            finally { Done(); }
        }

        [Fact]
        public void DragonFlapsForwardTogglesAutoFlyShowsTheHudAndCrashesHard()
        {
            Player p = Enter("PerkDragonHud", "dragon");
            try
            {
                GameHost.Frames(60);
                StartFlight(p);
                long forward = Key(p, SpeciesPerks.DragonForwardZdo);
                // Jump with Forward is down on frames 0–1, 60–61, 120–121 and 180–181, which gives
                // four flaps 60 frames (1.2 s) apart.
                for (int i = 0; i < 200; i++)   // Jump with Forward: a forward flap every 1.2 s
                {
                    if (i % 60 < 2) Hold("Jump", "Forward"); else Hold();
                    GameHost.Frames(1);
                }
                Assert.NotEqual(forward, Key(p, SpeciesPerks.DragonForwardZdo));
                Assert.True(p.transform.position.y > 10f && p.m_body.linearVelocity.z > 10f);
                // A −120 mouse delta must give a pitch of 120.
                ZInput.SetMouseDelta(new Vector2(0f, -120f));   // flight looks past the game's 89° pitch
                GameHost.Frames(1);
                Hold();
                Assert.Equal(120f, p.m_lookPitch, 3);

                // `Single` fails the test unless exactly one Text named "FlightHUD" exists,
                // inactive ones included.
                Text hud = Jotunn.Managers.GUIManager.CustomGUIBack.GetComponentsInChildren<Text>(true)
                    .Single(t => t.gameObject.name == "FlightHUD");
                Assert.Contains("Speed:", hud.text);
                Assert.Contains("Altitude:", hud.text);
                Assert.Contains("Auto-fly:\t<color=red>Off", hud.text);
                // One press turns auto-fly on. A new press of AutoRun on a later frame turns it
                // off again.
                Press("AutoRun");
                GameHost.Frames(1);
                Assert.Contains("Auto-fly:\t<color=green>On", hud.text);
                Hold("AutoRun");
                GameHost.Frames(1);
                Assert.Contains("Auto-fly:\t<color=red>Off", hud.text);

                Hold("Crouch");
                // Counts the frames in which health dropped while diving with Crouch held; the
                // landing must cost health exactly once.
                int hits = 0;
                for (int i = 0; i < 300; i++)
                {
                    float health = p.GetHealth();
                    GameHost.Frames(1);
                    if (p.GetHealth() < health) hits++;
                }
                Assert.False(SpeciesPerks.IsDragonFlying(p));
                Assert.Equal(1, hits);   // one crash, one hit
                // Unity's `==` also treats a destroyed object as null, so this passes once the HUD
                // has been destroyed after the crash.
                Assert.True(hud == null);
            }
            finally { Done(); }
        }

        [Fact]
        public void ClearAppliedEffectsPutsBackTheGameValuesAfterRepeatedApplies()
        {
            Player p = Enter("PerkRestore", "BTleopard01");
            float water = World.WaterLevel;
            try
            {
                // Level 50 gives a run drain of 5, since `Map(50, 8, 2)` = 5.
                SetLevel(p, "BTleopard01", 50f);
                Hold("Run", "Forward");
                GameHost.Frames(5);
                Assert.Equal(5f, p.m_runStaminaDrain);
                // Within three frames the perk overwrites the game's 12 with 5 again.
                // `ClearAppliedEffects` must later bring back this 12, the game's last own value,
                // not the value seen first.
                p.m_runStaminaDrain = 12f;   // the game changes its own value
                GameHost.Frames(3);
                Assert.Equal(5f, p.m_runStaminaDrain);

                SetRace(p, "BTwolf01");
                SetLevel(p, "BTwolf01", 100f);
                Hold("Attack");
                GameHost.Frames(1);
                // The first attack is kept so the clear can be checked on an attack that is no
                // longer current.
                Attack first = p.m_currentAttack;
                Hold();
                GameHost.Frames(1);
                Hold("Attack");
                GameHost.Frames(1);
                Assert.Equal(5f, p.m_currentAttack.m_damageMultiplier);

                SetRace(p, "BTlynx01");
                SetLevel(p, "BTlynx01", 50f);
                Hold("Crouch", "Forward");
                GameHost.Frames(5);
                p.m_noiseRange = 30f;
                p.m_stealthFactor = 1f;
                GameHost.Frames(1);
                // Level 50 gives a noise range of 20 + 0.5 × (5 − 20) = 12.5.
                Assert.Equal(12.5f, p.m_noiseRange);

                // Clearing puts back the game's values. Drain becomes 12 and both attacks get a
                // multiplier of 1. Noise and stealth become 30 and 1 carried one 0.02 s step:
                // 29.92 and 0.995. The ZDO noise follows the field.
                SpeciesPerks.ClearAppliedEffects(p);
                Assert.Equal(12f, p.m_runStaminaDrain);
                Assert.Equal(1f, first.m_damageMultiplier);
                Assert.Equal(1f, p.m_currentAttack.m_damageMultiplier);
                Assert.Equal(30f - 0.02f * 4f, p.m_noiseRange);
                Assert.Equal(Mathf.MoveTowards(1f, 0.5f, 0.02f / 4f), p.m_stealthFactor);
                Assert.Equal(p.m_noiseRange, p.m_nview.GetZDO().GetFloat("noise"));

                SetRace(p, "BTlizard01");
                World.WaterLevel = 5f;
                // Run and Crouch for 30 frames: a deeper dive at double speed before the clear.
                Hold("Run", "Crouch");
                GameHost.Frames(30);
                Assert.True(p.m_swimDepth > 1.5f);
                Assert.Equal(4f, p.m_swimSpeed);
                SpeciesPerks.ClearAppliedEffects(p);
                Assert.Equal(1.5f, p.m_swimDepth);
                Assert.Equal(2f, p.m_swimSpeed);
            }
            finally
            {
                World.WaterLevel = water;
                Done();
            }
        }

        [Fact]
        public void AdminRuleAndPerCharacterDisablePerksStopEveryChange()
        {
            Player p = Enter("PerkOff", "BTleopard01");
            try
            {
                SetLevel(p, "BTleopard01", 0f);
                Hold("Run", "Forward");
                GameHost.Frames(3);
                // At level 0 the drain is 8. When the admin rule is switched on, the game's 10
                // comes back in the same call, before any frame runs.
                Assert.Equal(8f, p.m_runStaminaDrain);
                SpeciesPerksConfig.SetAdminDisablePerks(true);   // the server's rule clears at once
                Assert.Equal(10f, p.m_runStaminaDrain);
                GameHost.Frames(3);
                Assert.Equal(10f, p.m_runStaminaDrain);
                SpeciesPerksConfig.SetAdminDisablePerks(false);
                GameHost.Frames(3);
                Assert.Equal(8f, p.m_runStaminaDrain);

                // The per-character switch is keyed by character name and only takes effect over
                // the next frames.
                SpeciesPerksConfig.SetDisablePerks("PerkOff", true);   // as the .cfg does: nothing else clears
                GameHost.Frames(3);
                Assert.Equal(10f, p.m_runStaminaDrain);
                SetRace(p, "BTwolf01");
                Hold("Attack");
                GameHost.Frames(1);
                Assert.Equal(1f, p.m_currentAttack.m_damageMultiplier);
                SetRace(p, "BTfox01");
                Hold("Jump");
                GameHost.Frames(1);
                // The fox jump gets no boost: only the base jump force.
                Assert.Equal(p.m_jumpForce, p.m_body.linearVelocity.y);
                Hold();
                GameHost.Frames(100);
                SetRace(p, "dragon");
                GameHost.Frames(60);
                // The same double jump as `StartFlight`, which must not start a flight while perks
                // are off.
                Press("Jump");
                GameHost.Frames(10);
                Hold("Jump");
                GameHost.Frames(1);
                Assert.False(SpeciesPerks.IsDragonFlying(p));
            }
            finally
            {
                // Both switches are reset here, because they would otherwise carry into other
                // tests.
                SpeciesPerksConfig.SetAdminDisablePerks(false);
                SpeciesPerksConfig.SetDisablePerks("PerkOff", false);
                Done();
            }
        }
    }
}
