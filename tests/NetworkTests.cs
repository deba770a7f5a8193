/*
 * Runs multiplayer scenarios with separate example processes. GameProcess starts one with its own
 * save folder, sends console commands to its standard input and waits for lines in its combined
 * output. NetworkTests starts a server and clients on a free local port and checks what each side
 * prints and saves. Admin rights are granted by appending a name to the running server's admin
 * list file. One test makes the test process itself the server: it runs in-game frames through
 * Pump while waiting on the client and drives the admin race menu through its buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    /// <summary>One example process with its own save folder: lines go to its standard input, its output is awaited.</summary>
    internal sealed class GameProcess : IDisposable
    {
        internal static Action Pump;   // runs the in-process game while waiting, when the test itself is the server
        /// <summary>
        /// Each instance gets its own temporary folder, which Dispose deletes.
        /// </summary>
        internal readonly string Save = Path.Combine(Path.GetTempPath(), "bt-net-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;
        /// <summary>
        /// _lines collects standard output and error in arrival order. _next is the index after the
        /// last matched line, so each Expect searches only newer output.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private int _next;
        private bool _disposed;

        private GameProcess(string args, string admins)
        {
            Directory.CreateDirectory(Save);
            // An admin list given at construction is written before the process starts, one name
            // per line.
            if (admins != null) File.WriteAllText(AdminList, admins + "\n");
            string dll = Path.Combine(AppContext.BaseDirectory, "BeastTribes.Example.dll");
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --save \"{Save}\" {args}")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Both streams share one handler, and each new line wakes any Expect waiting on the
            // list.
            DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.OutputDataReceived += keep;
            _process.ErrorDataReceived += keep;
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string AdminList => Path.Combine(Save, "adminlist.txt");

        /// <summary>
        /// Binding port 0 on loopback lets the system choose a free port, which is released at once
        /// so the game can take it.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static GameProcess Server(string name, int port, string admins = null)
        {
            var server = new GameProcess($"--name {name} --server --port {port}", admins);
            // Returns once the server reports that its own character has entered the world.
            server.Expect($"'{name}' entered the world.");
            return server;
        }

        internal static GameProcess Client(string name, int port, GameProcess server)
        {
            var client = new GameProcess($"--name {name} --connect 127.0.0.1:{port} --id {name.ToLowerInvariant()}", null);
            // With a server given, waits for its join message, which includes the lower-cased name
            // used as the client's id. The client must also print the server's admin status line.
            server?.Expect($"'{name}' ({name.ToLowerInvariant()}) joined.");
            client.Expect("The server says this player is");
            return client;
        }

        internal void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>Waits for a line containing text, after the last line awaited, and returns it.</summary>
        internal string Expect(string text)
        {
            // The 15-second deadline covers all the waiting within one call.
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            lock (_lines)
            {
                while (true)
                {
                    // Searching from _next means a line matched once cannot satisfy a later Expect
                    // for the same text.
                    int i = _lines.FindIndex(_next, l => l.Contains(text));
                    if (i >= 0)
                    {
                        _next = i + 1;
                        return _lines[i];
                    }
                    if (DateTime.UtcNow > until)
                        throw new Xunit.Sdk.XunitException($"No line with \"{text}\". Last lines:\n" + string.Join("\n", _lines.Skip(_lines.Count - 20)));
                    // The lock is released around Pump so the output handlers can add lines while
                    // the in-process game runs. It is taken back even if Pump throws.
                    Monitor.Exit(_lines);
                    try { Pump?.Invoke(); }
                    finally { Monitor.Enter(_lines); }
                    // Waits at most 20 ms for a new line, then searches again and pumps once more.
                    Monitor.Wait(_lines, 20);
                }
            }
        }

        internal void Freeze() => Process.Start("kill", "-STOP " + _process.Id).WaitForExit();   // connected, but silent

        internal void Exit()   // end of input: logs out, saves, exits
        {
            _process.StandardInput.Close();
            // Waits at most ten seconds; if the process is still running, Dispose kills it later.
            _process.WaitForExit(10000);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, and an IO error while deleting the folder is ignored.
            if (_disposed) return;
            _disposed = true;
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            try { Directory.Delete(Save, true); } catch (IOException) { }
        }
    }

    public class NetworkTests
    {
        private const string Denied = "Permission denied.";

        [Fact]
        public void ListSpeciesWorksOnAClient()
        {
            int port = GameProcess.FreePort();
            using var alice = GameProcess.Server("Alice", port);
            using var bob = GameProcess.Client("Bob", port, alice);
            bob.Send("beastTribes.listSpecies");
            // Each species is listed on its own line as code, dash and display name.
            bob.Expect("BTfox01 — Fox");
            bob.Expect("BTwolf01 — Wolf");
            bob.Expect("BTnone — Viking");
        }

        [Fact]
        public void PlayersListsEveryoneForAdminsOnly()
        {
            int port = GameProcess.FreePort();
            using var alice = GameProcess.Server("Alice", port);
            using var bob = GameProcess.Client("Bob", port, alice);
            alice.Send("beastTribes.players");
            // Expect only moves forward, so the server's own line must come before the client's
            // line in the list.
            string aliceLine = alice.Expect("  Alice"), bobLine = alice.Expect("  Bob");
            // A player line is '#', two numbers joined by a colon, two spaces, then the name.
            Assert.Matches(@"^#\d+:\d+  Alice$", aliceLine);
            bob.Send("beastTribes.players");
            bob.Expect(Denied);

            // The running server picks up the appended name and tells the client, which then
            // receives the same lines.
            File.AppendAllText(alice.AdminList, "bob\n");
            bob.Expect("The server says this player is an admin.");
            bob.Send("beastTribes.players");
            bob.Expect(aliceLine);
            bob.Expect(bobLine);
        }

        [Fact]
        public void SetSpeciesOnTheServerSavesOnTheTargetsClient()
        {
            int port = GameProcess.FreePort();
            using var alice = GameProcess.Server("Alice", port);
            using var bob = GameProcess.Client("Bob", port, alice);
            // A quoted name works as well as a bare one. The target client activates the variant
            // and saves it into its own .fch file, then the server reports the change and shows
            // the new body as well.
            alice.Send("beastTribes.setSpecies \"Bob\" wolf");
            alice.Expect("Waiting for the server...");
            bob.Expect("activating variant 'BTwolf01_");
            bob.Expect("[RaceAdmin] Saved 'BTwolf01' for 'Bob'.");
            Assert.Contains("BTwolf01", File.ReadAllText(Directory.GetFiles(bob.Save, "*.fch").Single()));
            alice.Expect("Saved: Bob's race is now Wolf.");
            alice.Expect("activating variant 'BTwolf01_");   // Bob's body, on the server

            alice.Send("beastTribes.setSpecies Bob lynx");
            bob.Expect("[RaceAdmin] Saved 'BTlynx01' for 'Bob'.");
            alice.Expect("Saved: Bob's race is now Lynx.");
            // Targeting the server's own player saves on the server, and the client sees the new
            // body.
            alice.Send("beastTribes.setSpecies Alice fox");
            alice.Expect("[RaceAdmin] Saved 'BTfox01' for 'Alice'.");
            alice.Expect("Saved: Alice's race is now Fox.");
            bob.Expect("activating variant 'BTfox01_");      // Alice's body, on the client
        }

        [Fact]
        public void SetSpeciesFromAClientNeedsTheAdminList()
        {
            int port = GameProcess.FreePort();
            using var alice = GameProcess.Server("Alice", port);
            using var bob = GameProcess.Client("Bob", port, alice);
            bob.Send("beastTribes.setSpecies Alice wolf");
            bob.Expect(Denied);

            File.AppendAllText(alice.AdminList, "bob\n");
            bob.Expect("The server says this player is an admin.");
            bob.Send("beastTribes.setSpecies Alice wolf");
            alice.Expect("[RaceAdmin] Saved 'BTwolf01' for 'Alice'.");
            // The server log names the requester, the target, the race and whether the save
            // succeeded.
            alice.Expect("requester=bob target='Alice' race='BTwolf01' saved=True.");
            bob.Expect("Saved: Alice's race is now Wolf.");
            // 'dragon' is taken as written and saved under that name.
            bob.Send("beastTribes.setSpecies Bob dragon");
            bob.Expect("[RaceAdmin] Saved 'dragon' for 'Bob'.");
            bob.Expect("Saved: Bob's race is now Dragon.");
        }

        [Fact]
        public void RulesChangeTheServerConfigForAdminsOnly()
        {
            int port = GameProcess.FreePort();
            using var alice = GameProcess.Server("Alice", port);
            // Rules are written to the server's main config file in its save folder.
            string config = Path.Combine(alice.Save, "VelvaVel.BeastTribesReimagined.cfg");
            alice.Send("beastTribes.allowSpeciesChange true");
            alice.Expect("Players may now change their own race.");
            Assert.Contains("AllowSpeciesChange = true", File.ReadAllText(config));
            using var bob = GameProcess.Client("Bob", port, alice);
            bob.Expect("From the server: ServerRules.AllowSpeciesChange = true");   // the server's rules reach a client
            bob.Send("beastTribes.disableSpeciesSkills true");
            bob.Expect(Denied);

            File.AppendAllText(alice.AdminList, "bob\n");
            bob.Expect("The server says this player is an admin.");
            bob.Send("beastTribes.disableSpeciesSkills true");
            // A client admin's rule change comes back from the server as the new config value
            // before the confirmation text.
            bob.Expect("From the server: Perks.Admin.AdminDisablePerks = true");
            bob.Expect("Race perks, including dragon flight, are now disabled for everyone.");
            alice.Expect("requester=bob rule=disableSpeciesSkills enabled=True.");
            Assert.Contains("AdminDisablePerks = true", File.ReadAllText(config));
        }

        [Fact]
        public void SpeciesMenuEditsARemotePlayersRace()
        {
            int port = GameProcess.FreePort();
            // The test process becomes the server on the chosen port and enters the world itself.
            // Pump then runs its frames while the client is awaited.
            ZNet.SetServer(port);
            GameHost.Enter("NetAnn");
            GameProcess.Pump = () => GameHost.Frames(1);
            GameProcess bob = null;
            try
            {
                // No server process is passed, because the test itself is the server.
                bob = GameProcess.Client("NetBob", port, null);
                Until(() => Resources.FindObjectsOfTypeAll<Player>().Any(p => p.GetPlayerName() == "NetBob"));
                Console.instance.TryRunCommand("beastTribes.speciesMenu \"NetBob\"");
                Until(() => AdminSpeciesMenu.IsOpen);
                GameObject editor = GUIManager.CustomGUIFront.transform.Find("BT_AdminRaceMenu").gameObject;
                // Texts joins every Text, inactive ones included, so the assertions see the whole
                // panel. Press finds a button by its label.
                string Texts() => string.Join("\n", editor.GetComponentsInChildren<Text>(true).Select(t => t.text));
                Button Press(string label)
                {
                    Button button = editor.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == label);
                    button.Press();
                    return button;
                }
                ZDOID bobId = ZNet.instance.GetPlayerList().First(p => p.m_name == "NetBob").m_characterID;
                Assert.Contains("Player: NetBob\n#" + bobId, Texts());
                Assert.Contains("Viking", Texts());
                Assert.Contains(RaceBonuses.Description("BTnone"), Texts());

                // Two steps forward and one back is one step on from Viking, which shows Fox.
                Press(">"); Press(">"); Press("<");
                Assert.Contains("\nFox\n", Texts());
                Assert.Contains(RaceBonuses.Description("BTfox01"), Texts());
                Button apply = Press("Apply");
                bob.Expect("[RaceAdmin] Saved 'BTfox01' for 'NetBob'.");
                Until(() => Texts().Contains("Saved: NetBob's race is now Fox."));
                // Apply turns off once the change is saved, and turns on again when another race
                // is picked.
                Assert.False(apply.interactable);
                Player remote = Resources.FindObjectsOfTypeAll<Player>().First(p => p.GetPlayerName() == "NetBob");
                Until(() => remote.GetComponent<SpeciesController>().BodyItem?.name == "BTfox01_skin");

                Press(">");
                Assert.True(apply.interactable);
                bob.Exit();
                // When the client exits, Apply turns off and the panel reports that the player is
                // not online.
                Until(() => !apply.interactable);
                Assert.Contains("That player is not online.", Texts());
                Press("Close");
                Assert.False(AdminSpeciesMenu.IsOpen);

                Console.instance.TryRunCommand("beastTribes.speciesMenu");
                Until(() => AdminSpeciesMenu.IsOpen);
                // Opened without a name, the menu closes when Escape is held for two frames.
                Input.SetKey(KeyCode.Escape, true);
                GameHost.Frames(2);
                Input.SetKey(KeyCode.Escape, false);
                Assert.False(AdminSpeciesMenu.IsOpen);
            }
            finally
            {
                // Pump is cleared first so later tests' Expect calls do not run frames here, and
                // the port is reset to zero at the end.
                GameProcess.Pump = null;
                bob?.Dispose();
                AdminSpeciesMenu.Close();
                GameHost.Leave();
                ZNet.SetServer(0);
            }
        }

        /// <summary>
        /// Polls up to 500 times, one frame and 10 ms of sleep each, then asserts the condition
        /// once more so that a timeout fails the test.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                GameHost.Frames(1);
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        [Fact]
        public void BadCommandsSayWhatIsWrong()
        {
            int port = GameProcess.FreePort();
            // Here the client is an admin from the start, through the list given to the server.
            using var alice = GameProcess.Server("Alice", port, "bob");
            using var bob = GameProcess.Client("Bob", port, alice);
            bob.Send("beastTribes.setSpecies Bob cat");
            bob.Expect("Unknown race.");
            bob.Send("beastTribes.setSpecies Nobody wolf");
            bob.Expect("Waiting for the server...");
            bob.Expect("That player is not online.");
            // An opening quote without a closing one is rejected.
            bob.Send("beastTribes.setSpecies \"Bob wolf");
            bob.Expect("Unclosed quote.");
            bob.Send("beastTribes.setSpecies Bob");
            // A missing species argument prints the usage text; too many arguments or a
            // non-boolean value do the same for their commands.
            bob.Expect("\"Player Name\"|#id species - permanently change");
            bob.Send("beastTribes.speciesMenu Bob Alice");
            bob.Expect("[\"Player Name\"|#id] - admin race editor");
            bob.Send("beastTribes.allowSpeciesChange maybe");
            bob.Expect("[true|false] - allow players");
        }

        [Fact]
        public void RequestsEndWhenTheTargetOrTheServerLeaves()
        {
            int port = GameProcess.FreePort();
            // Only the third process is an admin, so it sends the requests while the target is
            // frozen.
            using var alice = GameProcess.Server("Alice", port, "carol");
            using var bob = GameProcess.Client("Bob", port, alice);
            using var carol = GameProcess.Client("Carol", port, alice);
            bob.Freeze();
            carol.Send("beastTribes.setSpecies Bob wolf");
            carol.Expect("Waiting for the server...");
            Thread.Sleep(1000);   // the server has sent the action to Bob, who does not answer
            // Killing the frozen target makes the server drop it, and the pending request ends
            // with a timeout message for the requester.
            bob.Dispose();
            alice.Expect("'Bob' (bob) left.");
            carol.Expect("The request timed out: no reply came back.");

            // Freezing and then killing the server ends the next request with a lost-connection
            // message followed by a failure message.
            alice.Freeze();
            carol.Send("beastTribes.setSpecies Alice wolf");
            carol.Expect("Waiting for the server...");
            alice.Dispose();
            carol.Expect("Lost the connection to the server.");
            carol.Expect("The request failed: no connection to the server.");
        }
    }
}
