/*
 * Wraps external process control, a line-based telnet console client and text parsers for a game
 * server's console output. Proc tracks one child process at a time and can forward its output
 * lines through OnOutput and its exit code through OnExit. SteamCmd writes an update script beside
 * the steamcmd executable and launches it through a Proc that the caller supplies. Telnet holds
 * one TCP connection behind a lock. It sends a command, then reads until the stream goes quiet or
 * the wait runs out, and returns the cleaned lines. Its static parsers turn that reply text into
 * GamePlayer and BannedPlayer records and skip timestamped log lines mixed into the reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Wolf
{
    /// <summary>
    /// Owns at most one child process at a time; gate guards the process field so the property
    /// getters and Stop can run alongside Start without seeing a half-set reference.
    /// </summary>
    public sealed class Proc
    {
        private readonly object gate = new object();
        private Process process;
        /// <summary>
        /// Raised from the asynchronous read callbacks, not the caller's thread, once per non-null
        /// line; stdout and stderr lines are interleaved with no mark of which stream each came
        /// from.
        /// </summary>
        public event Action<string> OnOutput;
        /// <summary>
        /// Raised from the Exited handler with the child's exit code, or -1 when it cannot be read.
        /// </summary>
        public event Action<int> OnExit;

        public bool Running
        {
            get
            {
                lock (gate)
                {
                    if (process == null) return false;
                    // HasExited throws when the Process object is disposed or has no started
                    // process, and that case is reported as not running.
                    try { return !process.HasExited; }
                    catch { return false; }
                }
            }
        }

        public int Pid { get { lock (gate) { try { return process == null ? 0 : process.Id; } catch { return 0; } } } }

        /// <summary>
        /// -1 stands for no process, still running, or unreadable, so a real exit code of -1 cannot
        /// be told apart from these.
        /// </summary>
        public int ExitCode { get { lock (gate) { try { return process == null ? -1 : (process.HasExited ? process.ExitCode : -1); } catch { return -1; } } } }

        public bool Start(string exe, string args, string workDir, bool hidden, bool attachOutput)
        {
            // Any earlier child is killed first, so one Proc never tracks two children.
            Stop();
            var start = new ProcessStartInfo(exe, args ?? "");
            if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) start.WorkingDirectory = workDir;
            // Redirection requires UseShellExecute to be off, and CreateNoWindow only takes effect
            // in that mode.
            start.UseShellExecute = false;
            start.CreateNoWindow = hidden;
            if (attachOutput)
            {
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                // Only stdout is decoded as UTF-8; stderr keeps the default encoding.
                start.StandardOutputEncoding = Encoding.UTF8;
            }
            var p = new Process();
            p.StartInfo = start;
            if (attachOutput)
            {
                p.OutputDataReceived += (s, e) => Emit(e.Data);
                p.ErrorDataReceived += (s, e) => Emit(e.Data);
            }
            // Without EnableRaisingEvents the Exited event is never raised.
            p.EnableRaisingEvents = true;
            p.Exited += (s, e) =>
            {
                // Copying the handler to a local means an unsubscribe between the null check and
                // the call cannot cause a null reference.
                var cb = OnExit;
                int code = -1;
                try { code = p.ExitCode; } catch { }
                if (cb != null) cb(code);
            };
            // A missing executable or an access error returns false, and the field stays null from
            // the earlier Stop.
            try { p.Start(); }
            catch (Exception) { return false; }

            // The field is set only after a successful start, so Running and Pid never see an
            // unstarted Process.
            lock (gate) { process = p; }
            if (attachOutput)
            {
                // Reading can begin only after Start on redirected streams. If it fails, the error
                // is ignored and the process runs with no output forwarded.
                try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); }
                catch { }
            }
            return true;
        }

        private void Emit(string line)
        {
            // Null Data marks the end of that pipe and is dropped.
            if (line == null) return;
            var cb = OnOutput;
            if (cb != null) cb(line);
        }

        public void Stop()
        {
            Process p;
            // The field is swapped out under the lock and the slow kill runs outside it, so the
            // getters are not blocked for up to four seconds.
            lock (gate) { p = process; process = null; }
            if (p == null) return;
            try { if (!p.HasExited) KillTree(p); }
            catch { }
            try { p.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs taskkill with /T to end the whole child tree, then waits up to 4000 ms for the
        /// direct child and kills only that process if it is still alive. If taskkill cannot be
        /// launched, the catch also kills just the direct process.
        /// </summary>
        private static void KillTree(Process p)
        {
            try
            {
                var tk = new ProcessStartInfo("taskkill.exe", "/F /T /PID " + p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                tk.UseShellExecute = false;
                tk.CreateNoWindow = true;
                using (Process.Start(tk))
                    if (!p.WaitForExit(4000)) p.Kill();
            }
            catch
            {
                try { p.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Runs a command to completion and returns its combined stdout and stderr text. code is
        /// set to the exit code, or left at -1 on timeout or launch failure. If launching throws,
        /// the exception message becomes the returned text.
        /// </summary>
        public static string Run(string exe, string args, string workDir, int timeoutMs, out int code)
        {
            var sb = new StringBuilder();
            code = -1;
            try
            {
                var start = new ProcessStartInfo(exe, args ?? "");
                if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) start.WorkingDirectory = workDir;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.StandardOutputEncoding = Encoding.UTF8;
                using (var p = Process.Start(start))
                {
                    // The two streams append from separate callback threads, so the builder is
                    // locked.
                    DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.OutputDataReceived += h;
                    p.ErrorDataReceived += h;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout only the direct process is killed, and the partial output is
                    // returned with code still -1.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return sb.ToString();
                    }
                    // The parameterless wait after the timed one lets the asynchronous readers
                    // deliver their last lines before the text is read.
                    p.WaitForExit();
                    code = p.ExitCode;
                }
            }
            catch (Exception ex) { lock (sb) sb.AppendLine(ex.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// Launches through the shell, so no output can be captured. The caller owns the returned
        /// Process, which is null when Process.Start fails or returns none.
        /// </summary>
        public static Process StartDetached(string exe, string args, string workDir)
        {
            var start = new ProcessStartInfo(exe, args ?? "");
            if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) start.WorkingDirectory = workDir;
            start.UseShellExecute = true;
            try { return Process.Start(start); }
            catch { return null; }
        }
    }

    public static class SteamCmd
    {
        /// <summary>
        /// Builds a script that sets the install folder, logs in, updates the app and quits.
        /// Backslashes in the path become forward slashes, and an empty login means anonymous.
        /// Example: appId 123, dir C:\srv, validate true gives force_install_dir "C:/srv", login
        /// anonymous, app_update 123 validate, quit.
        /// </summary>
        public static string ScriptUpdate(int appId, string installDir, bool validate, string login)
        {
            var sb = new StringBuilder();
            sb.AppendLine("//auto-generated by WolfSuite");
            sb.AppendLine("force_install_dir \"" + (installDir ?? "").Replace('\\', '/') + "\"");
            sb.AppendLine("login " + (string.IsNullOrEmpty(login) ? "anonymous" : login));
            sb.AppendLine("app_update " + appId.ToString(System.Globalization.CultureInfo.InvariantCulture) + (validate ? " validate" : ""));
            sb.AppendLine("quit");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the script next to the executable, with the app id in its name, so each update of
        /// one app overwrites the same file. It then starts the script hidden with output attached
        /// through the caller's Proc, which stops whatever that Proc was running. False means the
        /// executable is missing, the write failed or the start failed; true only means the process
        /// launched.
        /// </summary>
        public static bool Update(Proc proc, string steamcmd, int appId, string installDir, bool validate, string login)
        {
            if (string.IsNullOrEmpty(steamcmd) || !File.Exists(steamcmd)) return false;
            string cmdDir = Path.GetDirectoryName(steamcmd);
            string vdf = Path.Combine(cmdDir, "wolf_update_" + appId + ".vdf");
            try { File.WriteAllText(vdf, ScriptUpdate(appId, installDir, validate, login), Encoding.UTF8); }
            catch { return false; }
            string args = "+runscript \"" + vdf + "\"";
            return proc.Start(steamcmd, args, cmdDir, true, true);
        }
    }

    /// <summary>
    /// Single console connection; gate serializes each write and its following read, so one
    /// command's reply is never split between callers.
    /// </summary>
    public sealed class Telnet : IDisposable
    {
        private readonly object gate = new object();
        private TcpClient tcp;
        private NetworkStream stream;
        private string password = "";
        /// <summary>
        /// Last probe result, returned when the lock is busy, so a Connected check waits at most 50
        /// ms instead of queuing behind a long command.
        /// </summary>
        private volatile bool aliveCache;

        public bool Connected
        {
            get
            {
                if (!System.Threading.Monitor.TryEnter(gate, 50)) return aliveCache;
                try { aliveCache = ProbeLocked(); return aliveCache; }
                finally { System.Threading.Monitor.Exit(gate); }
            }
        }

        private bool ProbeLocked()
        {
            if (tcp == null) return false;
            try
            {
                if (!tcp.Connected) return false;
                var sock = tcp.Client;
                if (sock == null) return false;
                // A socket that polls readable with zero bytes available has been closed by the
                // peer; readable with pending data still counts as alive.
                return !(sock.Poll(0, SelectMode.SelectRead) && sock.Available == 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true after the TCP connect succeeds and, if a password is given, after a
        /// password reply that lacks error or invalid. banner collects the greeting plus that
        /// reply, or the exception message on failure.
        /// </summary>
        public bool Connect(string host, int port, string pass, int timeoutMs, out string banner)
        {
            banner = "";
            Disconnect();
            TcpClient c = null;
            try
            {
                c = new TcpClient();
                var ar = c.BeginConnect(host, port, null, null);
                // BeginConnect with a timed wait bounds the connect time to timeoutMs.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    try { c.Close(); } catch { }
                    return false;
                }
                c.EndConnect(ar);
                c.NoDelay = true;
                c.ReceiveTimeout = timeoutMs;
                c.SendTimeout = timeoutMs;
                lock (gate)
                {
                    tcp = c;
                    stream = c.GetStream();
                    aliveCache = true;
                }
                // The greeting is read for up to 600 ms before the password is sent as an ordinary
                // command.
                banner = ReadUntilQuiet(600);
                password = pass ?? "";
                if (!string.IsNullOrEmpty(password))
                {
                    string r = Command(password, 2000);
                    // Rejection is judged only by the words error or invalid in the reply,
                    // ignoring case; any other reply counts as accepted.
                    if (r.ToLowerInvariant().Contains("error") || r.ToLowerInvariant().Contains("invalid"))
                    {
                        banner = banner + "\n" + r;
                        Disconnect();
                        return false;
                    }
                    banner = banner + "\n" + r;
                }
                return true;
            }
            catch (Exception ex) { banner = ex.Message; if (c != null) c.Close(); Disconnect(); return false; }
        }

        public void Disconnect()
        {
            lock (gate)
            {
                try { if (stream != null) stream.Close(); } catch { }
                try { if (tcp != null) tcp.Close(); } catch { }
                stream = null;
                tcp = null;
                aliveCache = false;
            }
        }

        /// <summary>
        /// Throws when not connected or when the write fails, and marks the cached state dead. Read
        /// problems instead end the read and return whatever arrived.
        /// </summary>
        public string Command(string cmd, int waitMs)
        {
            lock (gate)
            {
                if (stream == null) { aliveCache = false; throw new InvalidOperationException("telnet not connected"); }
                // Each command ends with a single line feed.
                var data = Encoding.UTF8.GetBytes(cmd + "\n");
                try { stream.Write(data, 0, data.Length); }
                catch { aliveCache = false; throw; }
                return ReadUntilQuiet(waitMs);
            }
        }

        public void Send(string cmd)
        {
            // Waits up to 400 ms for the reply, discards it and swallows every exception,
            // including the not-connected one.
            try { Command(cmd, 400); } catch { }
        }

        /// <summary>
        /// Stops when waitMs has elapsed, the peer closes, or no data arrives for 180 ms, since a
        /// read timeout throws and ends the loop. Example: a reply that arrives in one burst
        /// returns about 180 ms later instead of after the full 2000 ms. It reads the stream field
        /// without taking gate, so callers hold it.
        /// </summary>
        private string ReadUntilQuiet(int waitMs)
        {
            var sb = new StringBuilder();
            var timer = Stopwatch.StartNew();
            var buf = new byte[8192];
            int quietLimit = 180;
            stream.ReadTimeout = Math.Max(50, quietLimit);
            while (timer.ElapsedMilliseconds < waitMs)
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch (System.IO.IOException) { break; }
                catch { break; }
                if (n <= 0) break;
                sb.Append(Encoding.UTF8.GetString(buf, 0, n));
                stream.ReadTimeout = Math.Max(50, quietLimit);
            }
            return Clean(sb.ToString());
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF, trims each line, and drops blank lines and bare OK lines
        /// before joining the rest with LF.
        /// </summary>
        private static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string text = raw.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = new System.Collections.Generic.List<string>();
            foreach (string line in text.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (t == "OK") continue;
                lines.Add(t);
            }
            return string.Join("\n", lines.ToArray());
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Keeps a line only if it starts with digits followed by a dot or colon and carries an id=
        /// or platform id token. Example: "0. id=171, Bob, pos=(1.5, 60, -3), level=4" gives
        /// EntityId 171, Name Bob, X 1.5, Y 60, Z -3 and Level 4.
        /// </summary>
        public static System.Collections.Generic.List<GamePlayer> ParsePlayers(string text)
        {
            var result = new System.Collections.Generic.List<GamePlayer>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (LogLineRegex.IsMatch(line)) continue;
                int dot = line.IndexOf('.');
                int colon = line.IndexOf(':');
                int cut = dot;
                // The colon is the cut point when it comes before the first dot or when there is
                // no dot; with neither, cut stays -1 and the line is skipped.
                if (cut < 0 || (colon >= 0 && colon < dot)) cut = colon;
                if (cut <= 0) continue;
                string left = line.Substring(0, cut).Trim();
                bool allDigits = true;
                foreach (char ch in left) if (!char.IsDigit(ch)) { allDigits = false; break; }
                if (!allDigits) continue;

                var p = new GamePlayer();
                p.EntityId = Token(line, "id=");
                p.SteamId = Token(line, "pltfmid=");
                if (string.IsNullOrEmpty(p.SteamId)) p.SteamId = Token(line, "SteamID=");
                p.CrossId = Token(line, "crossid=");
                p.Ip = Token(line, "ip=");
                p.Ping = Token(line, "ping=");
                p.Level = Token(line, "level=");
                p.Health = Token(line, "health=");
                if (string.IsNullOrEmpty(p.EntityId) && string.IsNullOrEmpty(p.SteamId)) continue;

                string rest = line.Substring(cut + 1).Trim();
                p.Name = PlayerName(rest, p);
                string pos = Between(rest, "pos=(", ")");
                if (string.IsNullOrEmpty(pos)) pos = Between(rest, "at (", ")");
                if (!string.IsNullOrEmpty(pos))
                {
                    var pr = pos.Split(',');
                    double x, y, z;
                    if (pr.Length >= 3 &&
                        double.TryParse(pr[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out x) &&
                        double.TryParse(pr[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out y) &&
                        double.TryParse(pr[2].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out z))
                    {
                        p.X = x; p.Y = y; p.Z = z; p.HasPosition = true;
                    }
                }
                p.Raw = line;
                // Falls back to the platform id, else to "#" plus the entity id. The earlier check
                // guarantees one of them is non-empty, so the name here is always non-empty.
                if (string.IsNullOrEmpty(p.Name)) p.Name = !string.IsNullOrEmpty(p.SteamId) ? p.SteamId : ("#" + p.EntityId);
                if (!string.IsNullOrEmpty(p.Name)) result.Add(p);
            }
            return result;
        }

        public static string SayCommand(string text)
        {
            // Double quotes become single quotes and line breaks become spaces, so the message
            // stays one quoted console line.
            string t = (text ?? "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ").Trim();
            return "say \"" + t + "\"";
        }

        /// <summary>
        /// target and unit are inserted verbatim; only the reason is quoted, with its double quotes
        /// turned into single quotes.
        /// </summary>
        public static string BanAddCommand(string target, int amount, string unit, string reason)
        {
            string cmd = "ban add " + target + " " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
            if (!string.IsNullOrEmpty(reason))
                cmd += " \"" + reason.Replace("\"", "'") + "\"";
            return cmd;
        }

        /// <summary>
        /// Matches a line that starts with a timestamp-like token, then another token, then INF,
        /// WRN, ERR or EXC, so server log output interleaved with a reply is not parsed as data.
        /// </summary>
        private static readonly Regex LogLineRegex = new Regex(@"^\d{2,4}[-/T:]\S*\s+\S*\s+(INF|WRN|ERR|EXC)\b", RegexOptions.Compiled);

        /// <summary>
        /// Takes the text after the id=value token and cuts it at pos=, else at the first '(', else
        /// at the first ", ". A '(' at the very start yields an empty name, which ParsePlayers then
        /// replaces with its fallback.
        /// </summary>
        private static string PlayerName(string rest, GamePlayer p)
        {
            string s = rest;
            if (!string.IsNullOrEmpty(p.EntityId))
            {
                string key = "id=" + p.EntityId;
                int ix = s.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (ix >= 0) s = s.Substring(ix + key.Length).TrimStart(new char[] { ',', ' ' });
            }
            int posIx = s.IndexOf("pos=", StringComparison.OrdinalIgnoreCase);
            if (posIx >= 0) return s.Substring(0, posIx).Trim().TrimEnd(new char[] { ',' }).Trim();
            int paren = s.IndexOf('(');
            if (paren == 0) return "";
            if (paren > 0) return s.Substring(0, paren).Trim();
            int comma = s.IndexOf(", ", StringComparison.Ordinal);
            if (comma > 0) s = s.Substring(0, comma);
            return s.Trim();
        }

        /// <summary>
        /// Searches for key, ignoring case, and accepts only a match not preceded by a letter or
        /// digit, so id= is not found inside pltfmid= or crossid=. The value runs to the next
        /// comma, ')' or space, or to the end of the line.
        /// </summary>
        private static string Token(string source, string key)
        {
            int start = 0;
            while (start < source.Length)
            {
                int i = source.IndexOf(key, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) return "";
                bool boundary = i == 0 || !(char.IsLetterOrDigit(source[i - 1]));
                if (boundary)
                {
                    string rest = source.Substring(i + key.Length);
                    int cut = rest.IndexOfAny(new char[] { ',', ')', ' ' });
                    return (cut > 0 ? rest.Substring(0, cut) : rest).Trim();
                }
                start = i + 1;
            }
            return "";
        }

        /// <summary>
        /// open is matched ignoring case and close exactly, searching after open; if either is
        /// missing the result is empty.
        /// </summary>
        private static string Between(string source, string open, string close)
        {
            int a = source.IndexOf(open, StringComparison.OrdinalIgnoreCase);
            if (a < 0) return "";
            int begin = a + open.Length;
            int b = source.IndexOf(close, begin, StringComparison.Ordinal);
            if (b < 0) return "";
            return source.Substring(begin, b - begin).Trim();
        }

        /// <summary>
        /// Skips header lines and log lines. A line containing SteamID= takes its name between the
        /// first colon and '(' and reads the SteamID=, reason= and expires= tokens. Any other line
        /// must look like "E - 765 (Bob) - spam", which gives Expires E, SteamId 765, Name Bob and
        /// Reason spam.
        /// </summary>
        public static System.Collections.Generic.List<BannedPlayer> ParseBans(string text)
        {
            var result = new System.Collections.Generic.List<BannedPlayer>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string low = line.ToLowerInvariant();
                if (low.Contains("ban list entries") || low.Contains("no banned players") ||
                    low.Contains("banned until") || low.Contains("list of banned players")) continue;
                if (LogLineRegex.IsMatch(line)) continue;

                var b = new BannedPlayer();
                if (line.IndexOf("SteamID=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int colon = line.IndexOf(':');
                    string rest = colon > 0 ? line.Substring(colon + 1).Trim() : line;
                    int par = rest.IndexOf('(');
                    b.Name = par > 0 ? rest.Substring(0, par).Trim() : rest;
                    b.SteamId = Token(rest, "SteamID=");
                    b.Reason = Token(rest, "reason=");
                    b.Expires = Token(rest, "expires=");
                }
                else
                {
                    int open = line.IndexOf('(');
                    int close = line.LastIndexOf(')');
                    // Needs a '(' that is not at the start and a last ')' after it; otherwise the
                    // line is dropped.
                    if (open <= 0 || close < open) continue;
                    b.Name = line.Substring(open + 1, close - open - 1).Trim();
                    string left = line.Substring(0, open).Trim();
                    int sep = left.LastIndexOf(" - ", StringComparison.Ordinal);
                    if (sep >= 0)
                    {
                        b.Expires = left.Substring(0, sep).Trim();
                        b.SteamId = left.Substring(sep + 3).Trim();
                    }
                    else
                    {
                        b.SteamId = left.Trim();
                    }
                    string after = line.Substring(close + 1).Trim();
                    if (after.StartsWith("-", StringComparison.Ordinal)) after = after.Substring(1).Trim();
                    b.Reason = after;
                }
                b.Raw = line;
                // An entry is kept when it has a name or an id.
                if (!string.IsNullOrEmpty(b.Name) || !string.IsNullOrEmpty(b.SteamId)) result.Add(b);
            }
            return result;
        }
    }

    /// <summary>
    /// One parsed player row. Numeric values stay as text, and X, Y and Z hold a position only when
    /// HasPosition is true.
    /// </summary>
    public sealed class GamePlayer
    {
        public string Name = "";
        public string SteamId = "";
        public string EntityId = "";
        public string CrossId = "";
        public string Ip = "";
        public string Ping = "";
        public string Level = "";
        public string Health = "";
        public string Raw = "";
        public double X;
        public double Y;
        public double Z;
        public bool HasPosition;

        /// <summary>
        /// Prefers the entity id and falls back to the display name.
        /// </summary>
        public string Handle { get { return !string.IsNullOrEmpty(EntityId) ? EntityId : Name; } }
        public override string ToString() { return !string.IsNullOrEmpty(SteamId) ? Name + "  [" + SteamId + "]" : Name; }
    }

    /// <summary>
    /// One parsed ban entry with all values kept as text; Raw holds the whole source line.
    /// </summary>
    public sealed class BannedPlayer
    {
        public string Name = "";
        public string SteamId = "";
        public string Reason = "";
        public string Expires = "";
        public string Raw = "";

        public override string ToString()
        {
            return Name + (string.IsNullOrEmpty(Reason) ? "" : "  (" + Reason + ")");
        }
    }
}
