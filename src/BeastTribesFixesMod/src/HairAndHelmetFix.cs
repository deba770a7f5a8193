/*
 * Moves equipped hair, beard and helmet props on species bodies from two Harmony postfixes on
 * SpeciesController, one on UpdateStates and one on MenuBeastPreview. Each postfix first works out
 * three offsets in config units divided by 10000. The local player's come from the live config
 * entries, preview players' from stored character data and database defaults, and remote players'
 * from OffsetSync. ApplyGroupOffset then moves each group, either by re-pointing skinned bones at
 * proxies or by re-placing the item relative to its joint. SyncHostAttachments re-places them
 * again later, and RestoreHost undoes everything when no body is active. Init must run first,
 * because it binds every config entry and the offsets database that all other code reads through
 * static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Moves equipped hair, beard and helmet props on species bodies.
    ///
    ///  * skinned items parented directly under the body root have their head and jaw bones
    ///    re-pointed at proxy transforms that follow the matching bone (or its bundle counterpart)
    ///    plus the configured offset. The original bone arrays are restored when no body is active.
    ///  * other items keep their attachment and are re-placed relative to the parent of their joint,
    ///    following the bundle skeleton where one exists, with the configured offset added.
    /// </summary>
    internal static class HairAndHelmetFix
    {
        /// <summary>
        /// Player whose hair values are loaded into HairX/Y/Z. With _characterHairKey it lets
        /// SyncLocalHair skip reloading and lets SaveLocalHairEdit reject edits once another
        /// character or hairstyle is current.
        /// </summary>
        private static Player _hairOwner;
        /// <summary>
        /// True while this class writes the config entries itself. MirrorMainToDb then ignores the
        /// resulting SettingChanged events, so values that are only being loaded are not saved back
        /// as user edits.
        /// </summary>
        private static bool _syncing;

        internal static Vector3 ToVector(HairPosition value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Hair defaults are read from the "Hair" section of the offsets database under a
        /// species_hair key. For example, species "A" and hair "H" read the entries A_H_X, A_H_Y
        /// and A_H_Z.
        /// </summary>
        internal static HairPosition ReadHairDefault(string species, string hair)
        {
            return ReadDefault("Hair", species, hair);
        }

        private static HairPosition ReadDefault(string section, string species, string item)
        {
            // An empty species or item returns default(HairPosition) without binding any database
            // entry.
            if (string.IsNullOrEmpty(species) || string.IsNullOrEmpty(item))
            {
                return default(HairPosition);
            }
            string key = species + "_" + item;
            // Saving is turned off while the entries are read, so binding a key for the first time
            // does not write the database file. The finally block puts back the previous setting
            // even if a read throws.
            bool save = _database.SaveOnConfigSet;
            _database.SaveOnConfigSet = false;
            try
            {
                var value = new HairPosition(
                    Db(section, key, "X").Value,
                    Db(section, key, "Y").Value,
                    Db(section, key, "Z").Value);
                // A triple that fails IsValid is replaced by the default, so callers never receive
                // it.
                return value.IsValid ? value : default(HairPosition);
            }
            finally
            {
                _database.SaveOnConfigSet = save;
            }
        }

        /// <summary>
        /// Reads this character's saved hair from player.m_customData under a key built from
        /// species, body model index and hairstyle. An empty hairstyle returns the fallback without
        /// a lookup; otherwise the fallback is handed to HairPositionData.Read.
        /// </summary>
        private static HairPosition ReadCharacterHair(
            Player player,
            string species,
            int model,
            string hair,
            HairPosition fallback)
        {
            return string.IsNullOrEmpty(hair)
                ? fallback
                : HairPositionData.Read(
                    player.m_customData,
                    HairPositionData.Key(species, model, hair),
                    fallback);
        }

        /// <summary>
        /// Called on every update of the local player through UpdateLocalOffsets. It loads the
        /// character's saved hair, or the database default, into HairX/Y/Z and CurrentHair, but
        /// only when the owner or key has changed.
        /// </summary>
        private static void SyncLocalHair(Player player, string species, string hair)
        {
            int model = player.m_visEquipment.GetModelIndex();
            string localKey = string.IsNullOrEmpty(hair)
                ? ""
                : HairPositionData.Key(species, model, hair);
            // Same owner and same key means the entries already hold this character's values,
            // possibly edited since they were loaded. Reloading every frame would overwrite those
            // live edits.
            if (player == _hairOwner && localKey == _characterHairKey)
            {
                return;
            }
            HairPosition value = ReadCharacterHair(player, species, model, hair,
                ReadHairDefault(species, hair));
            _hairOwner = player;
            _characterHairKey = localKey;
            // Without this flag, the writes below would fire SaveLocalHairEdit and write the
            // just-loaded values straight back into the character data.
            _syncing = true;
            try
            {
                HairX.Value = value.X;
                HairY.Value = value.Y;
                HairZ.Value = value.Z;
                // Label shown to the player, built as species_model_hair; species "A", model 1 and
                // hair "H" give "A_1_H". It is empty when no hairstyle is equipped.
                CurrentHair.Value = string.IsNullOrEmpty(localKey) ? "" : species + "_" + model + "_" + hair;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Reached from a hair SettingChanged event. It writes the edited triple into the local
        /// player's custom data, but only while that player is still the loaded owner and the key
        /// still matches the current species, model and hairstyle, so an edit cannot land under
        /// another character's or hairstyle's key.
        /// </summary>
        private static void SaveLocalHairEdit(string axis, float value)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player != _hairOwner || string.IsNullOrEmpty(_characterHairKey))
            {
                return;
            }
            // This species comes from CharacterRace, while SyncLocalHair takes it from the body
            // item's name. If the two give different keys, the edit is dropped.
            string species = CharacterRace.WireValue(CharacterRace.GetEffective(player));
            VisEquipment visible = player.m_visEquipment;
            if (visible == null || string.IsNullOrEmpty(species) ||
                _characterHairKey != HairPositionData.Key(species,
                    visible.GetModelIndex(), VisItem.Name(visible.m_hairItem)))
            {
                return;
            }
            var edited = new HairPosition(HairX.Value, HairY.Value, HairZ.Value);
            // Clearing the key makes the next SyncLocalHair call see a mismatch and reload the
            // stored values over the invalid edit.
            if (!edited.IsValid)
            {
                _characterHairKey = "";
                return;
            }
            HairPositionData.Write(player.m_customData, _characterHairKey, edited);
            HairOffsetDiag.OnCharacterEdit(player, _characterHairKey, axis, value);
        }

        // --- Config ---
        //
        // The hair/helmet settings the player sees are the *current* ones.  They are kept in sync
        // whenever the species, hairstyle or helmet changes; editing hair saves with the character,
        // editing the helmet writes through to the offsets database.

        internal static ConfigEntry<string> CurrentHair;
        /// <summary>
        /// Hair values are in config units. UpdateLocalOffsets divides them by 10000, so X = 250
        /// moves the hair 0.025 units forward.
        /// </summary>
        internal static ConfigEntry<float> HairX;
        internal static ConfigEntry<float> HairY;
        internal static ConfigEntry<float> HairZ;
        internal static ConfigEntry<string> CurrentHelmet;
        /// <summary>
        /// Helmet values are not stored per character. MirrorMainToDb writes them to the database's
        /// "Helmet" section under _lastHelmetKey.
        /// </summary>
        internal static ConfigEntry<float> HelmX;
        internal static ConfigEntry<float> HelmY;
        internal static ConfigEntry<float> HelmZ;
        internal static ConfigEntry<bool> DiagnosticsEnabled;

        /// <summary>
        /// Second config file, in the same directory as the main one, holding per-species hair
        /// defaults and helmet offsets. It is created in Init.
        /// </summary>
        private static ConfigFile _database;
        /// <summary>
        /// Keyed "section/compositeKey_axis", so each database entry is bound once. TryPeekDb reads
        /// values through this cache.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> _dbCache
            = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// The species_helmet key whose values HelmX/Y/Z currently hold. It is empty when the
        /// species or the helmet is missing, and then helmet edits are not persisted.
        /// </summary>
        private static string _lastHelmetKey = "";
        private static string _characterHairKey = "";
        /// <summary>
        /// Proxy transforms keyed by the bone's instance ID plus the group id, for example
        /// "12345_hair" and "12345_beard". Each group therefore gets its own proxy for the same
        /// Head or Jaw bone.
        /// </summary>
        private static readonly Dictionary<string, Transform> _proxies
            = new Dictionary<string, Transform>();
        /// <summary>
        /// For each proxy: its host, the game bone it replaces and its offset. SyncHostAttachments
        /// reads these to re-place proxies without rebuilding them.
        /// </summary>
        private static readonly Dictionary<Transform, AttachmentProxy> _proxyFrames
            = new Dictionary<Transform, AttachmentProxy>();
        /// <summary>
        /// Captured original local pose of each non-skinned item, used by SyncRigid and restored by
        /// RestoreHost.
        /// </summary>
        private static readonly Dictionary<Transform, RigidAttachment> _rigidAttachments
            = new Dictionary<Transform, RigidAttachment>();
        /// <summary>
        /// Bone arrays as they were before the first patch, handed back by RestoreHost.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, Transform[]> _originalBones
            = new Dictionary<SkinnedMeshRenderer, Transform[]>();
        /// <summary>
        /// Local-position delta currently added to each moved item. ApplyAttachOffset uses it to
        /// apply only the difference, and RestoreHost subtracts it.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> _lastAppliedOffset
            = new Dictionary<Transform, Vector3>();

        /// <summary>
        /// Must run before any patch or setting handler fires, since it creates _database and every
        /// entry the other methods read.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            DiagnosticsEnabled = cfg.Bind("Diagnostics", "HairOffsets", false,
                "Log creation-slider edits, resolved offsets and hair/helmet attachment state. Can be changed while running.");
            string dir = Path.GetDirectoryName(cfg.ConfigFilePath) ?? ".";
            string dbPath = Path.Combine(dir, "VelvaVel.BeastTribesReimagined_offsets.cfg");
            // The true argument asks BepInEx to save the file when it is created.
            _database = new ConfigFile(dbPath, true);

            CurrentHair = cfg.Bind("HairOffsets", "CurrentHair", "",
                "[Auto-updated] Current character's species + body type + hairstyle. Editing X/Y/Z in-world saves with this character. The old offsets database supplies defaults.");
            HairX = cfg.Bind("HairOffsets", "X", 0f, "Forward (+) / back (-). Divide by 10000 for in-game units.");
            HairY = cfg.Bind("HairOffsets", "Y", 0f, "Up (+) / down (-). Divide by 10000 for in-game units.");
            HairZ = cfg.Bind("HairOffsets", "Z", 0f, "Right (+) / left (-). Divide by 10000 for in-game units.");

            CurrentHelmet = cfg.Bind("HelmetOffsets", "CurrentHelmet", "",
                "[Auto-updated] Species + helmet prefab currently equipped.  " +
                "The X/Y/Z values below apply to THIS helmet; editing them saves under this key in VelvaVel.BeastTribesReimagined_offsets.cfg.");
            HelmX = cfg.Bind("HelmetOffsets", "X", 0f, "Forward (+) / back (-). Divide by 10000 for in-game units.");
            HelmY = cfg.Bind("HelmetOffsets", "Y", 0f, "Up (+) / down (-). Divide by 10000 for in-game units.");
            HelmZ = cfg.Bind("HelmetOffsets", "Z", 0f, "Right (+) / left (-). Divide by 10000 for in-game units.");

            // Every axis handler goes through MirrorMainToDb. Hair edits are saved with the
            // character, helmet edits go to the database, and writes made under _syncing are
            // ignored.
            HairX.SettingChanged += (_, _) => MirrorMainToDb("hair", "X", HairX.Value);
            HairY.SettingChanged += (_, _) => MirrorMainToDb("hair", "Y", HairY.Value);
            HairZ.SettingChanged += (_, _) => MirrorMainToDb("hair", "Z", HairZ.Value);
            HelmX.SettingChanged += (_, _) => MirrorMainToDb("helmet", "X", HelmX.Value);
            HelmY.SettingChanged += (_, _) => MirrorMainToDb("helmet", "Y", HelmY.Value);
            HelmZ.SettingChanged += (_, _) => MirrorMainToDb("helmet", "Z", HelmZ.Value);
            HairOffsetDiag.OnInit(cfg.ConfigFilePath, dbPath);
        }

        // Resolves which equipped items belong to each config group.
        private static (GameObject item, int itemHash)[] GroupItems(VisEquipment vis, string groupId)
        {
            if (groupId == "hair")
            {
                return new[] { (vis.m_hairItemInstance, vis.m_currentHairItemHash) };
            }
            if (groupId == "beard")
            {
                return new[] { (vis.m_beardItemInstance, vis.m_currentBeardItemHash) };
            }
            // Any group id other than "hair" or "beard" resolves to the helmet. Each group
            // therefore yields exactly one pair, and its instance may be null.
            return new[] { (vis.m_helmetItemInstance, vis.m_currentHelmetItemHash) };
        }

        // Database entries are bound lazily and cached per section, key and axis.
        private static ConfigEntry<float> Db(string section, string compositeKey, string axis)
        {
            // Section "Helmet", key "A_B" and axis "X" give the cache key "Helmet/A_B_X", while
            // the entry is bound as "A_B_X" inside section "Helmet".
            string cacheKey = section + "/" + compositeKey + "_" + axis;
            if (!_dbCache.TryGetValue(cacheKey, out ConfigEntry<float> entry))
            {
                string description;
                switch (axis)
                {
                    case "X":
                        description = "Forward (+) / back (-). Divide by 10000 for in-game units.";
                        break;
                    case "Y":
                        description = "Up (+) / down (-). Divide by 10000 for in-game units.";
                        break;
                    case "Z":
                        description = "Right (+) / left (-). Divide by 10000 for in-game units.";
                        break;
                    default:
                        description = "Divide by 10000 for in-game units.";
                        break;
                }
                // BepInEx Bind returns a value already present in the file; a missing entry starts
                // at 0.
                entry = _database.Bind(section, compositeKey + "_" + axis, 0f, description);
                _dbCache[cacheKey] = entry;
            }
            return entry;
        }

        // Reads a cached database value without binding (and thereby creating) a new entry.
        internal static bool TryPeekDb(string section, string compositeKey, string axis, out float value)
        {
            // Only entries previously bound through Db are visible here. A value that sits in the
            // file but was never bound reports false and 0.
            if (_dbCache.TryGetValue(section + "/" + compositeKey + "_" + axis, out ConfigEntry<float> entry))
            {
                value = entry.Value;
                return true;
            }
            value = 0f;
            return false;
        }

        private static void MirrorMainToDb(string groupId, string axis, float value)
        {
            if (_syncing)
            {
                return;
            }
            // Hair edits never reach the database; they go to the character through
            // SaveLocalHairEdit.
            if (groupId == "hair")
            {
                SaveLocalHairEdit(axis, value);
                return;
            }
            // A helmet edit made while the key is empty is not stored anywhere, and the next
            // helmet key that loads replaces it.
            string key = _lastHelmetKey;
            HairOffsetDiag.OnConfigEdit(groupId, axis, value, key);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            Db("Helmet", key, axis).Value = value;
        }

        /// <summary>
        /// Saves the current helmet values under the previous key and loads those stored for the
        /// new one.
        /// </summary>
        private static void SyncHelmetKey(string newKey, Humanoid host, string species, string item, int itemHash)
        {
            string oldKey = _lastHelmetKey;
            if (newKey == oldKey)
            {
                return;
            }
            // The outgoing values and label are kept only to pass to HairOffsetDiag after the
            // switch.
            var prevMain = new Vector3(HelmX.Value, HelmY.Value, HelmZ.Value);
            string oldCurrentHelmet = CurrentHelmet.Value;
            float x = 0f, y = 0f, z = 0f;
            // Without this flag, the HelmX/Y/Z writes below would fire MirrorMainToDb while
            // _lastHelmetKey still names the old helmet. The new helmet's values would then be
            // copied over the old one's.
            _syncing = true;
            try
            {
                // The old key is saved first so edits made under it survive. Switching from helmet
                // A to helmet B with HelmX = 300 stores 300 under A's X, then loads B's X, which
                // is 0 if B has no entry.
                if (!string.IsNullOrEmpty(oldKey))
                {
                    Db("Helmet", oldKey, "X").Value = HelmX.Value;
                    Db("Helmet", oldKey, "Y").Value = HelmY.Value;
                    Db("Helmet", oldKey, "Z").Value = HelmZ.Value;
                }
                if (!string.IsNullOrEmpty(newKey))
                {
                    x = Db("Helmet", newKey, "X").Value;
                    y = Db("Helmet", newKey, "Y").Value;
                    z = Db("Helmet", newKey, "Z").Value;
                }
                // An empty new key leaves x, y and z at zero, so the helmet entries reset.
                HelmX.Value = x;
                HelmY.Value = y;
                HelmZ.Value = z;
                CurrentHelmet.Value = newKey;
                _lastHelmetKey = newKey;
            }
            finally
            {
                _syncing = false;
            }
            HairOffsetDiag.OnKeySwitch(host, "helmet", oldKey, newKey, species, item, itemHash,
                prevMain, new Vector3(x, y, z), oldCurrentHelmet);
        }

        // --- Per-frame entry points ---

        private static (Vector3 hair, Vector3 helm) UpdateLocalOffsets(Humanoid btPlayer, SpeciesController controller)
        {
            // The species is derived from the body item's name by stripping "(Clone)" and "_skin",
            // so "Body_skin(Clone)" gives "Body". A missing body item gives "" and disables both
            // keys.
            GameObject body = controller.BodyItem;
            string species = body != null ? body.name.Replace("(Clone)", "").Replace("_skin", "").Trim() : "";

            VisEquipment vis = btPlayer.m_visEquipment;
            string hairItem = vis != null ? VisItem.Name(vis.m_hairItem) : "";
            string helmetItem = vis != null ? VisItem.Name(vis.m_helmetItem) : "";

            string helmetKey = !string.IsNullOrEmpty(species) && !string.IsNullOrEmpty(helmetItem)
                ? species + "_" + helmetItem : "";

            // Only a Player carries the custom data that hair is saved in; any other Humanoid host
            // keeps whatever hair values are loaded.
            if (btPlayer is Player player)
            {
                SyncLocalHair(player, species, hairItem);
            }
            SyncHelmetKey(helmetKey, btPlayer, species, helmetItem,
                vis != null ? vis.m_helmetItem : 0);

            // Conversion from config units to in-game units; HairY = 500 becomes 0.05.
            var hair = new Vector3(HairX.Value, HairY.Value, HairZ.Value) / 10000f;
            var helm = new Vector3(HelmX.Value, HelmY.Value, HelmZ.Value) / 10000f;
            return (hair, helm);
        }

        /// <summary>
        /// Applies one group's offset. Items parented directly under the body root are skinned and
        /// handled by re-pointing their Head and Jaw bones at proxies. Any other item is re-placed
        /// through ApplyRigidOffset.
        /// </summary>
        private static void ApplyGroupOffset(VisEquipment vis, Humanoid host,
                                            string groupId, Vector3 offset)
        {
            // The body model's parent is the root that skinned props share; props parented
            // anywhere else hang on a joint.
            Transform hostRootBone = vis.m_bodyModel.transform.parent;
            Dictionary<Transform, Transform> proxyMap = null;
            var group = GroupItems(vis, groupId);
            HairOffsetDiag.GroupCtx diag = HairOffsetDiag.BeginGroup(host, vis, groupId, offset, group);
            foreach ((GameObject item, int itemHash) in group)
            {
                if (item == null)
                {
                    continue;
                }
                Transform itemRoot = item.transform;
                // Items hanging directly under the body root are skinned to the body's skeleton.
                if (itemRoot.parent == hostRootBone)
                {
                    if (proxyMap == null)
                    {
                        // The proxy map is built lazily, at most once per call, and shared by
                        // every skinned renderer of the item.
                        proxyMap = BuildProxyMap(vis, host, groupId, offset);
                    }
                    int patched = 0;
                    foreach (var renderer in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (PatchSmrBones(renderer, proxyMap))
                        {
                            patched++;
                        }
                    }
                    LogItemOnce(groupId, item, itemHash, offset,
                        $"skinned, {patched} SMR(s) re-pointed at head proxies");
                    HairOffsetDiag.AfterSkinnedPatch(diag, item, itemHash, patched, proxyMap);
                }
                else
                {
                    HairOffsetDiag.CheckExternalMove(host, groupId, itemRoot, itemHash);
                    // The position before the write is handed to HairOffsetDiag.AfterAttachWrite
                    // for comparison.
                    Vector3 before = itemRoot.localPosition;
                    Vector3 applied = ApplyRigidOffset(host, itemRoot, offset);
                    LogItemOnce(groupId, item, itemHash, offset,
                        $"attached to '{(itemRoot.parent != null ? itemRoot.parent.name : "<none>")}', " +
                        $"moved by local ({applied.x:F5}, {applied.y:F5}, {applied.z:F5})");
                    HairOffsetDiag.AfterAttachWrite(diag, itemRoot, itemHash, before);
                }
            }
            HairOffsetDiag.EndGroup(diag);
        }

        private static Dictionary<Transform, Transform> BuildProxyMap(
            VisEquipment vis, Humanoid host, string groupId, Vector3 offset)
        {
            // Maps each body bone named exactly "Head" or "Jaw" to a proxy. A body without a bone
            // array gives an empty map, so PatchSmrBones changes nothing.
            var map = new Dictionary<Transform, Transform>();
            Transform[] bones = vis.m_bodyModel.bones;
            if (bones == null)
            {
                return map;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                Transform keyBone = bones[i];
                if (keyBone == null)
                {
                    continue;
                }
                // Only the head and jaw are proxied; they follow the bundle's bone where one exists.
                if (keyBone.name == "Head" || keyBone.name == "Jaw")
                {
                    Transform attachTo = keyBone;
                    // A null result means no bundle bone, and the proxy then follows the game bone
                    // itself.
                    Transform bundled = BeastBodyPatch.TryGetBundleBone(host, keyBone);
                    if (bundled != null)
                    {
                        attachTo = bundled;
                    }
                    map[keyBone] = GetOrUpdateProxy(host, keyBone, attachTo, groupId, offset);
                }
            }
            return map;
        }

        /// <summary>
        /// Fallback for items without a joint grandparent. The offset is converted only through the
        /// parent's local rotation and scale, and a zero scale component gives 0 on that axis.
        /// </summary>
        private static Vector3 ApplyAttachOffset(Transform item, Vector3 offset)
        {
            // Convert the offset into the parent's local space: inverse-rotate, then inverse-scale.
            Vector3 local = offset;
            Transform parent = item.parent;
            if (parent != null)
            {
                local = Quaternion.Inverse(parent.localRotation) * offset;
                Vector3 scale = parent.localScale;
                local = new Vector3(
                    scale.x != 0f ? local.x / scale.x : 0f,
                    scale.y != 0f ? local.y / scale.y : 0f,
                    scale.z != 0f ? local.z / scale.z : 0f);
            }

            // On first use prev stays zero. After that only the change is added: a previous delta
            // of (0, 0.01, 0) and a new one of (0, 0.02, 0) adds (0, 0.01, 0), and repeating the
            // same offset moves nothing.
            _lastAppliedOffset.TryGetValue(item, out Vector3 prev);
            item.localPosition += local - prev;
            _lastAppliedOffset[item] = local;
            return local;
        }

        /// <summary>
        /// Reports the delta currently applied to an item, or false if none is tracked.
        /// </summary>
        internal static bool TryGetApplied(Transform item, out Vector3 local)
        {
            return _lastAppliedOffset.TryGetValue(item, out local);
        }

        /// <summary>
        /// Instance IDs already logged. The set is emptied once it passes 512, after which items
        /// can be logged again.
        /// </summary>
        private static readonly HashSet<int> _loggedItems = new HashSet<int>();

        /// <summary>
        /// Logs each equipped prop once, at the moment it is given an offset: which route it took
        /// (skinned or attached) and its renderer counts.
        /// </summary>
        private static void LogItemOnce(string groupId, GameObject item, int itemHash,
                                       Vector3 offset, string how)
        {
            // Keep the set bounded.
            if (_loggedItems.Count > 512)
            {
                _loggedItems.Clear();
            }
            // HashSet.Add returns false for an ID already present, so each item instance is logged
            // once until the next clear.
            if (!_loggedItems.Add(item.GetInstanceID()))
            {
                return;
            }
            // Mesh and skinned renderer counts are read here.
            int renderers = item.GetComponentsInChildren<MeshRenderer>(true).Length;
            int skinned = item.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            // The offset is multiplied back by 10000 so the log shows config units.
            Plugin.Log.LogInfo("[HairAndHelmetFix] " + groupId + " item '" + VisItem.Name(itemHash) +
                "' at '" + GetFullPath(item.transform) + "' " +
                $"({renderers} mesh / {skinned} skinned renderer(s)): {how}.  " +
                $"Offset now ({offset.x * 10000f:0.##}, {offset.y * 10000f:0.##}, {offset.z * 10000f:0.##}) in config units.");
        }

        /// <summary>
        /// Builds a root-first path; a transform "B" under root "A" gives "/A/B", and null gives
        /// "&lt;null&gt;".
        /// </summary>
        private static string GetFullPath(Transform t)
        {
            if (t == null)
            {
                return "<null>";
            }
            var parts = new List<string>();
            for (Transform c = t; c != null; c = c.parent)
            {
                parts.Add(c.name);
            }
            parts.Reverse();
            return "/" + string.Join("/", parts);
        }

        // Re-points a skinned renderer's bones at proxies. The renderer's original bone array is
        // captured once, before any write, and each visit works on a fresh copy of it; the result
        // is written back through the bones setter.
        private static bool PatchSmrBones(SkinnedMeshRenderer smr,
                                          Dictionary<Transform, Transform> proxyMap)
        {
            // The array is captured only before the first write. Later visits clone this original
            // rather than smr.bones, so they never see proxies from an earlier pass.
            if (!_originalBones.TryGetValue(smr, out Transform[] orig))
            {
                _originalBones[smr] = orig = (Transform[])smr.bones.Clone();
            }
            Transform[] bones = (Transform[])orig.Clone();
            bool changed = false;
            for (int i = 0; i < bones.Length; i++)
            {
                // Bones absent from the map keep their original transform, so only Head and Jaw
                // slots change.
                if (bones[i] != null && proxyMap.TryGetValue(bones[i], out Transform proxy))
                {
                    bones[i] = proxy;
                    changed = true;
                }
            }
            // If no slot matched, nothing is written and false is returned.
            if (changed)
            {
                smr.bones = bones;
            }
            return changed;
        }

        // Restores attached transforms and skinned bone arrays of the host's hair, beard and helmet.
        private static void RestoreHost(VisEquipment vis, Humanoid host)
        {
            // Returns at once when no item of any host is tracked.
            if (_lastAppliedOffset.Count == 0 && _originalBones.Count == 0)
            {
                return;
            }

            foreach (string groupId in new[] { "hair", "beard", "helmet" })
            {
                foreach ((GameObject item, int itemHash) in GroupItems(vis, groupId))
                {
                    if (item == null)
                    {
                        continue;
                    }
                    Transform itemRoot = item.transform;
                    // Rigid items go back to their captured pose. Their delta entry is removed
                    // too, so the next block handles only items moved by ApplyAttachOffset.
                    if (_rigidAttachments.TryGetValue(itemRoot, out RigidAttachment state))
                    {
                        itemRoot.localPosition = state.Position;
                        itemRoot.localRotation = state.Rotation;
                        _rigidAttachments.Remove(itemRoot);
                        _lastAppliedOffset.Remove(itemRoot);
                    }
                    if (_lastAppliedOffset.TryGetValue(itemRoot, out Vector3 prev))
                    {
                        // Items moved by ApplyAttachOffset have their accumulated delta
                        // subtracted.
                        itemRoot.localPosition -= prev;
                        _lastAppliedOffset.Remove(itemRoot);
                        HairOffsetDiag.OnRestored(host, groupId, itemRoot, itemHash, prev);
                    }
                    foreach (var smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (_originalBones.TryGetValue(smr, out Transform[] orig))
                        {
                            // The original array is handed back. The proxy objects are not
                            // destroyed here and stay parented under their bones.
                            smr.bones = orig;
                            _originalBones.Remove(smr);
                            HairOffsetDiag.OnSkinnedRestored(host, groupId, smr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops state whose transform, renderer, proxy, host or game bone has been destroyed.
        /// </summary>
        private static void PruneDead()
        {
            // Unity's overloaded == reports destroyed objects as null, which is how dead keys are
            // found. Keys are collected first because a Dictionary cannot be modified while it is
            // being enumerated. Runs at the start of every postfix, before any offsets are
            // applied.
            List<Transform> deadOffsets = null;
            foreach (var kv in _lastAppliedOffset)
            {
                if (kv.Key == null)
                {
                    (deadOffsets ?? (deadOffsets = new List<Transform>())).Add(kv.Key);
                }
            }
            if (deadOffsets != null)
            {
                foreach (var t in deadOffsets)
                {
                    _lastAppliedOffset.Remove(t);
                    // A destroyed item's rigid state is dropped together with its delta.
                    _rigidAttachments.Remove(t);
                }
            }

            var deadFrames = new List<Transform>();
            foreach (var kv in _proxyFrames)
            {
                // A frame is dropped when the proxy, its host or the game bone it follows is gone.
                if (kv.Key == null || kv.Value.Host == null || kv.Value.GameBone == null)
                {
                    deadFrames.Add(kv.Key);
                }
            }
            foreach (var proxy in deadFrames)
            {
                _proxyFrames.Remove(proxy);
            }

            var deadProxies = new List<string>();
            foreach (var kv in _proxies)
            {
                // Proxy entries are checked by value, since their string keys cannot be destroyed.
                if (kv.Value == null)
                {
                    deadProxies.Add(kv.Key);
                }
            }
            foreach (var key in deadProxies)
            {
                _proxies.Remove(key);
            }

            List<SkinnedMeshRenderer> deadRenderers = null;
            foreach (var kv in _originalBones)
            {
                if (kv.Key == null)
                {
                    (deadRenderers ?? (deadRenderers = new List<SkinnedMeshRenderer>())).Add(kv.Key);
                }
            }
            if (deadRenderers != null)
            {
                foreach (var r in deadRenderers)
                {
                    _originalBones.Remove(r);
                }
            }
            HairOffsetDiag.Prune();
        }

        /// <summary>
        /// Moves the host's proxies and attached items to follow the current bone poses.
        /// </summary>
        internal static void SyncHostAttachments(Humanoid host)
        {
            // Re-places one host's proxies and rigid items against the current bone poses. Entries
            // exist only after ApplyGroupOffset has run for that host. The bundle bone is looked
            // up again on every call, so a bundle skeleton that appears or disappears is followed.
            foreach (var entry in _proxyFrames)
            {
                AttachmentProxy state = entry.Value;
                if (entry.Key == null || state.Host != host || state.GameBone == null)
                {
                    continue;
                }
                Transform target = BeastBodyPatch.TryGetBundleBone(host, state.GameBone)
                                   ?? state.GameBone;
                SyncProxy(entry.Key, state.GameBone, target, state.Offset);
            }

            foreach (var entry in _rigidAttachments)
            {
                if (entry.Key != null && entry.Value.Host == host)
                {
                    SyncRigid(entry.Key, entry.Value);
                }
            }
        }

        private static void SyncProxy(Transform proxy,
                                      Transform gameBone,
                                      Transform target,
                                      Vector3 offset)
        {
            // The proxy takes the target's rotation, and its position is the offset in the
            // target's local space, so the target's own scale also scales the offset.
            proxy.SetPositionAndRotation(
                target.TransformPoint(offset),
                target.rotation);

            // Scale the proxy by the ratio of the target's world scale to the bone it replaces.
            Vector3 gameScale = gameBone.lossyScale;
            Vector3 targetScale = target.lossyScale;
            // The proxy is a child of the game bone, so a local scale of target/game brings its
            // world scale close to the target's. A target at 1.2 over a game bone at 1.0 gives
            // 1.2.
            proxy.localScale = new Vector3(
                Ratio(targetScale.x, gameScale.x),
                Ratio(targetScale.y, gameScale.y),
                Ratio(targetScale.z, gameScale.z));
        }

        private static float Ratio(float value, float divisor)
        {
            // A divisor near zero returns 1 instead of producing infinity or NaN.
            return Mathf.Abs(divisor) > 0.00000001f ? value / divisor : 1f;
        }

        // Attached items are placed from their original local pose, captured once per joint, so the
        // offset is never compounded with itself from frame to frame.
        private static Vector3 ApplyRigidOffset(Humanoid host, Transform item, Vector3 offset)
        {
            // Items without a joint grandparent fall back to the delta method.
            Transform joint = item.parent;
            if (joint == null || joint.parent == null)
            {
                return ApplyAttachOffset(item, offset);
            }

            // The pose is captured on first sight, or again when the item has moved to a different
            // joint; otherwise the first capture is kept.
            if (!_rigidAttachments.TryGetValue(item, out RigidAttachment state) ||
                state.Joint != joint)
            {
                state = new RigidAttachment
                {
                    Host = host,
                    Joint = joint,
                    Position = item.localPosition,
                    Rotation = item.localRotation
                };
                _rigidAttachments[item] = state;
            }
            state.Offset = offset;
            SyncRigid(item, state);
            // SyncRigid has just written this entry, since joint.parent was checked above.
            return _lastAppliedOffset[item];
        }

        /// <summary>
        /// Recomputes a rigid item from its captured pose and stored offset.
        /// </summary>
        private static void SyncRigid(Transform item, RigidAttachment state)
        {
            if (state.Joint == null || state.Joint.parent == null)
            {
                return;
            }
            Transform parent = state.Joint.parent;
            Transform parentTarget = BeastBodyPatch.TryGetBundleBone(state.Host, parent) ?? parent;
            // The item's original point is expressed in the joint-parent's space so that it can be
            // re-expressed on the bundle bone.
            Vector3 positionInParent = parent.InverseTransformPoint(
                state.Joint.TransformPoint(state.Position));
            // With no bundle bone, the target is the parent itself, so the rotation reduces to
            // joint.rotation * Rotation, the original pose. The position becomes the original
            // point plus the offset in the parent's local space.
            item.SetPositionAndRotation(
                parentTarget.TransformPoint(positionInParent + state.Offset),
                parentTarget.rotation * Quaternion.Inverse(parent.rotation) *
                    state.Joint.rotation * state.Rotation);
            // The delta is measured from the captured pose, which lets RestoreHost and
            // TryGetApplied see the total displacement.
            _lastAppliedOffset[item] = item.localPosition - state.Position;
            HairOffsetDiag.RecordFollowWrite(item);
        }

        private static Transform GetOrUpdateProxy(Humanoid host,
                                                 Transform keyBone,
                                                 Transform parentBone,
                                                 string groupId,
                                                 Vector3 offset)
        {
            // The proxy is created under the game bone if it is missing or destroyed. Its frame
            // entry is replaced on every call so the latest host and offset apply, and it is
            // placed at once.
            string key = keyBone.GetInstanceID() + "_" + groupId;
            if (!_proxies.TryGetValue(key, out Transform proxy) || proxy == null)
            {
                var go = new GameObject("__BTProxy_" + groupId);
                go.transform.SetParent(keyBone, false);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                proxy = go.transform;
                _proxies[key] = proxy;
            }
            _proxyFrames[proxy] = new AttachmentProxy
            {
                Host = host,
                GameBone = keyBone,
                Offset = offset
            };
            SyncProxy(proxy, keyBone, parentBone, offset);
            return proxy;
        }

        /// <summary>
        /// A struct stored by value, so changing it means writing a new entry, as GetOrUpdateProxy
        /// does.
        /// </summary>
        private struct AttachmentProxy
        {
            internal Humanoid Host;
            internal Transform GameBone;
            internal Vector3 Offset;
        }

        /// <summary>
        /// A class, so setting Offset in ApplyRigidOffset updates the instance held in
        /// _rigidAttachments.
        /// </summary>
        private sealed class RigidAttachment
        {
            internal Humanoid Host;
            internal Transform Joint;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Offset;
        }

        // Runs after SpeciesController.UpdateStates: resolves the offsets for the local player, a
        // preview player or a remote player and applies them, or restores the items when no body
        // is active.
        [HarmonyPatch(typeof(SpeciesController), "UpdateStates")]
        internal static class RefreshPatch
        {
            internal static void Postfix(SpeciesController __instance)
            {
                if (__instance == null) return;

                Humanoid btPlayer = __instance.BTPlayer;
                if (btPlayer == null) return;

                VisEquipment vis = btPlayer.m_visEquipment;
                if (vis == null || vis.m_bodyModel == null) return;

                // Destroyed entries are pruned before any dictionary lookup, so the new frame's
                // work never meets stale keys.
                PruneDead();

                bool active = __instance.BodyItem != null;
                Vector3 hair = default;
                Vector3 helm = default;
                Vector3 beard = default;
                if (active)
                {
                    // A HairPreviewSource component names the player whose stored hair this
                    // preview shows.
                    Player sourceModel = btPlayer.GetComponent<HairPreviewSource>()?.Source;

                    bool isLocalHost = btPlayer == Player.m_localPlayer;
                    bool isMenuPreview = FejdStartup.instance != null && FejdStartup.instance.GetPreviewPlayer() == btPlayer;
                    bool isOwnerPreview = sourceModel != null;
                    string species = __instance.CurrentSpecies;
                    // The local player takes precedence, then menu or owner previews, then remote
                    // players.
                    if (isLocalHost)
                    {
                        (hair, helm) = UpdateLocalOffsets(btPlayer, __instance);
                        // The beard uses the hair-section default for the current hairstyle, so
                        // slider edits never move it.
                        beard = ToVector(ReadHairDefault(species, VisItem.Name(vis.m_hairItem))) / 10000f;
                        OffsetSync.Push(btPlayer, hair, helm, beard);
                    }
                    else if (isMenuPreview || isOwnerPreview)
                    {
                        // Saved hair is read from the source player for an owner preview and from
                        // the previewed player itself in the menu.
                        Player store = isOwnerPreview ? sourceModel : (Player)btPlayer;
                        string previewHair = VisItem.Name(vis.m_hairItem);
                        HairPosition defaultHair = ReadHairDefault(species, previewHair);
                        HairPosition savedHair = ReadCharacterHair(
                            store, species, vis.GetModelIndex(), previewHair, defaultHair);
                        if (isMenuPreview)
                        {
                            // In the menu preview, a character-creation draft overrides the saved
                            // hair.
                            savedHair = CharacterCreationRace.GetHairDraft(
                                store, species, vis.GetModelIndex(), previewHair, savedHair);
                        }
                        hair = ToVector(savedHair) / 10000f;
                        beard = ToVector(defaultHair) / 10000f;
                        // Previews take helmet offsets straight from the database defaults, not
                        // from HelmX/Y/Z.
                        helm = ToVector(ReadDefault(
                            "Helmet", species, VisItem.Name(vis.m_helmetItem))) / 10000f;
                    }
                    else
                    {
                        // Remote players get all three offsets from OffsetSync.
                        hair = OffsetSync.ReadHair(btPlayer);
                        helm = OffsetSync.ReadHelm(btPlayer);
                        beard = OffsetSync.ReadBeard(btPlayer);
                    }
                    // Every group is applied each frame, so unequipped slots are simply skipped
                    // inside ApplyGroupOffset.
                    ApplyGroupOffset(vis, btPlayer, "hair", hair);
                    ApplyGroupOffset(vis, btPlayer, "beard", beard);
                    ApplyGroupOffset(vis, btPlayer, "helmet", helm);
                }
                else
                {
                    if (btPlayer == Player.m_localPlayer)
                    {
                        // Clearing the owner makes SyncLocalHair reload once a body becomes active
                        // again.
                        _hairOwner = null;
                        _characterHairKey = "";
                    }
                    RestoreHost(vis, btPlayer);
                }

                HairOffsetDiag.Tick(btPlayer, vis, __instance, active, hair, helm);
            }
        }

        // The menu preview is refreshed through MenuBeastPreview as well, so apply offsets after it.
        [HarmonyPatch(typeof(SpeciesController), "MenuBeastPreview")]
        private static class RefreshMenuPreviewPatch
        {
            /// <summary>
            /// The menu preview is refreshed through this method too, so it runs the same postfix
            /// logic.
            /// </summary>
            private static void Postfix(SpeciesController __instance)
            {
                RefreshPatch.Postfix(__instance);
            }
        }
    }
}
