/*
 * Runs the server executable under mono as a child process, with XDG_CONFIG_HOME set to a test
 * home, and gathers stdout and stderr lines into one locked list that tests poll. The constructor
 * waits up to 60 s for the ready text. Stop closes stdin and returns the exit code, and Dispose
 * stops the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Wolf.Tests
{
    /// <summary>WolfServer.exe отдельным процессом, с папкой настроек в home.</summary>
    public sealed class ServerRun : IDisposable
    {
        private readonly Process p;
        private readonly List<string> lines = new List<string>();
        public readonly string Url;

        public ServerRun(string root, string home, int port)
        {
            Url = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WolfServer.exe") + "\" \"" + root + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            p = Process.Start(start);
            // Both streams append under the same lock, so Output mixes them in order of arrival.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The wait result is ignored here; a server that never starts shows up in the caller's
            // later asserts.
            WaitFor("раздаёт набор", 60);
        }

        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        public bool WaitFor(string text, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (Output.Contains(text)) return true;
                // After the process exits, this rechecks the text once before giving up. Because
                // of i > 0, an early exit is only concluded after at least one 100 ms pause.
                if (p.HasExited && i > 0 && !Output.Contains(text)) return false;
                Thread.Sleep(100);
            }
            return false;
        }

        public int Stop()
        {
            // An empty line followed by closing stdin is the stop request. Errors are ignored in
            // case the pipe is already gone.
            try { p.StandardInput.WriteLine(); p.StandardInput.Close(); } catch { }
            // After 60 s the process is killed, and the exit code then reflects the kill.
            if (!p.WaitForExit(60000)) p.Kill();
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Dispose()
        {
            if (!p.HasExited) Stop();
            p.Dispose();
        }
    }
}
