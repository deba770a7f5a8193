/*
 * Tests the character's race as stored in the save: a race written in one session returns in the
 * next and drives the worn-item ZDO entry and the skin. Without a race key, the per-character
 * config entry is used until a race is first committed. Old skill levels are carried over only
 * when higher, and `RaceSaveData.Insert` edits raw player bytes. `WriteSave` makes profiles
 * without a race key. `ActiveBeast` and `Worn` read the config entry and the ZDO value that the
 * tests check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    /// <summary>The race in the character save, the legacy-config fallback and the BeastTribes 1.2 skill carry-over.</summary>
    public class SaveTests
    {
        /// <summary>Writes a character file the way an older build left it: no race key.</summary>
        internal static PlayerProfile WriteSave(string name, Action<Player> edit = null)
        {
            // Starts the host, saves a freshly created player under a lower-cased file name, and
            // destroys the object. The returned profile feeds `Game.StartWorld` or gives raw
            // `m_playerData`.
            GameHost.Start();
            Player player = PlayerSpawner.Create(name, null, false);
            edit?.Invoke(player);
            var profile = new PlayerProfile(name.ToLowerInvariant(), FileHelpers.FileSource.Local);
            profile.SetName(name);
            profile.SavePlayerData(player);
            profile.Save();
            UnityEngine.Object.DestroyImmediate(player.gameObject);
            return profile;
        }

        /// <summary>The custom data in the character's file, read back as the game would.</summary>
        internal static Dictionary<string, string> ReadCustomData(string name)
        {
            // The custom data is copied into a new dictionary before the player is destroyed, so
            // the result does not depend on that object.
            var profile = new PlayerProfile(name.ToLowerInvariant(), FileHelpers.FileSource.Local);
            Assert.True(profile.Load());
            Player player = PlayerSpawner.Create(name, null, false);
            profile.LoadPlayerData(player);
            var data = new Dictionary<string, string>(player.m_customData);
            UnityEngine.Object.DestroyImmediate(player.gameObject);
            return data;
        }

        /// <summary>
        /// The BepInEx config entry "&lt;name&gt;_ActiveBeast" in section "Species.&lt;name&gt;",
        /// defaulting to "BTnone"; binding it again returns the same entry.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> ActiveBeast(string name) =>
            Plugin.Instance.Config.Bind("Species." + name, name + "_ActiveBeast", "BTnone", "");

        /// <summary>
        /// "?" is returned when the key is missing, so an absent value can be told apart from one
        /// that was written.
        /// </summary>
        private static string Worn(Player player) => player.GetComponent<ZNetView>().GetZDO().GetString("BTWornItem", "?");

        [Fact]
        public void RaceSurvivesTheSaveFileAndDrivesZdoAndBody()
        {
            Player player = GameHost.Enter("SaveRound");
            try
            {
                player.m_customData[RaceIdentity.Key] = "BTwolf01";   // as RaceAdmin.ApplyLocal: custom data, then save
                Game.instance.SavePlayerProfile(false, true);
            }
            finally { GameHost.Leave(); }
            // A second session for the same name loads the file the first one saved.
            player = GameHost.Enter("SaveRound");
            try
            {
                GameHost.Frames(30);
                Assert.True(CharacterRace.TryGet(player, out string race));
                Assert.Equal("BTwolf01", race);
                Assert.Equal("BTwolf01", Worn(player));
                Assert.NotEqual(0L, player.GetComponent<ZNetView>().GetZDO().GetLong("LastUpdate", 0L));
                Assert.NotNull(player.transform.Find("BTwolf01_skin"));
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void CharacterWithoutKeyFallsBackToLegacyConfig()
        {
            PlayerProfile profile = WriteSave("SaveLegacy");
            ActiveBeast("SaveLegacy").Value = "BTfox01";
            // Entering through `StartWorld` leaves the file without a race key, so the legacy
            // config entry has to supply the race.
            Game.StartWorld(profile);   // straight in, without the menu's import
            try
            {
                GameHost.Frames(30);
                Player player = Player.m_localPlayer;
                Assert.False(CharacterRace.TryGet(player, out _));
                Assert.Equal("BTfox01", Worn(player));
                Assert.NotNull(player.transform.Find("BTfox01_skin"));

                // Changing the config entry while in the game takes the skin off within 15 frames.
                ActiveBeast("SaveLegacy").Value = "BTnone";
                GameHost.Frames(15);
                Assert.Equal("", Worn(player));
                Assert.Null(player.transform.Find("BTfox01_skin"));

                // The first `Set` commits wolf; a later `Set` for another race returns false and
                // the stored race stays wolf.
                Assert.True(SpeciesEquip.Set(player, "BTwolf01"));   // the first race is committed, then kept
                Assert.Equal("BTwolf01", Worn(player));
                Assert.False(SpeciesEquip.Set(player, "BTfox01"));
                Assert.True(CharacterRace.TryGet(player, out string race) && race == "BTwolf01");
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void Bt12SkillLevelsCarryOverOnlyWhenHigher()
        {
            // Skill ids are the absolute value of the stable hash of the prefixed name.
            Skills.SkillType Old(string code) => (Skills.SkillType)Math.Abs(("org.RalviVo_DraroTra_BeastTribes.skills." + code).GetStableHashCode());
            Skills.SkillType fox = SkillsManager.Get("BTfox01").Value, wolf = SkillsManager.Get("BTwolf01").Value;
            // The old fox skill is at 30 against a new level of 0, so it is carried over. The old
            // wolf skill is at 5 against 20, so the 20 stays and nothing is logged.
            WriteSave("SaveSkills", p =>
            {
                p.m_skills.GetSkill(Old("fox")).m_level = 30f;
                p.m_skills.GetSkill(Old("wolf")).m_level = 5f;
                p.m_skills.GetSkill(wolf).m_level = 20f;
            });
            Player player = GameHost.Enter("SaveSkills");
            try
            {
                Assert.Equal(30f, player.GetSkillLevel(fox));
                Assert.Equal(20f, player.GetSkillLevel(wolf));
                Assert.True(GameHost.Logged($"Carried over BeastTribes 1.2 skill 'fox' (level 30) → {(int)fox} (was 0)."));
                Assert.False(GameHost.Logged("Carried over BeastTribes 1.2 skill 'wolf' (level 5)"));
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void InsertKeepsSameRaceRefusesOtherRaceAndBadPositions()
        {
            byte[] save = WriteSave("SaveInsert").m_playerData;
            // The race is inserted where the custom-data count starts.
            int offset = save.Length - 8;   // no custom data: count, then the stamina float
            byte[] withRace = RaceSaveData.Insert(save, offset, "BTlynx01");
            Player player = PlayerSpawner.Create("SaveInsert", null, false);
            try
            {
                player.Load(new ZPackage(withRace));
                Assert.True(RaceIdentity.TryRead(player.m_customData, out string race));
                Assert.Equal("BTlynx01", race);
            }
            finally { UnityEngine.Object.DestroyImmediate(player.gameObject); }

            // Inserting the race that is already there returns a new array with the same bytes.
            byte[] same = RaceSaveData.Insert(withRace, offset, "BTlynx01");
            Assert.NotSame(withRace, same);
            Assert.Equal(withRace, same);
            // Inserting a different race over an existing one throws, as do offsets that don't
            // point at the custom-data count.
            Assert.Throws<InvalidDataException>(() => RaceSaveData.Insert(withRace, offset, "BTwolf01"));
            Assert.Throws<InvalidDataException>(() => RaceSaveData.Insert(save, 2, "BTlynx01"));
            Assert.Throws<InvalidDataException>(() => RaceSaveData.Insert(save, save.Length - 3, "BTlynx01"));
            Assert.Throws<InvalidDataException>(() => RaceSaveData.Insert(save, save.Length - 4, "BTlynx01"));   // the stamina read as a count
        }
    }
}
