using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Reflection-backed helper that makes the local player's ARMOR MESHES disappear
    /// while <see cref="SpeciesPerksConfig.IsHideArmor"/> is TRUE for the current species,
    /// and brings them back when the species no longer opts in (or is reset to human).
    /// </summary>
    internal static class ArmorHider
    {
        // The armor `GameObject` instances held on a player's VisEquipment:
        //   m_chestItemInstances      – List<GameObject> of chest/body armor parts
        //   m_legItemInstances        – List<GameObject> of leg/greaves parts
        //   m_shoulderItemInstances   – List<GameObject> of shoulder-pad parts
        //   m_utilityItemInstances    – List<GameObject> of cape/belt/extra utility parts
        //   m_helmetItemInstance      – single GameObject for the helmet
        // Only those are toggled; everything else on the model is left alone.
        private static FieldInfo _chestInstances;
        private static FieldInfo _legInstances;
        private static FieldInfo _shoulderInstances;
        private static FieldInfo _utilityInstances;
        private static FieldInfo _helmetInstance;

        /// <summary>Tracks the last state we applied so we can revert correctly when
        /// the species switches away from a hideArmor species (or back to human)
        /// without flickering every tick.</summary>
        private static bool _lastAppliedState = false;

        /// <summary>True once we've applied at least once; lets us act on the very
        /// first call even if the wanted state equals the default.</summary>
        private static bool _hasAppliedOnce = false;

        /// <summary>
        /// Any field not found stays null, and SetActive then skips that part; the log shows which
        /// fields resolved.
        /// </summary>
        internal static void Init()
        {
            var t = typeof(VisEquipment);

            _chestInstances    = AccessTools.Field(t, "m_chestItemInstances");
            _legInstances      = AccessTools.Field(t, "m_legItemInstances");
            _shoulderInstances = AccessTools.Field(t, "m_shoulderItemInstances");
            _utilityInstances  = AccessTools.Field(t, "m_utilityItemInstances");
            _helmetInstance    = AccessTools.Field(t, "m_helmetItemInstance");

            Plugin.Log.LogInfo("[ArmorHider] Init — reflected armor-instance fields " +
                $"(chest:{_chestInstances != null}, leg:{_legInstances != null}, " +
                $"shoulder:{_shoulderInstances != null}, utility:{_utilityInstances != null}, " +
                $"helmet:{_helmetInstance != null}).");
        }

        /// <summary>
        /// Apply the armor visibility state for the given player based on the config.
        /// Only acts on this client's own player; hiding is local presentation only.
        /// </summary>
        public static void Apply(Humanoid player)
        {
            if (player == null) return;
            // Other players' VisEquipment is never touched.
            if (!ReferenceEquals(player, Player.m_localPlayer)) return; // only this client's own player

            var vis = player.m_visEquipment;
            if (vis == null) return;

            // Resolve the species from the SpeciesController.
            var controller = player.GetComponent<SpeciesController>();
            if (controller == null) return;

            var speciesKey = controller.CurrentSpecies ?? "";
            // Empty and "BTnone" (in any letter case) both count as human, so armor is shown.
            var hasSpecies = !string.IsNullOrEmpty(speciesKey)
                          && !string.Equals(speciesKey, "BTnone", StringComparison.OrdinalIgnoreCase);

            // The config is looked up by the player's name from SpeciesEquip, not by speciesKey.
            bool wantHidden = hasSpecies && SpeciesPerksConfig.IsHideArmor(SpeciesEquip.GetHumanoidPlayerName(player));

            // We only need to act when the state actually changes or
            // we've never applied before; while hidden, armor created since
            // the last call (new items, a new player object) is hidden too.
            bool changed = !_hasAppliedOnce || wantHidden != _lastAppliedState;
            // Showing is applied only once per transition, but hiding is reapplied on every call,
            // so armor instances created after the last call are hidden as well.
            if (!changed && !wantHidden)
                return;

            // wantHidden=true  → keep armor MESHES hidden (the species fixes the look)
            // wantHidden=false → show armor meshes (either a hideArmor=false species OR no species at all)
            SetActive(vis, !wantHidden);

            // This is set only after SetActive runs, so a return before this point leaves the
            // first-call override in force.
            _hasAppliedOnce = true;
            _lastAppliedState = wantHidden;

            if (changed)
                Plugin.Log.LogInfo($"[ArmorHider] {(wantHidden ? "Hiding" : "Showing")} armor for local player in species '{(hasSpecies ? speciesKey : "<human>")}'.");
        }

        private static void SetActive(VisEquipment vis, bool active)
        {
            // List<GameObject> armor-part instances
            SetListActive(_chestInstances?.GetValue(vis),    active);
            SetListActive(_legInstances?.GetValue(vis),      active);
            SetListActive(_shoulderInstances?.GetValue(vis), active);
            SetListActive(_utilityInstances?.GetValue(vis),  active);

            // Single GameObject for the equipped helmet.
            if (_helmetInstance != null)
            {
                var helmetGo = _helmetInstance.GetValue(vis) as GameObject;
                // Unity's overloaded == reports a destroyed GameObject as null, so both the plain
                // reference test and the Unity test must pass before calling SetActive.
                if ((object)helmetGo != null && helmetGo != null)  // double-null-guard for Unity GameObject
                    helmetGo.SetActive(active);
            }
        }

        private static void SetListActive(object maybeList, bool active)
        {
            // A missing field yields null here, and null or any other type is ignored, so one
            // unresolved field never stops the other parts from toggling.
            if (!(maybeList is List<GameObject> list)) return;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                // This uses Unity's null check, which skips empty slots and destroyed instances.
                if (go != null)
                    go.SetActive(active);
            }
        }
    }
}
