/*
 * Compares two mod manifests and produces one text line per mod that was added, removed or
 * changed. It also condenses such a list into a short count summary. Compare first walks the new
 * load order. A mod gets "+" when the old load order lacks it, "~" with both versions when the
 * versions differ, or "~" with a files note when the versions match but its file signature
 * differs. It then walks the old load order and marks "-" for each mod missing from the new one.
 * Summary counts the lines by their prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Wolf
{
    // Что именно изменилось между двумя версиями сборки на уровне модов
    public static class ManifestDiff
    {
        // previous может быть null — тогда всё список добавленного
        public static List<string> Compare(ModManifest previous, ModManifest next)
        {
            var changes = new List<string>();
            if (next == null) return changes;

            // With no previous manifest, an empty case-insensitive dictionary stands in so the
            // lookups below still work. Every mod then takes the "+" branch, because inOld is
            // false.
            var oldVersions = previous == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : previous.modVersions;
            var newVersions = next.modVersions;

            foreach (var mod in next.loadOrder)
            {
                // A missing key leaves the out value null. The comparison below maps null to
                // empty, so a mod with no version on either side counts as unchanged, and a
                // missing side is shown as "?". For example, old "1.0" and no new version gives "~
                // Mod 1.0 → ?".
                oldVersions.TryGetValue(mod, out string oldVersion);
                newVersions.TryGetValue(mod, out string newVersion);
                // Presence is judged by the load order, not the version map, so a mod with no
                // version entry still counts as present.
                bool inOld = previous != null && previous.loadOrder.Contains(mod, StringComparer.OrdinalIgnoreCase);

                if (!inOld) changes.Add("+ " + mod + VersionSuffix(newVersion));
                else if (!string.Equals(oldVersion ?? "", newVersion ?? "", StringComparison.OrdinalIgnoreCase))
                    changes.Add("~ " + mod + " " + (string.IsNullOrEmpty(oldVersion) ? "?" : oldVersion) + " → " + (string.IsNullOrEmpty(newVersion) ? "?" : newVersion));
                else if (!string.Equals(Signature(previous, mod), Signature(next, mod), StringComparison.Ordinal))
                    // Версия та же, а содержимое другое — обновили файлы, забыв версию
                    changes.Add("~ " + mod + " (файлы обновлены)");
            }
            if (previous != null)
                foreach (var mod in previous.loadOrder)
                    if (!next.loadOrder.Contains(mod, StringComparer.OrdinalIgnoreCase)) changes.Add("- " + mod);
            return changes;
        }

        // Состав одного мода — чтобы заметить, что сменили файлы, а версию забыли
        static string Signature(ModManifest manifest, string mod)
        {
            if (manifest == null) return "";
            var sb = new StringBuilder();
            // The trailing "/" keeps "Mod" from matching files of "ModExtra". Ordinal sorting
            // makes the signature independent of the order of files in the manifest, so only a
            // change in path, size or hash changes it.
            var files = manifest.files.Where(x => x.rel.StartsWith(mod + "/", StringComparison.OrdinalIgnoreCase))
                                      .OrderBy(x => x.rel, StringComparer.Ordinal);
            foreach (var f in files) sb.Append(f.rel).Append('|').Append(f.size.ToString(CultureInfo.InvariantCulture)).Append('|').Append(f.hash).Append('\n');
            return sb.ToString();
        }

        static string VersionSuffix(string version) { return string.IsNullOrEmpty(version) ? "" : " " + version; }

        // Краткое описание для сводки
        public static string Summary(List<string> changes)
        {
            if (changes == null || changes.Count == 0) return "без изменений";
            int added = 0, removed = 0, updated = 0;
            foreach (var c in changes)
            {
                // Any line without a "+ " or "- " prefix counts as updated, which covers both "~"
                // forms. For example, ["+ A", "~ B", "- C", "~ D"] gives "2 обновлено, 1
                // добавлено, 1 убрано".
                if (c.StartsWith("+ ")) added++;
                else if (c.StartsWith("- ")) removed++;
                else updated++;
            }
            var parts = new List<string>();
            if (updated > 0) parts.Add(updated.ToString(CultureInfo.InvariantCulture) + " обновлено");
            if (added > 0) parts.Add(added.ToString(CultureInfo.InvariantCulture) + " добавлено");
            if (removed > 0) parts.Add(removed.ToString(CultureInfo.InvariantCulture) + " убрано");
            return string.Join(", ", parts.ToArray());
        }
    }
}
