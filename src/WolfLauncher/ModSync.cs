/*
 * Brings the player's Mods folder in line with the mod set a server publishes. FetchManifest must
 * succeed first, because it fills Info and Manifest from the server's /info and /manifest, and
 * Diff, DownloadSize, Apply and RemoveObsolete all rely on them. Diff picks the files that are
 * missing or differ locally. Apply fetches their chunks into the shared ChunkStore, using the peer
 * list and server URL, and rebuilds the files from the store. RemoveObsolete moves unlisted mod
 * folders into disabled_mods. Cancel may be called from another thread: it sets a volatile flag
 * checked between steps and passes the cancel on to the active fetcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wolf
{
    /// <summary>
    /// Сверка папки Mods игрока с набором сервера и докачка недостающего чанками.
    /// </summary>
    public sealed class ModSync
    {
        private readonly ChunkStore store;
        private readonly string modsDir;
        private readonly Log log;
        private volatile bool cancelled;
        /// <summary>
        /// Set only while Apply is running, so Cancel can stop a download in progress.
        /// </summary>
        private volatile ChunkFetcher fetcher;

        /// <summary>
        /// Server root URL; a trailing slash is allowed because GetObject trims it.
        /// </summary>
        public string BaseUrl = "";
        public ServerInfo Info;
        public ModManifest Manifest;

        public event Action<int, int, string> OnProgress;
        public event Action<long, long, string> OnTransfer;
        public event Action<string> OnStep;

        public ModSync(ChunkStore store, string modsDir, Log log)
        {
            this.store = store;
            this.modsDir = modsDir;
            this.log = log;
        }

        public bool Cancelled { get { return cancelled; } }

        public void Cancel()
        {
            cancelled = true;
            // Copied to a local first, because Apply may clear the field at the same moment.
            ChunkFetcher f = fetcher;
            if (f != null) f.Cancel();
        }

        private void Step(string text)
        {
            if (OnStep != null) OnStep(text);
        }

        private Dictionary<string, object> GetObject(string path, string mustHave)
        {
            // mustHave is a key the expected response carries; if it is absent, the URL is treated
            // as not being a WolfServer and a FormatException is thrown.
            Dictionary<string, object> d = Json.ParseObject(Http.GetRetry(BaseUrl.TrimEnd('/') + path, 30000, 2));
            if (d == null || !d.ContainsKey(mustHave)) throw new FormatException(path + ": ответ не похож на ответ WolfServer");
            return d;
        }

        public bool FetchManifest(out string error)
        {
            error = null;
            try
            {
                Step("запрашиваю сведения о сервере");
                Info = ServerInfo.FromJson(GetObject("/info", "name"));
                // A cancel between the two requests stops before the manifest is fetched.
                if (cancelled) { error = "отменено"; return false; }
                Step("загружаю манифест набора");
                Manifest = ModManifest.FromObject(GetObject("/manifest", "files"));
                // A cancel that arrives during the manifest request still returns false, with no
                // error text.
                return !cancelled;
            }
            catch (Exception ex)
            {
                // Network, parse and response-shape failures all surface as the exception message;
                // Info may already be set when only the manifest request failed.
                error = ex.Message;
                return false;
            }
        }

        private string PathOf(ManifestFile f)
        {
            // Manifest paths use '/' and are relative to the Mods folder.
            return Path.Combine(modsDir, f.rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Файлы набора, которых нет или у которых другой размер; deep - ещё и другой SHA-256.</summary>
        public List<ManifestFile> Diff(bool deep)
        {
            // Quick mode compares only existence and size. Deep mode also hashes each local file
            // whose size matches, reading the whole file. A cancel ends the scan and returns what
            // was found so far.
            Step(deep ? "сверяю хэши файлов" : "сверяю файлы");
            var changed = new List<ManifestFile>();
            foreach (ManifestFile f in Manifest.files)
            {
                if (cancelled) break;
                var fi = new FileInfo(PathOf(f));
                if (!fi.Exists || fi.Length != f.size
                    || (deep && !string.Equals(ChunkStore.HashOfFile(fi.FullName), f.hash, StringComparison.OrdinalIgnoreCase)))
                    changed.Add(f);
            }
            return changed;
        }

        private static List<ChunkRef> ChunksOf(IEnumerable<ManifestFile> files)
        {
            // A chunk shared between files, or repeated inside one, is listed once; hashes are
            // compared without regard to case and the first reference wins.
            return files.SelectMany(f => f.chunks).GroupBy(c => c.sha, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        public long DownloadSize(IEnumerable<ManifestFile> files)
        {
            // Only chunks not already in the store count, so a run after a partial download
            // reports what is still missing.
            return ChunksOf(files).Where(c => !store.Has(c.sha, c.size)).Sum(c => c.size);
        }

        public bool Apply(List<ManifestFile> files, List<PeerInfo> peers, out string error)
        {
            error = null;
            List<ChunkRef> needed = ChunksOf(files);
            var f = new ChunkFetcher(store, 15000);
            f.OnEvent += log.Add;
            f.OnTransfer += delegate(long done, long total, string source) { if (OnTransfer != null) OnTransfer(done, total, source); };
            fetcher = f;
            // Covers a Cancel that ran before the fetcher was stored in the field, which would
            // otherwise be missed.
            if (cancelled) f.Cancel();
            Step("загружаю моды");
            bool ok = f.Fetch(needed, peers, BaseUrl, delegate(int done, int total, string source)
            {
                if (OnProgress != null) OnProgress(done, total, source);
            });
            fetcher = null;
            if (!ok)
            {
                // The failure text counts the chunks still missing from the store after the fetch.
                error = cancelled ? "отменено" : "не получено чанков: " + needed.Count(c => !store.Has(c.sha, c.size));
                return false;
            }

            Step("собираю файлы");
            foreach (ManifestFile file in files)
            {
                if (cancelled) { error = "отменено"; return false; }
                try
                {
                    // Each file is rebuilt from its chunks in the store. A false result or an
                    // exception stops the whole apply at that file, and files written before it
                    // stay written.
                    if (!store.ExportFile(PathOf(file), file.chunks, null)) { error = "не хватает чанков: " + file.rel; return false; }
                }
                catch (Exception ex)
                {
                    error = file.rel + ": " + ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>Папки модов, которых нет в наборе сервера, переносятся в Mods/disabled_mods.</summary>
        public List<string> RemoveObsolete(Action<string> onRemoved)
        {
            var moved = new List<string>();
            // Folders are matched against the load order by name without regard to case; names
            // that a new ModFilters excludes are also left in place.
            var keep = new HashSet<string>(Manifest.loadOrder, StringComparer.OrdinalIgnoreCase);
            var always = new ModFilters();
            string disabled = Path.Combine(modsDir, "disabled_mods");
            foreach (string dir in GamePaths.SafeDirs(modsDir))
            {
                string name = Path.GetFileName(dir);
                if (keep.Contains(name) || always.IsModExcluded(name)) continue;
                string target = Path.Combine(disabled, name);
                // If an earlier disabled copy has the same name, the new one gets a local-time
                // suffix of the form _yyyyMMdd-HHmmss.
                if (Directory.Exists(target)) target += "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try
                {
                    Directory.CreateDirectory(disabled);
                    Directory.Move(dir, target);
                }
                catch (Exception ex)
                {
                    // A failed move is logged and skipped; that folder stays where it is and is
                    // not reported as moved.
                    log.Add("не удалось убрать мод " + name + ": " + ex.Message);
                    continue;
                }
                moved.Add(name);
                if (onRemoved != null) onRemoved(name);
            }
            return moved;
        }

        /// <summary>SteamID64 последней учётной записи из config/loginusers.vdf Steam; "" - нет.</summary>
        public static string DetectSteamId()
        {
            string steam = GamePaths.SteamDir();
            string file = steam == null ? null : Path.Combine(steam, "config", "loginusers.vdf");
            if (file == null || !File.Exists(file)) return "";
            try
            {
                // Each 17-digit key followed by a brace block is one account. Accounts marked
                // MostRecent "1" sort first, then by Timestamp, padded with zeros to 20 digits so
                // text order matches numeric order; a missing timestamp pads to all zeros and
                // sorts last. Read or regex errors give "".
                return Regex.Matches(File.ReadAllText(file), "\"(\\d{17})\"\\s*\\{([^}]*)\\}").Cast<Match>()
                    .OrderByDescending(m => Regex.IsMatch(m.Groups[2].Value, "\"MostRecent\"\\s*\"1\"", RegexOptions.IgnoreCase))
                    .ThenByDescending(m => Regex.Match(m.Groups[2].Value, "\"Timestamp\"\\s*\"(\\d+)\"", RegexOptions.IgnoreCase).Groups[1].Value.PadLeft(20, '0'))
                    .Select(m => m.Groups[1].Value).FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        private static string AutoConnectFile
        {
            get { return Path.Combine(GamePaths.AppData7Dtd, "autoconnect.txt"); }
        }

        /// <summary>Адрес игрового сервера "host:port" для автоподключения игры.</summary>
        public static void WriteAutoConnect(string serverUrl, int port)
        {
            try
            {
                Directory.CreateDirectory(GamePaths.AppData7Dtd);
                // Only the host part of serverUrl is kept, joined with the game port, e.g. a URL
                // on HTTP port 8775 with game port 26900 gives host:26900. Any error is ignored.
                File.WriteAllText(AutoConnectFile, new Uri(serverUrl).Host + ":" + port);
            }
            catch { }
        }

        public static bool LaunchGame(string gameRoot, LauncherSettings settings, out string error)
        {
            error = null;
            // UseEac selects the alternate executable; a missing file is reported before anything
            // starts.
            string exe = Path.Combine(gameRoot, settings.UseEac ? "7DaysToDie_EAC.exe" : "7DaysToDie.exe");
            if (!File.Exists(exe)) { error = "не найден " + exe; return false; }
            var args = new List<string>();
            if (settings.SkipIntro) args.Add("-skipintro");
            if (settings.SkipNews) args.Add("-skipnewsscreen=true");
            // ExtraArgs is passed through as one trimmed string, so it may hold several arguments.
            if (!string.IsNullOrWhiteSpace(settings.ExtraArgs)) args.Add(settings.ExtraArgs.Trim());
            try
            {
                // The Process object is disposed at once; the game goes on running and is not
                // watched.
                Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { WorkingDirectory = gameRoot, UseShellExecute = false }).Dispose();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
