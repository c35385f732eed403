/*
 * Tests the launcher side against a real server process. They cover the settings form from load to
 * save, ModSync's manifest fetch, diff, cleanup, download and repair, chunk transfer from a peer,
 * FetchManifest error texts, game launch arguments, and settings defaults. The Server helper lays
 * out a small server tree with two mods and starts it through ServerRun. Tests that touch
 * XDG_CONFIG_HOME restore it in finally, because it is a process-wide environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Wolf.Tests
{
    public class LauncherTests
    {
        private static ServerRun Server(TempDir tmp)
        {
            // Alpha has a ModInfo.xml version and Beta has none, which yields the "+ Alpha 1.0"
            // and "+ Beta" change lines and the "—" version cell in the form test.
            tmp.File("srv/serverconfig.xml", "<ServerSettings><property name=\"ServerName\" value=\"Стая\"/></ServerSettings>");
            tmp.File("srv/Mods/Alpha/ModInfo.xml", "<xml><Version>1.0</Version></xml>");
            // A 3000-character body lets the repair test overwrite the file later with content of
            // the same length.
            tmp.File("srv/Mods/Alpha/Config/items.xml", "<items>" + new string('a', 3000) + "</items>");
            tmp.File("srv/Mods/Beta/b.txt", "бета");
            return new ServerRun(tmp.Sub("srv"), tmp.Sub("home"), SharedTests.FreePort());
        }

        private static Log NewLog(TempDir tmp)
        {
            return new Log(tmp.Sub("log"), "launcher.log", 100);
        }

        [Fact]
        public void FormChecksAndSyncsThePack()
        {
            using (var tmp = new TempDir())
            using (var run = Server(tmp))
            {
                // Pre-writes the settings that the form loads at startup. Under the redirected
                // config root, the path is WolfLauncher/settings.json.
                tmp.File("config/WolfLauncher/settings.json", Json.Serialize(new Dictionary<string, object> {
                    { "serverUrl", run.Url }, { "gameRoot", tmp.Sub("game") }, { "modsDir", tmp.Sub("game/Mods") },
                    { "acceptedRules", true }, { "peerPort", SharedTests.FreePort() } }));
                string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp.Sub("config"));
                try
                {
                    using (var form = new Wolf.Launcher.LauncherForm())
                    {
                        form.Show();
                        // The form exposes nothing publicly, so the test reads its private fields
                        // through reflection.
                        Func<string, object> field = name => typeof(Wolf.Launcher.LauncherForm)
                            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                        // Calls the private CheckMods(bool, bool) overload with (true, false). The
                        // result arrives asynchronously, so the loop pumps Windows messages for up
                        // to 15 s (300 × 50 ms) until the state label reports that the mods are up
                        // to date.
                        typeof(Wolf.Launcher.LauncherForm).GetMethod("CheckMods", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            null, new[] { typeof(bool), typeof(bool) }, null).Invoke(form, new object[] { true, false });
                        var state = (System.Windows.Forms.Label)field("lblState");
                        for (int i = 0; i < 300 && state.Text != "моды обновлены"; i++)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            Thread.Sleep(50);
                        }
                        Assert.Equal("моды обновлены", state.Text);
                        var list = (System.Windows.Forms.ListView)field("modList");
                        Assert.Equal(Theme.BgInput, list.BackColor);
                        // Each row reads as name, version and status. Beta has no version, so its
                        // cell shows "—".
                        Assert.Equal(new[] { "Alpha 1.0 актуален", "Beta — актуален" },
                            list.Items.Cast<System.Windows.Forms.ListViewItem>().Select(it => it.SubItems[0].Text + " " + it.SubItems[1].Text + " " + it.SubItems[2].Text));
                        Assert.Contains("+ Alpha 1.0", ((System.Windows.Forms.RichTextBox)field("newsView")).Text);
                        Assert.Equal("бета", File.ReadAllText(tmp.Sub("game/Mods/Beta/b.txt")));

                        // The lambda is declared as null first so that it can call itself to walk
                        // the whole control tree.
                        Func<System.Windows.Forms.Control, IEnumerable<System.Windows.Forms.Control>> all = null;
                        all = c => c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(k => new[] { k }.Concat(all(k)));
                        // The game-root box is the only TextBox whose text equals the loaded
                        // gameRoot.
                        var rootBox = all(form).OfType<System.Windows.Forms.TextBox>().Single(b => b.Text == tmp.Sub("game"));
                        rootBox.Text = tmp.Sub("game2");
                        // Raising OnLeave imitates focus leaving the box. The settings file must
                        // then hold the mods folder that GamePaths derives from the new root, not
                        // the old modsDir.
                        typeof(System.Windows.Forms.Control).GetMethod("OnLeave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                            .Invoke(rootBox, new object[] { EventArgs.Empty });
                        Assert.Equal(GamePaths.ClientModsDir(tmp.Sub("game2")), Json.Str(Json.ReadFile(tmp.Sub("config/WolfLauncher/settings.json")), "modsDir", ""));
                        form.Close();
                    }
                }
                finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }
            }
        }

        [Fact]
        public void SyncDownloadsRepairsAndMovesForeignMods()
        {
            using (var tmp = new TempDir())
            using (var run = Server(tmp))
            {
                string mods = tmp.Sub("client/Mods");
                // The client folder holds an unknown mod, an already disabled mod and a .git
                // folder. Only the first should be moved.
                tmp.File("client/Mods/OldMod/x.txt", "old");
                tmp.File("client/Mods/disabled_mods/Older/y.txt", "older");
                tmp.File("client/Mods/.git/HEAD", "ref");
                var store = new ChunkStore(tmp.Sub("chunks"));
                var sync = new ModSync(store, mods, NewLog(tmp)) { BaseUrl = run.Url };
                var steps = new List<string>();
                sync.OnStep += steps.Add;
                string error;
                Assert.True(sync.FetchManifest(out error), error);
                Assert.Equal("Стая", sync.Info.Name);
                Assert.Equal(new[] { "+ Alpha 1.0", "+ Beta" }, sync.Info.Changes);

                List<ManifestFile> changed = sync.Diff(false);
                // Three files: Alpha's two and Beta's one. DownloadSize over them equals the
                // manifest's TotalBytes because nothing is cached yet.
                Assert.Equal(3, changed.Count);
                Assert.Equal(sync.Manifest.TotalBytes, sync.DownloadSize(changed));
                var removed = new List<string>();
                // OldMod is moved under disabled_mods, not deleted, and the callback receives each
                // moved name. The disabled_mods and .git folders must stay where they are.
                Assert.Equal(new[] { "OldMod" }, sync.RemoveObsolete(removed.Add));
                Assert.Equal(new[] { "OldMod" }, removed);
                Assert.True(File.Exists(Path.Combine(mods, "disabled_mods", "OldMod", "x.txt")));
                Assert.True(Directory.Exists(Path.Combine(mods, "disabled_mods", "Older")));
                Assert.True(Directory.Exists(Path.Combine(mods, ".git")));

                long lastDone = 0;
                // OnTransfer reports a running total, so its last value must reach TotalBytes.
                sync.OnTransfer += (done, total, source) => lastDone = done;
                Assert.True(sync.Apply(changed, new List<PeerInfo>(), out error), error);
                Assert.Equal(sync.Manifest.TotalBytes, lastDone);
                Assert.NotEmpty(steps);
                string items = Path.Combine(mods, "Alpha", "Config", "items.xml");
                Assert.Equal(File.ReadAllText(tmp.Sub("srv/Mods/Alpha/Config/items.xml")), File.ReadAllText(items));
                Assert.Equal("бета", File.ReadAllText(Path.Combine(mods, "Beta", "b.txt")));
                // After Apply, even the deep check finds nothing, and the test expects no bytes
                // left to download.
                Assert.Empty(sync.Diff(true));
                Assert.Equal(0, sync.DownloadSize(sync.Manifest.files));

                // The overwrite keeps the same length. Diff(false) therefore misses it while
                // Diff(true) flags the file.
                File.WriteAllText(items, "<items>" + new string('b', 3000) + "</items>");
                Assert.Empty(sync.Diff(false));
                var broken = Assert.Single(sync.Diff(true));
                Assert.Equal("Alpha/Config/items.xml", broken.rel);
                // A null peer list is accepted here, alongside the empty list used above.
                Assert.True(sync.Apply(new List<ManifestFile> { broken }, null, out error), error);
                Assert.Contains("aaa", File.ReadAllText(items));

                var fresh = new ModSync(new ChunkStore(tmp.Sub("chunks2")), tmp.Sub("client2/Mods"), NewLog(tmp)) { BaseUrl = run.Url };
                Assert.True(fresh.FetchManifest(out error), error);
                // Cancelling before Apply must make Apply fail, set Cancelled, and leave no mod
                // folder on disk.
                fresh.Cancel();
                Assert.False(fresh.Apply(fresh.Diff(false), null, out error));
                Assert.True(fresh.Cancelled);
                Assert.False(Directory.Exists(tmp.Sub("client2/Mods/Beta")));
            }
        }

        [Fact]
        public void SecondLauncherTakesChunksFromFirstPeer()
        {
            using (var tmp = new TempDir())
            using (var run = Server(tmp))
            {
                var first = new ModSync(new ChunkStore(tmp.Sub("a/chunks")), tmp.Sub("a/Mods"), NewLog(tmp)) { BaseUrl = run.Url };
                string error;
                Assert.True(first.FetchManifest(out error), error);
                Assert.True(first.Apply(first.Diff(false), null, out error), error);

                // The node serves the first client's chunk store. Its Hash is the manifest's
                // content hash, the same value passed to QueryPeers to find it.
                using (var node = new PeerNode(new ChunkStore(tmp.Sub("a/chunks"))) { DisplayName = "Первый", Hash = first.Manifest.ContentHash })
                {
                    Assert.True(node.Start(SharedTests.FreePort()));
                    Assert.True(node.AnnounceOnce(run.Url));
                    List<PeerInfo> peers = PeerNode.QueryPeers(run.Url, first.Manifest.ContentHash, 5000);

                    // The second client gets the manifest directly and has no BaseUrl, so every
                    // chunk must come from the peer list. Sources are labelled with the peer's
                    // DisplayName and IP.
                    var second = new ModSync(new ChunkStore(tmp.Sub("b/chunks")), tmp.Sub("b/Mods"), NewLog(tmp)) { Manifest = first.Manifest };
                    var sources = new List<string>();
                    second.OnProgress += (done, total, source) => { lock (sources) sources.Add(source); };
                    Assert.True(second.Apply(second.Diff(false), peers, out error), error);
                    Assert.All(sources, s => Assert.StartsWith("Первый (127.0.0.1)", s));
                    // One progress event is expected per file, three in all.
                    Assert.Equal(3, sources.Count);
                    Assert.Equal("бета", File.ReadAllText(tmp.Sub("b/Mods/Beta/b.txt")));
                }

                var lonely = new ModSync(new ChunkStore(tmp.Sub("c/chunks")), tmp.Sub("c/Mods"), NewLog(tmp)) { Manifest = first.Manifest };
                // With no peers and no BaseUrl, Apply has no source. The error must contain "3",
                // which matches the size of the diff here.
                Assert.False(lonely.Apply(lonely.Diff(false), new List<PeerInfo>(), out error));
                Assert.Contains("3", error);
            }
        }

        [Fact]
        public void FetchManifestExplainsWhatWentWrong()
        {
            using (var tmp = new TempDir())
            {
                var sync = new ModSync(new ChunkStore(tmp.Sub("chunks")), tmp.Sub("Mods"), NewLog(tmp));
                string error;
                // Nothing listens on a fresh free port, so the fetch fails at the connection and
                // must still give a non-empty error.
                sync.BaseUrl = "http://127.0.0.1:" + SharedTests.FreePort();
                Assert.False(sync.FetchManifest(out error));
                Assert.False(string.IsNullOrEmpty(error));

                var http = new MiniHttp();
                // An HTML page on /info must be reported as a JSON problem.
                http.Map("/info", ctx => ctx.Html("<html>роутер</html>"));
                int port = SharedTests.FreePort();
                http.Bind(port);
                try
                {
                    sync.BaseUrl = "http://127.0.0.1:" + port;
                    Assert.False(sync.FetchManifest(out error));
                    Assert.Contains("JSON", error);

                    // A valid /info paired with a manifest that lacks files must produce an error
                    // that names /manifest.
                    http.Map("/info", ctx => ctx.Ok(new ServerInfo().ToJson()));
                    http.Map("/manifest", ctx => ctx.Ok(new Dictionary<string, object> { { "ok", true } }));
                    Assert.False(sync.FetchManifest(out error));
                    Assert.Contains("/manifest", error);
                }
                finally { http.Stop(); }
            }
        }

        [Fact]
        public void PlayStartsChosenExecutableWithAutoConnect()
        {
            using (var tmp = new TempDir())
            {
                // Only the stub game executables are copied. Calling LaunchGame on a folder
                // without them is the failure case at the end.
                string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/game"));
                string game = tmp.Sub("game");
                Directory.CreateDirectory(game);
                foreach (string exe in Directory.GetFiles(stubs, "*.exe"))
                {
                    string to = Path.Combine(game, Path.GetFileName(exe));
                    File.Copy(exe, to);
                }
                string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp.Sub("config"));
                try
                {
                    // The launch log expected below pairs the URL's host with the port passed
                    // here, not with the URL's own 8775.
                    ModSync.WriteAutoConnect("http://play.example.org:8775", 26901);
                    // UseEac picks the EAC executable, SkipNews adds the news flag, and ExtraArgs
                    // are expected trimmed to "-dev".
                    var settings = new LauncherSettings { UseEac = true, SkipNews = true, ExtraArgs = " -dev " };
                    string error;
                    Assert.True(ModSync.LaunchGame(game, settings, out error), error);
                    settings.UseEac = false;
                    settings.SkipIntro = true;
                    settings.ExtraArgs = "";
                    Assert.True(ModSync.LaunchGame(game, settings, out error), error);

                    string log = Path.Combine(game, "launches.txt");
                    // Launches run on their own, so this polls up to 10 s for two logged lines.
                    // The lines are sorted with EAC first because they may finish in either order.
                    for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);
                    Assert.Equal(new[] {
                        "7DaysToDie_EAC.exe -skipnewsscreen=true -dev | autoconnect: play.example.org:26901",
                        "7DaysToDie.exe -skipintro -skipnewsscreen=true | autoconnect: play.example.org:26901" },
                        File.ReadAllLines(log).OrderByDescending(l => l.Contains("EAC")));

                    // A folder without the game must fail with an error naming the expected
                    // executable.
                    Assert.False(ModSync.LaunchGame(tmp.Sub("nothing"), settings, out error));
                    Assert.Contains("7DaysToDie.exe", error);
                }
                finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }
            }
        }

        [Fact]
        public void SettingsFallBackToDefaultsAndKeepChoices()
        {
            using (var tmp = new TempDir())
            {
                string file = tmp.Sub("settings.json");
                // A missing file and a truncated file both load as defaults rather than throwing.
                Assert.Equal(30, LauncherSettings.Load(file).CheckIntervalMin);
                File.WriteAllText(file, "{\"serverUrl\": ");
                Assert.Equal("", LauncherSettings.Load(file).ServerUrl);

                // A round trip must keep the values that were set and leave untouched flags at
                // their defaults.
                new LauncherSettings { ServerUrl = "http://x:8775", UseEac = true, PeerPort = 9000, LastHash = "ab12" }.Save(file);
                var s = LauncherSettings.Load(file);
                Assert.Equal("http://x:8775", s.ServerUrl);
                Assert.True(s.UseEac);
                Assert.False(s.SkipIntro);
                Assert.Equal(9000, s.PeerPort);
                Assert.Equal("ab12", s.LastHash);
            }
        }
    }
}
