/*
 * Integration tests that run the server host against stub programs copied from a shared stubs
 * folder. They cover log tailing, player join and leave tracking, failed notifications, scheduled
 * messages, backups and restarts, automatic restart after a crash, a wrong telnet password, and a
 * SteamCMD install. The helpers copy the stub server into a temp folder and build schedule entries
 * that fall due within seconds, so a single test run sees each scheduled action fire.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Wolf.Tests
{
    public class DedicatedTests
    {
        private static string Stubs(string name)
        {
            // Climbs five levels from the test output directory to reach the stubs folder, so this
            // depends on the build output layout.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs", name));
        }

        private static void CopyServer(string to)
        {
            string from = Stubs("server");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The +1 drops the directory separator that follows the source root.
                string rel = f.Substring(from.Length + 1);
                // Leftover logs and players.txt are skipped so every copy starts clean. The main
                // test writes players.txt itself to control who is online.
                if (rel.StartsWith("output_log") || rel == "players.txt") continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
                File.Copy(f, Path.Combine(to, rel));
            }
        }

        /// <summary>
        /// Builds a one-minute task whose last run is back-dated so it falls due secondsLeft from
        /// now. For example, secondsLeft 10 sets LastRunAt to now minus 50 s, so with a 60 s period
        /// it fires about 10 s later. The time is UTC in an invariant format.
        /// </summary>
        private static Dictionary<string, object> Every(ScheduleKind kind, int secondsLeft, string text)
        {
            var t = new ScheduleTask { Kind = kind, EveryMinutes = 1, Text = text };
            t.LastRunAt = DateTime.UtcNow.AddSeconds(secondsLeft - 60).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return t.ToJson();
        }

        private static int Count(string text, string what)
        {
            // Escaping makes the search literal, so text with regex metacharacters is counted
            // as-is.
            return Regex.Matches(text, Regex.Escape(what)).Count;
        }

        [Fact]
        public void LooksAfterTheDedicatedServer()
        {
            using (var tmp = new TempDir())
            {
                string srv = tmp.Sub("srv");
                CopyServer(srv);
                // The log file is written as a full line plus a partial one, then completed later.
                // Exactly two lines must arrive, with CR stripped, so a partial line is only
                // emitted after its newline is written.
                using (var tail = new ServerController())
                {
                    var lines = new List<string>();
                    tail.OnLogLine += l => { lock (lines) lines.Add(l); };
                    string file = tmp.File("tail/output_log_dedi__1.txt", "первая\r\nвтор");
                    tail.WatchLog(file);
                    Thread.Sleep(1500);
                    File.AppendAllText(file, "ая\r\n");
                    Thread.Sleep(1500);
                    lock (lines) Assert.Equal(new[] { "первая", "вторая" }, lines);
                }
                string players = tmp.File("srv/players.txt", "Wolf\n");
                // The fake token makes the send fail, and the test waits for the logged failure
                // instead of a delivery.
                tmp.File("home/WolfServer/notify.json", "{\"telegramToken\": \"1:fake\", \"telegramChat\": \"1\"}");
                // This stored session spans five minutes from joined to seen. That is where the
                // 300 seconds asserted below comes from.
                tmp.File("home/WolfServer/players.json", "{\"players\": 1, \"sessions\": [{\"key\": \"Old\", \"name\": \"Old\", " +
                    "\"joined\": \"2026-01-01 10:00:00\", \"seen\": \"2026-01-01 10:05:00\", \"active\": true}]}");
                // The message and backup fall due about 10 s after start and the restart about 30
                // s after start, so they fire in that order.
                Json.WriteFile(tmp.Sub("home/WolfServer/schedule.json"), new Dictionary<string, object> { { "tasks", new List<object> {
                    Every(ScheduleKind.Message, 10, "Волки, привет"), Every(ScheduleKind.Backup, 10, ""), Every(ScheduleKind.Restart, 30, "") } } }, true);

                using (var run = new ServerRun(srv, tmp.Sub("home"), SharedTests.FreePort()))
                {
                    Assert.True(run.WaitFor("зашёл игрок Wolf", 30), run.Output);
                    Assert.True(run.WaitFor("уведомление не отправлено: telegram: ", 30), run.Output);
                    Assert.Contains("INF Started Telnet", run.Output);
                    Assert.DoesNotContain("Shader", run.Output);
                    var stored = Json.ReadFile(tmp.Sub("home/WolfServer/players.json"));
                    Assert.Equal(300, Json.Long(stored, "seconds", 0));
                    var session = Json.Arr(stored, "sessions").Cast<Dictionary<string, object>>().First();
                    Assert.Equal("Wolf", Json.Str(session, "name", ""));
                    Assert.True(Json.Bool(session, "active", false));

                    // Emptying players.txt is what the test expects to produce the leave message.
                    File.WriteAllText(players, "");
                    Assert.True(run.WaitFor("вышел игрок Wolf", 45), run.Output);

                    Assert.True(run.WaitFor("бэкап: ", 30), run.Output);
                    string stubLog = string.Join("\n", Directory.GetFiles(srv, "output_log_dedi__*.txt").Select(File.ReadAllText));
                    Assert.Contains("'Server': Волки, привет", stubLog);
                    var backups = new BackupManager(tmp.Sub("home/WolfServer/backups"));
                    var zip = Assert.Single(backups.List("Navezgane"));
                    string error;
                    Assert.True(backups.Restore(zip, tmp.Sub("restored"), out error), error);
                    Assert.Equal(File.ReadAllText(Path.Combine(srv, "UserData/Saves/Navezgane/WolfTest/Region/r.0.0.7rg")),
                        File.ReadAllText(tmp.Sub("restored/Navezgane/WolfTest/Region/r.0.0.7rg")));
                    // Holding main.ttw open with FileShare.None makes that file unreadable. The
                    // backup taken meanwhile must still succeed and simply leave that entry out.
                    using (new FileStream(Path.Combine(srv, "UserData/Saves/Navezgane/WolfTest/main.ttw"), FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var arc = ZipFile.OpenRead(backups.BackupWorld(Path.Combine(srv, "UserData/Saves"), "Navezgane", "", null)))
                        Assert.Null(arc.GetEntry("WolfTest/main.ttw"));

                    // Polls for up to 60 s (600 × 100 ms) for the second start that the scheduled
                    // restart produces.
                    for (int i = 0; i < 600 && Count(run.Output, "сервер запущен, PID") < 2; i++) Thread.Sleep(100);
                    Assert.Contains("World saved", run.Output);
                    Assert.Equal(2, Count(run.Output, "сервер запущен, PID"));

                    // The last logged PID belongs to the current game process. Killing it imitates
                    // a crash, which must trigger an automatic restart and a third start.
                    string pid = Regex.Matches(run.Output, @"сервер запущен, PID (\d+)").Cast<Match>().Last().Groups[1].Value;
                    Process.GetProcessById(int.Parse(pid)).Kill();
                    for (int i = 0; i < 300 && Count(run.Output, "сервер запущен, PID") < 3; i++) Thread.Sleep(100);
                    Assert.Contains("автоперезапуск", run.Output);
                    Assert.Equal(3, Count(run.Output, "сервер запущен, PID"));

                    // Stop must exit with 0, and the stub's log must show the game was shut down
                    // over telnet.
                    Assert.Equal(0, run.Stop());
                    Assert.Contains("Shutdown game from telnet", string.Join("\n", Directory.GetFiles(srv, "output_log_dedi__*.txt").Select(File.ReadAllText)));
                }
            }
        }

        [Fact]
        public void WrongTelnetPasswordIsLogged()
        {
            using (var tmp = new TempDir())
            {
                string srv = tmp.Sub("srv");
                CopyServer(srv);
                // Makes a second config in which only the password differs from the copied
                // serverconfig.xml.
                string other = tmp.File("other.xml", File.ReadAllText(Path.Combine(srv, "serverconfig.xml")).Replace("wolfpass", "other"));
                // A stub started first from that config is already running when the server tries
                // its telnet login, and the test expects "invalid password" in the server output.
                using (var stub = Process.Start(new ProcessStartInfo(Path.Combine(srv, "7DaysToDieServer.exe"), "-configfile=" + other) { UseShellExecute = false }))
                {
                    try
                    {
                        // Gives the stub a moment to start before the server comes up.
                        Thread.Sleep(1000);
                        using (var run = new ServerRun(srv, tmp.Sub("home"), SharedTests.FreePort()))
                        {
                            Assert.True(run.WaitFor("telnet: нет связи", 30), run.Output);
                            Assert.Contains("invalid password", run.Output);
                            Assert.Equal(0, run.Stop());
                        }
                    }
                    finally { stub.Kill(); }
                }
            }
        }

        [Fact]
        public void SteamCmdInstallsIntoGivenFolder()
        {
            using (var tmp = new TempDir())
            {
                string steamcmd = tmp.Sub("steamcmd/steamcmd.sh");
                Directory.CreateDirectory(tmp.Sub("steamcmd"));
                File.Copy(Stubs("steamcmd/steamcmd.sh"), steamcmd);
                var proc = new Proc();
                var lines = new List<string>();
                var exited = new ManualResetEvent(false);
                proc.OnOutput += l => { lock (lines) lines.Add(l); };
                proc.OnExit += code => exited.Set();

                // Update reports whether the process started. The install's end is awaited
                // separately through OnExit, for up to 10 s.
                Assert.True(SteamCmd.Update(proc, steamcmd, 294420, tmp.Sub("7 Days Server"), true, null));
                Assert.True(exited.WaitOne(10000));
                Assert.True(File.Exists(tmp.Sub("7 Days Server/steamapps/appmanifest_294420.acf")));
                // A short pause lets the remaining output lines arrive after exit before the list
                // is checked.
                Thread.Sleep(200);
                lock (lines) Assert.Contains("Success! App '294420' fully installed.", lines);
                // A steamcmd script path that does not exist must make Update return false.
                Assert.False(SteamCmd.Update(proc, tmp.Sub("missing/steamcmd.sh"), 294420, tmp.Sub("x"), false, null));
            }
        }
    }
}
