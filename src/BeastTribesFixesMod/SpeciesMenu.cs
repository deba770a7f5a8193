/*
 * Runs the local player's race panel, which is toggled by a configurable key and shows the
 * effective race, its icon, bonuses and conditions, with buttons for the per-player disable-perks
 * and hide-armour settings and for a race-change request. Tick must be called every frame: it
 * opens the panel on the key, and closes it on Escape or when the local player is gone. Opening
 * builds the panel lazily and blocks game input through GUIManager, and Close releases that block.
 * Settings are keyed by SpeciesEquip.GetHumanoidPlayerName, and every toggle re-reads them through
 * RefreshIfOpen. A race change asks RaceAdmin asynchronously, then hands a successful result to
 * AdminSpeciesMenu in self-service mode or shows the reason in the status line.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BeastTribesFixesMod
{
    /// <summary>The player's own race menu: current race and bonuses, the perk and armour toggles, and self-service race change.</summary>
    internal static class SpeciesMenu
    {
        private static ConfigEntry<string> _key;
        private static GameObject _panel;
        private static Image _icon;
        private static Text _raceText, _details, _status;
        private static Button _disablePerks, _hideArmor, _changeRace;
        /// <summary>
        /// _open tracks whether this menu holds the GUIManager input block; Close returns early
        /// when it is false, so BlockInput(true) and BlockInput(false) stay paired.
        /// </summary>
        private static bool _open;

        internal static void Init(ConfigFile config)
        {
            // The value is a KeyCode name, parsed case-insensitively on every tick; a name that
            // does not parse simply disables the hotkey.
            _key = config.Bind("UI", "SpeciesMenuKey", "F7", Loc.T("btfix_cfg_species_menu_key"));
        }

        internal static void Tick()
        {
            if (_open)
            {
                // While the panel is open, only the closing conditions are checked, so pressing
                // the hotkey again does not close it.
                if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)) Close();
                return;
            }
            // The panel will not open while the admin species menu is open or before a local
            // player exists.
            if (_key != null && Enum.TryParse(_key.Value, true, out KeyCode key) && Input.GetKeyDown(key) &&
                Player.m_localPlayer != null && !AdminSpeciesMenu.IsOpen)
                Open();
        }

        private static void Open()
        {
            Build();
            // If Build could not create the panel, Open leaves _open false and input unblocked.
            if (_panel == null) return;
            _open = true;
            // This clears a message left over from an earlier failed race-change request.
            _status.text = "";
            _panel.SetActive(true);
            GUIManager.BlockInput(true);
            RefreshIfOpen();
        }

        internal static void Close()
        {
            if (!_open) return;
            _open = false;
            if (_panel != null) _panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        internal static void RefreshIfOpen()
        {
            Player local = Player.m_localPlayer;
            // Outside of an open menu this does nothing, so other code can call it after any
            // change.
            if (!_open || _panel == null || local == null) return;
            string race = CharacterRace.GetEffective(local);
            string name = SpeciesEquip.GetHumanoidPlayerName(local);
            _raceText.text = Loc.F("btfix_menu_current_race", SpeciesManager.GetDisplayName(race));
            _icon.sprite = SpeciesManager.GetIcon(race);
            _icon.enabled = _icon.sprite != null;
            _details.text = Loc.T("btfix_menu_bonuses") + "\n" + RaceBonuses.Description(race) + "\n\n" +
                Loc.T("btfix_menu_conditions") + "\n" + RaceBonuses.Conditions(race);
            // When an admin forces perks off, the button shows the forced text and is disabled,
            // and ToggleDisablePerks checks the same condition again.
            bool forced = SpeciesPerksConfig.IsAdminDisablePerks();
            SetText(_disablePerks, forced ? Loc.T("btfix_menu_disable_perks_forced")
                : Loc.T(SpeciesPerksConfig.IsDisablePerks(name) ? "btfix_menu_disable_perks_on" : "btfix_menu_disable_perks_off"));
            _disablePerks.interactable = !forced;
            SetText(_hideArmor, Loc.T(SpeciesPerksConfig.IsHideArmor(name) ? "btfix_menu_hide_armor_on" : "btfix_menu_hide_armor_off"));
            _changeRace.gameObject.SetActive(RaceAdmin.CanSelectOwnRace);
        }

        private static void ToggleDisablePerks()
        {
            Player local = Player.m_localPlayer;
            if (local == null || SpeciesPerksConfig.IsAdminDisablePerks()) return;
            string name = SpeciesEquip.GetHumanoidPlayerName(local);
            bool disable = !SpeciesPerksConfig.IsDisablePerks(name);
            SpeciesPerksConfig.SetDisablePerks(name, disable);
            // Disabling strips the effects already applied at once; enabling only flips the
            // setting.
            if (disable) SpeciesPerks.ClearAppliedEffects(local);
            RefreshIfOpen();
        }

        private static void ToggleHideArmor()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            string name = SpeciesEquip.GetHumanoidPlayerName(local);
            SpeciesPerksConfig.SetHideArmor(name, !SpeciesPerksConfig.IsHideArmor(name));
            RefreshIfOpen();
        }

        private static void ChangeRace()
        {
            if (!RaceAdmin.CanSelectOwnRace) return;
            // The callback can arrive after the panel has been closed, so it acts only while
            // _open; on success it closes this panel before the admin menu opens.
            RaceAdmin.Request("", "", result =>
            {
                if (_open && result.Success)
                {
                    Close();
                    AdminSpeciesMenu.Open(result, selfService: true);
                }
                else if (_open)
                    _status.text = RaceAdminCommands.Describe(result);
            });
        }

        private static void SetText(Button button, string text)
        {
            var label = button.GetComponentInChildren<Text>();
            // A button without a Text child keeps its label unchanged.
            if (label != null) label.text = text;
        }

        private static Text Text(string text, float y, float height, int size, TextAnchor anchor)
        {
            var held = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, y), GUIManager.Instance.AveriaSerifBold, size, Color.white, true, Color.black, 360, height, false);
            // Best-fit shrinks long text down to 16 at the smallest, and never grows it above the
            // requested size.
            Text t = held.GetComponent<Text>(); t.alignment = anchor; t.resizeTextForBestFit = true; t.resizeTextMinSize = 16; t.resizeTextMaxSize = size; t.raycastTarget = false;
            return t;
        }

        private static Button Button(string text, float y, UnityEngine.Events.UnityAction action)
        {
            var held = GUIManager.Instance.CreateButton(text, _panel.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, y), 340, 40);
            Button b = held.GetComponent<Button>();
            b.onClick.AddListener(action);
            return b;
        }

        private static void Build()
        {
            if (_panel != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 420, 680, true);
            _panel.name = "BT_SpeciesMenu";
            Text title = Text(Loc.T("btfix_menu_title"), 296, 40, 26, TextAnchor.MiddleCenter); title.color = GUIManager.Instance.ValheimOrange;
            var icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(_panel.transform, false);
            ((RectTransform)icon.transform).anchoredPosition = new Vector2(0, 226);
            ((RectTransform)icon.transform).sizeDelta = new Vector2(64, 64);
            _icon = icon.AddComponent<Image>();
            _raceText = Text("", 170, 40, 23, TextAnchor.MiddleCenter);
            _details = Text("", 20, 250, 19, TextAnchor.UpperLeft);
            _status = Text("", -128, 40, 18, TextAnchor.MiddleCenter);
            _disablePerks = Button("", -170, ToggleDisablePerks);
            _hideArmor = Button("", -214, ToggleHideArmor);
            _changeRace = Button(Loc.T("btfix_menu_change_race"), -258, ChangeRace);
            Button(Loc.T("btfix_ui_close"), -302, Close);
            // The panel is created hidden; Open is what shows it.
            _panel.SetActive(false);
        }
    }
}
