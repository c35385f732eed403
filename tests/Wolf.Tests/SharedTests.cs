/*
 * Unit tests that run shared parts of the program against real temporary files, a loopback HTTP
 * listener and the current user's registry. They cover the scheduler file round trip, building a
 * mod manifest and saving it as JSON, the lenient JSON accessors, the tracker's announce and peer
 * query, Steam folder and account detection, and pack history. Most tests wrap their work in a
 * TempDir using block, so their files are removed afterwards. The Steam test also writes the
 * SteamPath registry value and puts the earlier value back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace Wolf.Tests
{
    public class SharedTests
    {
        /// <summary>
        /// Binds a listener to port 0 so the OS picks an unused loopback port, reads that port and
        /// releases it; another process could still take the port before the caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void SchedulerKeepsTasksInItsFile()
        {
            using (var tmp = new TempDir())
            {
                string file = tmp.Sub("cfg/schedule.json");
                // A scheduler pointed at a file that does not exist yet starts with no tasks.
                Assert.Empty(new Scheduler(file).Tasks);

                var s = new Scheduler(file);
                // The text mixes non-ASCII letters, quotes, a newline and a backslash, so the
                // round trip checks escaping in the saved JSON.
                s.Add(new ScheduleTask { Kind = ScheduleKind.Message, EveryMinutes = 90, Text = "рестарт \"скоро\"\n\\ ok", WarnMinutes = 0, Enabled = false });
                s.Add(new ScheduleTask { Kind = ScheduleKind.Backup, Hour = 23, Minute = 5 });

                // A newline followed by two spaces in the saved file shows the scheduler writes
                // indented JSON.
                Assert.Contains("\n  ", File.ReadAllText(file));
                var back = new Scheduler(file).Tasks;
                Assert.Equal(2, back.Count);
                Assert.Equal(ScheduleKind.Message, back[0].Kind);
                Assert.Equal("рестарт \"скоро\"\n\\ ok", back[0].Text);
                Assert.Equal(90, back[0].EveryMinutes);
                Assert.False(back[0].Enabled);
                // Describe pads the minute to two digits, so Minute = 5 appears as 05.
                Assert.Equal("23:05  бэкап сохранений", back[1].Describe());

                // Truncated JSON must not make the constructor throw; the scheduler falls back to
                // an empty task list.
                File.WriteAllText(file, "{\"tasks\": [ {\"kind\": 1,");
                Assert.Empty(new Scheduler(file).Tasks);
                // An empty task object loads with default values, and the default Kind is Restart.
                File.WriteAllText(file, "{\"tasks\": [ {} ]}");
                Assert.Equal(ScheduleKind.Restart, new Scheduler(file).Tasks[0].Kind);
            }
        }

        [Fact]
        public void ManifestSurvivesJsonAndFile()
        {
            using (var tmp = new TempDir())
            {
                tmp.File("Mods/B-Mod/ModInfo.xml", "<xml><Name value=\"B-Mod\" /><Version value=\"2.1\" /></xml>");
                // ChunkSize + 10 bytes makes the file span two chunks, one full chunk and a
                // 10-byte tail, as checked further down.
                File.WriteAllBytes(tmp.Sub("Mods/B-Mod/big.bin"), Enumerable.Range(0, ChunkStore.ChunkSize + 10).Select(i => (byte)i).ToArray());
                tmp.File("Mods/A mod/Config/items.xml", "<items/>");
                var store = new ChunkStore(tmp.Sub("chunks"));
                string error;
                var m = ModManifest.Build(tmp.Sub("Mods"), store, "Волки", "3", "заметка", new ModFilters(), null, null, null, out error);
                Assert.Null(error);

                Json.WriteFile(tmp.Sub("m.json"), m.ToJson(), true);
                var back = ModManifest.FromObject(Json.ReadFile(tmp.Sub("m.json")));

                Assert.Equal(new[] { "A mod", "B-Mod" }, back.loadOrder);
                Assert.Equal("2.1", back.modVersions["B-Mod"]);
                Assert.Equal("Волки", back.serverName);
                // Times are compared in the "s" format, so they only have to match to the whole
                // second after the JSON round trip.
                Assert.Equal(m.builtUtc.ToString("s"), back.builtUtc.ToString("s"));
                Assert.Equal(m.ContentHash, back.ContentHash);
                // Manifest paths are relative to the Mods folder and use forward slashes.
                var big = back.Find("B-Mod/big.bin");
                Assert.Equal(ChunkStore.ChunkSize + 10L, big.size);
                Assert.Equal(new long[] { ChunkStore.ChunkSize, 10 }, big.chunks.Select(c => c.size));
                // Building the manifest also put every chunk of the big file into the store.
                Assert.True(store.HasAll(big.chunks));
            }
        }

        [Fact]
        public void JsonReadsWhatOthersSendAndRefusesBrokenText()
        {
            // A full chunk encoded as base64 checks that a long string value survives
            // serialization and parsing.
            string chunk = Convert.ToBase64String(new byte[ChunkStore.ChunkSize]);
            var d = Json.ParseObject(Json.Serialize(new Dictionary<string, object> {
                { "d", chunk }, { "big", 5000000000L }, { "f", 1.5 }, { "n", null }, { "u", "\u0001é" },
                { "a", new List<object> { 1, "x", new Dictionary<string, object>() } } }));
            Assert.Equal(chunk, Json.Str(d, "d", ""));
            Assert.Equal(5000000000L, Json.Long(d, "big", 0));
            // 5000000000 is outside the int range, so Int returns the fallback -1 instead of a
            // truncated value.
            Assert.Equal(-1, Json.Int(d, "big", -1));
            // The fractional value 1.5 reads as 1 through Int.
            Assert.Equal(1, Json.Int(d, "f", 0));
            // A JSON null counts as missing and yields the default.
            Assert.Equal("def", Json.Str(d, "n", "def"));
            Assert.Equal("\u0001é", Json.Str(d, "u", ""));
            Assert.Equal(3, Json.Arr(d, "a").Count);
            Assert.Empty(Json.Arr(d, "missing"));
            // Obj on a null dictionary returns an empty one rather than throwing.
            Assert.Empty(Json.Obj(null, "x"));

            // String values, such as those from a query string, are converted: "27000" becomes
            // 27000 and "1" becomes true, while the unparseable "x1" yields the defaults.
            var q = new Dictionary<string, object> { { "port", "27000" }, { "server", "1" }, { "bad", "x1" } };
            Assert.Equal(27000, Json.Int(q, "port", 0));
            Assert.True(Json.Bool(q, "server", false));
            Assert.Equal(7, Json.Int(q, "bad", 7));
            Assert.True(Json.Bool(q, "bad", true));

            // Valid JSON that is not an object gives null. Malformed text throws FormatException:
            // an unfinished value, a missing colon, trailing text, an unquoted key and an
            // unterminated string.
            Assert.Null(Json.ParseObject("[1,2]"));
            foreach (string broken in new[] { "{\"a\":", "{\"a\" 1}", "{\"a\":1} x", "{a:1}", "\"abc" })
                Assert.Throws<FormatException>(() => Json.ParseObject(broken));
        }

        [Fact]
        public void TrackerTakesPeersFromAnnounceQuery()
        {
            // The tracker's routes are mapped onto a local MiniHttp server on a free port, and
            // finally stops the server even when an assert fails.
            var http = new MiniHttp();
            new Tracker().Map(http);
            int port = FreePort();
            http.Bind(port);
            try
            {
                string url = "http://127.0.0.1:" + port;
                string body;
                // This announce is the peer the query should find: the name is URL-encoded UTF-8
                // that must decode to the value asserted below, and bytes is outside the int
                // range.
                Assert.True(Http.TryGet(url + "/announce?port=27000&steamid=7656&name=%D0%92%D0%BE%D0%BB%D0%BA&hash=abcd1234&server=1&bytes=5000000000", 5000, out body));
                // This announce has a different hash, so a query by hash filters it out, while a
                // query with a null hash returns it too.
                Assert.True(Http.TryGet(url + "/announce?port=27001&hash=other", 5000, out body));

                var peers = PeerNode.QueryPeers(url, "abcd1234", 5000);
                var p = Assert.Single(peers);
                // The query carried no address, so the peer's ip comes from the connection.
                Assert.Equal("127.0.0.1", p.ip);
                Assert.Equal(27000, p.port);
                Assert.Equal("Волк", p.name);
                Assert.True(p.isServer);
                Assert.Equal(5000000000L, p.bytes);
                Assert.Equal(2, PeerNode.QueryPeers(url, null, 5000).Count);
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void SteamFolderGivesGameAndAccount()
        {
            using (var tmp = new TempDir())
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                object saved = key.GetValue("SteamPath");
                try
                {
                    string steam = tmp.Sub("Steam");
                    string lib = tmp.Sub("Library 2");
                    // libraryfolders.vdf lists two libraries; the game exists only in the second,
                    // whose path contains a space.
                    tmp.File("Steam/steamapps/libraryfolders.vdf",
                        "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
                    key.SetValue("SteamPath", steam);
                    // Until the game executable exists, no client root is found.
                    Assert.Null(GamePaths.ClientRoot(null));

                    string game = tmp.File("Library 2/steamapps/common/7 Days To Die/7DaysToDie.exe", "");
                    Assert.Equal(Path.GetDirectoryName(game), GamePaths.ClientRoot(null));
                    Assert.Equal(Path.Combine(Path.GetDirectoryName(game), "Mods"), GamePaths.ClientModsDir(GamePaths.ClientRoot(null)));

                    // Without loginusers.vdf, DetectSteamId returns an empty string.
                    Assert.Equal("", ModSync.DetectSteamId());
                    // The first account has the newer Timestamp and the second has MostRecent "1";
                    // detection picks the second, so MostRecent takes priority over Timestamp.
                    tmp.File("Steam/config/loginusers.vdf", "\"users\"\n{\n\t\"76561198000000001\"\n\t{\n\t\t\"AccountName\"\t\t\"old\"\n\t\t\"MostRecent\"\t\t\"0\"\n\t\t\"Timestamp\"\t\t\"1700000000\"\n\t}\n" +
                        "\t\"76561198000000002\"\n\t{\n\t\t\"AccountName\"\t\t\"wolf\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"Timestamp\"\t\t\"1600000000\"\n\t}\n}\n");
                    Assert.Equal("76561198000000002", ModSync.DetectSteamId());
                }
                finally
                {
                    // Passing false means the delete does not throw if the value is already gone.
                    if (saved == null) key.DeleteValue("SteamPath", false);
                    else key.SetValue("SteamPath", saved);
                }
            }
        }

        [Fact]
        public void HistoryStartsEmptyAndKeepsVersions()
        {
            using (var tmp = new TempDir())
            {
                string file = tmp.Sub("history.json");
                // Loading a file that does not exist yields an empty history.
                var h = PackHistory.Load(file);
                Assert.Empty(h.Entries);
                var m = new ModManifest { version = "4" };
                // 1536 bytes is 1.5 KB at 1024 bytes per KB, which is what Describe is expected to
                // print.
                m.files.Add(new ManifestFile { rel = "A/a.txt", size = 1536, hash = "ab" });
                h.Add(m, new List<string> { "+ A" });
                h.Save(file);

                var e = Assert.Single(PackHistory.Load(file).Entries);
                Assert.Equal("4", e.version);
                Assert.Equal(new[] { "+ A" }, e.changes);
                Assert.Contains("1.5 КБ", e.Describe());
            }
        }
    }
}
