using HarmonyLib;
using System;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Attached to every player humanoid. Polls the persistent BTWornItem
    /// value replicated on that player's ZDO; when it differs from the
    /// currently-rendered species, rebuilds the BodyItem child.
    /// </summary>
    internal class SpeciesController : MonoBehaviour
    {
        private Humanoid _player;
        private ZNetView _nview;

        /// <summary>The Humanoid this controller is attached to — public read-only.</summary>
        public Humanoid BTPlayer { get { return _player; } }

        /// <summary>The attached ZNetView — public read-only so other mod code can
        /// access the player's ZDO without jumping through reflection.</summary>
        public ZNetView m_nview { get { return _nview; } }

        public string CurrentSpecies { get; private set; } = "";
        public GameObject BodyItem { get; private set; }

        /// <summary>
        /// Starts below any stamp GetLong can return (default 0), so the first tick that reaches
        /// the stamp check always reads BTWornItem.
        /// </summary>
        private long _lastUpdate = long.MinValue;
        private bool _setupLogged;

        /// <summary>
        /// Called once from the Humanoid.Awake patch. Starts the per-player poll loop.
        /// </summary>
        public void Setup(Humanoid player)
        {
            _player = player;
            _nview  = GetComponent<ZNetView>();

            // First tick fires after 0.5 s and then every 0.2 s for the life of this component.
            InvokeRepeating(nameof(UpdateStates), 0.5f, 0.2f);
            // Runs on the same schedule; in a world it stops at the ZDOID guard on every tick.
            InvokeRepeating(nameof(MenuBeastPreview), 0.5f, 0.2f);

            Plugin.Log.LogInfo(
                $"[SpeciesController] Attached to '{SpeciesEquip.GetHumanoidPlayerName(player)}' " +
                $"(zdoid={player.GetZDOID()}). " +
                $"nview={(_nview == null ? "null" : "ready")}.");
        }

        /// <summary>
        /// Tick — read BTWornItem, rebuild body item on change.
        /// </summary>
        public void UpdateStates()
        {
            if (_player == null || _nview == null) return;
            if (!_nview.IsValid()) return;

            var zdo = _nview.GetZDO();

            // Local player owns ZDO writes — fall through every tick so
            // that a custom-data restore that arrives after our first
            // tick can still flow into the persistent slot.
            if (_player is Player player && player == Player.m_localPlayer)
            {
                string wireValue = CharacterRace.WireValue(CharacterRace.GetEffective(player));
                // Re-applies until one ApplySaved succeeds, and again whenever the replicated
                // value drifts from the effective race, such as after a late custom-data restore.
                if (!_initialApplyDone || zdo.GetString("BTWornItem", "") != wireValue)
                {
                    // ApplySaved fails while the ZNetView is invalid, so the flag stays false and
                    // the next tick tries again.
                    if (SpeciesEquip.ApplySaved(player)) _initialApplyDone = true;
                }
            }

            // Timestamp is the cue to refresh — when it bumps, the
            // wire string may have changed too.
            long stamp = zdo.GetLong("LastUpdate", 0L);
            // Peers react only to a LastUpdate bump; a BTWornItem write without a new stamp is not
            // picked up here.
            if (stamp == _lastUpdate) return;   // nothing changed since last tick
            _lastUpdate = stamp;

            // Whatever the wear-slot value is, that's the rendered body.
            string desired = zdo.GetString("BTWornItem", "") ?? "";
            // The stamp moved but the species did not, so the existing BodyItem is kept.
            if (desired == CurrentSpecies) return;

            CurrentSpecies = desired;

            if (!_setupLogged)
            {
                _setupLogged = true;
                Plugin.Log.LogInfo(
                    $"[SpeciesController] First BTWornItem observation for " +
                    $"'{SpeciesEquip.GetHumanoidPlayerName(_player)}' → '{desired}'.");
            }

            RebuildBodyItem(desired);
        }

        /// <summary>Repaint the BodyItem based on FejdStartup's preview slot.
        /// Runs periodically while the player is on the character-select screen.
        /// Once a world is entered, the UpdateStates path takes over and this
        /// method returns on its ZDOID guard.</summary>
        public void MenuBeastPreview()
        {
            if (_player == null) return;
            if (!_player.IsPlayer()) return;
            // Only the menu preview has the empty ZDOID.
            if (_player.GetZDOID().ToString() != "0:0") return;
            if (!(_player is Player player)) return;

            var fe = FejdStartup.instance;
            if (fe == null) return;
            // Only run for the character currently being previewed in the menu.
            if (!ReferenceEquals(fe.GetPreviewPlayer(), player)) return;

            string code = CharacterRace.WireValue(
                CharacterCreationRace.GetPreviewRace(player));
            if (code == CurrentSpecies) return;
            CurrentSpecies = code;
            RebuildBodyItem(code);
        }

        /// <summary>
        /// Switches the rendered body to the given species code; an empty
        /// code means no body item.
        /// </summary>
        public void ApplyForeignSpecies(string speciesCode)
        {
            // Folds null into "" so null, "" and the initial CurrentSpecies all compare equal.
            string code = string.IsNullOrEmpty(speciesCode) ? "" : speciesCode;
            if (string.Equals(code, CurrentSpecies, StringComparison.Ordinal)) return;

            CurrentSpecies = code;
            RebuildBodyItem(code);
        }

        private void RebuildBodyItem(string speciesCode)
        {
            // Tear down whatever BodyItem was already spawned.
            if (BodyItem != null)
            {
                Destroy(BodyItem);
                // Unity's Destroy is deferred to the end of the frame, so the reference is cleared
                // at once.
                BodyItem = null;
            }

            // Human / empty → no body item; vanilla Player renders.
            if (string.IsNullOrEmpty(speciesCode) ||
                string.Equals(speciesCode, SpeciesConfig.DefaultSpecies, StringComparison.OrdinalIgnoreCase))
                return;

            BodyItem = new GameObject(speciesCode + "_skin");
            // worldPositionStays false keeps the new child at local identity under the player.
            BodyItem.transform.SetParent(transform, false);
        }
        private bool _initialApplyDone;
    }

    // -----------------------------------------------------------------------
    // Harmony patch: attach SpeciesController on player humanoid Awake
    // -----------------------------------------------------------------------
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class SpeciesControllerAttachPatch
    {
        static void Postfix(Humanoid __instance)
        {
            if (__instance == null) return;

            // Only attach to player humanoids — monsters get ignored, so we
            // avoid the per-tick string reads on every mob in the area.
            // Every player character gets a controller, the local player's
            // own body included.
            if (!__instance.IsPlayer()) return;
            // Prevents a second controller and a second pair of InvokeRepeating loops on the same
            // player.
            if (__instance.GetComponent<SpeciesController>() != null) return;   // already attached

            var ctrl = __instance.gameObject.AddComponent<SpeciesController>();
            ctrl.Setup(__instance);
        }
    }

    internal static class SpeciesEquip
    {
        public const ItemDrop.ItemData.ItemType BeastItemSlot =
            (ItemDrop.ItemData.ItemType)100;

        /// <summary>
        /// Commit the local player's race and update the replicated body value.
        /// </summary>
        public static bool Set(Humanoid player, string code)
        {
            // Short-circuits in order: only the local player, and only after the commit succeeds,
            // reaches the ZDO write.
            return player is Player localPlayer &&
                   localPlayer == Player.m_localPlayer &&
                   RaceIdentity.TryCommit(localPlayer.m_customData, code) &&
                   ApplySaved(localPlayer);
        }

        internal static bool ApplySaved(Player player)
        {
            // Only the local player writes its own ZDO; remote copies are read-only here.
            if (player != Player.m_localPlayer)
                return false;

            var nview = player.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid())
                return false;

            var zdo = nview.GetZDO();
            // BTWornItem is written before LastUpdate, so the value is already in place when the
            // stamp change is seen.
            zdo.Set("BTWornItem", CharacterRace.WireValue(CharacterRace.GetEffective(player)));
            // Unix milliseconds give a stamp that differs from UpdateStates' last one on each
            // later apply, which is what triggers the rebuild on every peer.
            zdo.Set("LastUpdate",
                System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return true;
        }

        /// <summary>
        /// Resolve a Humanoid to a character name for logging.
        /// Tries the public Player.GetPlayerName() accessor first.
        /// The Unity-GameObject name is only a last-resort fallback because
        /// it ends up as "LocalPlayer" for joining clients.
        /// </summary>
        public static string GetHumanoidPlayerName(Humanoid h)
        {
            if (h == null) return "";

            // 1. Ask the Player for its character name first.
            if (h is Player p)
            {
                string n = p.GetPlayerName();
                // "Unknown" is treated as no name yet, so the ZDO and profile fallbacks get a
                // chance.
                if (!string.IsNullOrEmpty(n) && n != "Unknown")
                    return n;
            }

            // 2. Fall back to the ZDO's persisted "playerName" string.
            try
            {
                var nview = h.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    string z = nview.GetZDO().GetString("playerName", "");
                    if (!string.IsNullOrEmpty(z)) return z;
                }
            }
            catch { /* ZNetView not ready yet — try the next fallback */ }

            // 3. Main-menu preview: the preview Player has no ZNetView before
            //    world entry, so (1)+(2) both miss. Read the name from
            //    FejdStartup's selected-profile slot so the main-menu race card
            //    and preview BodyItem both resolve to the chosen profile.
            string fromProfile = TryGetFejdStartupProfileName();
            if (!string.IsNullOrEmpty(fromProfile)) return fromProfile;

            // 4. Literal last-resort — the Unity GameObject name.
            return h.gameObject != null ? h.gameObject.name : "";
        }

        /// <summary>
        /// FejdStartup-side fallback used by GetHumanoidPlayerName during the
        /// main-menu phase.
        /// Safe to call any time: returns "" when not on the main menu, when
        /// the profile list is empty, or when the index is out of range.
        /// </summary>
        private static string TryGetFejdStartupProfileName()
        {
            try
            {
                var fe = FejdStartup.instance;
                if (fe == null) return "";
                var profiles = fe.m_profiles;
                int idx = fe.m_profileIndex;
                // A negative or past-the-end index returns "" rather than throwing.
                if (profiles == null || idx < 0 || idx >= profiles.Count) return "";
                return profiles[idx]?.GetName() ?? "";
            }
            catch { return ""; }
        }
    }
}
