/*
 * Keeps a newest-first list of built pack versions, each keyed by its manifest content hash, and
 * stores it as JSON under an "entries" array. PackEntry converts itself to and from Json
 * dictionaries and formats a one-line description with size and the ManifestDiff summary.
 * PackHistory.Add replaces any entry with the same hash by a fresh one at the front. The fresh
 * entry keeps the earlier build time and, when no new changes are given, the earlier change list;
 * the list is then trimmed to Keep. SnapshotFile names the per-hash manifest snapshot inside a
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Wolf
{
    // Одна версия из истории сборки
    // built — текстом, не DateTime: так запись одинаково читается и как значение,
    // и как сообщение в логе, без возни со временными поясами
    public sealed class PackEntry
    {
        public string hash = "";
        public string version = "";
        public string note = "";
        public string built = "";
        public int files;
        public long bytes;
        public List<string> changes = new List<string>();

        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>();
            d["hash"] = hash; d["version"] = version; d["note"] = note; d["built"] = built;
            d["files"] = files; d["bytes"] = bytes;
            var ch = new List<object>();
            foreach (var c in changes) ch.Add(c);
            d["changes"] = ch;
            return d;
        }

        public static PackEntry FromJson(Dictionary<string, object> d)
        {
            var e = new PackEntry();
            e.hash = Json.Str(d, "hash", ""); e.version = Json.Str(d, "version", ""); e.note = Json.Str(d, "note", "");
            e.built = Json.Str(d, "built", "");
            e.files = Json.Int(d, "files", 0); e.bytes = Json.Long(d, "bytes", 0);
            // Convert.ToString turns non-string array items into text as well.
            foreach (var c in Json.Arr(d, "changes")) e.changes.Add(Convert.ToString(c));
            return e;
        }

        public string Describe()
        {
            // The result looks like "1.2   <built>   файлов: 40   <size>   2 обновлено"; a missing
            // version shows as "?".
            return (string.IsNullOrEmpty(version) ? "?" : version)
                + "   " + built
                + "   файлов: " + files.ToString(CultureInfo.InvariantCulture)
                + "   " + GamePaths.HumanSize(bytes)
                + "   " + ManifestDiff.Summary(changes);
        }
    }

    // История выпусков
    // Журнал версий; рядом с ним на диске лежат снимки манифестов — по снимку на версию.
    public sealed class PackHistory
    {
        // Сколько версий хранить; дальше хвост обрезается
        public int Keep = 30;
        public List<PackEntry> Entries = new List<PackEntry>();

        public static PackHistory Load(string file)
        {
            var h = new PackHistory();
            var data = Json.ReadFile(file);
            foreach (var item in Json.Arr(data, "entries"))
            {
                // Array items that are not JSON objects are skipped.
                var d = item as Dictionary<string, object>;
                if (d != null) h.Entries.Add(PackEntry.FromJson(d));
            }
            return h;
        }

        public void Save(string file)
        {
            var arr = new List<object>();
            foreach (var e in Entries) arr.Add(e.ToJson());
            var d = new Dictionary<string, object>();
            d["entries"] = arr;
            // Write errors are swallowed, so the caller is not told the history was not stored.
            try { Json.WriteFile(file, d, true); } catch { }
        }

        // Учесть только что собранную версию. changes — что изменилось на самом деле
        // сравнением со снимком опубликованного; иначе берём из записи прежней сборки
        public PackEntry Add(ModManifest manifest, List<string> changes)
        {
            if (manifest == null) return null;
            string hash = manifest.ContentHash;
            // The old entry is fetched before removal so its build time and change list can carry
            // over to the replacement.
            var old = Find(hash);
            Remove(hash);
            var e = new PackEntry();
            e.hash = hash;
            e.version = manifest.version;
            e.note = manifest.note;
            // Rebuilding identical content keeps its first build time. Otherwise the manifest's
            // UTC build time is shown in local time.
            e.built = old != null && !string.IsNullOrEmpty(old.built)
                ? old.built : manifest.builtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            e.files = manifest.files.Count;
            e.bytes = manifest.TotalBytes;
            if (changes != null && changes.Count > 0) e.changes.AddRange(changes);
            else if (old != null) e.changes.AddRange(old.changes);
            // Inserting at index 0 keeps the newest entry first, so Trim's cut from Keep onward
            // drops the oldest.
            Entries.Insert(0, e);
            Trim();
            return e;
        }

        /// <summary>
        /// Both lookups compare hashes ignoring case.
        /// </summary>
        public void Remove(string hash) { Entries.RemoveAll(x => string.Equals(x.hash, hash, StringComparison.OrdinalIgnoreCase)); }
        public PackEntry Find(string hash) { return Entries.Find(x => string.Equals(x.hash, hash, StringComparison.OrdinalIgnoreCase)); }

        public void Trim()
        {
            // Keep below 1 is raised to 1, so the newest entry always survives. With Keep = 30 and
            // 32 entries, RemoveRange(30, 2) drops the two oldest.
            if (Keep < 1) Keep = 1;
            if (Entries.Count > Keep) Entries.RemoveRange(Keep, Entries.Count - Keep);
        }

        public static string SnapshotFile(string folder, string hash)
        {
            return Path.Combine(folder, hash + ".json");
        }
    }
}
