/*
 * Drives the plugin through a scripted test game in server-related cases: a live search around the
 * player, writing a world's location list to a file and loading it later, fetching the list from a
 * separate server process over RPC, recording pins on a map table, and leaving one world and
 * entering another. Each test builds a world script, either from Client for world Server1 or from
 * Locations for a local world. It then starts a TestGame with optional config lines, advances time
 * with wait commands and checks the log, the pins or the files. A later game sees an earlier
 * game's files only when that game's directory is passed as the second argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LocationFinder.Tests
{
    /// <summary>J11–J15: live mode, world export and import, the list over RPC, map table sharing, leaving.</summary>
    public class ServerJobTests
    {
        /// <summary>
        /// There are six locations, which matches the count 6 that J12 expects in the export
        /// header. The camp at (3000, 3000) is far outside the 400 m live radius, so a pin there
        /// shows the full list was loaded rather than found by a near search.
        /// </summary>
        private const string Locations = "location Vendor_BlackForest 100 100\nlocation Vendor_BlackForest 1000 0\n"
            + "location Hildir_camp -200 50\nlocation Hildir_camp 0 -900\nlocation BogWitch_Camp 3000 3000\nlocation Crypt2 50 -50\nplayer 0 0\n";

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        /// so the game or the server can bind it.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// This client script for world Server1 with the given uid points at the given loopback
        /// port. It has objects near the player but nothing at (3000, 3000), so that camp can only
        /// come from an export or the server.
        /// </summary>
        private static string Client(int uid, int port) => $"world Server1 {uid}\nclient 127.0.0.1:{port}\n"
            + "proxy Vendor_BlackForest 100 100\nproxy Vendor_BlackForest 1000 0\nlocobj Hildir_camp -200 50\nlocobj Hildir_camp 0 -900\nproxy Crypt2 50 -50\nplayer 0 0\n";

        [Fact]
        public void J11_LiveModePinsTickedLocationsWithinTheRadius()
        {
            string dir;
            using (var g = new TestGame(Client(9001, FreePort())))
            {
                dir = g.Dir;
                // Pressing Quote opens the panel, and its text shows server search mode with a 400
                // m radius.
                Assert.Contains("Server — searching within 400m of you", g.Do("wait 0.5", "key Quote", "screen"));
                g.Do("wait 7");
                // Only (100, 100), about 141 m away, and (-200, 50), about 206 m away, are within
                // 400 m of the player at the origin. The objects at (1000, 0) and (0, -900) are
                // 1000 m and 900 m away.
                Assert.Equal(new[] { "Haldor", "Hildir" }, PanelJobTests.PinLabels(g));
                Assert.Contains("Haldor | 100 | 100", g.Pins);
                Assert.Contains("Hildir | -200 | 50", g.Pins);
            }
            // With the radius set to 0, the far objects at 900 m and 1000 m are pinned too, so
            // here 0 means no distance limit.
            using (var g = new TestGame(Client(9001, FreePort()), null, "[Servers]", "ServerSearchRadius = 0"))
            {
                g.Do("wait 7");
                Assert.Equal(new[] { "Haldor", "Haldor", "Hildir", "Hildir" }, PanelJobTests.PinLabels(g));
            }
        }

        [Fact]
        public void J12_ExportedWorldIsLoadedByAClientOfThatWorld()
        {
            string dir;
            using (var g = new TestGame("world Server1 9001\nlocal\n" + Locations, null, "[Servers]", "ExportWorldLocations = true", "ServerFullMap = true"))
            {
                dir = g.Dir;
                g.Do("wait 1");
                // The header holds a leading tag, the uid 9001, the world name and the count 6.
                Assert.StartsWith("LF1|9001|Server1|6\n", g.ConfigText("TelmeRa.LocationFinder.world-9001.txt"));
            }
            // This client has the same uid and directory, so it loads the export and pins the far
            // camp without a server.
            using (var g = new TestGame(Client(9001, FreePort()), dir))
            {
                g.Do("wait 1");
                Assert.Contains("Loaded 6 locations for world 'Server1' from saved export TelmeRa.LocationFinder.world-9001.txt.", g.Log);
                Assert.Contains("Bog Witch | 3000 | 3000", g.Pins);
            }
            // Uid 9002 does not match the export's 9001, so the file is not used and the client
            // falls back to a near search.
            using (var g = new TestGame(Client(9002, FreePort()), dir))
            {
                g.Do("wait 1");
                Assert.Contains("(server — no full location list; searching near you)", g.Log);
                Assert.Contains("0 pin(s)", g.Pins);
            }
            // A client in live mode that could not ask its server loads the export once it appears.
            using (var g = new TestGame(Client(9001, FreePort()), null, "[Servers]", "ServerFullMap = true"))
            {
                // Before the file exists, only the two pins within the radius show. Copying the
                // export in mid-session brings in the full list within three seconds.
                Assert.Contains("2 pin(s)", g.Do("wait 3", "pins"));
                File.Copy(Path.Combine(dir, "TelmeRa.LocationFinder.world-9001.txt"), Path.Combine(g.Dir, "TelmeRa.LocationFinder.world-9001.txt"));
                Assert.Contains("Bog Witch | 3000 | 3000", g.Do("wait 3", "pins"));
            }
        }

        [Fact]
        public void J13_AClientGetsTheLocationListFromTheServer()
        {
            int port = FreePort();
            string dir = Directory.CreateTempSubdirectory("lfserver").FullName;
            File.WriteAllText(Path.Combine(dir, "server.world"), $"world Server1 9001\nserver {port}\n" + Locations);
            // The build configuration folder is taken from the test output path, so the Start stub
            // is launched from the matching build.
            string cfg = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            string start = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Start/bin", cfg, "net10.0/Start.dll"));
            // The server runs as its own dotnet process in the temporary directory, where
            // server.world is written. The finally block kills it whatever the asserts do.
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{start}\" server.world") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                string serverLog = "";
                // Output lines arrive on another thread, so the appends to serverLog are locked.
                server.OutputDataReceived += (_, e) => { lock (server) serverLog += e.Data + "\n"; };
                server.BeginOutputReadLine();
                // This waits up to 20 s, 200 rounds of 100 ms, for Ready. If it never comes, the
                // test goes on and fails at the asserts.
                for (int i = 0; i < 200 && !serverLog.Contains("Ready."); i++) Thread.Sleep(100);
                using (var g = new TestGame(Client(9001, port), null, "[Servers]", "ServerFullMap = true"))
                {
                    // The loop runs up to 400 rounds of 0.1 s game time plus 20 ms real time. It
                    // stops once the client has logged a receipt and the server has logged the
                    // RPC.
                    for (int i = 0; i < 400 && !(g.Log.Contains("Received") && serverLog.Contains("RPC")); i++) { g.Do("wait 0.1"); Thread.Sleep(20); }
                    Assert.Contains("Received 6 locations from server.", g.Log);
                    Assert.Contains("RPC TelmeRa_LF_RequestLocations from peer", serverLog);
                    Assert.Contains("Bog Witch | 3000 | 3000", g.Pins);
                }
                // Without ServerFullMap the client must not ask the server. The 30 rounds give a
                // reply time to arrive if a request had been made.
                using (var g = new TestGame(Client(9001, port)))
                {
                    for (int i = 0; i < 30; i++) { g.Do("wait 0.2"); Thread.Sleep(20); }
                    Assert.DoesNotContain("Received", g.Log);
                    Assert.Contains("Live mode on", g.Log);
                }
            }
            finally { server.Kill(); }
        }

        [Fact]
        public void J14_MapTableRecordsThePinsOnlyWhenSharing()
        {
            const string world = "world Meadows 55\nlocal\nlocation Hildir_camp 10 10\nmaptable 2 2\nplayer 0 0\n";
            using (var g = new TestGame(world))
                Assert.Contains("Map table recorded 0 pin(s)", g.Do("wait 1", "write") + g.Log);
            using (var g = new TestGame(world, null, "[Sharing]", "ShareToMapTable = true"))
            {
                g.Do("wait 1", "write");
                Assert.Contains("Map table recorded 1 pin(s): Hildir (10, 10)", g.Log);
                Assert.Contains("Hildir | 10 | 10 | - | saved off", g.Pins);
            }
        }

        [Fact]
        public void J15_LeavingShutsDownAndAnotherWorldInitialisesAgain()
        {
            using var g = new TestGame("world Meadows 55\nlocal\nlocation Hildir_camp 10 10\nplayer 0 0\n");
            g.Do("wait 1", "leave");
            // The shutdown line must come directly before the left-world message, with nothing
            // logged after it.
            Assert.EndsWith("[LocationFinder] Shutdown.\nLeft the world.", g.Log);
            // The second world must re-initialise the plugin, so only its own Bog Witch camp is
            // pinned.
            g.Do("load " + TestGame.WorldFile(g.Dir, "world Swamp 66\nlocal\nlocation BogWitch_Camp -50 70\nplayer 5 5\n"), "wait 1");
            Assert.Equal(new[] { "Bog Witch" }, PanelJobTests.PinLabels(g));
            g.Do("quit");
            // Searching only the log after the Swamp world line shows that quitting shut down the
            // second session as well.
            Assert.Contains("Shutdown.", g.Log.Substring(g.Log.LastIndexOf("World 'Swamp'")));
        }
    }
}
