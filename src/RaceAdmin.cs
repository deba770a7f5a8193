/*
 * Carries admin race changes and server rule toggles between a requesting machine, the server and
 * the client that owns the target character. A requester stores its callback in _requests under a
 * fresh GUID, then either runs the server logic itself when hosting or sends a package to the
 * server. The server checks permission and finds one matching character. It then applies the
 * change itself when that is the host's own character, or records a Pending entry and forwards an
 * action to the owning client. That client saves, and its receipt is matched back to the Pending
 * entry and answered to the requester. Tick expires waiting entries, and Reset fails them whenever
 * the network session goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BeastTribesFixesMod
{
    internal static class RaceAdmin
    {
        /// <summary>
        /// PeerPatch registers these names on every ready connection. Both ends must agree on them
        /// and on the field order written beside each Invoke.
        /// </summary>
        const string RequestRpc = "BTR_AdminRaceRequest_v1";
        const string ActionRpc = "BTR_AdminRaceAction_v1";
        const string ReceiptRpc = "BTR_AdminRaceReceipt_v1";
        const string ResultRpc = "BTR_AdminRaceResult_v1";
        const string RuleRequestRpc = "BTR_ServerRuleRequest_v1";
        /// <summary>
        /// Outcome handed to callbacks and sent over the wire. Message is a localization key that
        /// Describe turns into text, and Pack/Unpack write the fields in a fixed order.
        /// </summary>
        internal sealed class Result
        {
            internal bool Success;
            internal string Character = "";
            internal string Name = "";
            internal string Race = "";
            internal string Message = "";
        }
        /// <summary>
        /// A callback waiting on the requesting machine; Expires is fixed 20 seconds after
        /// creation, and Tick delivers a timeout once it passes.
        /// </summary>
        sealed class ClientRequest
        {
            internal Action<Result> Callback;
            internal DateTime Expires = DateTime.UtcNow.AddSeconds(20);
        }
        /// <summary>
        /// Server-side record of a change forwarded to the target's client; a null Requester means
        /// the server itself asked, so the reply goes straight to Deliver.
        /// </summary>
        sealed class Pending
        {
            internal ZRpc Requester, Target;
            internal RaceAdminTicket Ticket;
            internal string Request = "", Character = "", Name = "", Race = "";
        }
        /// <summary>
        /// _requests is keyed by the requester's id, _pending by a separate server-generated id, so
        /// a client never learns or supplies the server's key for its own request.
        /// </summary>
        static readonly Dictionary<string, ClientRequest> _requests = new Dictionary<string, ClientRequest>();
        static readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// Gates only the local commands and UI; the server repeats its own check in Authorized
        /// before acting.
        /// </summary>
        internal static bool CanAdmin => ZNet.instance != null && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);
        internal static bool CanSelectOwnRace => ZNet.instance != null && SpeciesPerksConfig.IsAllowSpeciesChange();
        /// <summary>
        /// The callback is stored before dispatch, so every path, including an immediate failure or
        /// the host's synchronous ProcessRule, reaches it through Deliver.
        /// </summary>
        internal static void RequestRule(string rule, bool enabled, Action<Result> callback)
        {
            if (!CanAdmin) { callback(Failure("btfix_admin_denied")); return; }
            var id = Guid.NewGuid().ToString("N");
            _requests[id] = new ClientRequest { Callback = callback };
            if (ZNet.instance.IsServer()) { ProcessRule(null, id, rule, enabled); return; }
            var server = ZNet.instance.GetServerRPC();
            // Deliver removes the entry just stored, so a missing server connection leaves nothing
            // for Tick to time out.
            if (server == null) { Deliver(id, Failure("btfix_admin_disconnected")); return; }
            // Field order id, rule, enabled must match the reads in ReceiveRuleRequest.
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write(rule); pkg.Write(enabled); server.Invoke(RuleRequestRpc, new object[] { pkg });
        }
        /// <summary>
        /// Runs on the server only. For disableSpeciesSkills the messages are inverted:
        /// enabled=true means perks are turned off, so the message reads skills off.
        /// </summary>
        static void ProcessRule(ZRpc requester, string id, string rule, bool enabled)
        {
            if (!Authorized(requester)) { Reply(requester, id, Failure("btfix_admin_denied")); return; }
            string message;
            switch (rule)
            {
                case "allowSpeciesChange":
                    SpeciesPerksConfig.SetAllowSpeciesChange(enabled);
                    message = enabled ? "btfix_rule_species_on" : "btfix_rule_species_off";
                    break;
                case "disableSpeciesSkills":
                    SpeciesPerksConfig.SetAdminDisablePerks(enabled);
                    message = enabled ? "btfix_rule_skills_off" : "btfix_rule_skills_on";
                    break;
                default:
                    Reply(requester, id, Failure("btfix_rule_unknown")); return;
            }
            // Turning perks off strips the already applied effects only from the player on this
            // machine, which is the host's own character.
            if (enabled && rule == "disableSpeciesSkills" && Player.m_localPlayer != null) SpeciesPerks.ClearAppliedEffects(Player.m_localPlayer);
            SpeciesMenu.RefreshIfOpen();
            Plugin.Log.LogInfo($"[RaceAdmin] requester={requester?.GetSocket().GetHostName() ?? "server console"} rule={rule} enabled={enabled}.");
            Reply(requester, id, new Result { Success = true, Message = message });
        }
        /// <summary>
        /// target is empty for yourself, "#" plus a character id, or a player name. An empty race
        /// only reads the current race, which is how the species menu fetches its starting state.
        /// </summary>
        internal static void Request(string target, string race, Action<Result> callback)
        {
            var ownCharacter = Player.m_localPlayer == null ? "" : "#" + Player.m_localPlayer.GetZDOID().ToString();
            // A non-admin passes only when self-change is allowed, a local player exists, and the
            // target is empty or exactly its own "#id"; naming anyone else, even by their own
            // name, is denied.
            if (!CanAdmin && (!CanSelectOwnRace || Player.m_localPlayer == null || (target.Length != 0 && target != ownCharacter))) { callback(Failure("btfix_admin_denied")); return; }
            var id = Guid.NewGuid().ToString("N");
            _requests[id] = new ClientRequest { Callback = callback };
            if (ZNet.instance.IsServer())
            {
                Process(null, id, target, race);
                return;
            }
            var server = ZNet.instance.GetServerRPC();
            if (server == null) { Deliver(id, Failure("btfix_admin_disconnected")); return; }
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write(target); pkg.Write(race); server.Invoke(RequestRpc, new object[] { pkg });
        }
        static Result Failure(string key) => new Result { Message = key };
        /// <summary>
        /// False on anything but the server. A null requester is the server's own call and is
        /// allowed; a remote caller must be a ready, connected peer whose host name is in the admin
        /// list.
        /// </summary>
        static bool Authorized(ZRpc requester)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return false;
            if (requester == null) return true;
            var peer = net.GetPeer(requester);
            return peer != null && peer.IsReady() && requester.IsConnected() && net.ListContainsId(net.m_adminList, requester.GetSocket().GetHostName());
        }
        /// <summary>
        /// True only on a client and only for the server's connection, so ActionRpc and ResultRpc
        /// are ignored on the host.
        /// </summary>
        static bool FromServer(ZRpc rpc) => ZNet.instance != null && !ZNet.instance.IsServer() && rpc == ZNet.instance.GetServerRPC();
        static void Process(ZRpc requester, string requestId, string selector, string race)
        {
            // A non-admin is re-checked against the server's own view of the peer's character id
            // rather than anything the client claims.
            if (!Authorized(requester))
            {
                var callerPeer = requester == null ? null : ZNet.instance?.GetPeer(requester);
                var ownCharacter = callerPeer != null ? "#" + callerPeer.m_characterID.ToString() : "";
                if (!SpeciesPerksConfig.IsAllowSpeciesChange() || callerPeer == null || !callerPeer.IsReady() || !requester.IsConnected() || callerPeer.m_characterID.IsNone() || (selector.Length != 0 && selector != ownCharacter))
                {
                    Reply(requester, requestId, Failure("btfix_admin_denied")); return;
                }
            }
            // An empty race is a read-only lookup; any other code must be a known species item
            // before a target is even resolved.
            if (race.Length != 0 && !SpeciesManager.IsSpeciesItem(race)) { Reply(requester, requestId, Failure("btfix_admin_bad_race")); return; }
            var net = ZNet.instance;
            // An empty selector becomes the caller's own "#id": the host's local player when
            // requester is null, otherwise the peer's character.
            if (selector.Length == 0)
            {
                var self = requester == null ? Player.m_localPlayer?.GetZDOID() : net.GetPeer(requester)?.m_characterID;
                if (self == null || self.Value.IsNone()) { Reply(requester, requestId, Failure("btfix_admin_target_missing")); return; }
                selector = "#" + self.Value.ToString();
            }
            // A selector starting with "#" must equal the whole id string; anything else is
            // compared to names ignoring case, so "Ragnar" and "ragnar" online together gives two
            // matches and the ambiguous failure.
            var matches = net.GetPlayerList().Where(p =>
            {
                if (p.m_characterID.IsNone()) return false;
                return selector.StartsWith("#", StringComparison.Ordinal) ? ("#" + p.m_characterID.ToString() == selector) : string.Equals(p.m_name, selector, StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (matches.Count != 1) { Reply(requester, requestId, Failure(matches.Count == 0 ? "btfix_admin_target_missing" : "btfix_admin_ambiguous")); return; }
            var target = matches[0];
            var character = target.m_characterID.ToString();
            // Caps outstanding forwards at 64 and allows one per character, so a second change to
            // the same character waits until the first receipt or timeout.
            if (_pending.Count >= 64 || _pending.Values.Any(p => p.Character == character)) { Reply(requester, requestId, Failure("btfix_admin_busy")); return; }
            // The host's own character is changed in place with no network round trip and no
            // Pending entry.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == target.m_characterID)
            {
                var result = ApplyLocal(character, race); result.Name = target.m_name; Reply(requester, requestId, result); Audit(requester, target.m_name, race, result); return;
            }
            // The target must still have a ready peer; a listed player with no live connection
            // fails as missing.
            var targetPeer = net.GetPeers().FirstOrDefault(p => p.IsReady() && p.m_characterID == target.m_characterID);
            if (targetPeer == null) { Reply(requester, requestId, Failure("btfix_admin_target_missing")); return; }
            var pendingId = Guid.NewGuid().ToString("N");
            // The ticket binds this entry to the target's connection and character and expires 15
            // seconds later; Tick drops it then, or sooner if the target disconnects.
            _pending[pendingId] = new Pending { Requester = requester, Request = requestId, Target = targetPeer.m_rpc, Character = character, Name = target.m_name, Race = race, Ticket = new RaceAdminTicket(targetPeer.m_rpc, character, DateTime.UtcNow) };
            // Field order id, character, race must match the reads in ReceiveAction.
            var pkg = new ZPackage(); pkg.Write(pendingId); pkg.Write(character); pkg.Write(race); targetPeer.m_rpc.Invoke(ActionRpc, new object[] { pkg });
        }
        /// <summary>
        /// Runs on the machine that owns the character. An empty race returns the current effective
        /// race without saving; otherwise the race is written into custom data, the profile is
        /// saved and then verified, and any failure restores both the old value and the old profile
        /// bytes.
        /// </summary>
        static Result ApplyLocal(string character, string race)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.GetZDOID().ToString() != character) return Failure("btfix_admin_target_missing");
            var result = new Result { Character = character, Name = player.GetPlayerName(), Race = CharacterRace.GetEffective(player) };
            if (race.Length == 0) { result.Success = true; return result; }
            if (!SpeciesManager.IsSpeciesItem(race)) return Failure("btfix_admin_bad_race");
            // Refuses up front when saving is disabled or blocked, rather than changing data that
            // cannot be persisted.
            if (Game.instance == null || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableSaving) || ZNet.instance.HardSaveBlock()) return Failure("btfix_admin_save_failed");
            var profile = Game.instance.GetPlayerProfile();
            // The old byte array and old custom value are kept only to roll back if the save
            // cannot be verified.
            var oldProfileData = profile.m_playerData;
            var hadOldValue = player.m_customData.TryGetValue("VelvaVel.BeastTribesReimagined.Race", out var oldValue);
            var saved = false;
            try
            {
                player.m_customData["VelvaVel.BeastTribesReimagined.Race"] = race;
                Game.instance.SavePlayerProfile(false, true);
                var verificationProfile = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
                // Fails if the save left the same byte array in place, if a fresh load from the
                // same file fails, or if the loaded bytes differ from what was just saved.
                if (oldProfileData == profile.m_playerData || !verificationProfile.Load() || verificationProfile.m_playerData == null || !verificationProfile.m_playerData.SequenceEqual(profile.m_playerData)) throw new InvalidOperationException("Could not verify character save.");
                saved = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[RaceAdmin] Character save failed: {ex}");
                result.Message = "btfix_admin_save_failed";
            }
            finally
            {
                // Rollback runs for both a thrown save and a failed verification, so memory never
                // keeps a race that was not written to disk.
                if (!saved)
                {
                    if (hadOldValue) player.m_customData["VelvaVel.BeastTribesReimagined.Race"] = oldValue;
                    else player.m_customData.Remove("VelvaVel.BeastTribesReimagined.Race");
                    profile.m_playerData = oldProfileData;
                }
            }
            if (!saved) return result;
            // Refreshing visuals happens after the save is committed; an error here is logged but
            // the result still reports success because the new race is already stored.
            try { SpeciesPerks.ClearAppliedEffects(player); SpeciesEquip.ApplySaved(player); player.GetComponent<SpeciesController>()?.UpdateStates(); SpeciesMenu.RefreshIfOpen(); }
            catch (Exception ex) { Plugin.Log.LogError($"[RaceAdmin] Race saved, visual refresh failed: {ex}"); }
            result.Success = true;
            result.Race = race;
            result.Message = "btfix_admin_saved";
            Plugin.Log.LogInfo($"[RaceAdmin] Saved '{race}' for '{player.GetPlayerName()}'.");
            return result;
        }
        static void Audit(ZRpc requester, string name, string race, Result result)
        {
            // Read-only lookups are not audited; only requested changes are logged, whether or not
            // they saved.
            if (race.Length == 0) return;
            Plugin.Log.LogInfo($"[RaceAdmin] requester={requester?.GetSocket().GetHostName() ?? "server console"} " +
                               $"target='{name}' race='{race}' saved={result.Success}.");
        }
        static void ReceiveRequest(ZRpc rpc, ZPackage pkg)
        {
            // Drops anything not on the server or over 4096 bytes. A malformed package throws
            // while reading and is logged, not answered.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg.Size() > 4096) return;
            try { Process(rpc, pkg.ReadString(), pkg.ReadString(), pkg.ReadString()); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RaceAdmin] Invalid request: {ex.Message}"); }
        }
        static void ReceiveRuleRequest(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg.Size() > 4096) return;
            try { ProcessRule(rpc, pkg.ReadString(), pkg.ReadString(), pkg.ReadBool()); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RaceAdmin] Invalid rule request: {ex.Message}"); }
        }
        static void ReceiveAction(ZRpc rpc, ZPackage pkg)
        {
            if (!FromServer(rpc) || pkg.Size() > 4096) return;
            try
            {
                var id = pkg.ReadString(); var character = pkg.ReadString(); var race = pkg.ReadString();
                // Character is copied back from the request because Failure leaves it empty, and
                // the server's ticket check needs it to match even for a failed save.
                var result = ApplyLocal(character, race); result.Character = character;
                rpc.Invoke(ReceiptRpc, new object[] { Pack(id, result) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RaceAdmin] Invalid server action: {ex.Message}"); }
        }
        static void ReceiveReceipt(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg.Size() > 4096) return;
            try
            {
                var id = pkg.ReadString(); var result = Unpack(pkg);
                if (!_pending.TryGetValue(id, out var pending)) return;
                var peer = ZNet.instance.GetPeer(rpc);
                // Accepts only a receipt that comes from the peer now playing that character, on
                // the same connection the action went to, within 15 seconds and only once.
                if (peer == null || peer.m_characterID.ToString() != pending.Character || !pending.Ticket.TryAccept(rpc, result.Character, DateTime.UtcNow)) return;
                // Removing before replying means a duplicate receipt finds no entry and is
                // ignored.
                _pending.Remove(id);
                // The server's recorded name replaces whatever the client sent.
                result.Name = pending.Name;
                // A success reporting a different race than requested is turned into a save
                // failure, so a receipt cannot claim success for some other change.
                if (result.Success && pending.Race.Length != 0 && result.Race != pending.Race) result = Failure("btfix_admin_save_failed");
                Reply(pending.Requester, pending.Request, result);
                Audit(pending.Requester, pending.Name, pending.Race, result);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RaceAdmin] Invalid receipt: {ex.Message}"); }
        }
        static void ReceiveResult(ZRpc rpc, ZPackage pkg)
        {
            if (!FromServer(rpc) || pkg.Size() > 4096) return;
            try { Deliver(pkg.ReadString(), Unpack(pkg)); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[RaceAdmin] Invalid result: {ex.Message}"); }
        }
        static ZPackage Pack(string id, Result result)
        {
            // Field order id, Success, Character, Name, Race, Message; Unpack reads the same order
            // after the caller has read the id.
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write(result.Success); pkg.Write(result.Character); pkg.Write(result.Name); pkg.Write(result.Race); pkg.Write(result.Message); return pkg;
        }
        static Result Unpack(ZPackage pkg) => new Result { Success = pkg.ReadBool(), Character = pkg.ReadString(), Name = pkg.ReadString(), Race = pkg.ReadString(), Message = pkg.ReadString() };
        /// <summary>
        /// A null requester is the local caller and is answered directly. A disconnected remote
        /// requester gets nothing and its own entry expires on that machine.
        /// </summary>
        static void Reply(ZRpc requester, string id, Result result)
        {
            if (requester == null) Deliver(id, result);
            else if (requester.IsConnected()) requester.Invoke(ResultRpc, new object[] { Pack(id, result) });
        }
        /// <summary>
        /// Removing before invoking makes delivery one-shot, so a late result after a timeout, or a
        /// second result for the same id, is dropped.
        /// </summary>
        static void Deliver(string id, Result result)
        {
            if (!_requests.TryGetValue(id, out var request)) return;
            _requests.Remove(id);
            request.Callback(result);
        }
        /// <summary>
        /// Call regularly. Without an enabled ZNet everything is reset. Pending forwards expire on
        /// their ticket or when the target disconnects; local requests expire after their 20
        /// seconds. Both loops walk snapshots because entries are removed inside them.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.enabled) { Reset(); return; }
            var now = DateTime.UtcNow;
            foreach (var pair in _pending.ToArray())
                if (now > pair.Value.Ticket.Expires || !pair.Value.Target.IsConnected()) { _pending.Remove(pair.Key); Reply(pair.Value.Requester, pair.Value.Request, Failure("btfix_admin_timeout")); }
            foreach (var pair in _requests.ToArray()) if (now > pair.Value.Expires) Deliver(pair.Key, Failure("btfix_admin_timeout"));
        }
        /// <summary>
        /// Pending entries are dropped without replies, since their requesters belong to the
        /// session that ended. Local callbacks are copied and the dictionary is cleared before they
        /// run, so each receives one disconnected failure.
        /// </summary>
        static void Reset()
        {
            _pending.Clear();
            var requests = _requests.Values.ToArray(); _requests.Clear();
            foreach (var request in requests) request.Callback(Failure("btfix_admin_disconnected"));
        }
        /// <summary>
        /// After a peer's info is handled and it is ready, all five handlers are registered on that
        /// connection; each handler checks its own role, so registering all on both sides is
        /// harmless.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        static class PeerPatch
        {
            static void Postfix(ZNet __instance, ZRpc rpc)
            {
                var peer = __instance.GetPeer(rpc);
                if (peer == null || !peer.IsReady()) return;
                rpc.Register<ZPackage>(RequestRpc, ReceiveRequest);
                rpc.Register<ZPackage>(ActionRpc, ReceiveAction);
                rpc.Register<ZPackage>(ReceiptRpc, ReceiveReceipt);
                rpc.Register<ZPackage>(ResultRpc, ReceiveResult);
                rpc.Register<ZPackage>(RuleRequestRpc, ReceiveRuleRequest);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        static class SessionPatch { static void Prefix() => Reset(); }
    }

    internal static class RaceAdminCommands
    {
        /// <summary>
        /// Registers the console commands. speciesMenu opens the editor after a read-only lookup,
        /// setSpecies changes a race directly, and the rule commands toggle server settings.
        /// </summary>
        internal static void Init()
        {
            new Terminal.ConsoleCommand("beastTribes.speciesMenu", "[\"Player Name\"|#id] - admin race editor (default: yourself)", args => Run(args, false), false, true);
            new Terminal.ConsoleCommand("beastTribes.setSpecies", "\"Player Name\"|#id species - permanently change an online player's race (admin)", args => Run(args, true), false, true);
            new Terminal.ConsoleCommand("beastTribes.allowSpeciesChange", "[true|false] - allow players to change their own race on this server (admin; default true)", args => RunRule(args, "allowSpeciesChange"), false, true);
            new Terminal.ConsoleCommand("beastTribes.disableSpeciesSkills", "[true|false] - disable all beast perks, including dragon flight, server-wide (admin; default true)", args => RunRule(args, "disableSpeciesSkills"), false, true);
            new Terminal.ConsoleCommand("beastTribes.listSpecies", "List available race codes and names", args =>
            {
                foreach (var code in SpeciesManager.SpeciesCodes) args.Context.AddString($"{code} — {SpeciesManager.GetDisplayName(code)}");
            });
            new Terminal.ConsoleCommand("beastTribes.players", "List online character names and #ids for admin race commands", args =>
            {
                if (!RaceAdmin.CanAdmin) { args.Context.AddString(Loc.T("btfix_admin_denied")); return; }
                foreach (var player in ZNet.instance.GetPlayerList())
                    if (!player.m_characterID.IsNone()) args.Context.AddString("#" + player.m_characterID.ToString() + "  " + Display(player.m_name));
            }, false, true);
        }
        /// <summary>
        /// Swaps angle brackets for look-alike characters so player names are not parsed as
        /// rich-text tags when printed.
        /// </summary>
        internal static string Display(string text) => text.Replace("<", "‹").Replace(">", "›");
        /// <summary>
        /// Failures and rule toggles print their localized key; a saved race is formatted with the
        /// target's name and the race's display name.
        /// </summary>
        internal static string Describe(RaceAdmin.Result result)
        {
            if (!result.Success) return Loc.T(result.Message);
            if (result.Message.StartsWith("btfix_rule_", StringComparison.Ordinal)) return Loc.T(result.Message);
            return Loc.F("btfix_admin_saved", Display(result.Name), SpeciesManager.GetDisplayName(result.Race));
        }
        static void RunRule(Terminal.ConsoleEventArgs args, string rule)
        {
            if (!RaceAdmin.CanAdmin) { args.Context.AddString(Loc.T("btfix_admin_denied")); return; }
            var text = args.ArgsAll.Trim(); bool enabled;
            // No argument counts as true, so "beastTribes.allowSpeciesChange" alone enables it;
            // "0" or "False" disables it, and anything else prints the usage text.
            if (text.Length == 0 || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1") enabled = true;
            else if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) || text == "0") enabled = false;
            else { args.Context.AddString(args.Commmand.Description); return; }
            RaceAdmin.RequestRule(rule, enabled, result =>
            {
                var message = Describe(result);
                // The callback can arrive after the console context is gone, so it is checked
                // before printing; the log receives the message either way.
                if (args.Context != null) args.Context.AddString(message);
                Plugin.Log.LogInfo("[RaceAdmin] " + message);
            });
        }
        /// <summary>
        /// Both commands require admin rights here, even though Request itself would let a
        /// non-admin change their own race when allowed. change=false is the menu lookup (no race
        /// sent), change=true the direct set.
        /// </summary>
        static void Run(Terminal.ConsoleEventArgs args, bool change)
        {
            if (!RaceAdmin.CanAdmin) { args.Context.AddString(Loc.T("btfix_admin_denied")); return; }
            try
            {
                var words = RaceAdminInput.Parse(args.ArgsAll);
                // setSpecies needs exactly two words and speciesMenu at most one: 'setSpecies "Red
                // Fox" wolf' parses to two words and passes.
                if (change ? words.Count != 2 : words.Count > 1) { args.Context.AddString(args.Commmand.Description); return; }
                if (!change && Player.m_localPlayer == null) { args.Context.AddString(Loc.T("btfix_admin_no_ui")); return; }
                var target = words.Count == 0 ? "" : words[0];
                var race = change ? RaceAdminInput.ResolveRace(words[1]) : "";
                // ResolveRace returns empty for an unknown alias, so a bad name is rejected before
                // any network request.
                if (change && race.Length == 0) { args.Context.AddString(Loc.T("btfix_admin_bad_race")); return; }
                args.Context.AddString(Loc.T("btfix_admin_waiting"));
                RaceAdmin.Request(target, race, result =>
                {
                    if (!change && result.Success)
                    {
                        // State is re-checked because the answer may arrive after admin rights or
                        // the local player are gone.
                        if (!RaceAdmin.CanAdmin || Player.m_localPlayer == null) return;
                        SpeciesMenu.Close();
                        AdminSpeciesMenu.Open(result, false);
                        if (Console.instance != null) Console.instance.m_chatWindow.gameObject.SetActive(false);
                    }
                    else
                    {
                        var message = Describe(result);
                        if (args.Context != null) args.Context.AddString(message);
                        Plugin.Log.LogInfo("[RaceAdmin] " + message);
                    }
                });
            }
            catch (FormatException) { args.Context.AddString(Loc.T("btfix_admin_quote_error")); }
            catch (Exception ex) { Plugin.Log.LogError($"[RaceAdmin] Command failed: {ex}"); args.Context.AddString(Loc.T("btfix_admin_disconnected")); }
        }
    }
}
