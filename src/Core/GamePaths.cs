/*
 * Resolves the folders and files the launcher and server use: per-user settings folders, the
 * game's roaming data folder, the dedicated server's config file, and the installed game client,
 * found through Steam's registry entry and its library list. The folder-listing helpers turn any
 * access error into an empty array, so callers can walk folders without their own try/catch.
 * SafeName and HumanSize turn raw names and byte counts into strings fit for file names and for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Wolf
{
    /// <summary>
    /// Где что лежит: папки настроек, папка игры в Steam, сохранения; безопасный обход папок.
    /// </summary>
    public static class GamePaths
    {
        /// <summary>
        /// Per-user roaming folder, looked up again on every access.
        /// </summary>
        private static string AppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }

        public static string SettingsDir(string name)
        {
            // The folder is created if it is missing, so callers can write into the returned path
            // at once; CreateDirectory does nothing when the folder already exists.
            string dir = Path.Combine(AppData, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string AppData7Dtd
        {
            get { return Path.Combine(AppData, "7DaysToDie"); }
        }

        public static string ServerConfig(string serverRoot)
        {
            return Path.Combine(serverRoot, "serverconfig.xml");
        }

        /// <summary>Папка Steam из реестра (HKCU\Software\Valve\Steam, SteamPath); null, если Steam не найден.</summary>
        public static string SteamDir()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    // A missing subkey gives a null key, and a non-string value gives null. A path
                    // that no longer exists on disk is also treated as no Steam.
                    string path = key == null ? null : key.GetValue("SteamPath") as string;
                    return !string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Папка установленной игры (с 7DaysToDie.exe) во всех библиотеках Steam;
        /// steamDir - папка Steam, null - из реестра. null, если игра не найдена.
        /// </summary>
        public static string ClientRoot(string steamDir)
        {
            string steam = steamDir ?? SteamDir();
            if (steam == null) return null;
            // The main Steam folder is always searched first, before any extra libraries found in
            // libraryfolders.vdf.
            var libraries = new List<string> { steam };
            try
            {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                // Each "path" "..." pair in the VDF text is one library root. VDF doubles its
                // backslashes, so these are collapsed, e.g. C:\\Games becomes C:\Games. A missing
                // or unreadable file leaves only the main folder to search.
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch { }
            // The first library whose game folder holds the executable wins; a library listed
            // twice is simply checked twice.
            foreach (string lib in libraries)
            {
                string root = Path.Combine(lib, "steamapps", "common", "7 Days To Die");
                if (File.Exists(Path.Combine(root, "7DaysToDie.exe"))) return root;
            }
            return null;
        }

        public static string ClientModsDir(string root)
        {
            return Path.Combine(root, "Mods");
        }

        public static string HumanSize(long bytes)
        {
            string[] units = { "Б", "КБ", "МБ", "ГБ" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value drops below 1024 or the largest unit is reached,
            // e.g. 1536 becomes 1.5 at unit 1 and prints as "1.5 КБ". Sizes beyond the last unit
            // stay in it, e.g. 2 TiB prints as "2048.0 ГБ". Math.Abs lets negative sizes scale the
            // same way.
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Bytes are shown with no decimals and larger units with one; the invariant culture
            // always uses a dot as the decimal separator.
            return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public static string[] SafeDirs(string dir)
        {
            // Any failure, such as a missing folder, denied access or a null path, yields an empty
            // array instead of an exception.
            try { return Directory.GetDirectories(dir); }
            catch { return new string[0]; }
        }

        public static string[] SafeFiles(string dir, string pattern, SearchOption option)
        {
            try { return Directory.GetFiles(dir, pattern, option); }
            catch { return new string[0]; }
        }

        /// <summary>Имена папок миров в папке сохранений.</summary>
        public static List<string> Worlds(string savesDir)
        {
            // Returns bare folder names sorted without regard to case; a missing or unreadable
            // saves folder gives an empty list.
            return SafeDirs(savesDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string SafeName(string name, string fallback)
        {
            // The explicit list replaces these characters whatever the platform reports as
            // invalid.
            char[] bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            // Null becomes empty. Each bad or control character becomes '_', then surrounding
            // spaces and trailing dots are removed, e.g. " a:b. " gives "a_b". If nothing is left,
            // the fallback is returned.
            string s = new string((name ?? "").Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return s.Length == 0 ? fallback : s;
        }
    }
}
