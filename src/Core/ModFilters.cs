/*
 * Decides which mod folders and which single files under the mods folder are left out of a
 * package. Exclusions build up in one instance from up to three sources (a JSON list of path
 * globs, a comma-separated server-only list in an XML config, and a plain text file), plus fixed
 * built-in rules. ForThisServer loads these sources in that order and ignores any that are missing
 * or fail. Callers ask IsModExcluded for each top-level folder name and IsFileExcluded for each
 * "Mod/inner/path" string, and Sources keeps one readable line per loaded config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Wolf
{
    /// <summary>
    /// Что пакуем и что не пакуем:
    ///
    ///  • ModSync: конфиг C:\ProgramData\ModSyncServer\config.json,
    ///    список exclude_patterns («ModName/SubPath»).
    ///  • AntiCheat: AntiCheatConfig.xml, ServerOnlyMods — моды, которые
    ///    сервер грузит, а клиенту не нужны. Их в пакет не кладём.
    ///  • exclude.txt в папке настроек — пользовательские исключения.
    ///
    /// Фильтры кумулятивные: сначала ModSync, потом AntiCheat и exclude.txt.
    /// </summary>
    public sealed class ModFilters
    {
        /// <summary>
        /// Whole-mod exclusions compared without case, so "ModA" and "moda" are one entry and
        /// repeated adds are ignored; the loaders count only names that were actually new.
        /// </summary>
        private readonly HashSet<string> excludedMods =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Regexes built by AddFilePattern, each tested against the slash-prefixed relative path in
        /// IsFileExcluded.
        /// </summary>
        private readonly List<Regex> excludedFiles = new List<Regex>();
        /// <summary>
        /// Readable log lines, such as a rule count or an error message, appended as configs load;
        /// a missing file adds nothing.
        /// </summary>
        private readonly List<string> sources = new List<string>();

        public IList<string> Sources { get { return sources; } }
        public IEnumerable<string> ExcludedMods
        {
            // Sorted on each read, so the list always shows in the same case-insensitive order
            // whatever the insertion order was.
            get { return excludedMods.OrderBy(s => s, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>Папка-мод целиком вырезается из пакета (ServerOnlyMods и т.п.).</summary>
        public bool IsModExcluded(string modFolderName)
        {
            // An empty name counts as excluded, so a folder whose name cannot be taken never
            // enters the load order.
            if (string.IsNullOrEmpty(modFolderName)) return true;
            if (excludedMods.Contains(modFolderName)) return true;
            // Any dot-prefixed folder is dropped here, before the fixed list is checked.
            if (modFolderName.StartsWith(".", StringComparison.Ordinal)) return true; // .git и пр.
            foreach (string d in AlwaysExcludedDirs)
                if (string.Equals(modFolderName, d, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Один файл по пути внутри Mods/ вида "ИмяМода/внутри/файла.ext".
        /// Регистр сравниваем без учёта.
        /// </summary>
        public bool IsFileExcluded(string rel)
        {
            // Normalising to forward slashes with a leading slash gives every pattern the same
            // shape to match, e.g. "ModA\Config\x.xml" becomes "/ModA/Config/x.xml".
            string p = "/" + rel.Replace('\\', '/');
            foreach (Regex re in excludedFiles)
                if (re.IsMatch(p)) return true;
            string name = Path.GetFileName(rel);
            // Leftover temporary files from chunk writes and from interrupted exports are never
            // packaged.
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.EndsWith(".wolf-tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith(".", StringComparison.Ordinal)) return true;
            // The first segment is empty because of the leading slash; any segment starting with
            // ".git" (such as .git or .github) drops the file at any depth.
            foreach (string seg in p.Split('/'))
                if (seg.StartsWith(".git", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Весь каталог мода не попадает в пакет.</summary>
        public void ExcludeMod(string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) excludedMods.Add(name.Trim());
        }

        public void AddFilePattern(string glob)
        {
            // Blank patterns are ignored rather than turned into a regex that would match every
            // path.
            if (string.IsNullOrWhiteSpace(glob)) return;
            string g = glob.Trim().Replace('\\', '/');
            if (g.StartsWith("/")) g = g.Substring(1);
            string pattern = "^/?" + GlobToRegex(g);
            excludedFiles.Add(new Regex(pattern,
                RegexOptions.IgnoreCase | RegexOptions.Compiled));
        }

        /// <summary>
        /// Single "*" and "?" stop at "/", while "**" crosses folders; every other character is
        /// escaped, so "." stays literal.
        /// </summary>
        private static string GlobToRegex(string glob)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < glob.Length; i++)
            {
                char c = glob[i];
                if (c == '*')
                {
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        sb.Append(".*");                         // ** — через папки
                        i++;
                        if (i + 1 < glob.Length && glob[i + 1] == '/') i++;
                    }
                    else sb.Append("[^/]*");
                }
                else if (c == '?') sb.Append("[^/]");
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checked case-insensitively in IsModExcluded; these folders are skipped even when no
        /// config is loaded.
        /// </summary>
        public static readonly string[] AlwaysExcludedDirs = new string[]
        {
            "disabled_mods", "Config", ".git", "obj", "bin", ".vs", ".idea"
        };

        // -- чтение конфигов сервера --------------------------------------------

        /// <summary>ModSync: exclude_patterns.</summary>
        public bool LoadModSyncConfig(string path)
        {
            // A missing or unnamed file is not treated as an error and leaves no entry in Sources.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                Dictionary<string, object> cfg = Json.ReadFile(path);
                foreach (object o in Json.Arr(cfg, "exclude_patterns"))
                {
                    string p = Convert.ToString(o);
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    // Every entry becomes a file pattern first; the check below only adds the
                    // folder name to the excluded set as well.
                    AddFilePattern(p);
                    // "ModName/*" в ModSync — целый мод: запишем папку отдельно,
                    // чтобы попало в список исключённых модов.
                    string t = p.Trim();
                    if (t.EndsWith("/*", StringComparison.Ordinal) && t.IndexOf('/') == t.Length - 2)
                        ExcludeMod(t.Substring(0, t.Length - 2));
                }
                // The reported count is the raw array length, blank entries included.
                sources.Add("ModSync: " + Path.GetFileName(path)
                    + " (" + Json.Arr(cfg, "exclude_patterns").Count + " правил)");
                return true;
            }
            catch (Exception ex)
            {
                // Patterns added before the exception stay in effect; only the log records the
                // failure.
                sources.Add("ModSync: ошибка чтения " + ex.Message);
                return false;
            }
        }

        /// <summary>AntiCheat: ServerOnlyMods — список через запятую.</summary>
        public bool LoadAntiCheatConfig(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // Only the first matching property element anywhere in the document is read;
                // without one the method returns false and logs nothing.
                XmlNode node = doc.SelectSingleNode("//property[@name='ServerOnlyMods']");
                if (node == null) return false;
                string value = node.Attributes["value"] == null
                    ? "" : node.Attributes["value"].Value;
                int n = 0;
                foreach (string raw in value.Split(','))
                {
                    string name = raw.Trim();
                    if (name.Length == 0) continue;
                    // Names already excluded by an earlier source are not counted again, so the
                    // logged number covers new mods only.
                    if (excludedMods.Add(name)) n++;
                }
                sources.Add("ZAC ServerOnlyMods: " + n + " модов");
                return true;
            }
            catch (Exception ex)
            {
                sources.Add("ZAC: ошибка чтения " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Собирает фильтры по имеющимся конфигам:
        ///   C:\ProgramData\ModSyncServer\config.json
        ///   exclude.txt в папке настроек сервера
        /// </summary>
        public static ModFilters ForThisServer(string modsDir)
        {
            // This overload never reads the anti-cheat server-only list.
            return ForThisServer(modsDir, false);
        }

        /// <summary>
        /// То же, и при useServerOnlyList ещё ServerOnlyMods из
        /// &lt;MODSDIR&gt;\Zipp0o's-AntiCheat\AntiCheatConfig.xml.
        /// </summary>
        public static ModFilters ForThisServer(string modsDir, bool useServerOnlyList)
        {
            ModFilters f = new ModFilters();
            // The fixed path is read first, and each loader's result is ignored, so a missing or
            // unreadable config simply adds nothing.
            f.LoadModSyncConfig(@"C:\ProgramData\ModSyncServer\config.json");
            if (useServerOnlyList && !string.IsNullOrEmpty(modsDir))
                f.LoadAntiCheatConfig(Path.Combine(modsDir,
                    "Zipp0o's-AntiCheat", "AntiCheatConfig.xml"));
            // Read last on every call, whatever the flag is.
            f.LoadExtraFileList(Path.Combine(GamePaths.SettingsDir("WolfServer"), "exclude.txt"));
            return f;
        }

        /// <summary>
        /// Пользовательские исключения. Строка = имя папки, путь, или glob
        /// со «*» — если в строке есть «*», «?» или разделитель пути, это file-pattern.
        /// </summary>
        public bool LoadExtraFileList(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            int n = 0;
            try
            {
                foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Any wildcard or path separator makes the line a file pattern; a bare word
                    // such as "ModA" excludes that folder whole.
                    if (line.Contains("*") || line.Contains("?") || line.Contains("/") || line.Contains("\\")) AddFilePattern(line);
                    else if (excludedMods.Add(line)) n++;
                }
                // Only new whole-mod names are counted, so a file holding only patterns loads them
                // but adds no Sources line.
                if (n > 0) sources.Add("exclude.txt: " + n + " модов");
                return true;
            }
            catch { return false; }
        }
    }
}
