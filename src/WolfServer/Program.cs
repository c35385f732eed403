/*
 * Server entry point. It reads serverconfig.xml from the given server folder and publishes that
 * folder's Mods into the chunk store as a versioned manifest. It then serves /manifest, /info,
 * /chunk, tracker routes and launcher update files over a small HTTP server, while DedicatedHost
 * supervises the game server. Both run until Enter is pressed, after which the host stops before
 * HTTP does. Publish keeps a history of set versions, with one manifest snapshot per content hash,
 * so an unchanged Mods folder keeps its version across restarts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Wolf
{
    /// <summary>
    /// WolfServer: публикует папку Mods сервера как набор модов, раздаёт его лаунчерам по HTTP
    /// и присматривает за выделенным сервером.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// A chunk name must be exactly 64 lowercase hex characters, the length of a SHA-256 hex
        /// digest; anything else is refused before the file system is touched.
        /// </summary>
        private static readonly Regex ChunkName = new Regex("^[0-9a-f]{64}$");

        public static int Main(string[] args)
        {
            // HTTP port 8775 by default; a second argument must parse as an integer. Exit code 2
            // means bad usage and 1 a port that would not open.
            int port = 8775;
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !int.TryParse(args[1], out port)))
            {
                Console.WriteLine("использование: WolfServer <папка сервера> [порт]");
                return 2;
            }
            string root = Path.GetFullPath(args[0]);
            string home = GamePaths.SettingsDir("WolfServer");
            var log = new Log(home, "wolfserver.log", 2000);
            log.OnLine += Console.WriteLine;

            var config = new ServerConfig();
            config.Load(GamePaths.ServerConfig(root));
            // Config problems are only logged; startup goes on.
            foreach (string problem in config.Validate()) log.Add("serverconfig.xml: " + problem);

            var store = new ChunkStore(Path.Combine(home, "chunks"));
            PackEntry entry;
            // If publishing fails, the previously published manifest is served when there is one.
            ModManifest manifest = Publish(Path.Combine(root, "Mods"), home, store, config.Get("ServerName", ""), log, out entry);
            // Built and Changes come from the history entry Publish returns, and stay empty when
            // there is none.
            var info = new ServerInfo
            {
                Name = config.Get("ServerName", ""),
                Note = config.Get("ServerDescription", ""),
                World = config.Get("GameWorld", ""),
                Slots = config.GetInt("ServerMaxPlayerCount", 0),
                Port = config.GetInt("ServerPort", 0),
                Vk = config.Get("ServerWebsiteURL", ""),
                Version = manifest.version,
                Built = entry == null ? "" : entry.built,
                Changes = entry == null ? new List<string>() : entry.changes
            };

            var http = new MiniHttp();
            http.OnError += log.Add;
            http.Map("/manifest", ctx => ctx.Ok(manifest.ToJson()));
            http.Map("/info", ctx => ctx.Ok(info.ToJson()));
            http.Map("/chunk", ctx =>
            {
                // The last path segment, lowercased, is the requested hash, e.g. /chunk/AB12...
                // looks up ab12....
                string sha = ctx.Path.Substring(ctx.Path.LastIndexOf('/') + 1).ToLowerInvariant();
                if (ChunkName.IsMatch(sha) && store.Has(sha, 0)) ctx.SendFile(store.ChunkPath(sha));
                else ctx.NotFound();
            });
            var tracker = new Tracker();
            tracker.OnEvent += log.Add;
            tracker.Map(http);
            MapLauncher(http, Path.Combine(home, "launcher"));
            // Binding happens after all routes are mapped; a failed bind ends the program before
            // the dedicated host starts.
            try { http.Bind(port); }
            catch (Exception ex)
            {
                log.Add("порт " + port + " не открылся: " + ex.Message);
                return 1;
            }
            log.Add("WolfServer " + WolfInfo.Version + " раздаёт набор на порту " + port + "; Enter - выход");
            var dedicated = new DedicatedHost(root, home, config, log);
            dedicated.Start();

            // Blocks the main thread until a line is read from the console.
            Console.ReadLine();
            dedicated.Stop();
            http.Stop();
            log.Add("WolfServer остановлен");
            return 0;
        }

        /// <summary>
        /// Собирает манифест Mods/ в хранилище. Версия растёт, когда меняется состав;
        /// каждая версия записывается в историю со снимком манифеста.
        /// </summary>
        private static ModManifest Publish(string modsDir, string home, ChunkStore store, string serverName, Log log, out PackEntry entry)
        {
            string historyFile = Path.Combine(home, "history.json");
            string snapshots = Path.Combine(home, "snapshots");
            PackHistory history = PackHistory.Load(historyFile);
            // Entries[0] is taken as the newest entry, and its snapshot is loaded as the previous
            // manifest.
            entry = history.Entries.Count > 0 ? history.Entries[0] : null;
            ModManifest previous = entry == null ? null
                : ModManifest.FromObject(Json.ReadFile(PackHistory.SnapshotFile(snapshots, entry.hash)));

            ModFilters filters = ModFilters.ForThisServer(modsDir, true);
            foreach (string source in filters.Sources) log.Add("исключения: " + source);
            var cache = new HashCache(Path.Combine(home, "hashes.txt"));
            string error;
            ModManifest m = ModManifest.Build(modsDir, store, serverName, "1", "", filters, cache, previous,
                mod => log.Add("публикую " + mod), out error);
            // The hash cache is saved even when the build fails, so hashes already computed are
            // kept.
            cache.Save();
            if (error != null)
            {
                log.Add("набор не собран: " + error);
                return previous ?? m;
            }

            string hash = m.ContentHash;
            // Same content hash as the newest entry: its version and build time are kept, so a
            // restart does not raise the version.
            if (previous != null && entry.hash == hash)
            {
                m.version = previous.version;
                m.builtUtc = previous.builtUtc;
            }
            else if (previous != null)
            {
                int v;
                // A numeric version goes up by one, e.g. "7" becomes "8"; any other version gets
                // ".1" appended, e.g. "1.2" becomes "1.2.1". A first publish keeps the version
                // passed to Build.
                m.version = int.TryParse(previous.version, out v) ? (v + 1).ToString(CultureInfo.InvariantCulture) : previous.version + ".1";
            }
            // Runs on every start with the diff against the previous manifest; the returned entry
            // later feeds /info.
            entry = history.Add(m, ManifestDiff.Compare(previous, m));
            // The snapshot file is named after the content hash and written indented.
            Json.WriteFile(PackHistory.SnapshotFile(snapshots, hash), m.ToJson(), true);
            history.Save(historyFile);
            log.Add("набор версии " + m.version + " (" + hash + "): файлов " + m.files.Count + ", " + GamePaths.HumanSize(m.TotalBytes)
                + ", " + ManifestDiff.Summary(entry.changes) + "; из кэша хэшей " + cache.Hits + ", посчитано заново " + cache.Misses);
            return m;
        }

        /// <summary>Свежий лаунчер из папки launcher/: launcher.json для LauncherUpdate.Fetch и сам файл.</summary>
        private static void MapLauncher(MiniHttp http, string folder)
        {
            // The folder is created so it exists; until the launcher file is placed in it, both
            // routes answer not found.
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, LauncherUpdate.FileName);
            http.Map("/launcher.json", ctx =>
            {
                // Checked on every request, so a launcher placed in the folder later is served
                // without a restart.
                if (!File.Exists(exe)) { ctx.NotFound(); return; }
                string version = "";
                // The version is the assembly's first three parts, e.g. 1.4.2; an unreadable
                // assembly leaves it empty.
                try { version = AssemblyName.GetAssemblyName(exe).Version.ToString(3); } catch { }
                string note = Path.Combine(folder, "note.txt");
                // Size and hash are computed again from the file on every request.
                ctx.Ok(new Dictionary<string, object>
                {
                    { "size", new FileInfo(exe).Length },
                    { "sha256", ChunkStore.HashOfFile(exe) },
                    { "version", version },
                    { "note", File.Exists(note) ? File.ReadAllText(note).Trim() : "" }
                });
            });
            http.Map("/launcher.exe", ctx =>
            {
                if (File.Exists(exe)) ctx.SendFile(exe);
                else ctx.NotFound();
            });
        }
    }
}
