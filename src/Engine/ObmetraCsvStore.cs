/*
 * Reads and grows the CSV files that sit in a UI folder. The loaders read tooltips.csv and
 * language.csv into nested dictionaries, keyed first by name and then by language code, both
 * ignoring case. They look in the extras folder first and then in the asset fallback folder. The
 * updaters read the file in the given folder and keep its lines verbatim. They append one row for
 * each name not yet present, and rewrite the file only when a row was added. Their file work runs
 * inside catch-all blocks, so an unreadable or malformed file gives empty or partial results
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Rhino;
using Grasshopper;
using Newtonsoft.Json;

namespace TelleBex.Engine 
{
    internal static class ObmetraCsvStore
    {
        // ----------------- TOOLTIPS -----------------
        internal static Dictionary<string, Dictionary<string, string>> LoadTooltips(string extrasFolder, string assetFolderFallback, List<string> availableLangs)
        {
            // Outer map: tooltip key to a map from language code to display text. A missing file,
            // or a file that fails part way, returns whatever was collected up to that point.
            var tooltips = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string tooltipPath = Path.Combine(extrasFolder, "tooltips.csv");
            // The fallback folder is tried only when the extras folder has no tooltips.csv.
            if (!File.Exists(tooltipPath)) tooltipPath = Path.Combine(assetFolderFallback, "tooltips.csv");
            if (!File.Exists(tooltipPath)) return tooltips;

            try
            {
                string[] lines = File.ReadAllLines(tooltipPath);
                if (lines.Length == 0) return tooltips;

                var headers = ParseCsvLine(lines[0]);
                // A matrix layout is recognised from the second header cell: it either contains an
                // underscore or is two characters that are already upper case. For example,
                // "Key,EN_Header,EN_Body,DE_Header,DE_Body" is a matrix, while "key,header,body"
                // is read as a flat file.
                bool isMatrix = (headers.Count >= 3 && (headers[1].Contains("_") || (headers[1].Trim().Length == 2 && headers[1].Trim().ToUpper() == headers[1].Trim())));
                
                if (isMatrix)
                {
                    var csvLangs = new List<string>();
                    // Columns come in header/body pairs starting at column 1, so only the odd
                    // columns name languages. "de_Header" becomes "DE" and a bare "FR" becomes
                    // "FR".
                    for (int i = 1; i < headers.Count; i += 2)
                    {
                        string col = headers[i].Trim();
                        if (col.Contains("_")) csvLangs.Add(col.Split('_')[0].ToUpper());
                        else if (col.Length == 2) csvLangs.Add(col.ToUpper());
                    }

                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i])) continue;
                        var parts = ParseCsvLine(lines[i]);
                        if (parts.Count < 1) continue;
                        string key = parts[0].Trim();
                        if (string.IsNullOrEmpty(key)) continue;
                        // A repeated key replaces the earlier row's map entirely, so the last row
                        // wins.
                        tooltips[key] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        for (int l = 0; l < csvLangs.Count; l++)
                        {
                            // Language l reads columns 1+2l and 2+2l. With l = 1 that is columns 3
                            // and 4, the second language's header and body.
                            int hIdx = 1 + (l * 2);
                            int bIdx = hIdx + 1;
                            string header = (hIdx < parts.Count) ? parts[hIdx].Trim() : "";
                            string body = (bIdx < parts.Count) ? parts[bIdx].Trim() : "";
                            string combined = "";
                            // The header is bolded and the body follows on a new line. Header
                            // "Size" and body "Width in mm" give "**Size**\nWidth in mm". An empty
                            // header gives the body alone, and if both are empty no entry is
                            // stored for that language.
                            if (!string.IsNullOrEmpty(header)) combined += "**" + header + "**";
                            if (!string.IsNullOrEmpty(body)) combined += (combined.Length > 0 ? "\n" : "") + body;
                            if (!string.IsNullOrEmpty(combined)) tooltips[key][csvLangs[l]] = combined;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i])) continue;
                        string lower = lines[i].ToLower();
                        // Only the first line can be skipped as a header, and only when it starts
                        // with "key," or mentions "header", ignoring case.
                        if (i == 0 && (lower.StartsWith("key,") || lower.Contains("header"))) continue;
                        // The limit of three parts keeps any further commas inside the body text.
                        string[] parts = lines[i].Split(new[] { ',' }, 3);
                        
                        string key = parts[0].Trim();
                        string combined = "";
                        if (parts.Length == 3) 
                        {
                            string h = parts[1].Trim(), b = parts[2].Trim();
                            if (!string.IsNullOrEmpty(h)) combined += "**" + h + "**";
                            if (!string.IsNullOrEmpty(b)) combined += (combined.Length > 0 ? "\n" : "") + b;
                        }
                        else if (parts.Length == 2) 
                        {
                            // A two-part line holds a single text, with surrounding quotes
                            // stripped and no bolded header.
                            combined = parts[1].Trim().Trim('"');
                        }

                        if (!string.IsNullOrEmpty(combined))
                        {
                            // Flat files carry one language, so every entry is filed under "EN".
                            tooltips[key] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            tooltips[key]["EN"] = combined;
                        }
                    }
                }
            }
            catch { }
            return tooltips;
        }

        /// <summary>
        /// Keys missing from tooltips.csv are appended as placeholder rows. Existing rows,
        /// including their edits, are left as they are.
        /// </summary>
        internal static void UpdateTooltipsCSV(string folder, List<string> keys, List<string> languages)
        {
            string path = Path.Combine(folder, "tooltips.csv");
            try
            {
                var lines = new List<string>();
                var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // With no languages given, a new file gets only the EN_Header and EN_Body columns.
                var langList = (languages != null && languages.Count > 0) ? languages : new List<string> { "EN" }; // Safety fallback

                if (File.Exists(path))
                {
                    // The first cell of every line is recorded, the header row included. A key
                    // spelled "Key" in any case therefore counts as present.
                    foreach (var l in File.ReadAllLines(path)) {
                        lines.Add(l);
                        var p = ParseCsvLine(l);
                        if (p.Count >= 1) existingKeys.Add(p[0].Trim());
                    }
                }
                else
                {
                    // The header is written only when the file is new. An existing file keeps its
                    // own columns, even if the language list has since changed.
                    var h = new List<string> { "Key" };
                    foreach (var l in langList) { h.Add(l + "_Header"); h.Add(l + "_Body"); }
                    lines.Add(string.Join(",", h));
                }

                bool changed = false;
                foreach (var k in keys)
                {
                    if (!existingKeys.Contains(k))
                    {
                        var newRow = new List<string> { k };
                        // The first language's header cell is seeded with the key itself and every
                        // other cell is left blank. With EN and DE, key "Size" becomes
                        // "Size,Size,,,".
                        for (int i = 0; i < langList.Count; i++) { newRow.Add(i == 0 ? k : ""); newRow.Add(""); }
                        lines.Add(string.Join(",", newRow.Select(EscapeCsvField)));
                        existingKeys.Add(k);
                        changed = true;
                    }
                }
                // When nothing was added the file is not touched, and a missing file stays
                // missing.
                if (changed) File.WriteAllLines(path, lines);
            }
            catch { }
        }

        // ----------------- LANGUAGES & PARSING -----------------
        internal static (Dictionary<string, Dictionary<string, string>>, List<string>) LoadLanguages(string extrasFolder, string assetFolderFallback)
        {
            // Returns the translations (key to language to text) together with the language codes
            // in column order.
            var languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var availableLangs = new List<string>();

            string langFile = Path.Combine(extrasFolder, "language.csv");
            if (!File.Exists(langFile)) langFile = Path.Combine(assetFolderFallback, "language.csv");
            if (File.Exists(langFile))
            {
                try
                {
                    string[] langLines = File.ReadAllLines(langFile);
                    if (langLines.Length > 0)
                    {
                        // Every header cell after the first names a language and is upper-cased,
                        // so "en" and "EN" are the same code.
                        var headers = ParseCsvLine(langLines[0]);
                        for (int i = 1; i < headers.Count; i++) {
                            string l = headers[i].Trim().ToUpper();
                            if (!string.IsNullOrEmpty(l)) availableLangs.Add(l);
                        }

                        for (int i = 1; i < langLines.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(langLines[i])) continue;
                            var parts = ParseCsvLine(langLines[i]);
                            if (parts.Count < 1) continue;
                            string key = parts[0].Trim();
                            if (string.IsNullOrEmpty(key)) continue;
                            languages[key] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // Cell j belongs to availableLangs[j - 1]. Cells beyond the last named
                            // language are ignored, and blank cells are not stored, so lookups for
                            // them find nothing.
                            for (int j = 1; j < parts.Count && j <= availableLangs.Count; j++) {
                                string val = parts[j].Trim();
                                if (!string.IsNullOrEmpty(val)) languages[key][availableLangs[j - 1]] = val;
                            }
                        }
                    }
                }
                catch { }
            }
            // EN is the default when the file is missing, unreadable, or has no language columns,
            // so callers always receive at least one code.
            if (availableLangs.Count == 0) availableLangs.Add("EN");
            return (languages, availableLangs);
        }

        /// <summary>
        /// Cells are not trimmed and never null. An empty line yields one empty field.
        /// </summary>
        internal static List<string> ParseCsvLine(string line)
        {
            // Char-walk split that honours quoted fields
            var result = new List<string>(8);
            bool inQuotes = false;
            var sb = new System.Text.StringBuilder(64);
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes a doubled quote is a literal quote; any other quote opens or
                    // closes quoting and is dropped. For example, a,"b,c","""" parses to a, b,c
                    // and a single ".
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; continue; }
                    inQuotes = !inQuotes; continue;
                }
                if (c == ',' && !inQuotes) { result.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            // The last field has no trailing comma, so it is added after the loop.
            result.Add(sb.ToString());
            return result;
        }

        /// <summary>
        /// Names are added in a fixed order: tabs, then sections, then keys, then optional text
        /// contents. Each new row is "name,name", so the EN column starts as the name itself.
        /// Duplicates across all four lists are dropped ignoring case, and the first occurrence
        /// wins.
        /// </summary>
        internal static void UpdateLanguageCSV(string folder, List<string> keys, List<string> tabs, List<string> sections, List<string> textContents = null)
        {
            string path = Path.Combine(folder, "language.csv");
            try
            {
                var lines = new List<string>();
                var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(path))
                {
                    foreach (var l in File.ReadAllLines(path)) {
                        lines.Add(l);
                        var parts = ParseCsvLine(l);
                        if (parts.Count >= 1) existingKeys.Add(parts[0].Trim());
                    }
                }
                else lines.Add("key,EN");

                bool changed = false;
                // Null or empty names are skipped in every list.
                foreach (var tabNameRaw in tabs.Where(t => !string.IsNullOrEmpty(t)))
                {
                    if (!existingKeys.Contains(tabNameRaw))
                    {
                        lines.Add(EscapeCsvField(tabNameRaw) + "," + EscapeCsvField(tabNameRaw));
                        existingKeys.Add(tabNameRaw); changed = true;
                    }
                }
                foreach (var sectNameRaw in sections.Where(s => !string.IsNullOrEmpty(s)))
                {
                    if (!existingKeys.Contains(sectNameRaw))
                    {
                        lines.Add(EscapeCsvField(sectNameRaw) + "," + EscapeCsvField(sectNameRaw));
                        existingKeys.Add(sectNameRaw); changed = true;
                    }
                }
                foreach (var k in keys.Where(x => !string.IsNullOrEmpty(x)))
                {
                    if (!existingKeys.Contains(k))
                    {
                        lines.Add(EscapeCsvField(k) + "," + EscapeCsvField(k));
                        existingKeys.Add(k); changed = true;
                    }
                }
                if (textContents != null) {
                    foreach (var tc in textContents.Where(t => !string.IsNullOrEmpty(t))) {
                        string val = tc.Trim();
                        // Text contents are trimmed before the duplicate check, and strings of 500
                        // characters or more are not added.
                        if (!existingKeys.Contains(val) && val.Length < 500) {
                            lines.Add(EscapeCsvField(val) + "," + EscapeCsvField(val));
                            existingKeys.Add(val); changed = true;
                        }
                    }
                }

                if (changed) File.WriteAllLines(path, lines);
            }
            catch { }
        }

        internal static string EscapeCsvField(string field)
        {
            // Only fields containing a comma, a quote or a newline are quoted, with inner quotes
            // doubled: He said "hi" becomes "He said ""hi""". ParseCsvLine reverses this.
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n")) return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        // ----------------- ICONS -----------------
        internal static void UpdateIconsCSV(string folder, List<UIElement> uiElements, List<Toolbar> toolbars)
        {
            // Prefer new icons.csv name; migrate from legacy buttons.csv if present.
            string path = Path.Combine(folder, "icons.csv");
            // The older buttons.csv is renamed rather than copied, and only when icons.csv does
            // not exist yet. A failed rename is ignored and a fresh file is started.
            string legacy = Path.Combine(folder, "buttons.csv");
            if (!File.Exists(path) && File.Exists(legacy)) { try { File.Move(legacy, path); } catch { } }
            try
            {
                var lines = new List<string>();
                // Unlike the other updaters this set compares names case-sensitively, so "Run" and
                // "run" each get a row.
                var existingIcons = new HashSet<string>();

                if (File.Exists(path))
                {
                    foreach (var l in File.ReadAllLines(path)) {
                        lines.Add(l);
                        var parts = ParseCsvLine(l);
                        if (parts.Count >= 1) existingIcons.Add(parts[0].Trim());
                    }
                }
                else lines.Add("Name,Type,Location");

                bool addedNew = false;

                // Scan regular UI
                foreach (var el in uiElements)
                {
                    // Only these element types get an icon row.
                    if (el.type == "button" || el.type == "toggle" || el.type == "checkbox" || el.type == "radio" || el.type == "switch" || el.type == "grid_dropdown" || el.type == "grid_button" || el.type == "grid_toggle")
                    {
                        if (!string.IsNullOrEmpty(el.name) && !existingIcons.Contains(el.name))
                        {
                            // The location reads "Tab > Group" when the element has a tab, for
                            // example "Main > Settings", and just the group otherwise.
                            string loc = !string.IsNullOrEmpty(el.tab) ? el.tab + " > " + el.group : el.group;
                            lines.Add($"{EscapeCsvField(el.name)},{el.type},{EscapeCsvField(loc)}");
                            existingIcons.Add(el.name);
                            addedNew = true;
                        }
                    }
                }
                // Scan tab and card-tab names that carry an icon tag
                {
                    // The "T:" and "C:" prefixes let the same string be checked once as a tab and
                    // once as a card-tab group.
                    var seenTokens = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var el in uiElements) {
                        if (!string.IsNullOrEmpty(el.tab) && seenTokens.Add("T:" + el.tab)) {
                            // Only names that match TelleBexScanner.IconTagRegex are listed. A tab
                            // row uses the tab name as its own location.
                            var iconMatch = TelleBexScanner.IconTagRegex.Match(el.tab);
                            if (iconMatch.Success && !existingIcons.Contains(el.tab)) {
                                lines.Add(EscapeCsvField(el.tab) + ",tab," + EscapeCsvField(el.tab));
                                existingIcons.Add(el.tab); addedNew = true;
                            }
                        }
                        if (!string.IsNullOrEmpty(el.cardTabGroup) && seenTokens.Add("C:" + el.cardTabGroup)) {
                            var iconMatch = TelleBexScanner.IconTagRegex.Match(el.cardTabGroup);
                            if (iconMatch.Success && !existingIcons.Contains(el.cardTabGroup)) {
                                string loc = !string.IsNullOrEmpty(el.tab) ? el.tab + " > " + el.group : el.group;
                                lines.Add(EscapeCsvField(el.cardTabGroup) + ",card_tab," + EscapeCsvField(loc));
                                existingIcons.Add(el.cardTabGroup); addedNew = true;
                            }
                        }
                    }
                }
                // Scan toolbars
                foreach (var tb in toolbars)
                {
                    // The location is the toolbar's positions joined with "/", for example
                    // "top/left", or "TOOLBAR" when none are set.
                    string tbLoc = (tb.positions != null && tb.positions.Length > 0) ? string.Join("/", tb.positions) : "TOOLBAR";
                    foreach (var item in tb.items)
                    {
                        if (!string.IsNullOrEmpty(item.name) && !existingIcons.Contains(item.name))
                        {
                            lines.Add($"{EscapeCsvField(item.name)},{item.type},{tbLoc}");
                            existingIcons.Add(item.name);
                            addedNew = true;
                        }
                        if (item.menu != null)
                        {
                            foreach (var sub in item.menu)
                            {
                                if (!string.IsNullOrEmpty(sub.name) && !existingIcons.Contains(sub.name))
                                {
                                    // Menu entries share the toolbar's location with " (menu)"
                                    // appended. Because existingIcons spans all scans, a name
                                    // already listed from the UI elements is not listed again
                                    // here.
                                    lines.Add($"{EscapeCsvField(sub.name)},{sub.type},{tbLoc} (menu)");
                                    existingIcons.Add(sub.name);
                                    addedNew = true;
                                }
                            }
                        }
                    }
                }

                // The file is rewritten only when at least one row was added across all three
                // scans.
                if (addedNew) File.WriteAllLines(path, lines);
            }
            catch { }
        }
    }
}
