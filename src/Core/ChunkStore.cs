using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Wolf
{
    /// <summary>
    /// Контентно-адресуемое хранилище для дедупликации между версиями модпака.
    ///
    /// Каждый файл разбивается на куски ChunkSize. Кусок = всё, что умещается
    /// на границе ChunkSize. Хеш куска = SHA-256 его содержимого. Кладётся как
    /// objects/ab/cd/abcdef.... Одна большая карта (100 МБ ассетов) меняется
    /// только локально — затрагиваются 1-2 её куска, остальные уже есть.
    /// </summary>
    public sealed class ChunkStore
    {
        /// <summary>1 МБ. Достаточно крупно, чтобы шапка манифеста оставалась
        /// читаемой, и достаточно мелко, чтобы правка 10 байт в 40 МБ-файле не
        /// форсировала перекачивать 40 МБ.</summary>
        public const int ChunkSize = 1 * 1024 * 1024;

        private readonly string root;

        public ChunkStore(string rootFolder)
        {
            // The root is resolved once to an absolute path, so every chunk path stays the same
            // even if the working directory changes later.
            root = Path.GetFullPath(rootFolder);
            Directory.CreateDirectory(root);
        }

        public string Root { get { return root; } }

        /// <summary>SHA-256 в hex, нижний регистр — так везде в манифестах.</summary>
        public static string HashOf(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(data));
        }

        /// <summary>
        /// Хеш файла потоком — не грузим большую карту целиком ради хеша.
        /// </summary>
        public static string HashOfFile(string path)
        {
            using (System.IO.Stream s = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(s));
        }

        public string ChunkPath(string sha)
        {
            // Two 2-character folder levels are cut from the hash. For example, "abcdef..." is
            // stored as root/ab/cd/abcdef..., so very short strings are rejected.
            if (string.IsNullOrEmpty(sha) || sha.Length < 6)
                throw new ArgumentException("bad chunk hash: " + sha);
            return Path.Combine(root,
                sha.Substring(0, 2), sha.Substring(2, 2), sha);
        }

        public bool Has(string sha, long expectedSize)
        {
            if (string.IsNullOrEmpty(sha)) return false;
            string p = ChunkPath(sha);
            if (!File.Exists(p)) return false;
            // A size of zero or less means the size is unknown, and only existence is checked.
            // FromJson gives 0 when "s" is missing.
            if (expectedSize <= 0) return true;
            try { return new FileInfo(p).Length == expectedSize; }
            catch { return false; }
        }

        public byte[] Read(string sha)
        {
            string p = ChunkPath(sha);
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }

        public bool HasAll(IList<ChunkRef> chunks)
        {
            if (chunks == null) return false;
            foreach (ChunkRef c in chunks)
                if (!Has(c.sha, c.size)) return false;
            // An empty list returns false even though the loop found nothing missing. ImportFile
            // returns an empty list for a zero-byte file.
            return chunks.Count > 0;
        }

        /// <summary>
        /// Кладёт кусок, если его ещё нет. Проверяет хеш — повреждённую
        /// загрузку не принимаем, иначе навсегда закрепим битую версию.
        /// </summary>
        public bool Put(string sha, byte[] data)
        {
            if (data == null) return false;
            string actual = HashOf(data);
            // The hash comparison ignores case, but the path below is built from the computed
            // lowercase hash. So stored names are always lowercase.
            if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
                return false;                                            // не то, за что себя выдаёт
            string p = ChunkPath(actual);
            // A file of the right length counts as already present, and its content is not read
            // again.
            if (File.Exists(p) && new FileInfo(p).Length == data.Length)
                return true;                                             // уже есть
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // The random suffix keeps two concurrent Puts of the same chunk from writing into one
            // temp file.
            string tmp = p + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllBytes(tmp, data);
            // File.Move without overwrite throws if the target exists, so the old file is removed
            // first.
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);                                           // атомарно в пределах тома
            return true;
        }

        /// <summary>
        /// Кладёт кусок БЕЗ проверки хеша записью через .tmp. Только для пути,
        /// где хеш куска уже посчитан перед этим.
        /// </summary>
        public void PutRaw(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This name ends in ".tmp" like the one in Put, so TotalSize skips it while it is
            // being written.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Режет файл на куски, записывает новые, возвращает рецепт.
        /// Куски уже на диске не перезаписываются.
        /// </summary>
        public List<ChunkRef> ImportFile(string filePath)
        {
            List<ChunkRef> refs = new List<ChunkRef>();
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] buf = new byte[ChunkSize];
                int n;
                // ReadFull returns 0 only at end of stream, so a zero-byte file yields no chunks.
                // A file of exactly 2 MB stops on the third read, which returns 0.
                while ((n = ReadFull(fs, buf)) > 0)
                {
                    // A short last read is copied to its exact length, so the hash covers only the
                    // n bytes that were read.
                    byte[] piece = n == buf.Length ? buf : Sub(buf, n);
                    string sha = HashOf(piece);
                    if (!Has(sha, piece.Length)) PutRaw(ChunkPath(sha), piece);
                    refs.Add(new ChunkRef(sha, piece.Length));
                    // Only the final piece can be short. A 2.5 MB file gives chunks of 1 MB, 1 MB
                    // and 0.5 MB.
                    if (n < buf.Length) break;
                    buf = new byte[ChunkSize];
                }
            }
            return refs;
        }

        /// <summary>
        /// Собирает файл из кусков. Пишет во временный, при успехе переименовывает —
        /// прерванная загрузка не оставляет полуфайл, который игра примет за готовый.
        /// </summary>
        public bool ExportFile(string targetPath, IList<ChunkRef> chunks,
                               Action<long> progress)
        {
            // Every chunk is checked before anything is written, so a missing chunk returns false
            // and leaves the target untouched.
            foreach (ChunkRef c in chunks)
                if (!Has(c.sha, c.size)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            string tmp = targetPath + ".wolf-tmp";
            using (FileStream @out = File.Create(tmp))
            {
                long done = 0;
                foreach (ChunkRef c in chunks)
                {
                    using (FileStream @in = File.OpenRead(ChunkPath(c.sha)))
                        @in.CopyTo(@out);
                    // Progress adds the sizes from the recipe, not the bytes actually copied.
                    done += c.size;
                    if (progress != null) progress(done);
                }
            }
            // File.Move without overwrite throws if the target exists, so the old file is deleted
            // first.
            if (File.Exists(targetPath)) File.Delete(targetPath);
            File.Move(tmp, targetPath);
            return true;
        }

        public long TotalSize()
        {
            long total = 0;
            foreach (string f in GamePaths.SafeFiles(root, "*", SearchOption.AllDirectories))
            {
                // Skips temp files still being written by Put or PutRaw.
                if (f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                // A file that disappears between listing and stat is left out of the total.
                try { total += new FileInfo(f).Length; } catch { }
            }
            return total;
        }

        // -- util -------------------------------------------------------------

        public static string ToHex(byte[] data)
        {
            // string.Concat(b.ToString("x2")) делает 32 000 коротких строк — на
            // большом файле это заметно. Считаем руками.
            StringBuilderHex sb = new StringBuilderHex(data.Length * 2);
            foreach (byte b in data) sb.Append(b);
            return sb.ToString();
        }

        private struct StringBuilderHex
        {
            private readonly char[] chars;
            private int pos;
            public StringBuilderHex(int length) { chars = new char[length]; pos = 0; }
            public void Append(byte b)
            {
                // The high nibble comes first. For example, 0xAB becomes "ab".
                chars[pos++] = HexChar(b >> 4);
                chars[pos++] = HexChar(b & 0xF);
            }
            private static char HexChar(int v)
            {
                // Uses lowercase letters to match the format the manifests expect.
                return (char)(v < 10 ? '0' + v : 'a' + v - 10);
            }
            public override string ToString() { return new string(chars, 0, pos); }
        }

        private static int ReadFull(Stream s, byte[] buffer)
        {
            int got = 0, n;
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // the buffer is full or Read returns 0.
            while (got < buffer.Length && (n = s.Read(buffer, got, buffer.Length - got)) > 0)
                got += n;
            return got;
        }

        private static byte[] Sub(byte[] source, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(source, r, count);
            return r;
        }
    }

    /// <summary>
    /// This is one step of a file recipe. The JSON keys are "h" for the hash and "s" for the size.
    /// </summary>
    public struct ChunkRef
    {
        public string sha;
        public long size;
        public ChunkRef(string sha, long size) { this.sha = sha; this.size = size; }

        public System.Collections.Generic.Dictionary<string, object> ToJson()
        {
            System.Collections.Generic.Dictionary<string, object> d =
                new System.Collections.Generic.Dictionary<string, object>();
            d["h"] = sha;
            d["s"] = size;
            return d;
        }

        public static ChunkRef FromJson(System.Collections.Generic.Dictionary<string, object> d)
        {
            // A missing "s" gives size 0, which Has treats as "don't check length".
            return new ChunkRef(Json.Str(d, "h", ""), Json.Long(d, "s", 0));
        }
    }
}
