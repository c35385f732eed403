/*
 * Loads an XML-style config file as raw lines and picks out each line carrying a name="..."
 * value="..." pair, keeping one ConfigProp per match that points back at its line. Reads go
 * through Find with a lower-cased key. Writes splice the escaped value into the stored line, so
 * everything else stays as read until Save writes all lines back. Load must run first: it sets the
 * path Save writes to, even when loading fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Wolf {
    /// <summary>
    /// LineIndex is the position in the loaded line list that Set rewrites; Key is the lower-cased
    /// Name that Find compares against.
    /// </summary>
    public sealed class ConfigProp {
        public string Name;
        public string Key;
        public string Value;
        public string Comment = "";
        public int LineIndex;
    }

    /// <summary>
    /// serverconfig.xml keeps its format: comments are preserved and only the value="..."
    /// text is replaced on save, nothing is re-serialised.
    /// </summary>
    public sealed class ServerConfig {
        /// <summary>
        /// Name must come before value on one line with only whitespace between, so a pair split
        /// over lines or written value-first is not picked up.
        /// </summary>
        private static readonly Regex PropRegex = new Regex(
            @"name\s*=\s*""(?<name>[^""]*)""\s*value\s*=\s*""(?<value>[^""]*)""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly List<string> lines = new List<string>();
        private readonly List<ConfigProp> props = new List<ConfigProp>();
        private string path;

        public string FilePath { get { return path; } }
        public bool Loaded { get { return path != null && lines.Count > 0; } }
        public IList<ConfigProp> Properties { get { return props; } }

        /// <summary>
        /// Earlier state is cleared before the file check, so a failed call leaves an unloaded
        /// object. Returns true only when at least one property line was found.
        /// </summary>
        public bool Load(string file) {
            path = file;
            lines.Clear();
            props.Clear();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;

            string[] all;
            try { all = File.ReadAllLines(file, Encoding.UTF8); }
            catch { return false; }

            for (int i = 0; i < all.Length; i++) {
                lines.Add(all[i]);
                Match m = PropRegex.Match(all[i]);
                if (!m.Success) continue;
                var p = new ConfigProp();
                p.Name = m.Groups["name"].Value;
                // The raw text is entity-decoded, so value="a&amp;b" yields a&b; Set escapes it
                // again on write.
                p.Value = System.Net.WebUtility.HtmlDecode(m.Groups["value"].Value);
                p.LineIndex = i;
                p.Key = p.Name.ToLowerInvariant();

                // Only a comment after the matched pair on the same line counts; since the search
                // starts past the match, any hit is above index 0. Example: value="8" /> <!--
                // slots --> gives Comment "slots".
                int c = all[i].IndexOf("<!--", m.Index + m.Length, StringComparison.Ordinal);
                if (c > 0) {
                    string cmt = all[i].Substring(c).Trim();
                    if (cmt.StartsWith("<!--", StringComparison.Ordinal)) cmt = cmt.Substring(4);
                    if (cmt.EndsWith("-->", StringComparison.Ordinal)) cmt = cmt.Substring(0, cmt.Length - 3);
                    p.Comment = cmt.Trim();
                }
                // Duplicate names are all kept, but Find returns the first in file order.
                props.Add(p);
            }
            return props.Count > 0;
        }

        public ConfigProp Find(string name) {
            // A null name becomes "" and matches only an empty name attribute.
            string k = (name ?? "").ToLowerInvariant();
            foreach (ConfigProp p in props) if (p.Key == k) return p;
            return null;
        }

        public string Get(string name, string def) {
            ConfigProp p = Find(name);
            return p != null ? p.Value : def;
        }

        public int GetInt(string name, int def) {
            int v;
            // A missing or unparsable value gives def; invariant culture parses "26900" the same
            // on every locale, and surrounding whitespace is accepted.
            return int.TryParse(Get(name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public bool GetBool(string name, bool def) {
            // Any casing of true/1/yes or false/0/no is recognised; anything else, such as "on" or
            // a missing property, returns def.
            switch ((Get(name, "") ?? "").Trim().ToLowerInvariant()) {
                case "true": case "1": case "yes": return true;
                case "false": case "0": case "no": return false;
                default: return def;
            }
        }

        /// <summary>Does not write the file yet — call Save().</summary>
        public bool Set(string name, string value) {
            // An unknown name or an unchanged value returns false without touching the lines, so
            // the result tells whether anything changed.
            ConfigProp p = Find(name);
            if (p == null) return false;
            string v = value == null ? "" : value;
            if (p.Value == v) return false;
            string line = lines[p.LineIndex];
            // The line is matched again to locate the value text, and only that span is replaced;
            // changing 26900 to 27000 keeps everything outside the quotes.
            Match m = PropRegex.Match(line);
            if (!m.Success) return false;
            Group g = m.Groups["value"];
            // Escaping keeps quotes and ampersands from breaking the attribute; p.Value keeps the
            // unescaped text, matching what Load decodes.
            lines[p.LineIndex] = line.Substring(0, g.Index) + System.Security.SecurityElement.Escape(v) + line.Substring(g.Index + g.Length);
            p.Value = v;
            return true;
        }

        public bool SetInt(string name, int value) {
            return Set(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool SetBool(string name, bool value) {
            return Set(name, value ? "true" : "false");
        }

        public bool Save(out string error) {
            error = null;
            if (string.IsNullOrEmpty(path)) { error = "файл не загружен"; return false; }
            try {
                if (File.Exists(path)) {
                    // one backup, no cleanup policy
                    string bak = path + ".wolfbak";
                    // A failed backup copy is ignored and the save still goes ahead.
                    try { File.Copy(path, bak, true); } catch { }
                }
                // Every kept line is written, as UTF-8 without a byte-order mark.
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Pre-flight check of the settings against known engine constraints.
        /// </summary>
        public List<string> Validate() {
            var problems = new List<string>();
            // Each check below reads through Get, so a missing property is judged by its default
            // value.
            if (!Loaded) { problems.Add("serverconfig.xml не загружен"); return problems; }

            string name = Get("ServerName", "");
            if (string.IsNullOrWhiteSpace(name)) problems.Add("ServerName пустой");
            if (name.Length > 60) problems.Add("ServerName длиннее 60 символов");

            int port = GetInt("ServerPort", 0);
            // A missing or non-numeric port becomes 0 and is reported as out of range.
            if (port < 1024 || port > 65535) problems.Add("ServerPort должен быть в диапазоне 1024-65535");

            int slots = GetInt("ServerMaxPlayerCount", 0);
            if (slots < 1 || slots > 64) problems.Add("ServerMaxPlayerCount: допустимо 1-64");

            string gameName = Get("GameName", "");
            if (string.IsNullOrWhiteSpace(gameName)) problems.Add("GameName пустой — сохранение не создастся");
            else if (Regex.IsMatch(gameName, @"[^A-Za-z0-9_\-. ]")) problems.Add("GameName: только латиница, цифры, _ - . и пробел");

            string world = Get("GameWorld", "");
            if (string.Equals(world, "RWG", StringComparison.OrdinalIgnoreCase)) {
                int size = GetInt("WorldGenSize", 6144);
                // Only 6144, 8192 and 10240 pass: 7168 is in range but 7168 % 2048 = 1024. A
                // missing size defaults to 6144 and passes.
                if (size < 6144 || size > 10240 || size % 2048 != 0)
                    problems.Add("WorldGenSize для RWG: 6144, 8192 или 10240");
            }

            // Checked only when telnet is on; a missing TelnetPort counts as 8081.
            if (GetBool("TelnetEnabled", false) && GetInt("TelnetPort", 8081) == port)
                problems.Add("TelnetPort совпадает с ServerPort");

            return problems;
        }

        /// <summary>
        /// Worlds known at this install: serverroot + AppData GeneratedWorlds.
        /// </summary>
        public static List<string> KnownWorlds(string serverRoot) {
            // Folder names are added once each (case-sensitive Contains) from the root's
            // Data/Worlds and the per-user GeneratedWorlds folder, then sorted case-insensitively.
            var worlds = new List<string>();

            if (!string.IsNullOrEmpty(serverRoot)) {
                string win = Path.Combine(serverRoot, "Data", "Worlds");
                foreach (string d in Wolf.GamePaths.SafeDirs(win)) {
                    string n = Path.GetFileName(d);
                    if (!worlds.Contains(n)) worlds.Add(n);
                }
                string unixRel = Path.Combine(serverRoot, "Data", "Worlds");
                foreach (string d in Wolf.GamePaths.SafeDirs(unixRel)) {
                    string n = Path.GetFileName(d);
                    if (!worlds.Contains(n)) worlds.Add(n);
                }
            }

            foreach (string d in Wolf.GamePaths.SafeDirs(Path.Combine(Wolf.GamePaths.AppData7Dtd, "GeneratedWorlds"))) {
                string n = Path.GetFileName(d);
                if (!worlds.Contains(n)) worlds.Add(n);
            }

            worlds.Sort(StringComparer.OrdinalIgnoreCase);
            return worlds;
        }

        /// <summary>
        /// Where this install stores saves: UserDataFolder/Saves, else 7DaysToDieServer_Data/serverdata/Saves.
        /// </summary>
        public string SavesFolder(string serverRoot) {
            // When UserDataFolder is set it decides the result: a relative value is placed under
            // serverRoot, ud/Saves wins if it exists, a folder already named Saves is used as is,
            // and otherwise ud/Saves is returned though it does not exist yet.
            string userData = Get("UserDataFolder", "");
            if (!string.IsNullOrWhiteSpace(userData)) {
                string ud = userData.Trim();
                if (!Path.IsPathRooted(ud)) ud = Path.Combine(serverRoot ?? "", ud);
                string cand = Path.Combine(ud, "Saves");
                if (Directory.Exists(cand)) return cand;
                if (Directory.Exists(ud) && Path.GetFileName(ud).Equals("Saves", StringComparison.OrdinalIgnoreCase))
                    return ud;
                return cand;
            }
            // Without that setting, two folders under the root are tried in order, then the
            // per-user Saves folder is returned unchecked.
            if (!string.IsNullOrEmpty(serverRoot)) {
                string rel = Path.Combine(serverRoot, "7DaysToDieServer_Data", "serverdata", "Saves");
                if (Directory.Exists(rel)) return rel;
                string unix = Path.Combine(serverRoot, "UserData", "Saves");
                if (Directory.Exists(unix)) return unix;
            }
            return Path.Combine(Wolf.GamePaths.AppData7Dtd, "Saves");
        }

        /// <summary>
        /// Find compares names case-insensitively; a name absent from the loaded file makes Get
        /// return its default and Set return false.
        /// </summary>
        public static readonly string[] GeneralKeys = new string[] {
            "ServerName", "ServerDescription", "ServerPassword", "ServerWebsiteURL",
            "Region", "Language", "ServerLoginConfirmationText"
        };
        public static readonly string[] NetworkKeys = new string[] {
            "ServerPort", "ServerVisibility", "ServerMaxPlayerCount", "ServerReservedSlots",
            "ServerMaxWorldTransferSpeedKiBps", "ServerMaxWorldTransferSpeedKiBs",
            "ServerDisabledNetworkProtocols", "ServerAllowCrossplay", "EACEnabled"
        };
        public static readonly string[] WorldKeys = new string[] {
            "GameWorld", "WorldGenSeed", "WorldGenSize", "GameName", "GameMode",
            "PlayerSafeZoneLevel", "PlayerSafeZoneHours", "MaxSpawnedZombies",
            "MaxSpawnedAnimals", "ServerMaxAllowedViewDistance", "LandClaimCount", "PlayerKillingMode"
        };
        public static readonly string[] AdminKeys = new string[] {
            "TelnetEnabled", "TelnetPort", "TelnetPassword", "WebDashboardEnabled",
            "WebDashboardPort", "EnableMapRendering", "TerminalWindowEnabled",
            "AdminFileName", "SaveDataLimit"
        };
    }
}
