/*
 * Builds and runs a wood panel where the local player picks a species for one target character,
 * either as an admin or for their own character. Open builds the panel once, stores the target's
 * character id, name and current race, blocks game input and fills the texts. The arrow buttons
 * cycle a draft species, and Apply sends a request and waits for its callback. Tick must be called
 * every frame while open: it closes the panel on Escape or lost permission and flags a target that
 * is no longer online. A generation counter makes callbacks from an earlier opening leave the
 * panel alone.
 */
using Jotunn.Managers;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BeastTribesFixesMod
{
    internal static class AdminSpeciesMenu
    {
        private static GameObject _panel;
        private static Text _title, _targetText, _raceText, _details, _status;
        private static Button _left, _right, _apply;
        /// <summary>
        /// _waiting is true from Apply until its callback is accepted, and it disables cycling and
        /// applying. _selfService chooses which permission and which text keys are used.
        /// </summary>
        private static bool _open, _waiting, _selfService;
        /// <summary>
        /// Incremented on every Open and Close. Apply captures it so that a late result can be told
        /// apart from the current session.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// _character is the target id as a string, matched against m_characterID.ToString() of
        /// online players. _saved is the last confirmed race, and Apply stays disabled while _draft
        /// equals it.
        /// </summary>
        private static string _character = "", _name = "", _draft = "", _saved = "";
        private static bool CanEdit => _selfService ? RaceAdmin.CanSelectOwnRace : RaceAdmin.CanAdmin;
        internal static bool IsOpen => _open;

        internal static void Open(RaceAdmin.Result target, bool selfService = false)
        {
            // Permission is checked before Build, so nothing is created or shown for a player who
            // may not edit.
            if (Player.m_localPlayer == null || (selfService ? !RaceAdmin.CanSelectOwnRace : !RaceAdmin.CanAdmin)) return;
            Build();
            // Build leaves _panel null while the GUI manager or its front canvas is missing, so
            // Open then does nothing.
            if (_panel == null) return;
            _generation++;
            _character = target.Character;
            _selfService = selfService;
            _name = target.Name;
            _draft = _saved = target.Race;
            _waiting = false;
            _open = true;
            _panel.SetActive(true);
            _title.text = Loc.T(_selfService ? "btfix_race_change_title" : "btfix_admin_title");
            var buttonText = _apply.GetComponentInChildren<Text>();
            if (buttonText != null) buttonText.text = Loc.T(_selfService ? "btfix_race_change_apply" : "btfix_admin_apply");
            _status.text = Loc.T(_selfService ? "btfix_race_change_notice" : "btfix_admin_notice");
            GUIManager.BlockInput(true);
            Refresh();
        }

        internal static void Close()
        {
            if (!_open) return;
            _open = false;
            _generation++;
            if (_panel != null) _panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        internal static void Tick()
        {
            if (!_open) return;
            if (_panel == null || !CanEdit || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Apply is only disabled here; the next Refresh recomputes it if the target is back
            // online.
            bool exists = ZNet.instance.GetPlayerList().Exists(p => p.m_characterID.ToString() == _character);
            if (!exists)
            {
                _status.text = Loc.T("btfix_admin_target_missing");
                _apply.interactable = false;
            }
        }

        private static void Cycle(int step)
        {
            if (_waiting || !CanEdit) return;
            var codes = SpeciesManager.SpeciesCodes;
            int index = 0;
            // If the draft is not in the list, index stays 0. With four codes, a step of -1 then
            // gives (0 - 1 + 4) % 4 = 3, the last code. Adding Count keeps the left operand
            // non-negative.
            for (int i = 0; i < codes.Count; i++) if (codes[i] == _draft) { index = i; break; }
            _draft = codes[(index + step + codes.Count) % codes.Count];
            // Clears any earlier result message, since the draft changed.
            _status.text = Loc.T(_selfService ? "btfix_race_change_notice" : "btfix_admin_notice");
            Refresh();
        }

        private static void Apply()
        {
            if (_waiting || !CanEdit) return;
            int generation = _generation;
            _waiting = true;
            _status.text = Loc.T("btfix_admin_waiting");
            Refresh();
            RaceAdmin.Request("#" + _character, _draft, result =>
            {
                string text = result.Success && _selfService
                    ? Loc.F("btfix_race_change_saved", SpeciesManager.GetDisplayName(result.Race))
                    : RaceAdminCommands.Describe(result);
                // The result is logged and echoed to the console before the stale check, so it is
                // reported even after the panel closed.
                Plugin.Log.LogInfo("[RaceAdmin] " + text);
                if (Console.instance != null) Console.instance.AddString(text);
                // Drops the update if the panel was closed or reopened after this request was
                // sent.
                if (!_open || _panel == null || generation != _generation) return;
                _waiting = false;
                // Only a success moves _saved, so after a failure the same draft can be applied
                // again.
                if (result.Success) _saved = result.Race;
                _status.text = text;
                Refresh();
            });
        }

        private static void Refresh()
        {
            _targetText.text = Loc.F("btfix_admin_target", RaceAdminCommands.Display(_name)) + "\n#" + _character;
            _raceText.text = SpeciesManager.GetDisplayName(_draft);
            _details.text = RaceBonuses.Description(_draft) + "\n\n" + RaceBonuses.Conditions(_draft);
            _left.interactable = _right.interactable = !_waiting;
            // In admin mode this is always true. In self-service mode the target must be the local
            // player's own ZDOID.
            bool selfTarget = !_selfService || Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID().ToString() == _character;
            bool online = ZNet.instance != null && ZNet.instance.GetPlayerList().Exists(p => p.m_characterID.ToString() == _character);
            _apply.interactable = !_waiting && CanEdit && selfTarget && online && _draft != _saved && SpeciesManager.IsSpeciesItem(_draft);
        }

        private static Text Text(string text, float y, float height, int size, TextAnchor anchor)
        {
            var held = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, y), GUIManager.Instance.AveriaSerifBold, size, Color.white, true, Color.black, 360, height, false);
            // Best fit shrinks text between size 16 and the requested size. Raycasts are off so
            // the labels do not take the buttons' clicks.
            Text t = held.GetComponent<Text>(); t.alignment = anchor; t.resizeTextForBestFit = true; t.resizeTextMinSize = 16; t.resizeTextMaxSize = size; t.raycastTarget = false;
            return t;
        }

        private static Button Button(string text, float x, float y, float width, UnityEngine.Events.UnityAction action)
        {
            var held = GUIManager.Instance.CreateButton(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(x, y), width, 44);
            Button b = held.GetComponent<Button>();
            b.onClick.AddListener(action);
            return b;
        }

        private static void Build()
        {
            // Runs once; later calls reuse the existing panel.
            if (_panel != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 420, 680, true);
            _panel.name = "BT_AdminRaceMenu";
            _title = Text(Loc.T("btfix_admin_title"), 296, 40, 26, TextAnchor.MiddleCenter); _title.color = GUIManager.Instance.ValheimOrange;
            _targetText = Text("", 242, 60, 19, TextAnchor.MiddleCenter);
            _raceText = Text("", 178, 44, 23, TextAnchor.MiddleCenter); _raceText.rectTransform.sizeDelta = new Vector2(260, 44);
            _left = Button("<", -173, 178, 42, () => Cycle(-1));
            _right = Button(">", 173, 178, 42, () => Cycle(1));
            _details = Text("", 12, 260, 20, TextAnchor.UpperLeft);
            _status = Text("", -193, 108, 18, TextAnchor.MiddleCenter);
            _apply = Button(Loc.T("btfix_admin_apply"), -92, -291, 170, Apply);
            Button(Loc.T("btfix_ui_close"), 92, -291, 170, Close);
            // Stays hidden until Open activates it.
            _panel.SetActive(false);
        }
    }
}
