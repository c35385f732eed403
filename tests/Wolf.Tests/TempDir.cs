/*
 * Creates a uniquely named directory under the system temp path, helps build paths and write files
 * inside it, and deletes it with all its contents on Dispose.
 */
using System;
using System.IO;

namespace Wolf.Tests
{
    public sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wolf-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        /// <summary>
        /// Creates any missing parent folders before writing, then returns the full path.
        /// </summary>
        public string File(string rel, string text)
        {
            string full = Sub(rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        public string Sub(string rel) { return System.IO.Path.Combine(Path, rel); }

        public void Dispose()
        {
            // Errors from the delete, such as a file still in use, are ignored so cleanup never
            // fails a test.
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
