/*
 * Builds and serialises the manifest that lists every packaged file under the mods folder. Build
 * walks mod folders and their files in ordinal name order and applies ModFilters. It hashes each
 * file (through HashCache when one is given), then either reuses the previous manifest's chunk
 * list or imports the file into ChunkStore. ToJson and FromObject convert to and from the
 * dictionary form used by the Json helper, with short keys. ContentHash reduces the file list to a
 * short fingerprint, so a re-upload under the same version number can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Wolf
{
    /// <summary>
    /// Один файл в манифесте — только рецепт: путь, размер, хеш, список кусков.
    /// Содержимого здесь нет. Манифест умещается в пару сотен КБ даже на
    /// модпаке в десятки тысяч файлов, и клиент качает его за секунду.
    /// </summary>
    public sealed class ManifestFile
    {
        public string rel;        // "ИмяМода/XUi/windows.xml"
        public long size;
        public string hash;       // SHA-256 целого файла
        public List<ChunkRef> chunks = new List<ChunkRef>();

        /// <summary>
        /// Single-letter keys keep each of the many file entries small; FromJson reads the same
        /// keys back.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToJson()
        {
            System.Collections.Generic.Dictionary<string, object> d =
                new System.Collections.Generic.Dictionary<string, object>();
            d["p"] = rel;
            d["s"] = size;
            d["h"] = hash;
            System.Collections.Generic.List<object> cs = new System.Collections.Generic.List<object>();
            foreach (ChunkRef c in chunks) cs.Add(c.ToJson());
            d["c"] = cs;
            return d;
        }

        public static ManifestFile FromJson(System.Collections.Generic.Dictionary<string, object> d)
        {
            ManifestFile f = new ManifestFile();
            // Separators are normalised on read, so Find compares forward-slash paths even if the
            // writer used backslashes.
            f.rel = Json.Str(d, "p", "").Replace('\\', '/');
            f.size = Json.Long(d, "s", 0);
            f.hash = Json.Str(d, "h", "");
            // Entries that are not JSON objects are skipped silently instead of failing the whole
            // manifest.
            foreach (object o in Json.Arr(d, "c"))
            {
                System.Collections.Generic.Dictionary<string, object> cd =
                    o as System.Collections.Generic.Dictionary<string, object>;
                if (cd != null) f.chunks.Add(ChunkRef.FromJson(cd));
            }
            return f;
        }
    }

    /// <summary>
    /// Манифест = образ folder Mods/ на сервере.
    ///
    /// loadOrder повторяет алфавитный порядок папок — он на клиенте решает, какой
    /// мод перезатирает чужие xml.
    ///
    /// Пути хранятся как «ИмяМода/внутри», без префикса Mods/ — вес префикса в
    /// каждом пути умножается на число файлов, здесь это десятки тысяч строк.
    /// </summary>
    public sealed class ModManifest
    {
        public string serverName = "";
        public string version = "1";
        public string note = "";
        /// <summary>
        /// Stays as construction time when a loaded manifest has no parsable "built" value.
        /// </summary>
        public DateTime builtUtc = DateTime.UtcNow;
        public List<string> loadOrder = new List<string>();
        public List<ManifestFile> files = new List<ManifestFile>();
        /// <summary>
        /// Keyed by mod folder name without case; an empty value means the folder had no readable
        /// version.
        /// </summary>
        public Dictionary<string, string> modVersions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recomputed from the file list on every read and never stored.
        /// </summary>
        public long TotalBytes { get { return files.Sum(f => f.size); } }

        public System.Collections.Generic.Dictionary<string, object> ToJson()
        {
            System.Collections.Generic.Dictionary<string, object> d =
                new System.Collections.Generic.Dictionary<string, object>();
            d["name"] = serverName;
            d["version"] = version;
            d["note"] = note;
            // UTC-метка, иначе клиент на машине с другой зоной показывает сдвиг.
            d["built"] = builtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            d["order"] = loadOrder.Cast<object>().ToList();
            System.Collections.Generic.List<object> fl = new System.Collections.Generic.List<object>();
            foreach (ManifestFile f in files) fl.Add(f.ToJson());
            d["files"] = fl;
            System.Collections.Generic.Dictionary<string, object> vd =
                new System.Collections.Generic.Dictionary<string, object>();
            foreach (KeyValuePair<string, string> kv in modVersions) vd[kv.Key] = kv.Value;
            d["modVersions"] = vd;
            // Informational only: FromObject does not read "total" and recomputes TotalBytes from
            // the files.
            d["total"] = TotalBytes;
            return d;
        }

        public static ModManifest FromJson(string text)
        {
            System.Collections.Generic.Dictionary<string, object> d = Json.ParseObject(text);
            return FromObject(d);
        }

        public static ModManifest FromObject(System.Collections.Generic.Dictionary<string, object> d)
        {
            ModManifest m = new ModManifest();
            m.serverName = Json.Str(d, "name", "");
            m.version = Json.Str(d, "version", "1");
            m.note = Json.Str(d, "note", "");
            // Null or empty order entries are dropped.
            m.loadOrder = Json.Arr(d, "order").Select(o => Convert.ToString(o))
                .Where(s => !string.IsNullOrEmpty(s)).ToList();
            foreach (object o in Json.Arr(d, "files"))
            {
                System.Collections.Generic.Dictionary<string, object> fd =
                    o as System.Collections.Generic.Dictionary<string, object>;
                if (fd != null) m.files.Add(ManifestFile.FromJson(fd));
            }
            foreach (KeyValuePair<string, object> kv in Json.Obj(d, "modVersions"))
                m.modVersions[kv.Key] = Convert.ToString(kv.Value);
            DateTime built;
            // AssumeUniversal yields a local-kind value, so ToUniversalTime converts it back to
            // the UTC written by ToJson; if parsing fails, builtUtc keeps its default.
            if (DateTime.TryParseExact(Json.Str(d, "built", ""), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out built))
                m.builtUtc = built.ToUniversalTime();
            return m;
        }

        /// <summary>
        /// Хеш всего состава: отличает «та же версия» от «перезалили под тем
        /// же номером». Иначе игроки на одинаковом version никогда не увидят
        /// правку.
        /// </summary>
        public string ContentHash
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                using (Stream ms = new MemoryStream())
                using (StreamWriter w = new StreamWriter(ms, new UTF8Encoding(false)))
                {
                    // Ordinal sorting makes the hash independent of list order. Only path, size
                    // and whole-file hash go in, so name, version, note and chunk lists do not
                    // affect it.
                    foreach (ManifestFile f in files.OrderBy(f => f.rel, StringComparer.Ordinal))
                    {
                        // Each file adds one line of the form "ModA/x.xml|1024|hash" followed by a
                        // newline.
                        w.Write(f.rel); w.Write('|');
                        w.Write(f.size.ToString(CultureInfo.InvariantCulture)); w.Write('|');
                        w.Write(f.hash); w.Write('\n');
                    }
                    // Flushing pushes the buffered text into the stream; rewinding is needed
                    // because writing left the position at the end, where ComputeHash would see no
                    // bytes.
                    w.Flush();
                    ms.Position = 0;
                    // Eight hex characters, that is, the first four bytes of the digest.
                    return ChunkStore.ToHex(sha.ComputeHash(ms)).Substring(0, 8);
                }
            }
        }

        public ManifestFile Find(string rel)
        {
            // A linear, case-insensitive scan that returns the first match or null; Build calls it
            // once per file when a previous manifest is given, so the cost grows with the size of
            // both manifests.
            return files.FirstOrDefault(f =>
                string.Equals(f.rel, rel, StringComparison.OrdinalIgnoreCase));
        }

        // -- построение ------------------------------------------------------

        /// <summary>
        /// Строит манифест из локальной папки Mods/ и заливает её куски в store.
        /// modsDir — физическая папка Mods/.
        /// </summary>
        public static ModManifest Build(string modsDir, ChunkStore store,
                                        string serverName, string version,
                                        string note, out string error)
        {
            // Uses the server filters without the anti-cheat list, with no hash cache, no previous
            // manifest and no progress callback. Every file is therefore hashed and imported in
            // full, though ImportFile still skips chunks that are already stored.
            return Build(modsDir, store, serverName, version, note,
                         ModFilters.ForThisServer(modsDir), null, null, null, out error);
        }

        public static ModManifest Build(string modsDir, ChunkStore store,
                                        string serverName, string version,
                                        string note, ModFilters filters,
                                        HashCache cache, ModManifest previous,
                                        Action<string> onProgress, out string error)
        {
            error = null;
            ModManifest m = new ModManifest();
            m.serverName = serverName ?? "";
            m.version = version ?? "1";
            m.note = note ?? "";
            m.builtUtc = DateTime.UtcNow;

            // The manifest is returned even on failure, so callers must check error rather than
            // expect a null result.
            if (string.IsNullOrEmpty(modsDir) || !Directory.Exists(modsDir))
            {
                error = "Папка Mods не найдена: " + modsDir;
                return m;
            }
            // Without filters, only the built-in rules of ModFilters apply.
            if (filters == null) filters = new ModFilters();

            // Ordinal order defines loadOrder, so uppercase names sort before lowercase: "Zeta"
            // comes before "alpha".
            foreach (string modDir in GamePaths.SafeDirs(modsDir)
                .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal))
            {
                string name = Path.GetFileName(modDir);
                if (filters.IsModExcluded(name)) continue;       // ServerOnly/ModSync и пр.
                // A mod is listed in loadOrder and modVersions even if all its files are skipped
                // later.
                m.loadOrder.Add(name);
                m.modVersions[name] = ReadModVersion(modDir);
                // Called once per accepted mod, before its files are scanned.
                if (onProgress != null) onProgress(name);

                foreach (string file in GamePaths.SafeFiles(modDir, "*", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.Ordinal))
                {
                    // Stripping the folder prefix and any leading separators leaves the path
                    // inside the mod, e.g. "XUi\windows.xml".
                    string rest = file.Substring(modDir.Length).TrimStart('\\', '/');
                    string rel = Combine(name, rest);
                    // The check sees the mod name as the first segment, so patterns written as
                    // "ModName/..." match here.
                    if (filters.IsFileExcluded(rel)) continue;   // .tmp, backup-*.zip

                    FileInfo fi;
                    long size;
                    DateTime mtime;
                    // A file that vanished or whose metadata cannot be read is skipped, not
                    // reported.
                    try
                    {
                        fi = new FileInfo(file);
                        size = fi.Length;
                        mtime = fi.LastWriteTimeUtc;
                    }
                    catch { continue; }
                    if (size == 0) continue;                      // пустые файлы в манифест не попадают

                    ManifestFile entry = new ManifestFile();
                    entry.rel = rel;
                    entry.size = size;
                    // С кэшем неизменённые файлы не перечитываются ради хеша.
                    entry.hash = cache != null ? cache.HashOf(file, size, mtime)
                                               : ChunkStore.HashOfFile(file);

                    // Тот же файл, что в прошлом манифесте, — рецепт переиспользуем
                    // целиком, без перезаписи хранилища.
                    ManifestFile prev = previous == null ? null : previous.Find(rel);
                    // Reuse needs the same path (matched case-insensitively by Find), the same
                    // size and hash, and every chunk still in the store at its recorded size.
                    // HasAll is false for an empty chunk list, so such an entry is re-imported.
                    if (prev != null && prev.size == size
                        && string.Equals(prev.hash, entry.hash, StringComparison.OrdinalIgnoreCase)
                        && store.HasAll(prev.chunks))
                    {
                        // The previous manifest's list object is shared, not copied.
                        entry.chunks = prev.chunks;
                    }
                    else
                    {
                        // Reads the file a second time to cut chunks; only chunks missing from the
                        // store are written.
                        entry.chunks = store.ImportFile(file);
                    }
                    m.files.Add(entry);
                }
            }

            // The manifest is still returned; the message only flags that nothing was packaged.
            if (m.files.Count == 0)
                error = "В папке Mods нет ни одного файла.";
            return m;
        }

        /// <summary>Версия мода из ModInfo.xml, если есть.</summary>
        private static string ReadModVersion(string modDir)
        {
            string info = Path.Combine(modDir, "ModInfo.xml");
            if (!File.Exists(info)) return "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(info);
                // The first value attribute found on any Version element, in document order, wins;
                // otherwise the first Version element's own text is used. A blank result or an XML
                // error gives "".
                XmlNode v = doc.SelectSingleNode("//Version/@value") ?? doc.SelectSingleNode("//Version");
                if (v != null && !string.IsNullOrWhiteSpace(v.InnerText))
                    return v.InnerText.Trim();
            }
            catch { }
            return "";
        }

        private static string Combine(string modName, string rest)
        {
            // For example, "ModA" and "XUi\windows.xml" give "ModA/XUi/windows.xml".
            return modName + "/" + rest.Replace('\\', '/');
        }
    }
}
