/*
 * Drives the main menu's character screens through FejdStartup and checks what reaches the saved
 * profile: the race and hair offset picked on the creation panel, a human commit that overrides an
 * older active-beast entry, the legacy race import on Start and its refusal when the save changed
 * after the preview read it, and where the hair draft is read from. Each test opens a menu, works
 * the panel's controls by finding them through their text, and closes the menu in a finally block.
 * Only then does it read the written profile back through SaveTests.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    /// <summary>Race and hair on the creation screen, the menu preview's race and the legacy import at Start.</summary>
    public class CreationTests
    {
        /// <summary>
        /// Starts the shared host first, because the menu's profile list comes from the save folder
        /// the host sets up. With a name given, it selects that character by its index in the
        /// profile list.
        /// </summary>
        private static FejdStartup OpenMenu(string select = null)
        {
            GameHost.Start();
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            if (select != null) menu.SelectCharacter(menu.m_profiles.FindIndex(p => p.GetName() == select));
            return menu;
        }

        private static void CloseMenu(FejdStartup menu)
        {
            if (menu == null) return;
            menu.OnNewCharacterCancel();   // a failed test must not leave the creation screen open for the next
            // DestroyImmediate removes the menu object at once rather than at the end of a frame.
            UnityEngine.Object.DestroyImmediate(menu.gameObject);
        }

        /// <summary>
        /// Finds the creation race panel by its object name under Jotunn's front GUI root. When the
        /// panel is absent the result is null, and the helpers below then throw.
        /// </summary>
        private static Transform Panel() => GUIManager.CustomGUIFront.transform.Find("BT_CreationRace");

        /// <summary>
        /// Presses the button labelled '&gt;' until some Text on the panel shows the wanted display
        /// name, with at most 12 presses. If the name never appears, the loop just stops and the
        /// test fails on its own assertions.
        /// </summary>
        private static void PickRace(string display)
        {
            Button next = Panel().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == ">");
            for (int i = 0; i < 12 && !Panel().GetComponentsInChildren<Text>().Any(t => t.text == display); i++) next.onClick.Invoke();
        }

        /// <summary>
        /// Takes the first Slider in hierarchy order as the hair X control, so the tests depend on
        /// that order.
        /// </summary>
        private static Slider HairX() => Panel().GetComponentsInChildren<Slider>()[0];

        /// <summary>
        /// Builds the file name the tests expect for a profile: the lower-cased name plus .fch in
        /// the save folder, so 'CreateImport' becomes createimport.fch.
        /// </summary>
        private static string FilePath(string name) => Path.Combine(PlayerProfile.SaveFolder, name.ToLowerInvariant() + ".fch");

        [Fact]
        public void CreateCommitsPickedRaceAndHairPosition()
        {
            FejdStartup menu = OpenMenu();
            try
            {
                menu.OnCharacterNew();
                PickRace("Wolf");
                HairX().value = 1234f;
                // Thirty frames let the preview rebuild with the picked race before its body
                // object is looked up.
                GameHost.Frames(30);
                Assert.NotNull(menu.GetPreviewPlayer().transform.Find("BTwolf01_skin"));   // the preview follows the pick
                menu.m_newCharacterName = "CreateWolf";
                menu.OnNewCharacterDone();
                Assert.False(Panel().gameObject.activeSelf);
            }
            finally { CloseMenu(menu); }
            var data = SaveTests.ReadCustomData("CreateWolf");
            Assert.Equal("BTwolf01", data[RaceIdentity.Key]);
            // The hair offset is stored under a key made of race, index 0 and hairstyle. The
            // default is returned when that key is missing.
            HairPosition hair = HairPositionData.Read(data, HairPositionData.Key("BTwolf01", 0, "Hair1"), default);
            Assert.Equal(1234f, hair.X);
        }

        [Fact]
        public void VikingCommitsHumanOverAnOldActiveBeastEntry()
        {
            GameHost.Start();
            // Sets an older active-beast entry for this name before the character exists.
            // Committing a human must write BTnone into the profile and leave that entry as it
            // was, as the last assertion checks.
            SaveTests.ActiveBeast("CreateViking").Value = "BTfox01";
            FejdStartup menu = OpenMenu();
            try
            {
                menu.OnCharacterNew();
                menu.m_newCharacterName = "CreateViking";
                menu.OnNewCharacterDone();
                Assert.Equal("BTnone", CharacterCreationRace.GetPreviewRace(menu.GetPreviewPlayer()));
            }
            finally { CloseMenu(menu); }
            Assert.Equal("BTnone", SaveTests.ReadCustomData("CreateViking")[RaceIdentity.Key]);
            Assert.Equal("BTfox01", SaveTests.ActiveBeast("CreateViking").Value);
        }

        [Fact]
        public void StartImportsTheLegacyRaceOnce()
        {
            // A plain save plus a legacy active-beast value is the input the import on Start works
            // from.
            SaveTests.WriteSave("CreateImport");
            SaveTests.ActiveBeast("CreateImport").Value = "BTfox01";
            FejdStartup menu = OpenMenu("CreateImport");
            try
            {
                GameHost.Frames(30);
                Assert.NotNull(menu.GetPreviewPlayer().transform.Find("BTfox01_skin"));   // the selected character's race
                menu.OnCharacterStart();
                GameHost.Frames(1);
            }
            finally { CloseMenu(menu); }
            Assert.Equal("BTfox01", SaveTests.ReadCustomData("CreateImport")[RaceIdentity.Key]);
            Assert.True(GameHost.Logged("Imported legacy race 'BTfox01' into 'CreateImport'."));

            // Snapshot of the file after the first import. A second Start must leave it identical
            // byte for byte, so the import does not run twice.
            byte[] imported = File.ReadAllBytes(FilePath("CreateImport"));
            menu = OpenMenu("CreateImport");
            try { menu.OnCharacterStart(); GameHost.Frames(1); }
            finally { CloseMenu(menu); }
            Assert.Equal(imported, File.ReadAllBytes(FilePath("CreateImport")));
        }

        [Fact]
        public void ImportOfASaveNotMatchingTheCaptureIsRefused()
        {
            SaveTests.WriteSave("CreateRefused");
            SaveTests.ActiveBeast("CreateRefused").Value = "BTlynx01";
            FejdStartup menu = OpenMenu("CreateRefused");
            try
            {
                PlayerProfile profile = menu.m_profiles[menu.m_profileIndex];
                // Flipping one bit of the last player-data byte and saving makes the file differ
                // from what was captured when the character was selected, so Start must refuse the
                // import.
                profile.m_playerData[profile.m_playerData.Length - 1] ^= 1;   // changed after the preview loaded it
                profile.Save();
                byte[] before = File.ReadAllBytes(FilePath("CreateRefused"));
                menu.OnCharacterStart();
                Assert.Equal(before, File.ReadAllBytes(FilePath("CreateRefused")));
                Assert.True(GameHost.Logged("Legacy race import for 'CreateRefused' skipped: No matching original player-data capture."));
                // After the refusal the preview player has no committed race, but the preview
                // still shows the legacy one.
                Assert.False(CharacterRace.TryGet(menu.GetPreviewPlayer(), out _));
                Assert.Equal("BTlynx01", CharacterCreationRace.GetPreviewRace(menu.GetPreviewPlayer()));
                GameHost.Frames(1);
            }
            finally { CloseMenu(menu); }
        }

        [Fact]
        public void HairDraftFallsBackOutsideTheCreationPreview()
        {
            var fallback = new HairPosition(1f, 2f, 3f);
            FejdStartup menu = OpenMenu();
            Player other = null;
            try
            {
                menu.OnCharacterNew();
                Player preview = menu.GetPreviewPlayer();
                // With no slider moved yet, GetHairDraft returns the fallback.
                Assert.Equal(fallback, CharacterCreationRace.GetHairDraft(preview, "", 0, "Hair1", fallback));   // nothing drafted
                HairX().value = 500f;
                Assert.Equal(500f, CharacterCreationRace.GetHairDraft(preview, "", 0, "Hair1", fallback).X);
                // An empty hairstyle name or index 1 instead of 0 does not match the drafted
                // entry.
                Assert.Equal(fallback, CharacterCreationRace.GetHairDraft(preview, "", 0, "", fallback));
                Assert.Equal(fallback, CharacterCreationRace.GetHairDraft(preview, "", 1, "Hair1", fallback));
                // A player that is not the creation preview gets the fallback as well.
                other = PlayerSpawner.Create("CreateOther", null, false);
                Assert.Equal(fallback, CharacterCreationRace.GetHairDraft(other, "", 0, "Hair1", fallback));
                // Cancelling and reopening creation drops the earlier draft.
                menu.OnNewCharacterCancel();
                menu.OnCharacterNew();
                Assert.Equal(fallback, CharacterCreationRace.GetHairDraft(menu.GetPreviewPlayer(), "", 0, "Hair1", fallback));
            }
            finally
            {
                if (other != null) UnityEngine.Object.DestroyImmediate(other.gameObject);
                CloseMenu(menu);
            }
        }
    }
}
