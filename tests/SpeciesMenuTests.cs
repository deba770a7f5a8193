/*
 * Integration tests that enter a hosted game as a player with a stored race, open the species menu
 * with F7, and check its text, buttons and side effects against the species, bonus, perk-config
 * and localisation helpers. After each key press, button press or console command, a test runs a
 * fixed number of frames so the menu and player state can update before it asserts. Buttons are
 * found by the leading part of their localised label, not by object name. Each test resets the
 * settings it changed, closes any menus and leaves the game in a finally block, so the next test
 * starts from a known state.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    public class SpeciesMenuTests
    {
        /// <summary>
        /// Writes the race into the player's custom data under the race key, then runs 30 frames so
        /// components that read that value can pick it up before the test acts.
        /// </summary>
        private static Player EnterAs(string name, string race)
        {
            Player player = GameHost.Enter(name);
            player.m_customData[RaceIdentity.Key] = race;
            GameHost.Frames(30);
            return player;
        }

        /// <summary>
        /// Searches every RectTransform under the front GUI canvas, inactive ones included, and
        /// returns the first object with exactly that name, or null when none matches.
        /// </summary>
        private static GameObject Panel(string name) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<RectTransform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        /// <summary>
        /// Joins every Text label in the panel, inactive ones included, with newlines so that one
        /// substring check can cover the whole panel.
        /// </summary>
        private static string Texts(GameObject panel) => string.Join("\n", panel.GetComponentsInChildren<Text>(true).Select(t => t.text));

        /// <summary>
        /// Compares only the part of the localised label before the first colon, so a key whose
        /// text is "X: on" matches a button whose label starts with "X". First throws if no button
        /// matches.
        /// </summary>
        private static Button Find(GameObject panel, string key) =>
            panel.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<Text>(true).text.StartsWith(Loc.T(key).Split(':')[0]));

        /// <summary>
        /// Holds F7 for one frame and releases it for another so the press and the release each get
        /// a frame to register, then looks the panel up by name.
        /// </summary>
        private static GameObject OpenMenu()
        {
            Input.SetKey(KeyCode.F7, true);
            GameHost.Frames(1);
            Input.SetKey(KeyCode.F7, false);
            GameHost.Frames(1);
            return Panel("BT_SpeciesMenu");
        }

        /// <summary>
        /// Runs the line as a console command and waits two frames so a changed rule can reach the
        /// open menu.
        /// </summary>
        private static void Console(string line)
        {
            global::Console.instance.TryRunCommand(line);
            GameHost.Frames(2);
        }

        [Fact]
        public void KeyOpensMenuWithRaceAndBonusesAndRuleChangeRefreshesIt()
        {
            EnterAs("MenuAlice", "BTlynx01");
            try
            {
                GameObject panel = OpenMenu();
                Assert.True(panel != null && panel.activeSelf);
                // While the menu is open, game input must be blocked; the Escape step below checks
                // that the block is lifted again.
                Assert.True(GUIManager.IsInputBlocked);
                string text = Texts(panel);
                Assert.Contains(SpeciesManager.GetDisplayName("BTlynx01"), text);
                Assert.Same(SpeciesManager.GetIcon("BTlynx01"), panel.GetComponentsInChildren<Image>(true).Single(i => i.name == "Icon").sprite);
                Assert.Contains(RaceBonuses.Description("BTlynx01"), text);
                Assert.Contains(RaceBonuses.Conditions("BTlynx01"), text);
                Assert.Contains(Loc.T("btfix_menu_disable_perks_off"), text);

                // Forcing the server rule on must switch the toggle to its forced label and make
                // it non-interactable while the menu stays open.
                Console("beastTribes.disableSpeciesSkills true");
                Assert.Contains(Loc.T("btfix_menu_disable_perks_forced"), Texts(panel));
                Assert.False(Find(panel, "btfix_menu_disable_perks_forced").interactable);
                Console("beastTribes.disableSpeciesSkills false");
                Assert.Contains(Loc.T("btfix_menu_disable_perks_off"), Texts(panel));

                Input.SetKey(KeyCode.Escape, true);
                GameHost.Frames(1);
                Input.SetKey(KeyCode.Escape, false);
                Assert.False(panel.activeSelf);
                Assert.False(GUIManager.IsInputBlocked);
            }
            finally
            {
                // Resets the admin flag directly rather than through the console, so the reset
                // still happens if an assertion failed partway through.
                SpeciesPerksConfig.SetAdminDisablePerks(false);
                SpeciesMenu.Close();
                GameHost.Leave();
            }
        }

        [Fact]
        public void HideArmourToggleHidesAndShowsTheWornArmour()
        {
            Player player = EnterAs("MenuBob", "BTwolf01");
            try
            {
                player.EquipItem("ArmorBronzeChest");
                player.EquipItem("ArmorBronzeLegs");
                GameHost.Frames(15);
                // Keeps the visual chest and leg instances after 15 frames, so the same objects
                // can be checked as they are hidden and shown again.
                var armour = player.m_visEquipment.m_chestItemInstances.Concat(player.m_visEquipment.m_legItemInstances).ToList();
                Assert.NotEmpty(armour);
                Assert.All(armour, a => Assert.True(a.activeSelf));
                GameObject panel = OpenMenu();
                Find(panel, "btfix_menu_hide_armor_off").Press();
                GameHost.Frames(15);
                Assert.True(SpeciesPerksConfig.IsHideArmor("MenuBob"));
                Assert.All(armour, a => Assert.False(a.activeSelf));
                Assert.Contains(Loc.T("btfix_menu_hide_armor_on"), Texts(panel));
                Find(panel, "btfix_menu_hide_armor_on").Press();
                GameHost.Frames(15);
                Assert.All(armour, a => Assert.True(a.activeSelf));
            }
            finally
            {
                SpeciesPerksConfig.SetHideArmor("MenuBob", false);
                SpeciesMenu.Close();
                GameHost.Leave();
            }
        }

        [Fact]
        public void DisablePerksToggleStopsPerksAndRestoresGameValues()
        {
            Player player = EnterAs("MenuCarol", "BTlynx01");
            try
            {
                // Baseline stealth factor with perks active. Disabling perks must raise it at once
                // and keep raising it over later frames; re-enabling must lower it within five
                // frames.
                float capped = player.m_stealthFactor;
                GameObject panel = OpenMenu();
                Find(panel, "btfix_menu_disable_perks_off").Press();
                Assert.True(SpeciesPerksConfig.IsDisablePerks("MenuCarol"));
                float stealth = player.m_stealthFactor;
                Assert.True(stealth > capped);
                GameHost.Frames(10);
                Assert.True(player.m_stealthFactor > stealth);
                stealth = player.m_stealthFactor;
                Find(panel, "btfix_menu_disable_perks_on").Press();
                GameHost.Frames(5);
                Assert.True(player.m_stealthFactor < stealth);
            }
            finally
            {
                SpeciesPerksConfig.SetDisablePerks("MenuCarol", false);
                SpeciesMenu.Close();
                GameHost.Leave();
            }
        }

        [Fact]
        public void ChangeRaceOpensSelfServiceEditorOnlyWhenAllowed()
        {
            Player player = EnterAs("MenuDave", "BTfox01");
            try
            {
                Console("beastTribes.allowSpeciesChange false");
                GameObject panel = OpenMenu();
                Button change = Find(panel, "btfix_menu_change_race");
                Assert.False(change.gameObject.activeSelf);
                // Invoking onClick on the hidden button checks that the handler itself refuses
                // when species change is off, not only that the button is hidden.
                change.onClick.Invoke();
                Assert.False(AdminSpeciesMenu.IsOpen);

                Console("beastTribes.allowSpeciesChange true");
                Assert.True(change.gameObject.activeSelf);
                change.Press();
                GameHost.Frames(2);
                Assert.False(panel.activeSelf);
                Assert.True(AdminSpeciesMenu.IsOpen);
                GameObject editor = Panel("BT_AdminRaceMenu");
                Assert.Contains(Loc.T("btfix_race_change_title"), Texts(editor));
                // Presses the next-race arrow once and then apply, so the effective race must now
                // differ from the starting one.
                editor.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == ">").Press();
                editor.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == Loc.T("btfix_race_change_apply")).Press();
                GameHost.Frames(15);
                string race = CharacterRace.GetEffective(player);
                Assert.NotEqual("BTfox01", race);
                Assert.Equal(race, player.GetComponent<SpeciesController>().CurrentSpecies);
                // Reloads the saved profile into a new player object to confirm the new race was
                // written to the profile file, not only to the live player.
                var file = new PlayerProfile(Game.instance.GetPlayerProfile().GetFilename(), Game.instance.GetPlayerProfile().m_fileSource);
                Assert.True(file.Load());
                var loaded = PlayerSpawner.Create("MenuDaveCopy", null, false);
                file.LoadPlayerData(loaded);
                Assert.Equal(race, loaded.m_customData[RaceIdentity.Key]);
                Object.Destroy(loaded.gameObject);
            }
            finally
            {
                SpeciesPerksConfig.SetAllowSpeciesChange(false);
                AdminSpeciesMenu.Close();
                SpeciesMenu.Close();
                GameHost.Leave();
            }
        }
    }
}
