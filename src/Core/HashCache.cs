using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Wolf
{
    /// <summary>
    /// Кэш SHA-256 файлов Mods/ по (путь, размер, время записи).
    ///
    /// На большом модпаке главная цена публикации — SHA-256 всех файлов;
    /// с кэшем заново хешируются только изменённые.
    ///
    /// Ключ включает путь, размер в байтах и время последней записи в UTC —
    /// любая правка файла меняет размер или mtime, значит кэш устаревает сам,
    /// без отдельных инвалидаций.
    /// </summary>
    public sealed class HashCache
    {
        /// <summary>
        /// Keys are compared without case, so paths that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, string> map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string file;
        private bool dirty;
        private int hits;
        private int misses;

        public HashCache(string cacheFile)
        {
            file = cacheFile;
            Load();
        }

        public int Hits { get { return hits; } }
        public int Misses { get { return misses; } }

        /// <summary>
        /// SHA-256 файла: из кэша, если (путь, размер, mtime) те же, иначе
        /// считает (ChunkStore.HashOfFile) и запоминает.
        /// </summary>
        public string HashOf(string path, long size, DateTime lastWriteUtc)
        {
            string key = Key(path, size, lastWriteUtc);
            string cached;
            if (map.TryGetValue(key, out cached))
            {
                hits++;
                return cached;
            }
            misses++;
            string h = ChunkStore.HashOfFile(path);
            map[key] = h;
            dirty = true;
            return h;
        }

        private static string Key(string path, long size, DateTime mtime)
        {
            // Ticks are taken in UTC with invariant formatting. One instant always gives one key,
            // for example "Mods/a.pak|1048576|<ticks>".
            return path + "|"
                + size.ToString(CultureInfo.InvariantCulture) + "|"
                + mtime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    // The last '|' separates the hash, because the key itself contains '|'. Lines
                    // with no separator, or one at position 0, are skipped.
                    int sep = line.LastIndexOf('|');
                    if (sep > 0) map[line.Substring(0, sep)] = line.Substring(sep + 1);
                }
            }
            catch { }   // битый кэш = пересчёт по факту, на сборку не влияет
        }

        public void Save()
        {
            // Nothing is written when no new hash was computed.
            if (!dirty) return;
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                List<string> lines = new List<string>(map.Count);
                // Entries are never removed, so old keys are saved along with new ones.
                foreach (KeyValuePair<string, string> kv in map)
                    lines.Add(kv.Key + "|" + kv.Value);
                // The file is written as UTF-8 without a BOM.
                File.WriteAllLines(file, lines.ToArray(), new UTF8Encoding(false));
                // The flag is cleared only after a successful write, so a failed save is tried
                // again on the next call.
                dirty = false;
            }
            catch { }   // нет прав / место закончилось — сборка всё равно удалась
        }
    }
}
