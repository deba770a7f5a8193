/*
 * Logs, for diagnosis only, how the mod moves hair, beard and helmet objects on beast hosts, and
 * why those objects may end up misplaced. Every entry point returns at once unless Enabled.
 * BeginGroup returns a context when a group's offset has changed and is allowed past the rate
 * limit. AfterAttachWrite and AfterSkinnedPatch add one line per item to it, and EndGroup writes
 * it out as a single entry. _written records where the mod left each item: CheckExternalMove
 * compares against it, OnRestored and Prune drop entries, and Tick runs per host to log
 * beast/human changes, a status every 30 s and, for the local player, config files edited on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BeastTribesFixesMod
{
    // Disabled unless HairAndHelmetFix.DiagnosticsEnabled. Logs hair/helmet offset changes, item swaps,
    // moves made by someone else, a periodic status per beast host and config files edited on disk.
    internal static class HairOffsetDiag
    {
        /// <summary>
        /// Rate-limiter state for one id. Count is how many lines have passed, Skipped is how many
        /// were dropped since the last pass, and Next is the realtime after which a line may pass
        /// again.
        /// </summary>
        private sealed class Gate
        {
            public int Count;
            public int Skipped;
            public float Next;
        }

        /// <summary>
        /// Collects one group's offset change and its per-item lines between BeginGroup and
        /// EndGroup. When First is set no earlier offset was recorded, and From holds the zero
        /// vector.
        /// </summary>
        internal sealed class GroupCtx
        {
            public Humanoid Host = null!;
            public Vector3 From;
            public Vector3 To;
            public bool First;
            public int Skipped;
            public string Group = "";
            public readonly StringBuilder Items = new();
        }

        /// <summary>
        /// Real seconds between status lines per beast host; CheckExternalMove also uses it as its
        /// gate interval.
        /// </summary>
        private const float StatusInterval = 30.0f;
        /// <summary>
        /// The config files' write times are polled at most once per this many real seconds.
        /// </summary>
        private const float FileCheckInterval = 2.0f;
        // An attachment this far from its head cannot be what the player meant
        private const float FarFromJointM = 0.5f;

        private static string _mainPath = "";
        private static string _dbPath = "";
        /// <summary>
        /// Last write times (UTC) taken at init or at the last successful read. DateTime.MinValue
        /// means the file was missing or unreadable.
        /// </summary>
        private static DateTime _mainMtime;
        private static DateTime _dbMtime;
        private static float _nextFileCheck;
        /// <summary>
        /// One gate per id string, created on first use and never removed.
        /// </summary>
        private static readonly Dictionary<string, Gate> _gates = new();
        // Last X/Y/Z per host+group, so an unchanged offset is not logged again.
        private static readonly Dictionary<string, Vector3> _lastGroupOffset = new();
        // Item object per host+slot, so a swap is logged once.
        private static readonly Dictionary<string, int> _slotInstance = new();
        // Every instance the mod has moved, with the parent and position it left it at. An item
        // that has changed since we last touched it was moved by someone else.
        // The stored parent is never dereferenced, only compared, so a destroyed one is a harmless stale reference.
        private static readonly Dictionary<Transform, (Vector3 Pos, Transform? Parent)> _written = new();
        // Whether the last tick saw this host as a beast
        private static readonly Dictionary<int, bool> _beast = new();
        // Next status line per host
        private static readonly Dictionary<int, float> _nextStatus = new();

        /// <summary>
        /// The null-conditional makes this false while the config entry is not bound.
        /// </summary>
        internal static bool Enabled => HairAndHelmetFix.DiagnosticsEnabled?.Value == true;

        /// <summary>
        /// The prefix carries the local time of day, to seconds.
        /// </summary>
        private static void Log(string msg) => Plugin.Log.LogInfo($"[HairDiag {DateTime.Now:HH:mm:ss}] {msg}");
        private static void Warn(string msg) => Plugin.Log.LogWarning($"[HairDiag {DateTime.Now:HH:mm:ss}] {msg}");

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark. With the default format 1.23456 prints
        /// as "1.235" and 2.5 as "2.5".
        /// </summary>
        private static string N(float f, string fmt = "0.###") => f.ToString(fmt, CultureInfo.InvariantCulture);
        private static string Cfg(Vector3 v) => $"({N(v.x)}, {N(v.y)}, {N(v.z)})";
        // Config units: X/Y/Z are stored in 0.0001 m
        private static string CfgUnits(Vector3 offset) => Cfg(offset * 10000f);
        // Full precision, so a moved item of a few mm is visible in the numbers
        private static string V(Vector3 v) => $"({N(v.x, "0.00000")}, {N(v.y, "0.00000")}, {N(v.z, "0.00000")})";
        // How many similar lines were dropped since the last one
        private static string Suppressed(int n) => n > 0 ? $" ({n} similar line(s) skipped)" : "";
        private static string NameOf(Transform? t) => t != null ? t.name : "<none>";

        // The template player that never gets a session.
        private static bool IsZdoLess(Humanoid h)
        {
            // Any exception from the ZDOID lookup counts as not ZDO-less.
            try { return h.GetZDOID().ToString() == "0:0"; } catch { return false; }
        }

        // Only the local player's offsets live in the config.
        private static bool UsesLocalConfig(Humanoid h) => h == Player.m_localPlayer;

        /// <summary>
        /// Builds a label such as "remote player 'Name' #-1234", where the number is the Unity
        /// instance id. The local player is checked first. A ZDO-less host is then split by whether
        /// FejdStartup.instance exists. If the name lookup throws, the GameObject name is used.
        /// </summary>
        internal static string Host(Humanoid h)
        {
            if (h == null) return "<no host>";
            string which = h == Player.m_localPlayer ? "local player"
                : IsZdoLess(h) ? (FejdStartup.instance != null ? "menu preview" : "inventory preview")
                : "remote player";
            string name;
            try { name = SpeciesEquip.GetHumanoidPlayerName(h); } catch { name = h.name; }
            return $"{which} '{name}' #{h.GetInstanceID()}";
        }

        // Lets the first `burst` lines through, then one per `every` seconds. Uses Time.realtimeSinceStartup.
        private static bool Pass(string id, int burst, float every, out int skipped)
        {
            // A gate is created lazily per id.
            if (!_gates.TryGetValue(id, out Gate? g)) _gates[id] = g = new Gate();
            float now = Time.realtimeSinceStartup;
            // The first `burst` calls pass whatever the time. After that a call passes only once
            // `every` seconds have gone since the last pass. Each pass moves Next forward,
            // including those inside the burst. Example with burst 12, every 1 s: twelve quick
            // lines pass, the 13th within a second is dropped and counted, and the next one after
            // the second passes and reports 1 skipped.
            if (g.Count < burst || now >= g.Next)
            {
                g.Count++;
                g.Next = now + every;
                // A passing call reports the drops since the previous pass and resets the count. A
                // dropped call reports 0.
                skipped = g.Skipped;
                g.Skipped = 0;
                return true;
            }
            g.Skipped++;
            skipped = 0;
            return false;
        }

        // INIT

        internal static void OnInit(string mainPath, string dbPath)
        {
            // Paths and write times are stored before the Enabled check, so the on-disk comparison
            // has a baseline even if diagnostics are switched on later.
            _mainPath = mainPath;
            _dbPath = dbPath;
            _mainMtime = Mtime(mainPath);
            _dbMtime = Mtime(dbPath);
            if (!Enabled) return;
            Log($"Extended hair/helmet offset logging is ON. Main config '{mainPath}', offset database '{dbPath}' (exists: {File.Exists(dbPath)}).");
            // May be null for a missing or unreadable file; LogStartGroup accepts that.
            var db = ReadCfg(dbPath);
            Log("Hair positions load from character custom data, with the legacy database as a default. Menu sliders remain unsaved until Create.");
            // Only the helmet group is compared at start: the main config's Helm values against
            // the database's [Helmet] section.
            LogStartGroup(db, "helmet", "Helmet", HairAndHelmetFix.CurrentHelmet.Value,
                new Vector3(HairAndHelmetFix.HelmX.Value, HairAndHelmetFix.HelmY.Value, HairAndHelmetFix.HelmZ.Value));
        }

        private static void LogStartGroup(Dictionary<string, Dictionary<string, string>>? db, string group, string dbSection, string key, Vector3 main)
        {
            if (string.IsNullOrEmpty(key))
            {
                Log($"Start: the main config has no current {group} item; {group} X/Y/Z = {Cfg(main)}.");
                return;
            }
            // ReadVec gives null only when all three axes are absent. A partial entry reads its
            // missing axes as 0.
            Vector3? stored = db == null ? null : ReadVec(db, dbSection, key);
            if (!stored.HasValue)
            {
                Log($"Start: main config {group} item '{key}' = {Cfg(main)}; not in the database yet.");
                return;
            }
            // Vector3.Equals compares components exactly, with no tolerance.
            if (stored.Value.Equals(main))
            {
                Log($"Start: {group} item '{key}' = {Cfg(main)} in both the main config and the database.");
                return;
            }
            Warn($"Start: {group} item '{key}' is {Cfg(main)} in the main config but {Cfg(stored.Value)} in the database. The first tick loads the database values over the main-config ones, so main-config edits made while the game was closed are lost.");
        }

        // EVENTS

        internal static void OnCharacterEdit(Player player, string key, string axis, float value)
        {
            if (!Enabled) return;
            Log($"{Host(player)}: hair {axis} set to {N(value)}; character custom data '{key}' updated (saved by vanilla's next character save).");
        }

        // Draft input (drag frames) is rate-limited per player.
        internal static void OnPreviewEdit(Player player, string key, Vector3 value)
        {
            if (!Enabled) return;
            // The instance id in the key gives each player a separate limit: 12 lines, then one
            // per second.
            if (!Pass("preview-edit/" + player.GetInstanceID(), 12, 1.0f, out _)) return;
            Log($"{Host(player)}: creation slider draft '{key}' = {Cfg(value)} config units.");
        }

        internal static void OnConfigEdit(string group, string axis, float value, string key)
        {
            if (!Enabled) return;
            // An empty key means no item is current, so the value has nowhere to be stored.
            if (string.IsNullOrEmpty(key))
                Warn($"Config {group} {axis} set to {N(value)}, but no {group} item is current yet — NOT saved to the database; the next item switch overwrites it.");
            else
                Log($"Config {group} {axis} set to {N(value)} (Configuration Manager or a config reload) → saved to the database under '{key}'.");
        }

        internal static void OnKeySwitch(Humanoid host, string group, string oldKey, string newKey, string species, string item, int itemHash, Vector3 mainBefore, Vector3 loaded, string keyInFile)
        {
            if (!Enabled) return;
            // One gate per group, shared by all hosts: 40 lines, then one per 10 s.
            if (!Pass("key/" + group, 40, 10.0f, out int skipped)) return;
            string what = $"species '{species}', {group} item '{item}' (hash {itemHash})";
            // With no old key, the previous values were the main config's, belonging to keyInFile.
            string was = string.IsNullOrEmpty(oldKey)
                ? $"main config held {Cfg(mainBefore)} for '{keyInFile}'"
                : $"kept {Cfg(mainBefore)} under '{oldKey}'";
            string now = string.IsNullOrEmpty(newKey)
                ? "reset X/Y/Z to 0 (no current item)"
                : $"loaded {Cfg(loaded)} for '{newKey}'";
            Log($"{Host(host)}: {group} item key '{oldKey}' → '{newKey}' ({what}); {was}; {now}.{Suppressed(skipped)}");
            // Warns only when switching from no key to the key the main config names, and the
            // database values differ from the main config's, meaning the database won.
            if (string.IsNullOrEmpty(oldKey) && !string.IsNullOrEmpty(newKey) && keyInFile == newKey && !mainBefore.Equals(loaded))
                Warn($"The main config had {Cfg(mainBefore)} for '{newKey}', the database {Cfg(loaded)}; the database values are now in use.");
        }

        // GROUP PASS

        // Null when nothing is to be logged; callers still run the whole pass.
        internal static GroupCtx? BeginGroup(Humanoid host, VisEquipment vis, string group, Vector3 offset, (GameObject Instance, int Hash)[] items)
        {
            // When disabled nothing is recorded, so the maps start fresh when diagnostics are
            // switched on.
            if (!Enabled) return null;
            // Slot swaps are logged even when the offset itself is unchanged.
            LogSlotChanges(host, vis, group, items);
            string id = host.GetInstanceID() + "/" + group;
            bool seen = _lastGroupOffset.TryGetValue(id, out Vector3 last);
            // An unchanged offset yields null, so no item lines are gathered for this pass. On
            // first sight `last` is the zero default.
            if (seen && last.Equals(offset)) return null;
            // The new offset is stored before the gate. A change dropped by Pass is therefore not
            // folded into the From of the next logged line.
            _lastGroupOffset[id] = offset;
            if (!Pass("grp/" + id, 60, 5.0f, out int skipped)) return null;
            return new GroupCtx { Host = host, Group = group, From = last, To = offset, First = !seen, Skipped = skipped };
        }

        private static void LogSlotChanges(Humanoid host, VisEquipment vis, string group, (GameObject Instance, int Hash)[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                // In the hair group, index 0 is "hair" and any later index is "beard". The beard
                // group maps all items to "beard", and any other group to "helmet". Example: hair
                // group with two items gives "hair", "beard".
                string slot = group == "hair" ? (i == 0 ? "hair" : "beard") : group == "beard" ? "beard" : "helmet";
                string id = host.GetInstanceID() + "/" + slot;
                GameObject instance = items[i].Instance;
                // A missing or destroyed instance is recorded as id 0, meaning empty.
                int instanceId = instance != null ? instance.GetInstanceID() : 0;
                bool seen = _slotInstance.TryGetValue(id, out int previous);
                // The same object as last time: nothing to report.
                if (seen && previous == instanceId) continue;
                _slotInstance[id] = instanceId;
                // An empty slot at first sight is recorded but not logged.
                if (!seen && instanceId == 0) continue;
                // The map is updated before the gate (20 lines, then one per 10 s per host+slot),
                // so swaps during suppression still move the baseline.
                if (!Pass("slot/" + id, 20, 10.0f, out int skipped)) continue;
                string helmet = VisItem.Name(vis.m_currentHelmetItemHash);
                string from = !seen ? "(first look)" : previous == 0 ? "none" : "#" + previous;
                string to = instanceId == 0 ? "none (slot empty or item hidden)" : $"'{VisItem.Name(items[i].Hash)}' #{instanceId}";
                Log($"{Host(host)}: {slot} object {from} → {to}; helmet worn: '{(helmet == "" ? "none" : helmet)}'.{Suppressed(skipped)}");
            }
        }

        internal static void CheckExternalMove(Humanoid host, string group, Transform t, int itemHash)
        {
            // Only transforms this mod has written are checked.
            if (!Enabled || !_written.TryGetValue(t, out var left)) return;
            // The threshold is a squared length: 1e-10 m² is a 1e-5 m (0.01 mm) move.
            bool moved = (t.localPosition - left.Pos).sqrMagnitude > 1e-10f;
            // ReferenceEquals compares object identity and bypasses Unity's overloaded ==, so a
            // destroyed former parent still matches itself.
            bool reparented = !ReferenceEquals(t.parent, left.Parent);
            if (!moved && !reparented) return;
            // The new state is stored first so the same move is reported once, even if the gate
            // drops the line.
            _written[t] = (t.localPosition, t.parent);
            // Per item: 5 lines, then one per 30 s.
            if (!Pass("ext/" + t.GetInstanceID(), 5, StatusInterval, out int skipped)) return;
            HairAndHelmetFix.TryGetApplied(t, out Vector3 applied);
            string how = reparented ? $"re-parented ('{NameOf(left.Parent)}' → '{NameOf(t.parent)}') and/or moved" : "moved";
            Warn($"Something other than this mod {how} {Host(host)}'s {group} item '{VisItem.Name(itemHash)}' " +
                 $"#{t.gameObject.GetInstanceID()} since our last tick: we left localPosition {V(left.Pos)}, " +
                 $"now {V(t.localPosition)} (Δ {V(t.localPosition - left.Pos)}). This mod still counts {V(applied)} as applied, so later offset changes land relative to the new position.{Suppressed(skipped)}");
        }

        internal static void AfterAttachWrite(GroupCtx? ctx, Transform t, int itemHash, Vector3 before)
        {
            if (!Enabled) return;
            // The write is recorded even when ctx is null, so a later foreign move is still
            // detected when this pass logged nothing.
            _written[t] = (t.localPosition, t.parent);
            if (ctx == null) return;
            // World distance in metres from item to parent, or 0 when unparented.
            float distance = t.parent != null ? Vector3.Distance(t.position, t.parent.position) : 0f;
            ctx.Items.Append($"\n    '{VisItem.Name(itemHash)}' #{t.gameObject.GetInstanceID()}: localPos {V(before)} → " +
                             $"{V(t.localPosition)}, now {N(distance)} m from '{NameOf(t.parent)}'");
            // Above 0.5 m the item is flagged.
            if (distance > FarFromJointM)
                ctx.Items.Append(" — far from the head, will look gone");
            // The true argument includes inactive children, so "no renderers" means none exist at
            // all.
            if (t.GetComponentsInChildren<Renderer>(true).Length == 0)
                ctx.Items.Append(" (no renderers)");
        }

        internal static void RecordFollowWrite(Transform item)
        {
            // Follow writes are recorded so CheckExternalMove does not report them as foreign
            // moves.
            if (Enabled)
                _written[item] = (item.localPosition, item.parent);
        }

        internal static void AfterSkinnedPatch(GroupCtx? ctx, GameObject item, int itemHash, int patched, Dictionary<Transform, Transform> proxyMap)
        {
            if (ctx == null) return;
            string detail = "no head bones found";
            // Only the first proxy is described; with an empty map the "no head bones found" text
            // stays.
            foreach (Transform proxy in proxyMap.Values)
            {
                // TransformVector applies the parent's rotation and scale, so the magnitude is in
                // world metres.
                float offset = proxy.parent != null ? proxy.parent.TransformVector(proxy.localPosition).magnitude : 0f;
                detail = $"head proxy under '{NameOf(proxy.parent)}' offset {N(offset)} m";
                break;
            }
            ctx.Items.Append($"\n    '{VisItem.Name(itemHash)}' #{item.GetInstanceID()}: skinned, {patched} SMR(s) re-pointed; {detail}");
        }

        internal static void EndGroup(GroupCtx? ctx)
        {
            if (ctx == null) return;
            // Both ends are shown in config units, e.g. 0.0025 m prints as 25.
            string change = ctx.First ? "starts at " + CfgUnits(ctx.To) : CfgUnits(ctx.From) + " → " + CfgUnits(ctx.To);
            // Each item line in Items starts with its own newline, so ":" is followed by an
            // indented list.
            string items = ctx.Items.Length == 0 ? $" — no {ctx.Group} object to move" : ":" + ctx.Items;
            Log($"{Host(ctx.Host)}: {ctx.Group} offset {change} config units{items}{Suppressed(ctx.Skipped)}");
        }

        // RESTORE LOGGING

        internal static void OnRestored(Humanoid host, string group, Transform t, int itemHash, Vector3 removed)
        {
            if (!Enabled) return;
            // The entry is dropped so the restored position is not taken for a foreign move.
            _written.Remove(t);
            Log($"{Host(host)} is human now: took the {group} offset {V(removed)} (local) back off '{VisItem.Name(itemHash)}' #{t.gameObject.GetInstanceID()}.");
        }

        internal static void OnSkinnedRestored(Humanoid host, string group, SkinnedMeshRenderer smr)
        {
            if (!Enabled) return;
            Log($"{Host(host)} is human now: {group} SMR '{smr.name}' back on its original bones.");
        }

        // Drops destroyed instances, so the map does not grow in long sessions.
        internal static void Prune()
        {
            if (!Enabled) return;
            // Keys are collected first, because removing from a dictionary while enumerating it
            // throws.
            List<Transform>? dead = null;
            foreach (var entry in _written)
            {
                // Unity's == reports a destroyed Transform as null even though the key object is
                // still in the map.
                if (entry.Key == null)
                    (dead ??= new List<Transform>()).Add(entry.Key);
            }
            if (dead != null)
            {
                foreach (Transform t in dead)
                    _written.Remove(t);
            }
        }

        // STATUS

        internal static void Tick(Humanoid host, VisEquipment vis, SpeciesController ctrl, bool beastActive, Vector3 hairOffset, Vector3 helmOffset)
        {
            if (!Enabled) return;
            // Beast state and status timing are kept per host instance id.
            int h = host.GetInstanceID();
            bool seen = _beast.TryGetValue(h, out bool wasBeast);
            // Acts on first sight or a change. A host first seen as human is recorded silently;
            // first seen as beast, it is logged.
            if (!seen || wasBeast != beastActive)
            {
                _beast[h] = beastActive;
                if (seen || beastActive)
                    Log($"{Host(host)}: {(beastActive ? $"beast '{ctrl.CurrentSpecies}'" : "human")} {(seen ? "now" : "at first look")}.");
                if (beastActive)
                    _nextStatus[h] = 0f;
            }
            // The file check runs only on the local player's tick and is itself limited to every 2
            // s.
            if (host == Player.m_localPlayer)
                CheckFilesOnDisk();
            if (!beastActive) return;
            float now = Time.realtimeSinceStartup;
            // A host with no entry yet is logged immediately.
            if (_nextStatus.TryGetValue(h, out float next) && now < next) return;
            _nextStatus[h] = now + StatusInterval;
            LogStatus(host, vis, ctrl, hairOffset, helmOffset);
        }

        private static void LogStatus(Humanoid host, VisEquipment vis, SpeciesController ctrl, Vector3 hairOffset, Vector3 helmOffset)
        {
            var sb = new StringBuilder();
            sb.Append($"Status of {Host(host)}: species '{ctrl.CurrentSpecies}'");
            // Config values are shown only for the local player, whose offsets live there.
            if (UsesLocalConfig(host))
            {
                sb.Append($"; config hair '{HairAndHelmetFix.CurrentHair.Value}' = " +
                          Cfg(new Vector3(HairAndHelmetFix.HairX.Value, HairAndHelmetFix.HairY.Value, HairAndHelmetFix.HairZ.Value)) +
                          $", helmet '{HairAndHelmetFix.CurrentHelmet.Value}' = " +
                          Cfg(new Vector3(HairAndHelmetFix.HelmX.Value, HairAndHelmetFix.HelmY.Value, HairAndHelmetFix.HelmZ.Value)));
            }
            sb.Append($"; offsets in use: hair {CfgUnits(hairOffset)}, helmet {CfgUnits(helmOffset)} config units");
            Transform helmet = vis.m_helmet;
            Transform? head = helmet != null ? helmet.parent : null;
            // Converts 0.0001 local units on the helmet attach point's parent into world
            // centimetres. At scale 1 this gives 0.01 cm.
            if (head != null)
                sb.Append("; 1 config unit ≈ " + N(head.TransformVector(new Vector3(0.0001f, 0f, 0f)).magnitude * 100f, "0.00") + " cm");
            // The body model's parent is the root against which skinned items are recognised,
            // since they sit directly under it.
            Transform visual = vis.m_bodyModel.transform.parent;
            sb.Append("\n    ").Append(DescribeItem(visual, "hair", vis.m_hairItemInstance, vis.m_currentHairItemHash));
            sb.Append("\n    ").Append(DescribeItem(visual, "beard", vis.m_beardItemInstance, vis.m_currentBeardItemHash));
            sb.Append("\n    ").Append(DescribeItem(visual, "helmet", vis.m_helmetItemInstance, vis.m_currentHelmetItemHash));
            Log(sb.ToString());
        }

        private static string DescribeItem(Transform visual, string slot, GameObject item, int itemHash)
        {
            // Unity's null check, so a destroyed item also reads "none".
            if (item == null) return slot + ": none";
            Transform t = item.transform;
            int renderers = 0;
            int shown = 0;
            bool seenByCamera = false;
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                renderers++;
                // A renderer counts as shown only when enabled, not forced off and active in the
                // hierarchy. isVisible is true if any camera renders it.
                if (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy)
                    shown++;
                seenByCamera |= r.isVisible;
            }
            string text = $"{slot}: '{VisItem.Name(itemHash)}' #{item.GetInstanceID()} under '{NameOf(t.parent)}', " +
                          $"active={item.activeInHierarchy}, renderers shown {shown}/{renderers}, seen by a camera={seenByCamera}";
            // Items directly under the visual root are treated as skinned. The count covers SMRs
            // with at least one bone named with the proxy prefix.
            if (t.parent == visual)
            {
                int smrs = 0;
                int onProxies = 0;
                string proxyInfo = "";
                foreach (SkinnedMeshRenderer smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smrs++;
                    foreach (Transform bone in smr.bones)
                    {
                        // Each SMR is counted at most once, since the loop breaks after its first
                        // proxy bone. proxyInfo comes from the first proxy found overall.
                        if (bone == null || !bone.name.StartsWith("__BTProxy_", StringComparison.Ordinal))
                            continue;
                        onProxies++;
                        if (proxyInfo == "" && bone.parent != null)
                            proxyInfo = $", proxy under '{bone.parent.name}' offset {N(bone.parent.TransformVector(bone.localPosition).magnitude)} m";
                        break;
                    }
                }
                return text + $", skinned: {onProxies}/{smrs} SMR(s) on head proxies{proxyInfo}";
            }
            HairAndHelmetFix.TryGetApplied(t, out Vector3 applied);
            // The applied offset is local; TransformVector turns it into world metres through the
            // parent's scale.
            float appliedMetres = t.parent != null ? t.parent.TransformVector(applied).magnitude : 0f;
            float distance = t.parent != null ? Vector3.Distance(t.position, t.parent.position) : 0f;
            return text + $", localPos {V(t.localPosition)}, our offset {V(applied)} local = {N(appliedMetres)} m, object is {N(distance)} m from '{NameOf(t.parent)}'";
        }

        // FILES ON DISK

        private static void CheckFilesOnDisk()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextFileCheck) return;
            _nextFileCheck = now + FileCheckInterval;

            DateTime mtime = Mtime(_mainPath);
            // The baseline time moves only after a successful read, so a failed read is retried at
            // the next check.
            if (mtime != _mainMtime)
            {
                var main = ReadCfg(_mainPath);
                if (main != null)
                {
                    _mainMtime = mtime;
                    var diffs = new List<string>();
                    // Only the six offset values are compared, not the current item names.
                    Compare(main, "HairOffsets", "X", HairAndHelmetFix.HairX.Value, diffs);
                    Compare(main, "HairOffsets", "Y", HairAndHelmetFix.HairY.Value, diffs);
                    Compare(main, "HairOffsets", "Z", HairAndHelmetFix.HairZ.Value, diffs);
                    Compare(main, "HelmetOffsets", "X", HairAndHelmetFix.HelmX.Value, diffs);
                    Compare(main, "HelmetOffsets", "Y", HairAndHelmetFix.HelmY.Value, diffs);
                    Compare(main, "HelmetOffsets", "Z", HairAndHelmetFix.HelmZ.Value, diffs);
                    // Matching values give no warning, e.g. when the game itself saved the file.
                    if (diffs.Count > 0)
                        WarnFileEdited(_mainPath, diffs);
                }
            }

            mtime = Mtime(_dbPath);
            if (mtime != _dbMtime)
            {
                var db = ReadCfg(_dbPath);
                if (db != null)
                {
                    _dbMtime = mtime;
                    var diffs = new List<string>();
                    // Only the currently selected hair and helmet keys are compared.
                    CompareDb(db, "Hair", HairAndHelmetFix.CurrentHair.Value, diffs);
                    CompareDb(db, "Helmet", HairAndHelmetFix.CurrentHelmet.Value, diffs);
                    if (diffs.Count > 0)
                        WarnFileEdited(_dbPath, diffs);
                }
            }
        }

        private static void WarnFileEdited(string path, List<string> diffs)
        {
            Warn($"'{Path.GetFileName(path)}' was changed on disk while the game is running: {string.Join("; ", diffs)}. The game does not re-read it (a reload would show up as 'Config … set to' lines) and keeps its own values, which overwrite the file on the next save.");
        }

        private static void Compare(Dictionary<string, Dictionary<string, string>> cfg, string section, string key, float inGame, List<string> diffs)
        {
            float? onDisk = ReadFloat(cfg, section, key);
            // The 0.001 tolerance absorbs rounding in the written text. Missing or unparsable
            // values are skipped.
            if (onDisk.HasValue && Mathf.Abs(onDisk.Value - inGame) > 0.001f)
                diffs.Add($"[{section}] {key} = {N(onDisk.Value)} on disk, {N(inGame)} in game");
        }

        private static void CompareDb(Dictionary<string, Dictionary<string, string>> cfg, string section, string key, List<string> diffs)
        {
            // With no current item there is no key to look up.
            if (string.IsNullOrEmpty(key)) return;
            foreach (string axis in new[] { "X", "Y", "Z" })
            {
                float? onDisk = ReadFloat(cfg, section, key + "_" + axis);
                // An axis the game does not hold (TryPeekDb false) is skipped.
                if (onDisk.HasValue && HairAndHelmetFix.TryPeekDb(section, key, axis, out float inGame) && Mathf.Abs(onDisk.Value - inGame) > 0.001f)
                    diffs.Add($"[{section}] {key}_{axis} = {N(onDisk.Value)} on disk, {N(inGame)} in game");
            }
        }

        private static DateTime Mtime(string path)
        {
            // A file going from missing to present also changes this value, so it triggers a read.
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        // Minimal reader for the [Section] / key = value format; comments start with '#'.
        private static Dictionary<string, Dictionary<string, string>>? ReadCfg(string path)
        {
            try
            {
                // A missing file gives null silently; any exception logs a warning and also gives
                // null.
                if (!File.Exists(path)) return null;
                // Ordinal comparison makes section and key names case-sensitive.
                var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                Dictionary<string, string>? current = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Only whole-line '#' comments are skipped; a '#' after a value stays in the
                    // value.
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        string name = line.Substring(1, line.Length - 2).Trim();
                        // A repeated section header reuses the same map, so its keys merge.
                        if (!sections.TryGetValue(name, out current))
                            sections[name] = current = new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    else
                    {
                        int eq = line.IndexOf('=');
                        // Lines starting with '=' or lacking one are ignored, as are keys before
                        // the first section. A duplicate key keeps its last value.
                        if (eq > 0 && current != null)
                            current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                return sections;
            }
            catch (Exception e)
            {
                Warn($"Could not read '{path}': {e.Message}");
                return null;
            }
        }

        private static float? ReadFloat(Dictionary<string, Dictionary<string, string>> cfg, string section, string key)
        {
            if (!cfg.TryGetValue(section, out var entries) || !entries.TryGetValue(key, out string text))
                return null;
            // NumberStyles.Float with invariant culture accepts a sign, '.' and an exponent, but
            // not thousands separators.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return null;
            return value;
        }

        private static Vector3? ReadVec(Dictionary<string, Dictionary<string, string>> cfg, string section, string key)
        {
            float? x = ReadFloat(cfg, section, key + "_X");
            float? y = ReadFloat(cfg, section, key + "_Y");
            float? z = ReadFloat(cfg, section, key + "_Z");
            // Null only when no axis is present at all.
            if (!x.HasValue && !y.HasValue && !z.HasValue) return null;
            return new Vector3(x.GetValueOrDefault(), y.GetValueOrDefault(), z.GetValueOrDefault());
        }
    }
}
