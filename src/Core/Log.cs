/*
 * Keeps an in-memory tail of recent log lines and also appends each line to a file. Add stamps the
 * message, trims the tail and writes the file under one lock, then notifies listeners. Snapshot
 * returns a copy of the tail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Wolf
{
    /// <summary>
    ///  урнал в памяти  файле
    /// </summary>
    public sealed class Log
    {
        private readonly string file;
        private readonly int capacity;
        private readonly object gate = new object();
        private readonly Queue<string> ring = new Queue<string>();
        public event Action<string> OnLine;

        public Log(string folder, string name, int capacity)
        {
            this.capacity = capacity;
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, name);
        }

        public string FilePath { get { return file; } }

        public void Add(string message)
        {
            // Local wall-clock time, hours to seconds, with no date.
            string line = "[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + message;
            lock (gate)
            {
                ring.Enqueue(line);
                while (ring.Count > capacity) ring.Dequeue();
                try
                {
                    // File errors are swallowed, so the in-memory tail and the OnLine listeners
                    // still get the line.
                    File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
            // Raised outside the lock on the caller's thread, so a slow handler does not block
            // other writers.
            if (OnLine != null) OnLine(line);
        }

        public string[] Snapshot()
        {
            // A copy, so callers can enumerate it while other threads keep logging.
            lock (gate) return ring.ToArray();
        }
    }
}
