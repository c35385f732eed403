namespace Wolf
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Самообновление лаунчера.
    ///
    /// Запущенный exe перезаписать нельзя, поэтому схема такая:
    ///   1. launcher.json - размер и хэш свежего лаунчера;
    ///   2. качаем launcher.exe в WolfLauncher.new.exe рядом;
    ///   3. проверяем размер и хэш;
    ///   4. текущий файл переименовывается в .old, скачанный встаёт на его место;
    ///      .old и недокачанные файлы убираются при следующем запуске.
    /// </summary>
    public static class LauncherUpdate
    {
        public const string FileName = "WolfLauncher.exe";
        /// <summary>
        /// The staging file sits in the launcher's own folder, so the final File.Move stays on one
        /// volume and is a rename rather than a copy.
        /// </summary>
        public const string StagingName = "WolfLauncher.new.exe";
        public const string OldSuffix = ".old";

        /// <summary>
        /// launcher.json рядом с адресом - небольшой файл, читается один раз при входе.
        /// Пуст, если свежего лаунчера нет или он не опознан.
        /// </summary>
        public static Info Fetch(string baseUrl, int timeoutMs)
        {
            string text;
            if (!Http.TryGet(baseUrl.TrimEnd('/') + "/launcher.json", timeoutMs, out text)) return null;

            try
            {
                var d = Json.ParseObject(text);
                var info = new Info
                {
                    size = Json.Long(d, "size", 0L),
                    sha = Json.Str(d, "sha256", ""),
                    version = Json.Str(d, "version", ""),
                    note = Json.Str(d, "note", ""),
                    url = baseUrl.TrimEnd('/') + "/launcher.exe",
                };
                // Anything without a positive size and a 64-character SHA-256 hex string is
                // treated as no update. A parse error also gives null.
                return info.size > 0 && info.sha.Length == 64 ? info : null;
            }
            catch { return null; }
        }

        /// <summary>Путь к запущенному процессу: свой файл - в записи или на флешке, не угадываем.</summary>
        public static string CurrentExePath()
        {
            try
            {
                var asm = Assembly.GetEntryAssembly();
                return asm == null ? null : asm.Location;
            }
            catch { return null; }
        }

        public static string CurrentVersion()
        {
            try
            {
                var v = Assembly.GetEntryAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return "0.0.0"; }
        }

        /// <summary>
        /// Свежее ли лаунчера: сравнивается размер своего файла с размером из launcher.json,
        /// при равном размере — хэш.
        /// </summary>
        public static bool IsNewer(Info info, string exePath)
        {
            // Any difference counts, so a server build that is older but has another size or hash
            // also returns true. Errors return false, so a read failure never starts an update.
            if (info == null || string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
            try
            {
                long local = new FileInfo(exePath).Length;
                if (local != info.size) return true; // размер разный - точно другая сборка
                // The file is hashed only when the sizes match, so the usual case never reads the
                // file's content.
                return !string.Equals(ChunkStore.HashOfFile(exePath), info.sha, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Скачать новый лаунчер рядом с текущим, под служебным именем: если скачивание или
        /// проверка сорвались, ни запущенный лаунчер, ни его файл не пострадали.
        /// Возвращает путь к проверенному файлу или null.
        /// </summary>
        public static string Download(Info info, string exePath, Action<string> log, int timeoutMs)
        {
            if (info == null || string.IsNullOrEmpty(exePath)) return null;
            string dir = Path.GetDirectoryName(exePath);
            string staging = Path.Combine(dir, StagingName);

            try
            {
                // The whole file is held in memory. Size is checked before hashing, so a short or
                // oversized download fails without a hash pass.
                byte[] data = Http.GetBytes(info.url, timeoutMs, null);
                if (data == null || data.LongLength != info.size)
                {
                    if (log != null) log("самообновление: размер не совпал (" + (data == null ? 0 : data.LongLength) + " вместо " + info.size + ")");
                    return null;
                }

                if (!string.Equals(ChunkStore.HashOf(data), info.sha, StringComparison.OrdinalIgnoreCase))
                {
                    if (log != null) log("самообновление: хэш не совпал");
                    return null;
                }

                // Staging is written only after both checks pass. A write cut off midway can leave
                // a partial file, and CleanStaging removes it on the next start.
                if (File.Exists(staging)) File.Delete(staging);
                File.WriteAllBytes(staging, data);
                return staging;
            }
            catch (Exception ex)
            {
                if (log != null) log("самообновление: " + ex.Message + " (" + info.url + ")");
                return null;
            }
        }

        /// <summary>
        /// Установка скачанного файла: текущий файл уходит на место
        /// WolfLauncher.exe.old, скачанный встаёт на его место, .old убирается
        /// при следующем запуске (CleanStaging).
        /// </summary>
        public static bool ApplyStaged(string exePath, string staging, Action<string> log)
        {
            if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(staging)) return false;
            if (!File.Exists(exePath) || !File.Exists(staging)) return false;

            // The suffix is appended, not substituted: WolfLauncher.exe becomes
            // WolfLauncher.exe.old.
            string oldFile = exePath + OldSuffix;

            try
            {
                // A leftover .old from an earlier update must go first, because File.Move onto an
                // existing name throws. If deleting it fails silently, the Move below throws and
                // the update is reported as failed.
                if (File.Exists(oldFile)) TryDelete(oldFile);

                // переименование открытого exe разрешено, перезапись - нет:
                // сначала прячем себя, потом ставим новый на место
                File.Move(exePath, oldFile);
                try
                {
                    File.Move(staging, exePath);
                }
                catch
                {
                    // Rollback: the running launcher's file goes back under its own name. The
                    // rethrow lets the outer catch log the error and return false.
                    try { File.Move(oldFile, exePath); } catch { }
                    throw;
                }
                if (log != null) log("самообновление: новая версия установлена, она запустится в следующий раз");
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log("самообновление: не удалось заменить файл — " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Убрать хвосты после обновления: прежний WolfLauncher.exe.old и
        /// недосохранённый WolfLauncher.new.exe. Вызывается на старте - к тому моменту блокировки сняты.
        /// </summary>
        public static void CleanStaging(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return;
            string dir = Path.GetDirectoryName(exePath);
            try
            {
                string staging = Path.Combine(dir, StagingName);
                if (File.Exists(staging)) TryDelete(staging);
            }
            catch { }
            // This is a separate try block, so a failure on the staging file still lets the .old
            // file be removed.
            try
            {
                string old = exePath + OldSuffix;
                if (File.Exists(old)) TryDelete(old);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            // File.Delete fails on read-only files, so the attribute is cleared first. Both steps
            // swallow errors because leftovers are tried again on the next start.
            try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            try { File.Delete(path); } catch { }
        }

        /// <summary>Содержимое <c>launcher.json</c>.</summary>
        public sealed class Info
        {
            public long size;
            public string sha = "";
            public string version = "";
            public string note = "";
            public string url = "";
        }
    }
}
