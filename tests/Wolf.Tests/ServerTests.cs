/*
 * Runs the server four times over the same temp tree and home folder. The runs check manifest
 * publishing with exclusions, the fields served by /info, chunk and peer endpoints, change lines
 * that carry across restarts, serving and applying a launcher update, and what is served once the
 * Mods folder is deleted.
 */
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Wolf.Tests
{
    public class ServerTests
    {
        private static string ConfigXml =
            "<ServerSettings>\n" +
            "\t<property name=\"ServerName\" value=\"Волчья стая\"/>\n" +
            "\t<property name=\"ServerDescription\" value=\"PvE\"/>\n" +
            "\t<property name=\"ServerWebsiteURL\" value=\"https://vk.ru/wolfpack\"/>\n" +
            "\t<property name=\"ServerPort\" value=\"26900\"/>\n" +
            "\t<property name=\"ServerMaxPlayerCount\" value=\"99\"/>\n" +
            "\t<property name=\"GameWorld\" value=\"Navezgane\"/>\n" +
            "\t<property name=\"GameName\" value=\"Wolf\"/>\n" +
            "</ServerSettings>\n";

        /// <summary>
        /// Returns the body with status OK, or null with the HTTP status from the failure. The cast
        /// expects every WebException here to carry an HTTP response.
        /// </summary>
        private static byte[] Get(string url, out HttpStatusCode code)
        {
            try
            {
                using (var c = new WebClient()) { byte[] b = c.DownloadData(url); code = HttpStatusCode.OK; return b; }
            }
            catch (WebException ex) { code = ((HttpWebResponse)ex.Response).StatusCode; return null; }
        }

        [Fact]
        public void PublishesModsAndCountsVersions()
        {
            using (var tmp = new TempDir())
            {
                tmp.File("srv/serverconfig.xml", ConfigXml);
                var config = new ServerConfig();
                config.Load(tmp.Sub("srv/serverconfig.xml"));
                // The ampersand and quotes check that Save escapes the value and that /info
                // returns it unchanged.
                config.Set("ServerDescription", "PvE & \"друзья\"");
                string error;
                Assert.True(config.Save(out error), error);
                tmp.File("srv/Mods/Alpha/ModInfo.xml", "<xml><Version>1.0</Version></xml>");
                string items = tmp.File("srv/Mods/Alpha/Config/items.xml", "<items/>");
                tmp.File("srv/Mods/Beta/b.txt", "бета");
                // secret.txt and Private are removed by exclude.txt, while ServerSide and the
                // anticheat mod are server-only through its config. Only Alpha and Beta files
                // should be published.
                tmp.File("srv/Mods/Beta/secret.txt", "x");
                tmp.File("srv/Mods/ServerSide/s.dll", "server only");
                tmp.File("srv/Mods/Zipp0o's-AntiCheat/AntiCheatConfig.xml",
                    "<config><property name=\"ServerOnlyMods\" value=\"ServerSide, Zipp0o's-AntiCheat\"/></config>");
                tmp.File("srv/Mods/Private/p.txt", "x");
                tmp.File("home/WolfServer/exclude.txt", "# свои исключения\nPrivate\nBeta/secret.txt\n");
                int port = SharedTests.FreePort();

                using (var run = new ServerRun(tmp.Sub("srv"), tmp.Sub("home"), port))
                {
                    // The player count is outside the range and gets a warning, yet /info below
                    // still reports 99.
                    Assert.Contains("ServerMaxPlayerCount: допустимо 1-64", run.Output);
                    HttpStatusCode code;
                    var m = ModManifest.FromJson(System.Text.Encoding.UTF8.GetString(Get(run.Url + "/manifest", out code)));
                    Assert.Equal(new[] { "Alpha", "Beta" }, m.loadOrder);
                    Assert.Equal(new[] { "Alpha/Config/items.xml", "Alpha/ModInfo.xml", "Beta/b.txt" }, m.files.Select(f => f.rel));
                    Assert.Equal("1", m.version);

                    var info = ServerInfo.FromJson(Json.ParseObject(new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(run.Url + "/info")));
                    Assert.Equal("Волчья стая", info.Name);
                    Assert.Equal("PvE & \"друзья\"", info.Note);
                    Assert.Equal("Navezgane", info.World);
                    Assert.Equal(99, info.Slots);
                    Assert.Equal(26900, info.Port);
                    Assert.Equal("https://vk.ru/wolfpack", info.Vk);
                    Assert.Equal(new[] { "+ Alpha 1.0", "+ Beta" }, info.Changes);

                    ChunkRef first = m.Find("Beta/b.txt").chunks[0];
                    // A chunk's body must hash back to the id it was requested by.
                    Assert.Equal(first.sha, ChunkStore.HashOf(Get(run.Url + "/chunk/" + first.sha, out code)));
                    Get(run.Url + "/chunk/" + new string('0', 64), out code);
                    Assert.Equal(HttpStatusCode.NotFound, code);
                    string body;
                    // After announcing port 27000 for this content hash, querying that hash must
                    // return exactly that one peer.
                    Assert.True(Http.TryGet(run.Url + "/announce?port=27000&hash=" + m.ContentHash, 5000, out body));
                    Assert.Equal(27000, Assert.Single(PeerNode.QueryPeers(run.Url, m.ContentHash, 5000)).port);
                    // No launcher file is staged yet, so launcher.json is 404.
                    Get(run.Url + "/launcher.json", out code);
                    Assert.Equal(HttpStatusCode.NotFound, code);
                    Assert.Equal(0, run.Stop());
                }

                // Editing one file between runs must rehash only that file, raise the version to 2
                // and record an update line for Alpha.
                File.AppendAllText(items, "<!-- правка -->");
                string launcher = tmp.Sub("home/WolfServer/launcher/WolfLauncher.exe");
                // Any file will do as the served launcher. Here it is the server executable copied
                // into the home's launcher folder.
                File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WolfServer.exe"), launcher);
                using (var run = new ServerRun(tmp.Sub("srv"), tmp.Sub("home"), port))
                {
                    Assert.Contains("посчитано заново 1", run.Output);
                    var info = ServerInfo.FromJson(Json.ParseObject(new WebClient().DownloadString(run.Url + "/info")));
                    Assert.Equal("2", info.Version);
                    Assert.Equal(new[] { "~ Alpha (файлы обновлены)" }, info.Changes);

                    var update = LauncherUpdate.Fetch(run.Url, 5000);
                    Assert.Equal(new FileInfo(launcher).Length, update.size);
                    Assert.Equal(ChunkStore.HashOfFile(launcher), update.sha);
                    Assert.Equal("1.0.0", update.version);
                    HttpStatusCode code;
                    Assert.Equal(update.sha, ChunkStore.HashOf(Get(update.url, out code)));

                    // The player's copy differs in content. A file of the same size but different
                    // content must also count as older, so the check does not rely on size alone.
                    string mine = tmp.File("player/WolfLauncher.exe", "старый лаунчер");
                    Assert.True(LauncherUpdate.IsNewer(update, mine));
                    Assert.True(LauncherUpdate.IsNewer(update, tmp.File("other/WolfLauncher.exe", new string('x', (int)update.size))));
                    // Download stages the new file beside mine and ApplyStaged swaps it in.
                    // CleanStaging must leave only the executable in the folder.
                    string staged = LauncherUpdate.Download(update, mine, null, 5000);
                    Assert.True(LauncherUpdate.ApplyStaged(mine, staged, null));
                    Assert.Equal(update.sha, ChunkStore.HashOfFile(mine));
                    Assert.False(LauncherUpdate.IsNewer(update, mine));
                    LauncherUpdate.CleanStaging(mine);
                    Assert.Equal(new[] { mine }, Directory.GetFiles(tmp.Sub("player")));
                }

                // A restart without changes must keep version 2 and its change line rather than
                // reset them.
                using (var run = new ServerRun(tmp.Sub("srv"), tmp.Sub("home"), port))
                {
                    var info = ServerInfo.FromJson(Json.ParseObject(new WebClient().DownloadString(run.Url + "/info")));
                    Assert.Equal("2", info.Version);
                    Assert.Equal(new[] { "~ Alpha (файлы обновлены)" }, info.Changes);
                }

                // With Mods deleted, the server warns but keeps serving the last manifest, version
                // 2 with three files.
                Directory.Delete(tmp.Sub("srv/Mods"), true);
                using (var run = new ServerRun(tmp.Sub("srv"), tmp.Sub("home"), port))
                {
                    Assert.Contains("Папка Mods не найдена", run.Output);
                    var m = ModManifest.FromJson(new WebClient().DownloadString(run.Url + "/manifest"));
                    Assert.Equal("2", m.version);
                    Assert.Equal(3, m.files.Count);
                }
            }
        }
    }
}
