/*
 * Enters the world with a dressed character and checks how the hair and helmet offset settings in
 * HairAndHelmetFix move the hair and helmet objects, where the values are stored, and how they
 * reach a remote copy. Dress enters a character, sets its hair, beard and helmet, and writes the
 * race straight into custom data, then runs frames so the race takes effect. The expected
 * positions treat one setting unit as 0.0001 in local space, so 100 gives 0.01 and -70 gives
 * -0.007. Every test leaves the world in a finally block.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    public class HairTests
    {
        private static Player Dress(string name, string race, string hair, string helmet)
        {
            Player player = GameHost.Enter(name);
            player.SetHair(hair);
            player.SetBeard("Beard1");
            player.EquipItem(helmet);
            player.m_customData[RaceIdentity.Key] = race;
            GameHost.Frames(30);
            return player;
        }

        /// <summary>
        /// Compares positions within 1e-5 instead of requiring exact equality, and prints both
        /// vectors when they differ.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-5f, $"{expected} != {actual}");

        /// <summary>
        /// Finds the hair mesh bone whose name starts with __BTProxy_ and whose parent is named
        /// Head. First throws if there is no such bone.
        /// </summary>
        private static Transform HeadProxy(GameObject item) =>
            item.GetComponentInChildren<SkinnedMeshRenderer>().bones.First(b => b.name.StartsWith("__BTProxy_") && b.parent.name == "Head");

        [Fact]
        public void HairEditMovesTheHairAndIsSavedPerCharacterAndHairstyle()
        {
            Player player = Dress("HairAlice", "BTfox01", "Hair1", "HelmetBronze");
            try
            {
                HairAndHelmetFix.HairX.Value = 100f;
                HairAndHelmetFix.HairY.Value = -40f;
                GameHost.Frames(15);
                Transform head = player.m_visEquipment.m_bodyModel.bones.First(b => b.name == "Head");
                // The bundle's head bone is used when one exists; otherwise the base Head is the
                // anchor.
                Transform target = BeastBodyPatch.TryGetBundleBone(player, head) ?? head;
                // X 100 and Y -40 are expected at (0.01, -0.004, 0) in the anchor's local space.
                Near(target.TransformPoint(new Vector3(0.01f, -0.004f, 0f)), HeadProxy(player.m_visEquipment.m_hairItemInstance).position);
                // The saved entry holds a leading 1 followed by X, Y and Z as entered, under a key
                // made of race, index 0 and hairstyle.
                Assert.Equal("1|100|-40|0", player.m_customData[HairPositionData.Key("BTfox01", 0, "Hair1")]);

                player.SetHair("Hair2");
                GameHost.Frames(15);
                // Switching to Hair2 loads that style's own values, which start at zero.
                Assert.Equal(0f, HairAndHelmetFix.HairX.Value);
                HairAndHelmetFix.HairZ.Value = 50f;
                GameHost.Frames(15);
                Transform hair2 = player.m_visEquipment.m_hairItemInstance.transform;
                // Z 50 puts the hair 0.005 along Z from its parent's local position, measured in
                // the grandparent's space.
                Near(hair2.parent.parent.TransformPoint(hair2.parent.localPosition + new Vector3(0f, 0f, 0.005f)), hair2.position);
                player.SetHair("Hair1");
                GameHost.Frames(15);
                // Returning to Hair1 brings back its earlier values, so values are kept per
                // hairstyle.
                Assert.Equal((100f, -40f, 0f), (HairAndHelmetFix.HairX.Value, HairAndHelmetFix.HairY.Value, HairAndHelmetFix.HairZ.Value));
            }
            finally { GameHost.Leave(); }

            try
            {
                Dress("HairBea", "BTfox01", "Hair1", "HelmetBronze");
                // A different character with the same race and hairstyle starts at zero, because
                // the values belong to each character.
                Assert.Equal(0f, HairAndHelmetFix.HairX.Value);
            }
            finally { GameHost.Leave(); }

            try
            {
                GameHost.Enter("HairAlice");
                GameHost.Frames(15);
                // Entering the first character again reads its values back from its saved profile.
                Assert.Equal((100f, -40f), (HairAndHelmetFix.HairX.Value, HairAndHelmetFix.HairY.Value));
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void HelmetOffsetsSwitchWithTheHelmetThroughTheDatabase()
        {
            Player player = Dress("HelmBob", "BTwolf01", "Hair1", "HelmetBronze");
            // With diagnostics on, helmet swaps are logged and counted below.
            HairAndHelmetFix.DiagnosticsEnabled.Value = true;
            try
            {
                Transform bronze = player.m_visEquipment.m_helmetItemInstance.transform;
                Vector3 start = bronze.localPosition;
                HairAndHelmetFix.HelmY.Value = 300f;
                GameHost.Frames(15);
                // HelmY 300 moves the helmet 0.03 along local Y from where it started.
                Near(start + new Vector3(0f, 0.03f, 0f), bronze.localPosition);
                // Helmet offsets live in a separate offsets config file in the save folder, with
                // keys made of race, helmet and axis.
                string db = Path.Combine(GameHost.Save, "VelvaVel.BeastTribesReimagined_offsets.cfg");
                Assert.Contains("BTwolf01_HelmetBronze_Y = 300", File.ReadAllText(db));

                player.EquipItem("HelmetLeather");
                GameHost.Frames(15);
                Assert.Equal("BTwolf01_HelmetLeather", HairAndHelmetFix.CurrentHelmet.Value);
                // Equipping another helmet switches the current key and loads that helmet's own
                // value, which is zero here.
                Assert.Equal(0f, HairAndHelmetFix.HelmY.Value);
                HairAndHelmetFix.HelmY.Value = -20f;
                player.EquipItem("HelmetBronze");
                GameHost.Frames(15);
                // Bringing the bronze helmet back reads 300 from the file again, and by then the
                // leather helmet's -20 has been written.
                Assert.Equal(300f, HairAndHelmetFix.HelmY.Value);
                Assert.Contains("BTwolf01_HelmetLeather_Y = -20", File.ReadAllText(db));
                // The beard has its own slot: only the two real helmet swaps are logged.
                lock (GameHost.Log) Assert.Equal(2, GameHost.Log.Count(l => l.Contains("'HelmBob'") && l.Contains(": helmet object #")));
            }
            finally
            {
                // Diagnostics are switched off again so that later tests do not log helmet swaps.
                HairAndHelmetFix.DiagnosticsEnabled.Value = false;
                GameHost.Leave();
            }
        }

        [Fact]
        public void BackToHumanRestoresItemsExactly()
        {
            // Starts as a human and keeps the exact bone arrays and helmet pose, to compare them
            // after a trip through a beast race.
            Player player = Dress("HairCleo", "BTnone", "Hair1", "HelmetBronze");
            try
            {
                VisEquipment vis = player.m_visEquipment;
                SkinnedMeshRenderer hair = vis.m_hairItemInstance.GetComponentInChildren<SkinnedMeshRenderer>();
                SkinnedMeshRenderer beard = vis.m_beardItemInstance.GetComponentInChildren<SkinnedMeshRenderer>();
                Transform[] hairBones = hair.bones, beardBones = beard.bones;
                Transform helmet = vis.m_helmetItemInstance.transform;
                (Vector3, Quaternion) helmetPose = (helmet.localPosition, helmet.localRotation);

                player.m_customData[RaceIdentity.Key] = "BTleopard02";
                GameHost.Frames(15);
                HairAndHelmetFix.HairX.Value = 80f;
                HairAndHelmetFix.HelmZ.Value = 60f;
                GameHost.Frames(30);
                // Under the beast race with offsets set, the hair is given different bones and the
                // helmet moves.
                Assert.NotEqual(hairBones, hair.bones);
                Assert.NotEqual(helmetPose.Item1, helmet.localPosition);

                player.m_customData[RaceIdentity.Key] = "BTnone";
                GameHost.Frames(30);
                // Back on BTnone, hair and beard must get their original bone arrays back element
                // for element, and the helmet its exact pose rather than a close one.
                Assert.Equal(hairBones, hair.bones);
                Assert.Equal(beardBones, beard.bones);
                Assert.Equal(helmetPose, (helmet.localPosition, helmet.localRotation));
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void RemoteCopyAppliesTheOffsetsFromTheZdo()
        {
            Player local = Dress("HairDan", "BTlynx01", "Hair2", "HelmetBronze");
            Player remote = null;
            try
            {
                HairAndHelmetFix.HairX.Value = 120f;
                HairAndHelmetFix.HelmY.Value = -70f;
                GameHost.Frames(15);
                // What the network does: the owner's ZDO values land in a copy owned by another process.
                var pkg = new ZPackage();
                local.m_nview.GetZDO().Serialize(pkg);
                // The copy gets its own id and owner, so the spawned player is not the local one.
                var copy = new ZDO(new ZDOID(4242, 1), 4242);
                copy.Deserialize(new ZPackage(pkg.GetArray()));
                remote = PlayerSpawner.Create("HairDan", copy, false);
                // Resetting the local setting after the copy shows that the remote player takes
                // its offsets from the ZDO, not from local settings.
                HairAndHelmetFix.HairX.Value = 0f;
                GameHost.Frames(30);

                Assert.Equal("BTlynx01", remote.GetComponent<SpeciesController>().CurrentSpecies);
                Transform hair = remote.m_visEquipment.m_hairItemInstance.transform, helmet = remote.m_visEquipment.m_helmetItemInstance.transform;
                // Hair X 120 and helm Y -70 show on the remote copy as 0.012 and -0.007 offsets
                // from each parent's local position.
                Near(new Vector3(0.012f, 0f, 0f), hair.parent.parent.InverseTransformPoint(hair.position) - hair.parent.localPosition);
                Near(new Vector3(0f, -0.007f, 0f), helmet.parent.parent.InverseTransformPoint(helmet.position) - helmet.parent.localPosition);
                // The parents sit in the same place on both players, and after the reset the local
                // hair is back at zero.
                Near(hair.parent.localPosition, local.m_visEquipment.m_hairItemInstance.transform.parent.localPosition);
                Near(Vector3.zero, local.m_visEquipment.m_hairItemInstance.transform.localPosition);
            }
            finally
            {
                if (remote != null) Object.Destroy(remote.gameObject);
                GameHost.Leave();
            }
        }
    }
}
