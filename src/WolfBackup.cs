/*
 * Backs up each world folder under a saves directory into its own timestamped zip inside a
 * per-world subfolder of the backup root, then rotates old zips. BackupWorld streams every file
 * into a new archive and adds an optional metadata entry holding world, creation time and note. It
 * calls Prune after each success, so rotation covers all world folders every time any world is
 * backed up. List reads that metadata back into BackupItem records, which Restore and Delete then
 * take as input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Wolf
{
    // Авто-бэкап миров: сейвы копируются в архив с таймстемпом,
    // потом ротация - хранить последние N и по одному за каждый день в
    // пределах M дней, остальное в мусор.

    public sealed class BackupManager
    {
        /// <summary>
        /// Holds one subfolder per world; Prune looks only at zips directly inside those
        /// subfolders, while List and TotalSize search recursively.
        /// </summary>
        private readonly string backupRoot;
        /// <summary>
        /// Raised only by Prune, once per deleted archive.
        /// </summary>
        public event Action<string> OnEvent;

        /// <summary>
        /// Read on every Prune run: the newest KeepLast zips of each world folder survive
        /// regardless of age.
        /// </summary>
        public int KeepLast = 20;
        /// <summary>
        /// Number of distinct local calendar days, counted from the newest backup down, that each
        /// keep one backup; days with no backups do not count toward it.
        /// </summary>
        public int KeepDays = 7;

        public BackupManager(string backupRoot)
        {
            this.backupRoot = backupRoot;
        }

        public string Root { get { return backupRoot; } }

        /// <summary>
        /// Returns the paths of archives actually written; a world whose backup fails adds nothing,
        /// and a missing saves folder gives an empty list after one log line.
        /// </summary>
        public List<string> BackupAll(string savesDir, string note, Action<string> log)
        {
            var done = new List<string>();
            if (!Directory.Exists(savesDir))
            {
                if (log != null) log("Папка сохранений не найдена: " + savesDir);
                return done;
            }
            foreach (var world in GamePaths.Worlds(savesDir))
            {
                string zip = BackupWorld(savesDir, world, note, log);
                if (zip != null) done.Add(zip);
            }
            return done;
        }

        public string BackupWorld(string savesDir, string world, string note, Action<string> log)
        {
            string worldDir = Path.Combine(savesDir, world);
            if (!Directory.Exists(worldDir)) return null;

            // Each world gets its own folder, which is the unit Prune rotates within and the
            // fallback world name List uses when an archive has no metadata.
            string dir = Path.Combine(backupRoot, GamePaths.SafeName(world, "world"));
            Directory.CreateDirectory(dir);
            // Local time with one-second resolution, so two backups of a world in the same second
            // would share a name; the loop below appends _1, _2 and so on until a free name is
            // found.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string zip = Path.Combine(dir, stamp + ".zip");
            int n = 1;
            while (File.Exists(zip))
            {
                zip = Path.Combine(dir, stamp + "_" + n.ToString(CultureInfo.InvariantCulture) + ".zip");
                n++;
            }

            // Any exception past this point, Prune's included, deletes the zip and returns null.
            try
            {
                if (File.Exists(zip)) File.Delete(zip);
                using (var stream = File.Create(zip))
                using (var arc = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string f in GamePaths.SafeFiles(worldDir, "*", SearchOption.AllDirectories))
                    {
                        // Entry names are paths relative to the world folder with forward slashes,
                        // e.g. sub\a.dat becomes sub/a.dat, the form Restore maps back to local
                        // separators.
                        string rel = f.Substring(worldDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                        try
                        {
                            // Sharing ReadWrite and Delete lets the file be read while another
                            // process still holds it open for writing.
                            using (var fin = new FileStream(f, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete))
                            {
                                // The entry is created only after the source opened, so a skipped
                                // file leaves no empty entry behind.
                                var entry = arc.CreateEntry(rel, CompressionLevel.Optimal);
                                using (var src = entry.Open())
                                    fin.CopyTo(src);
                            }
                        }
                        catch (IOException)
                        {
                            // открытый игрой мир лочит файлы - пропускаем, не валим весь бэкап
                            if (log != null) log("пропущен занятый файл: " + rel);
                        }
                    }
                    // Without a note there is no metadata entry, so List falls back to the folder
                    // name for World and leaves Note null.
                    if (!string.IsNullOrEmpty(note))
                    {
                        var meta = arc.CreateEntry("_wolfbackup.txt");
                        using (var w = new StreamWriter(meta.Open(), new UTF8Encoding(false)))
                        {
                            w.WriteLine("world=" + world);
                            w.WriteLine("created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                            w.WriteLine("note=" + note);
                        }
                    }
                }
                // The size is read after both usings have closed, so it reflects the finished
                // archive.
                if (log != null) log("бэкап: " + Path.GetFileName(zip) + " (" +
                    GamePaths.HumanSize(new FileInfo(zip).Length) + ")");
                Prune();
                return zip;
            }
            catch (Exception ex)
            {
                if (log != null) log("ошибка бэкапа " + world + ": " + ex.Message);
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                return null;
            }
        }

        /// <summary>
        /// One archive as seen by List or Prune; CreatedUtc is the zip's last write time, not the
        /// created= line, and Prune fills only File, Size and CreatedUtc.
        /// </summary>
        public sealed class BackupItem
        {
            public string World;
            public string File;
            public DateTime CreatedUtc;
            public long Size;
            public string Note;

            public override string ToString()
            {
                // Shows local day.month.year hours:minutes and size; the note and its two-space
                // separator are left out when Note is null or empty.
                return CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) +
                    "  " + GamePaths.HumanSize(Size) + (string.IsNullOrEmpty(Note) ? "" : "  " + Note);
            }
        }

        /// <summary>
        /// An empty world lists every archive under the root recursively, otherwise only that
        /// world's folder; unreadable archives are dropped silently, and the result is newest first
        /// by write time.
        /// </summary>
        public List<BackupItem> List(string world)
        {
            var list = new List<BackupItem>();
            string dir = string.IsNullOrEmpty(world) ? backupRoot :
                Path.Combine(backupRoot, GamePaths.SafeName(world, "world"));
            if (!Directory.Exists(dir)) return list;
            foreach (string f in GamePaths.SafeFiles(dir, "*.zip", SearchOption.AllDirectories))
            {
                try
                {
                    var item = new BackupItem();
                    item.File = f;
                    // Restore uses this value as the destination folder name, so an archive
                    // without metadata restores under its containing folder's name.
                    item.World = ReadWorldName(f) ?? Path.GetFileName(Path.GetDirectoryName(f));
                    item.Size = new FileInfo(f).Length;
                    item.CreatedUtc = File.GetLastWriteTimeUtc(f);
                    // Each ReadNoteField call reopens the archive, so every zip is opened twice
                    // while listing.
                    item.Note = ReadNoteField(f, "note");
                    list.Add(item);
                }
                catch { }
            }
            list.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
            return list;
        }

        private static string ReadWorldName(string zipPath)
        {
            return ReadNoteField(zipPath, "world");
        }

        /// <summary>
        /// Returns the trimmed text after the first = on the first line whose trimmed key matches
        /// case-insensitively, e.g. key note on line "note = before update" gives "before update";
        /// a missing entry or key, an unreadable zip or a line starting with = gives null.
        /// </summary>
        private static string ReadNoteField(string zipPath, string key)
        {
            try
            {
                using (var arc = ZipFile.OpenRead(zipPath))
                {
                    var meta = arc.GetEntry("_wolfbackup.txt");
                    if (meta == null) return null;
                    using (var r = new StreamReader(meta.Open(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            int i = line.IndexOf('=');
                            if (i > 0 && line.Substring(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                                return line.Substring(i + 1).Trim();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // ротация: свежие KeepLast всегда, плюс по одному за каждый день KeepDays
        public void Prune()
        {
            // Each top-level folder under the root is rotated on its own, after sorting its zips
            // newest first by write time.
            if (!Directory.Exists(backupRoot)) return;
            foreach (string dir in GamePaths.SafeDirs(backupRoot))
            {
                var files = new List<BackupItem>();
                foreach (string f in GamePaths.SafeFiles(dir, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var item = new BackupItem();
                        item.File = f; item.Size = new FileInfo(f).Length;
                        item.CreatedUtc = File.GetLastWriteTimeUtc(f);
                        files.Add(item);
                    }
                    catch { }
                }
                files.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Count && i < KeepLast; i++) keep.Add(files[i].File);
                var days = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in files)
                {
                    string day = it.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Walking newest first, the first archive of each local day is kept until
                    // KeepDays days are collected. With KeepLast 2, KeepDays 3 and backups on days
                    // A (three), B (two), C and D (one each), the kept set is A's two newest plus
                    // the newest of A, B and C, so A's oldest, B's older one and D's are deleted.
                    if (days.Contains(day) || days.Count >= KeepDays) continue;
                    days.Add(day); keep.Add(it.File);
                }
                foreach (var it in files)
                {
                    // A failed delete is ignored and tried again on the next Prune.
                    if (keep.Contains(it.File)) continue;
                    try
                    {
                        File.Delete(it.File);
                        if (OnEvent != null) OnEvent("удалён старый бэкап: " + Path.GetFileName(it.File));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Extracts into savesDir/item.World, overwriting same-named files; files already there but
        /// absent from the archive stay. On a throw, error gets the message and some entries may
        /// already be written.
        /// </summary>
        public bool Restore(BackupItem item, string savesDir, out string error)
        {
            error = null;
            if (item == null || !File.Exists(item.File)) { error = "архив не найден"; return false; }
            string dest = Path.Combine(savesDir, item.World);
            try
            {
                Directory.CreateDirectory(dest);
                using (var arc = ZipFile.OpenRead(item.File))
                {
                    foreach (var e in arc.Entries)
                    {
                        // The metadata entry describes the backup, not the world, so it is never
                        // extracted.
                        if (e.FullName.Equals("_wolfbackup.txt", StringComparison.OrdinalIgnoreCase)) continue;
                        string target = Path.GetFullPath(Path.Combine(dest, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // Comparing with dest plus a trailing separator rejects both ../ escapes
                        // and sibling folders whose names merely start with dest's name; such
                        // entries are skipped without any report.
                        if (!target.StartsWith(Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            continue; // защита от путей вне папки мира
                        // An entry with an empty Name is a directory record.
                        if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                    }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Returns true also when item is null or the file is already gone; false only when
        /// deletion throws.
        /// </summary>
        public bool Delete(BackupItem item)
        {
            try { if (item != null && File.Exists(item.File)) File.Delete(item.File); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Sums every zip under the root recursively, skipping files whose size cannot be read.
        /// </summary>
        public long TotalSize()
        {
            long s = 0;
            foreach (string f in GamePaths.SafeFiles(backupRoot, "*.zip", SearchOption.AllDirectories))
                try { s += new FileInfo(f).Length; } catch { }
            return s;
        }
    }
}
