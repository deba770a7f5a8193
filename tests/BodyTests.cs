using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    /// <summary>Beast body, armour, tail physics, ragdoll and dragon visuals on the placeholder art.</summary>
    public class BodyTests
    {
        /// <summary>
        /// Sets the race and body model before waiting, so the first body build already sees the
        /// beast. The asserts here expect model 1 to give the _F variant and model 0 the _M one.
        /// </summary>
        private static Player Enter(string name, string race, int model)
        {
            Player p = GameHost.Enter(name);
            p.m_customData[RaceIdentity.Key] = race;
            p.SetPlayerModel(model);
            GameHost.Frames(20);   // SpeciesController.UpdateStates (every 0.2 s) builds the body
            return p;
        }

        /// <summary>
        /// Looks only at direct children of the host. A missing bundle gives null, so the caller's
        /// next member access fails the test.
        /// </summary>
        private static Transform Bundle(Component host) => host.transform.Find("btfix_bundle_skeleton");

        /// <summary>
        /// Includes inactive bones. First throws when no bone has that name.
        /// </summary>
        private static Transform Bone(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// The game skeleton is the parent of the game's body mesh, not the bundle.
        /// </summary>
        private static Transform GameBone(Player p, string name) => Bone(p.m_visEquipment.m_bodyModel.transform.parent, name);

        /// <summary>
        /// Chest instances come before leg instances. The sequence assert on armour mesh names
        /// depends on this order.
        /// </summary>
        private static IEnumerable<SkinnedMeshRenderer> Armour(VisEquipment vis) =>
            vis.m_chestItemInstances.Concat(vis.m_legItemInstances).SelectMany(g => g.GetComponentsInChildren<SkinnedMeshRenderer>(true));

        /// <summary>
        /// The texture in one material slot of the bundle's "Body" renderer. This is where the skin
        /// and the armour overlays land.
        /// </summary>
        private static Texture Overlay(Player p, string slot) =>
            Bundle(p).GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Body").sharedMaterial.GetTexture(slot);

        [Fact]
        public void BodyFollowsTheGameSkeletonAndHumanRestoresIt()
        {
            Player p = GameHost.Enter("BodyFox");
            try
            {
                VisEquipment vis = p.m_visEquipment;
                // This stands in for another mod's renderer that shares the body mesh. It is
                // parented before the race is set, so the first body build finds it, hides it
                // while beast and shows it again as human.
                var overlay = new GameObject("OtherModBody").AddComponent<SkinnedMeshRenderer>();
                overlay.transform.SetParent(vis.m_bodyModel.transform.parent, false);
                overlay.sharedMesh = vis.m_models[1].m_mesh;
                p.m_customData[RaceIdentity.Key] = "BTfox01";
                p.SetPlayerModel(1);
                GameHost.Frames(20);

                Transform bundle = Bundle(p);
                Assert.Equal("BTfox01_F", p.GetComponent<BeastBodyRig>().ActiveBundleVariantKey);
                Assert.True(bundle.gameObject.activeSelf);
                // The game's body mesh is swapped for an empty one so that only the bundle draws.
                Assert.Equal("btfix_empty", vis.m_bodyModel.sharedMesh.name);
                Assert.True(overlay.forceRenderingOff);

                Transform hips = Bone(bundle, "Hips"), head = Bone(bundle, "Head");
                Vector3 hips0 = hips.position;
                Quaternion head0 = head.rotation;
                // Move the game bones and let one frame pass. The bundle bones must follow within
                // that frame: 1e-4 for the hips offset, 2 decimals for the 30° head turn.
                GameBone(p, "Hips").localPosition += new Vector3(0.2f, 0f, 0.1f);
                GameBone(p, "Head").localRotation *= Quaternion.Euler(30f, 0f, 0f);
                GameHost.Frames(1);
                Assert.True(Vector3.Distance(hips0 + new Vector3(0.2f, 0f, 0.1f), hips.position) < 1e-4f);
                Assert.Equal(30f, Quaternion.Angle(head0, head.rotation), 2);

                Player other = PlayerSpawner.Create("BodyWolf", ZNet.instance.CreateZDO(), false);   // another player, a wolf
                // This player's race arrives only through its ZDO, not through m_customData.
                other.m_nview.GetZDO().Set("BTWornItem", "BTwolf01");
                other.m_nview.GetZDO().Set("LastUpdate", 1L);
                GameHost.Frames(30);
                Assert.Equal("BTwolf01_M", other.GetComponent<BeastBodyRig>().ActiveBundleVariantKey);
                // Both bodies are active at once, so a skin shared between players would fail one
                // of these two asserts.
                Assert.Equal("BTfox01_F", Overlay(p, "_MainTex").name);   // each keeps its own skin
                Assert.Equal("BTwolf01_M", Overlay(other, "_MainTex").name);
                Object.Destroy(other.gameObject);

                p.m_customData[RaceIdentity.Key] = RaceIdentity.Human;
                GameHost.Frames(15);
                // Same means the original model-1 mesh object is back, not a copy.
                Assert.Same(vis.m_models[1].m_mesh, vis.m_bodyModel.sharedMesh);
                Assert.False(overlay.forceRenderingOff);
                // The bundle is only deactivated, so the reference held above stays valid.
                Assert.False(bundle.gameObject.activeSelf);
            }
            finally { GameHost.Leave(); }
        }

        [Fact]
        public void MenuPreviewShowsTheSavedRaceBody()
        {
            // Leave writes the race into the profile file. The menu below reads it back when it
            // lists the characters.
            GameHost.Enter("BodyPreview").m_customData[RaceIdentity.Key] = "BTwolf01";
            GameHost.Frames(20);
            GameHost.Leave();   // saves the race
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            try
            {
                // FindIndex gives -1 if the profile is missing. SelectCharacter then ignores the
                // call and keeps the current selection.
                menu.SelectCharacter(menu.m_profiles.FindIndex(pr => pr.GetName() == "BodyPreview"));
                GameHost.Frames(30);   // MenuBeastPreview starts after 0.5 s
                Player preview = menu.GetPreviewPlayer();
                Assert.Equal("BTwolf01_M", preview.GetComponent<BeastBodyRig>().ActiveBundleVariantKey);
                Assert.True(Bundle(preview).gameObject.activeInHierarchy);
                Assert.Equal("btfix_empty", preview.m_visEquipment.m_bodyModel.sharedMesh.name);
            }
            finally
            {
                // Destroy runs only at the end of a frame. The extra frame lets the menu clear its
                // preview player before the next test.
                Object.Destroy(menu.gameObject);
                GameHost.Frames(1);
            }
        }

        [Fact]
        public void ArmourIsFittedHiddenAndRestored()
        {
            Player p = Enter("ArmourWolf", "BTwolf01", 0);
            VisEquipment vis = p.m_visEquipment;
            try
            {
                p.EquipItem("ArmorBronzeChest");
                p.EquipItem("ArmorBronzeLegs");
                GameHost.Frames(20);
                // "(Clone)" is removed because instantiated copies carry that suffix in their mesh
                // names.
                Assert.Equal(new[] { "ArmorBronzeChest_beast_M", "ArmorBronzeLegs_beast_M" },
                    Armour(vis).Select(r => r.sharedMesh.name.Replace("(Clone)", "")));
                Assert.All(Armour(vis), r => Assert.Equal("ArmorBronze_beast", r.sharedMaterial.mainTexture.name));
                // Only the prefix is checked, so the masked texture's name may carry more after
                // it.
                Assert.StartsWith("btfix_masked_ArmorBronzeCharTexture_beast_m", Overlay(p, "_ChestTex").name);

                SpeciesPerksConfig.SetHideArmor("ArmourWolf", true);
                GameHost.Frames(11);
                Assert.All(Armour(vis), r => Assert.False(r.gameObject.activeInHierarchy));
                // The chest is taken off and put on again to show that armour equipped while
                // hidden is hidden as well.
                p.UnequipItem(p.m_chestItem);   // armour put on while hidden is hidden too
                GameHost.Frames(1);
                p.EquipItem("ArmorBronzeChest");
                GameHost.Frames(11);
                Assert.All(Armour(vis), r => Assert.False(r.gameObject.activeInHierarchy));
                SpeciesPerksConfig.SetHideArmor("ArmourWolf", false);
                GameHost.Frames(11);
                Assert.All(Armour(vis), r => Assert.True(r.gameObject.activeInHierarchy));

                p.UnequipItem(p.m_chestItem);
                GameHost.Frames(11);
                // With no chest worn, the chest slot holds a 1x1 transparent texture rather than
                // the last armour.
                Assert.Equal("btfix_transparent_1x1", Overlay(p, "_ChestTex").name);

                p.m_customData[RaceIdentity.Key] = RaceIdentity.Human;
                GameHost.Frames(15);
                // Only the legs remain after the chest was taken off. Single throws if the restore
                // left extra instances.
                SkinnedMeshRenderer legs = vis.m_legItemInstances.Single().GetComponentInChildren<SkinnedMeshRenderer>();
                Assert.Equal("ArmorBronzeLegs", legs.sharedMesh.name);
                Assert.Null(legs.sharedMaterial.mainTexture);
            }
            finally
            {
                // The hide setting is reset here so that a failed assert does not leave this name
                // hidden for later tests.
                SpeciesPerksConfig.SetHideArmor("ArmourWolf", false);
                GameHost.Leave();
            }
        }

        [Fact]
        public void TailAndEarChainsAreBuiltAndRebuiltFromTheConfig()
        {
            Player p = Enter("TailFox", "BTfox01", 1);
            // Bind on an existing section and key returns the same entry. Setting it changes the
            // live setting, and the finally block puts the default back.
            var damping = Plugin.Instance.Config.Bind("TailPhysics - Dynamic Bone tail chain", "Damping", 15f);
            try
            {
                Transform bundle = Bundle(p);
                DynamicBone[] chains = bundle.GetComponentsInChildren<DynamicBone>(true);
                // Names are sorted because the order in which components are found is not fixed.
                Assert.Equal(new[] { "Ear_L", "Ear_R", "Tail1" }, chains.Select(c => c.m_Root.name).OrderBy(n => n));
                Assert.Equal(3, chains.Single(c => c.m_Root.name == "Tail1").m_Colliders.Count);
                Assert.Equal(3, bundle.GetComponentsInChildren<DynamicBoneCollider>(true).Length);

                damping.Value = 40f;
                GameHost.Frames(1);
                // The old chains are destroyed, not updated, and Unity's == reports destroyed
                // objects as null.
                Assert.All(chains, c => Assert.True(c == null));
                DynamicBone tail = Bundle(p).GetComponentsInChildren<DynamicBone>(true).Single(c => c.m_Root.name == "Tail1");
                // The config value is scaled by 1/100: 40 gives 0.4.
                Assert.Equal(0.4f, tail.m_Damping, 4);
                // The rebuilt tail must reattach all three colliders, none of them destroyed.
                Assert.Equal(3, tail.m_Colliders.Count(c => c != null));
            }
            finally
            {
                damping.Value = 15f;
                GameHost.Leave();
            }
        }

        [Fact]
        public void RagdollCarriesTheBodyAndItFollowsTheRagdollBones()
        {
            Player p = Enter("RagdollLizard", "BTlizard01", 1);
            var hit = new HitData();
            hit.m_damage.m_damage = 10000f;
            // 10000 damage kills outright. Two frames let the ragdoll spawn.
            p.Damage(hit);
            GameHost.Frames(2);
            // The ?. skips ragdolls that have no bundle, so only the lizard's matches. Single
            // fails if none or several match.
            Ragdoll ragdoll = Resources.FindObjectsOfTypeAll<Ragdoll>().Single(r => r.transform.Find("btfix_ragdoll_bundle")?
                .GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.name == "BTlizard01_F_Body");
            try
            {
                Transform body = ragdoll.transform.Find("btfix_ragdoll_bundle");
                Assert.False(ragdoll.m_mainModel.enabled);
                Transform visual = ragdoll.m_mainModel.transform.parent;
                GameHost.Frames(20);   // the ragdoll falls over
                Assert.True(Vector3.Distance(Bone(visual, "Hips").position, Bone(body, "Hips").position) < 1e-4f);
                // The head must actually have turned, so that the next angle check cannot pass
                // with both bones still at identity.
                Assert.True(Bone(visual, "Head").rotation != Quaternion.identity);
                Assert.True(Quaternion.Angle(Bone(visual, "Head").rotation, Bone(body, "Head").rotation) < 0.1f);

                // The beast ragdoll is destroyed first so that Single below finds only the human
                // one.
                Object.Destroy(ragdoll.gameObject);   // beast, back to human, death: a plain ragdoll
                GameHost.Leave();
                p = Enter("RagdollViking", "BTlizard01", 1);
                p.m_customData[RaceIdentity.Key] = RaceIdentity.Human;
                GameHost.Frames(15);
                p.Damage(hit);
                GameHost.Frames(2);
                ragdoll = Resources.FindObjectsOfTypeAll<Ragdoll>().Single();
                Assert.True(ragdoll.m_mainModel.enabled);
                Assert.Null(ragdoll.transform.Find("btfix_ragdoll_bundle"));
            }
            finally
            {
                // This destroys whichever ragdoll is current, beast or human.
                Object.Destroy(ragdoll.gameObject);
                GameHost.Leave();
            }
        }

        [Fact]
        public void MaleDragonGetsTheFemaleWingsAndFlightAnimatesThem()
        {
            Player p = Enter("DragonMale", "dragon", 0);
            try
            {
                Transform bundle = Bundle(p);
                SkinnedMeshRenderer wings = bundle.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Wings");
                Assert.Equal("DragonMale_Wings_FrameMembrane", wings.sharedMesh.name);
                // All 16 wing bones must be rebound to the bundle's skeleton, not left on the
                // source rig.
                Assert.Equal(16, wings.bones.Count(b => b.IsChildOf(bundle)));
                // The static MeshRenderer also named Wings stays off, so that only the skinned
                // wings draw.
                Assert.False(bundle.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Wings").enabled);

                // The walking controller is kept so that after landing the original object can be
                // checked by reference.
                RuntimeAnimatorController walk = p.m_animator.runtimeAnimatorController;
                Transform wing = Bone(bundle, "LeftWing");
                Quaternion rest = wing.localRotation;
                foreach (int wait in new[] { 5, 2 })   // double jump: the second press in the air
                {
                    ZInput.SetButton("Jump", true);
                    GameHost.Frames(2);
                    ZInput.SetButton("Jump", false);
                    // The first wait of 5 frames puts the second press in the air.
                    GameHost.Frames(wait);
                }
                Assert.True(SpeciesPerks.IsDragonFlying(p));
                Assert.Equal("BeastFlightRAC", p.m_animator.runtimeAnimatorController.name);
                GameHost.Frames(10);
                Assert.True(Quaternion.Angle(rest, wing.localRotation) > 5f);

                ZInput.SetButton("Crouch", true);
                // The cap of 300 frames stops the loop if the dragon never lands.
                for (int i = 0; i < 300 && SpeciesPerks.IsDragonFlying(p); i++)
                    GameHost.Frames(1);
                ZInput.SetButton("Crouch", false);
                GameHost.Frames(1);
                Assert.False(SpeciesPerks.IsDragonFlying(p));
                Assert.Same(walk, p.m_animator.runtimeAnimatorController);
                Assert.Equal(0f, Quaternion.Angle(rest, wing.localRotation), 2);
            }
            finally
            {
                // This clears held buttons so that Jump or Crouch does not leak into later tests.
                ZInput.ResetButtons();
                GameHost.Leave();
            }
        }
    }
}
