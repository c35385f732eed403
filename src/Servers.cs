/*
 * Starts, stops and watches one dedicated-server process and streams its log as lines. A Proc
 * instance runs the process this controller launches, while DetectExternal and RunningLogPath
 * inspect other processes of that name; a found ExternalPid blocks Start. A background thread
 * reads the current log from a stored byte offset, raises OnLogLine for each complete line, and
 * moves to the running server's -logfile or a newer log when one appears. currentLog, logPosition
 * and wantRunning are shared by caller threads, the tail thread and the exit handler, and are
 * changed under gate. Root must be set before starting or searching for logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Wolf {
    /// <summary>
    /// Process + log lifecycle for 7DaysToDieServer.
    /// </summary>
    public sealed class ServerController : IDisposable {
        private readonly Proc proc = new Proc();
        private readonly object gate = new object();

        /// <summary>
        /// Byte offset in currentLog just past the last complete line already emitted.
        /// </summary>
        private long logPosition;
        private string currentLog;
        private Thread tailer;
        /// <summary>
        /// Cleared by Stop, Dispose and HandleExit to end the tail loop after its current pass.
        /// </summary>
        private volatile bool tailRunning;

        /// <summary>
        /// Whether an exit should lead to a restart; cleared before every deliberate stop so
        /// HandleExit can tell a crash from a requested stop.
        /// </summary>
        private volatile bool wantRunning;
        private DateTime lastStartUtc = DateTime.MinValue;
        /// <summary>
        /// Consecutive exits that came sooner than MinUptimeBeforeRestart after a start; a longer
        /// run resets it.
        /// </summary>
        private int restarts;
        /// <summary>
        /// Counts start attempts, including ones where the launch failed.
        /// </summary>
        private int sessions;

        public bool AutoRestart = true;
        /// <summary>
        /// Seconds of uptime below which an exit counts as a quick crash.
        /// </summary>
        public int MinUptimeBeforeRestart = 60;

        // cache for RunningLogPath so repeated calls inside one tick don't re-WMI
        private DateTime liveLogProbeUtc = DateTime.MinValue;
        private string liveLogPath;

        public string Root { get; set; }

        public event Action<string> OnLogLine;
        public event Action<bool> OnStateChanged;
        public event Action<string> OnEvent;
        public event Action<string> OnLogChanged;

        public ServerController() {
            // Process output and log-file lines both reach OnLogLine through the same Emit filter.
            proc.OnOutput += line => Emit(line);
            proc.OnExit += code => HandleExit(code);
        }

        public string ExePath {
            get {
                if (string.IsNullOrEmpty(Root)) return null;
                return Path.Combine(Root, "7DaysToDieServer.exe");
            }
        }

        public bool Running {
            get {
                if (proc.Running) return true;
                // attached to a server the manager did not start
                return ExternalPid != 0;
            }
        }
        /// <summary>
        /// Falls back to ExternalPid, so 0 means no known server.
        /// </summary>
        public int Pid { get { return proc.Running ? proc.Pid : ExternalPid; } }
        public int Restarts { get { return restarts; } }
        public int Sessions { get { return sessions; } }
        public string CurrentLog { get { return currentLog; } }

        /// <summary>PID of a server that was already running when the manager attached, 0 otherwise.</summary>
        public int ExternalPid { get; private set; }

        public bool OwnsProcess { get { return proc.Running; } }

        /// <summary>
        /// Looks for a 7DaysToDieServer.exe already running (started outside the manager).
        /// Returns true when the state changed. Only one server can bind its ports, so a
        /// second Start was guaranteed to fail; the manager now notices what is there.
        /// </summary>
        public bool DetectExternal() {
            // The first matching process that is not the owned one and runs from Root is taken; if
            // Root is unset or its folder cannot be read, it is accepted without the folder check.
            int found = 0;
            try {
                foreach (Process p in Process.GetProcessesByName("7DaysToDieServer")) {
                    try {
                        if (p.Id == proc.Pid) continue;
                        string dir = null;
                        try { dir = Path.GetDirectoryName(p.MainModule.FileName); } catch { }
                        if (!string.IsNullOrEmpty(Root) && !string.IsNullOrEmpty(dir)) {
                            string processDir = Path.GetFullPath(dir).TrimEnd('\\');
                            string target = Path.GetFullPath(Root).TrimEnd('\\');
                            if (!string.Equals(processDir, target, StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                        }
                        found = p.Id;
                        break;
                    } finally {
                        p.Dispose();
                    }
                }
            } catch { }

            // Listeners are notified only on a change, including the return to 0 after the
            // external server has gone.
            if (found == ExternalPid) return false;
            ExternalPid = found;
            if (found != 0 && OnEvent != null) OnEvent("сервер уже запущен извне, PID " + found);
            if (OnStateChanged != null) OnStateChanged(Running);
            return true;
        }

        public bool Start(string configPath, bool withTerminal) {
            string exe = ExePath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
                if (OnEvent != null) OnEvent("не найден 7DaysToDieServer.exe в " + Root);
                return false;
            }

            // second instance cannot bind the ports — refuse instead of failing silently
            if (ExternalPid != 0) {
                if (OnEvent != null) OnEvent("сервер уже работает (PID " + ExternalPid + "), второй экземпляр не нужен");
                return false;
            }

            // log produced by the *previous* session must be left behind
            string logDefault = NewestLog();
            lock (gate) {
                currentLog = logDefault;
                // start tailing from the end, so old ERR lines do not show as new
                logPosition = (logDefault != null && File.Exists(logDefault)) ? new FileInfo(logDefault).Length : 0L;
            }

            var args = new StringBuilder();
            if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath)) {
                // The config is passed as an absolute quoted path; a missing file means no
                // argument at all.
                args.Append("-configfile=\"").Append(Path.GetFullPath(configPath)).Append('"');
            }

            // Set before launching so an exit reported during or right after launch is treated as
            // a crash and may be restarted.
            lock (gate) wantRunning = true;

            sessions++;
            // HandleExit measures uptime from here to decide whether the exit was quick.
            lastStartUtc = DateTime.UtcNow;

            bool ok = proc.Start(exe, args.ToString(), Root, true, false);
            if (!ok) {
                lock (gate) { wantRunning = false; }
                if (OnEvent != null) OnEvent("не удалось запустить сервер");
                return false;
            }

            if (OnStateChanged != null) OnStateChanged(true);
            StartTailing();
            if (OnEvent != null) OnEvent("сервер запущен, PID " + proc.Pid);
            return true;
        }

        public void Stop() {
            // Cleared first so the exit that proc.Stop causes is not treated as a crash.
            lock (gate) { wantRunning = false; }
            tailRunning = false;
            proc.Stop();
            if (ExternalPid != 0) {
                if (OnEvent != null) OnEvent("процесс запущен извне (PID " + ExternalPid + ") — остановите его через telnet shutdown");
            } else {
                if (OnEvent != null) OnEvent("сервер остановлен");
            }
            if (OnStateChanged != null) OnStateChanged(false);
        }

        /// <summary>
        /// Sends saveworld, waits 1.5 seconds, then sends shutdown 5 and clears wantRunning so the
        /// coming exit is not restarted. If telnet is missing, disconnected or Send throws, Stop is
        /// used instead.
        /// </summary>
        public void GracefulStop(Telnet telnet) {
            try {
                if (telnet != null && telnet.Connected) {
                    telnet.Send("saveworld");
                    Thread.Sleep(1500);
                    telnet.Send("shutdown 5");
                    lock (gate) { wantRunning = false; }
                    return;
                }
            } catch { }
            Stop();
        }

        /// <summary>
        /// Stops the owned process without raising any events.
        /// </summary>
        public void Dispose() {
            tailRunning = false;
            lock (gate) wantRunning = false;
            proc.Stop();
        }

        private void HandleExit(int code) {
            tailRunning = false;
            bool restart;
            // A snapshot under the lock; only the re-check after the wait below reads the flag
            // again.
            lock (gate) { restart = wantRunning && AutoRestart; }

            if (OnEvent != null) OnEvent("процесс сервера завершился, код " + code);
            if (OnStateChanged != null) OnStateChanged(false);
            if (!restart) return;

            // Example: with the default 60, a process that exits 20 seconds after starting is a
            // quick exit; the fifth such exit in a row clears wantRunning and no restart follows.
            double uptime = (DateTime.UtcNow - lastStartUtc).TotalSeconds;
            if (uptime < MinUptimeBeforeRestart) {
                restarts++;
                if (restarts >= 5) {
                    if (OnEvent != null) OnEvent("5 быстрых падений подряд — автоперезапуск отключён, проверьте лог");
                    lock (gate) wantRunning = false;
                    return;
                }
            } else {
                restarts = 0;
            }

            if (OnEvent != null) OnEvent("автоперезапуск через 8 секунд");
            // The wait blocks the thread that delivered the exit, and wantRunning is read again
            // afterwards so a Stop during these 8 seconds cancels the restart.
            Thread.Sleep(8000);
            if (!wantRunning) return;
            // Start runs its usual checks again, so an external server found meanwhile makes it
            // refuse.
            Start(GamePaths.ServerConfig(Root), false);
        }

        /// <summary>
        /// Path of the file the *running* server is filling, taken from the -logfile
        /// argument of its command line. The result is cached for 10 seconds.
        /// </summary>
        public string RunningLogPath() {
            if (string.IsNullOrEmpty(Root)) return null;
            // A null result is cached as well, so a failed lookup is not repeated for 10 seconds.
            if ((DateTime.UtcNow - liveLogProbeUtc).TotalSeconds < 10)
                return liveLogPath;
            liveLogProbeUtc = DateTime.UtcNow;
            liveLogPath = null;

            string exe = Path.Combine(Root, "7DaysToDieServer.exe");
            try {
                using (var s = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process "
                    + "WHERE Name='7DaysToDieServer.exe'")) {
                    foreach (ManagementObject mo in s.Get()) {
                        using (mo) {
                            string execPath = mo["ExecutablePath"] as string;
                            string cmd = mo["CommandLine"] as string;
                            if (string.IsNullOrEmpty(cmd)) continue;
                            // A process whose executable path is known and differs from Root's exe
                            // is skipped; the first remaining one with an existing -logfile wins,
                            // whether or not this controller launched it.
                            if (!string.IsNullOrEmpty(execPath) && !SamePath(execPath, exe)) continue;
                            string file = LogFileArgument(cmd);
                            if (string.IsNullOrEmpty(file) || !File.Exists(file)) continue;
                            liveLogPath = file;
                            return liveLogPath;
                        }
                    }
                }
            } catch { }
            return null;
        }

        private static string LogFileArgument(string cmdLine) {
            // Example: -logfile "logs\a b.txt" -quit gives logs\a b.txt from the quoted group, and
            // -logfile out.txt gives out.txt; a relative result is checked by File.Exists against
            // the current directory.
            var m = Regex.Match(cmdLine, @"-logfile\s+(?:""(?<q>[^""]+)""|(?<u>\S+))", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string v = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["u"].Value;
            v = (v ?? "").Trim().Trim('"');
            return v.Length == 0 ? null : v;
        }

        private static bool SamePath(string a, string b) {
            try {
                // Both paths are made absolute and lose a trailing backslash before a
                // case-insensitive compare; a path that cannot be resolved compares as different.
                string fa = Path.GetFullPath(a).TrimEnd('\\');
                string fb = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        public string NewestLog() {
            if (string.IsNullOrEmpty(Root)) return null;

            // The live -logfile path wins; otherwise the file with the latest last-write time
            // among the matches is chosen.
            string live = RunningLogPath();
            if (!string.IsNullOrEmpty(live)) return live;

            List<string> files = new List<string>();
            // The patterns overlap, so a file can be listed twice; that is harmless because only
            // the newest is kept.
            foreach (string pattern in new string[] { "output_log_dedi__*.txt", "output_log*.txt" }) {
                files.AddRange(GamePaths.SafeFiles(Root, pattern, SearchOption.TopDirectoryOnly));
            }
            files.AddRange(GamePaths.SafeFiles(Path.Combine(Root, "logs"), "output_log*.txt", SearchOption.TopDirectoryOnly));

            string best = null;
            DateTime bestT = DateTime.MinValue;
            foreach (string f in files) {
                try {
                    DateTime t = File.GetLastWriteTimeUtc(f);
                    if (t > bestT) { bestT = t; best = f; }
                } catch { }
            }
            if (best == null) {
                // Reached only when no pattern matched any readable file.
                string fallback = Path.Combine(Root, "output_log_dedi.txt");
                if (File.Exists(fallback)) best = fallback;
            }
            return best;
        }

        public void FollowNewestLog(bool fromEnd) {
            string newest = NewestLog();
            if (newest == null) return;
            lock (gate) {
                currentLog = newest;
                // fromEnd true skips existing content; false replays the whole file.
                logPosition = fromEnd ? new FileInfo(newest).Length : 0L;
            }
            StartTailing();
        }

        /// <summary>
        /// Follows the running server's -logfile; falls back to the newest log file in Root.
        /// </summary>
        private void FollowNewestIfChanged() {
            string curFile;
            // The current file is copied under the lock, and the comparisons below use that copy.
            lock (gate) curFile = currentLog;

            // the running server's log path wins over the file with the newest mtime
            string live = RunningLogPath();
            if (!string.IsNullOrEmpty(live)) {
                if (string.Equals(live, curFile, StringComparison.OrdinalIgnoreCase)) return;
                SwitchTo(live);
                return;
            }

            string newest = NewestLog();
            if (newest == null) return;
            if (string.Equals(newest, curFile, StringComparison.OrdinalIgnoreCase)) return;

            // Without a live path, another file replaces the current one only if written more
            // recently; if timestamps cannot be read, the current file is kept.
            if (curFile != null && File.Exists(curFile)) {
                try {
                    if (File.GetLastWriteTimeUtc(newest) <= File.GetLastWriteTimeUtc(curFile)) return;
                } catch {
                    return;
                }
            }
            SwitchTo(newest);
        }

        private void SwitchTo(string file) {
            lock (gate) {
                currentLog = file;
                logPosition = 0L;
            }
            Action<string> cb = OnLogChanged;
            // Listener exceptions are caught so they cannot end the tail thread that calls this.
            if (cb != null) { try { cb(file); } catch { } }
        }

        public void WatchLog(string file) {
            lock (gate) {
                currentLog = file;
                // Starts from offset 0, unlike Start, which begins at the end of the old log.
                logPosition = 0L;
            }
            StartTailing();
        }

        private void StartTailing() {
            // A running thread keeps a second one from starting.
            if (tailRunning) return;
            tailRunning = true;
            // The new thread replaces any older one: the loop condition makes an old thread still
            // sleeping from an earlier session exit on its next check.
            tailer = new Thread(TailLoop);
            tailer.IsBackground = true;
            tailer.Name = "LogTail";
            tailer.Start();
        }

        /// <summary>
        /// Each tail pass sleeps at least 500 ms, so six passes come to about 3 seconds.
        /// </summary>
        private int sweepTicks;

        private void TailLoop() {
            while (tailRunning && tailer == Thread.CurrentThread) {
                // re-check which log is live every ~3s, not per-chunk (WMI cost)
                if (++sweepTicks >= 6) {
                    sweepTicks = 0;
                    FollowNewestIfChanged();
                }

                string file;
                long pos;
                lock (gate) { file = currentLog; pos = logPosition; }
                if (string.IsNullOrEmpty(file)) {
                    // With no file yet, the newest log is looked up about once a second.
                    string nf = NewestLog();
                    lock (gate) { currentLog = nf; }
                    Thread.Sleep(1000);
                    continue;
                }
                try {
                    if (!File.Exists(file)) { Thread.Sleep(1500); continue; }
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        // A file shorter than the saved offset was truncated or replaced, so
                        // reading restarts at 0.
                        if (fs.Length < pos) pos = 0L;
                        fs.Seek(pos, SeekOrigin.Begin);
                        var ln = new MemoryStream();
                        int b;
                        while ((b = fs.ReadByte()) >= 0) {
                            if (b != '\n') { ln.WriteByte((byte)b); continue; }
                            // The offset moves only past complete lines; a trailing line without
                            // '\n' is discarded and read again next pass. Example: "abc\nde" read
                            // from 0 emits abc and leaves pos at 4.
                            pos += ln.Length + 1;
                            // Decoding whole lines means a multi-byte UTF-8 character is never
                            // split.
                            Emit(Encoding.UTF8.GetString(ln.ToArray()));
                            ln.SetLength(0);
                        }
                    }
                    // The offset is stored only if no switch happened meanwhile; otherwise it
                    // would overwrite SwitchTo's reset to 0.
                    lock (gate) if (currentLog == file) logPosition = pos;
                } catch (IOException) {
                } catch (Exception) {
                }
                // Read errors are swallowed and the pass is retried after this pause.
                Thread.Sleep(500);
            }
        }

        private void Emit(string line) {
            // Empty lines are dropped, and trailing whitespace, including '\r' from CRLF, is
            // removed before listeners see the line.
            if (string.IsNullOrEmpty(line)) return;
            Action<string> cb = OnLogLine;
            if (cb != null) cb(line.TrimEnd());
        }

        /// <summary>
        /// Order matters: noise patterns are checked first, so a line with both Shader and
        /// Exception is Noise, and Exception outranks Error, which outranks Warning.
        /// </summary>
        public static LogLevel LevelOf(string line) {
            if (string.IsNullOrEmpty(line)) return LogLevel.Info;
            if (line.IndexOf("Shader", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Noise;
            if (line.IndexOf("GfxDevice", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Noise;
            if (line.IndexOf("d3d11", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Noise;
            if (line.IndexOf("UnityException", StringComparison.OrdinalIgnoreCase) >= 0
                && line.IndexOf("Texture", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Noise;
            if (Starts(line, "EXC") || line.IndexOf(" Exception", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Exception;
            // " Error" needs a leading space, so "Disk Error" matches but "NetworkError" does not.
            if (Starts(line, "ERR") || line.IndexOf(" Error", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Error;
            // Warning matches anywhere, with no space required.
            if (Starts(line, "WRN") || line.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0) return LogLevel.Warning;
            return LogLevel.Info;
        }

        private static bool Starts(string line, string tag) {
            // Leading spaces, '[' and '-' are skipped before an ordinal prefix compare: "[ERR] x"
            // skips one character and matches ERR, "-- WRN" skips three and matches WRN.
            int i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '[' || line[i] == '-')) i++;
            return i + tag.Length <= line.Length && string.CompareOrdinal(line, i, tag, 0, tag.Length) == 0;
        }
    }
}
