/*
 * Holds a race choice and a per-hair position draft while the character-creation screen is open,
 * and exposes them to preview rendering through GetPreviewRace and GetHairDraft. Harmony postfixes
 * on OnCharacterNew and OnNewCharacterCancel open and close a Jotunn panel; both paths go through
 * Show, which always resets the draft and sets the race back to Human. During the save that
 * OnNewCharacterDone triggers, a SavePlayerData prefix commits the race into the preview player's
 * custom data and injects the draft, and the OnNewCharacterDone finalizer closes the panel only
 * once a race key is readable. A prefix on OnCharacterStart writes an effective race into a save
 * that has none, verifies it by reloading from disk, and rolls back on failure. The static
 * _creating flag gates all of the preview-specific behaviour.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BeastTribesFixesMod
{
    /// <summary>Race and hair position on the character-creation screen, the menu preview's race, and the legacy race import at Start.</summary>
    internal static class CharacterCreationRace
    {
        /// <summary>
        /// Hair offsets edited on the panel, keyed by HairPositionData.Key(species wire value,
        /// model index, hair item name); it is cleared on every open and close.
        /// </summary>
        private static readonly HairPositionDraft _draft = new HairPositionDraft();
        private static GameObject _panel;
        private static Text _raceText;
        private static Slider[] _sliders;
        /// <summary>
        /// _syncing is raised while Refresh writes the sliders, because setting Slider.value fires
        /// onValueChanged, and OnSlider would otherwise store the displayed value back into the
        /// draft.
        /// </summary>
        private static bool _creating, _syncing;
        private static string _race = RaceIdentity.Human;

        /// <summary>The race the menu preview shows: the one picked on the creation screen, else the character's own.</summary>
        internal static string GetPreviewRace(Player player)
        {
            // Only the menu's preview player gets the picked race, and only while creating; every
            // other Player falls through to its effective race.
            if (_creating && IsPreview(player)) return _race;
            return CharacterRace.GetEffective(player);
        }

        internal static HairPosition GetHairDraft(Player store, string species, int model, string hair, HairPosition fallback)
        {
            // Returns the caller's fallback unless creation is open, the hair name is non-empty
            // and the player is the preview; a null species is keyed as "".
            if (!_creating || string.IsNullOrEmpty(hair) || !IsPreview(store)) return fallback;
            return _draft.Get(HairPositionData.Key(species ?? "", model, hair), fallback);
        }

        private static bool IsPreview(Player player)
        {
            return player != null && FejdStartup.instance != null && FejdStartup.instance.GetPreviewPlayer() == player;
        }

        private static string PreviewHair(Player preview, out int model)
        {
            VisEquipment vis = preview != null ? preview.m_visEquipment : null;
            // With no VisEquipment, the model is 0 and the hair is "", which Refresh and OnSlider
            // treat as "no hair to position".
            model = vis != null ? vis.GetModelIndex() : 0;
            return vis != null ? VisItem.Name(vis.m_hairItem) : "";
        }

        private static void Cycle(int step)
        {
            var codes = SpeciesManager.SpeciesCodes;
            // IndexOf gives -1 for a race not in the list, and Math.Max turns that into 0, so an
            // unknown race cycles as if it were the first code.
            int index = Math.Max(0, codes.ToList().IndexOf(_race));
            // Adding Count keeps the dividend non-negative for step -1, since C# % keeps the sign
            // of the dividend; with 4 codes at index 0, (0 - 1 + 4) % 4 = 3 wraps to the last
            // code.
            _race = codes[(index + step + codes.Count) % codes.Count];
            Refresh();
        }

        private static void Refresh()
        {
            if (_panel == null) return;
            _raceText.text = SpeciesManager.GetDisplayName(_race);
            Player preview = FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
            string hair = PreviewHair(preview, out int model);
            string species = CharacterRace.WireValue(_race);
            // Without hair the sliders show zero; otherwise they show the draft entry, or the
            // species default for that hair when nothing has been drafted yet.
            HairPosition value = string.IsNullOrEmpty(hair) ? default(HairPosition)
                : _draft.Get(HairPositionData.Key(species, model, hair), HairAndHelmetFix.ReadHairDefault(species, hair));
            _syncing = true;
            // The try/finally makes sure a throwing slider write cannot leave _syncing stuck at
            // true, which would silently drop every later edit.
            try
            {
                _sliders[0].value = value.X;
                _sliders[1].value = value.Y;
                _sliders[2].value = value.Z;
            }
            finally { _syncing = false; }
        }

        private static void OnSlider()
        {
            if (_syncing) return;
            Player preview = FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
            string hair = PreviewHair(preview, out int model);
            if (preview == null || string.IsNullOrEmpty(hair)) return;
            // The key uses the wire value of _race, as Refresh and Inject do, so edits made here
            // are found again under the same key.
            string key = HairPositionData.Key(CharacterRace.WireValue(_race), model, hair);
            var value = new HairPosition(_sliders[0].value, _sliders[1].value, _sliders[2].value);
            _draft.Set(key, value);
            HairOffsetDiag.OnPreviewEdit(preview, key, new Vector3(value.X, value.Y, value.Z));
        }

        private static Text Text(string text, float y)
        {
            var held = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, y), GUIManager.Instance.AveriaSerifBold, 20, Color.white, true, Color.black, 260, 34, false);
            Text t = held.GetComponent<Text>(); t.alignment = TextAnchor.MiddleCenter; t.raycastTarget = false;
            return t;
        }

        private static void Button(string text, float x, float y, UnityEngine.Events.UnityAction action)
        {
            var held = GUIManager.Instance.CreateButton(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), 42, 40);
            held.GetComponent<Button>().onClick.AddListener(action);
        }

        private static Slider Slider(float y)
        {
            var held = new GameObject("HairSlider", typeof(RectTransform));
            held.transform.SetParent(_panel.transform, false);
            ((RectTransform)held.transform).anchoredPosition = new Vector2(0, y);
            ((RectTransform)held.transform).sizeDelta = new Vector2(300, 24);
            Slider s = held.AddComponent<Slider>();
            // Slider range is ±HairPosition.Limit on each axis.
            s.minValue = -HairPosition.Limit;
            s.maxValue = HairPosition.Limit;
            s.onValueChanged.AddListener(_ => OnSlider());
            return s;
        }

        private static void Build()
        {
            // Built once and then reused; if Jotunn's GUI is not ready, nothing is built, and Show
            // still updates _creating and the race but shows no panel.
            if (_panel != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(1f, .5f), new Vector2(1f, .5f), new Vector2(-200, 0), 360, 330, false);
            _panel.name = "BT_CreationRace";
            Text(Loc.T("btfix_create_race"), 130);
            _raceText = Text("", 90);
            Button("<", -150, 90, () => Cycle(-1));
            Button(">", 150, 90, () => Cycle(1));
            _sliders = new Slider[3];
            string[] labels = { "btfix_create_hair_x", "btfix_create_hair_y", "btfix_create_hair_z" };
            for (int i = 0; i < 3; i++)
            {
                // Rows are 64 units apart, with each label 28 above its slider: labels at 40, -24,
                // -88 and sliders at 12, -52, -116.
                Text(Loc.T(labels[i]), 40 - i * 64);
                _sliders[i] = Slider(12 - i * 64);
            }
        }

        private static void Show(bool open)
        {
            _creating = open;
            // Resetting on both open and close keeps a cancelled creation from carrying its race
            // or offsets into the next one.
            _draft.Clear();
            _race = RaceIdentity.Human;
            if (open) Build();
            if (_panel == null) return;
            _panel.SetActive(open);
            if (open) Refresh();
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterNew))]
        private static class OpenPatch
        {
            private static void Postfix() => Show(true);
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterCancel))]
        private static class CancelPatch
        {
            private static void Postfix() => Show(false);
        }

        /// <summary>Create: the game saves the new profile only after its own name check, so the race is committed there.</summary>
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterDone))]
        private static class CreatePatch
        {
            private static void Finalizer(FejdStartup __instance)
            {
                // A finalizer runs even when OnNewCharacterDone throws; if the save did not happen
                // and no race key was written, the panel stays open for another try.
                if (_creating && __instance.GetPreviewPlayer() != null && RaceIdentity.TryRead(__instance.GetPreviewPlayer().m_customData, out _))
                    Show(false);
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
        private static class CreateSavePatch
        {
            private static void Prefix(PlayerProfile __instance, Player player, out IDisposable __state)
            {
                __state = null;
                // Any save other than the preview player's during creation is left alone; __state
                // stays null, so the finalizer does nothing.
                if (!_creating || !IsPreview(player)) return;
                // TryCommit returning false means a different race was already stored; that race
                // is kept and only a warning is logged.
                if (!RaceIdentity.TryCommit(player.m_customData, _race))
                    Plugin.Log.LogWarning($"[CharacterCreationRace] '{__instance.GetName()}' already has a different race; kept it.");
                // The handle Inject returns is disposed by the finalizer once SavePlayerData
                // finishes or throws, so the injected draft is bound to this one save.
                __state = _draft.Inject(player.m_customData, CharacterRace.WireValue(_race));
                Plugin.Log.LogInfo($"[CharacterCreationRace] Created '{__instance.GetName()}' as '{_race}'.");
            }

            private static void Finalizer(IDisposable __state) => __state?.Dispose();
        }

        /// <summary>Start: an existing character without a race key gets its legacy ActiveBeast race written into its save.</summary>
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterStart))]
        private static class StartPatch
        {
            private static void Prefix(FejdStartup __instance)
            {
                Player preview = __instance.GetPreviewPlayer();
                var profiles = __instance.m_profiles;
                int index = __instance.m_profileIndex;
                // The import is skipped during creation, for an out-of-range profile index, or
                // when the preview already has a stored race.
                if (_creating || preview == null || profiles == null || index < 0 || index >= profiles.Count || CharacterRace.TryGet(preview, out _)) return;
                PlayerProfile profile = profiles[index];
                // The old byte array is kept by reference; the check in the finally block compares
                // references to see whether it was replaced.
                byte[] oldData = profile.m_playerData;
                string race = CharacterRace.GetEffective(preview);
                bool saved = false;
                try
                {
                    RaceIdentity.TryCommit(preview.m_customData, race);
                    profile.m_playerData = RaceSaveCapture.WithRace(preview, profile, race);
                    profile.SavePlayerToDisk();
                    // A fresh profile is loaded from disk and compared byte for byte, so a write
                    // that did not land counts as a failure.
                    var check = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
                    if (!check.Load() || check.m_playerData == null || !check.m_playerData.SequenceEqual(profile.m_playerData))
                        throw new InvalidDataException("Could not verify character save.");
                    saved = true;
                    Plugin.Log.LogInfo($"[CharacterCreationRace] Imported legacy race '{race}' into '{profile.GetName()}'.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[CharacterCreationRace] Legacy race import for '{profile.GetName()}' skipped: {ex.Message}");
                }
                finally
                {
                    // On any failure the race key is removed from the in-memory preview and the
                    // previous bytes are saved again; a failing rollback save is only logged, so
                    // OnCharacterStart still proceeds.
                    if (!saved)
                    {
                        preview.m_customData.Remove(RaceIdentity.Key);
                        if (profile.m_playerData != oldData)
                        {
                            profile.m_playerData = oldData;
                            try { profile.SavePlayerToDisk(); }
                            catch (Exception ex) { Plugin.Log.LogError($"[CharacterCreationRace] Rollback save failed: {ex}"); }
                        }
                    }
                }
            }
        }
    }
}
