using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelleBex.Engine
{
    // Rewrites readable tag aliases ([H1], [RADIO], [GAP TOP :: 10] ...) to the canonical forms
    // the scanner and config parser read. Only recognised bracketed tags change; all other text is copied.
    internal static class ObmetraTagRegistry
    {
        // Tags without a value. Key = keyword in capitals without spaces/hyphens.
        private static readonly Dictionary<string, string> FlagAliases = new Dictionary<string, string>
        {
            ["H1"] = "[#]", ["H2"] = "[##]", ["H3"] = "[###]",
            ["BOLD"] = "[B]", ["B"] = "[B]",
            ["RADIO"] = "[@]", ["TOOLBAR"] = "[*]", ["PILL"] = "[!]", ["MOMENTARY"] = "[^]", ["SWITCH"] = "[SW]",
            // Text input: the scanner reads a bare leading quote (v3.21, v3.29).
            ["\""] = "\"", ["INPUT"] = "\"",
            ["VALFLOAT"] = "[VAL-FLOAT]", ["VALINSIDE"] = "[VAL-INSIDE]", ["VALINLINE"] = "[VAL-INLINE]",
            ["GRIDLINES"] = "[GRID]", ["STRIPES"] = "[ZEBRA]", ["ROW"] = "[=]",
        };

        // Tags with a value: canonical keyword plus the separator the downstream regex expects.
        private static readonly Dictionary<string, string> ValueAliases = new Dictionary<string, string>
        {
            ["GAPTOP"] = "GAP-TOP ", ["GAPBOTTOM"] = "GAP-BOTTOM ",
            ["MINWIDTH"] = "MIN-WIDTH ", ["MAXWIDTH"] = "MAX-WIDTH ",
            ["FILL"] = "FILL ", ["FILLCOLOR"] = "FILL ", ["KNOB"] = "LEVER ", ["LEVER"] = "LEVER ",
            ["SNAP"] = "SNAP ", ["RULER"] = "RULER ", ["VERTICAL"] = "VERTICAL ",
            ["STRIPES"] = "ZEBRA ", ["ZEBRA"] = "ZEBRA ",
            // Single colon: with "::" WebButtonTagRegex would capture ": key".
            ["WEB"] = "WEB: ",
        };

        private static readonly Regex FlagTagRegex = new Regex(
            @"\[\s*(H[1-3]|BOLD|B|RADIO|TOOLBAR|PILL|MOMENTARY|SWITCH|""|INPUT|VAL[\s-]*(?:FLOAT|INSIDE|INLINE)|GRID[\s-]*LINES|STRIPES|ROW)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Value after "::", ":" or a space.
        private static readonly Regex ValueTagRegex = new Regex(
            @"\[\s*(GAP[\s-]*TOP|GAP[\s-]*BOTTOM|MIN[\s-]*WIDTH|MAX[\s-]*WIDTH|FILL(?:[\s-]*COLOR)?|KNOB|LEVER|SNAP|RULER|VERTICAL|STRIPES|ZEBRA|WEB)(?:\s*::?\s*|\s+)([^\s\]][^\]]*?)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // [COMPACT] with an optional [ ] already after it.
        private static readonly Regex CompactTagRegex = new Regex(@"\[\s*COMPACT\s*\](?:\s*\[\s*\])?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex KeySeparatorRegex = new Regex(@"[\s-]+", RegexOptions.Compiled);

        private static readonly Regex ToolbarPositionTagRegex = new Regex(@"\[\s*(TOP|LEFT|RIGHT|BOTTOM|MENU)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex EmptyBracketsRegex = new Regex(@"\[\s*\]", RegexOptions.Compiled);

        // Readable aliases -> canonical tags; idempotent on canonical input.
        internal static string ResolveAliases(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // [COMPACT] is read literally as the spacing tag, while the compact-slider flag is [ ]
            // (v3.06: [COMPACT] is the readable twin of [ ]): emit both so both readers keep working.
            s = CompactTagRegex.Replace(s, "[COMPACT][ ]");
            s = FlagTagRegex.Replace(s, m => FlagAliases[Key(m.Groups[1].Value)]);
            return ValueTagRegex.Replace(s, m => "[" + ValueAliases[Key(m.Groups[1].Value)] + m.Groups[2].Value + "]");
        }

        // #t group spec: bracketed positions -> bare capital keywords, kept apart from neighbouring words.
        internal static string ResolveToolbarPositions(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return spec;
            return ToolbarPositionTagRegex.Replace(spec, m =>
            {
                int end = m.Index + m.Length;
                bool wordBefore = m.Index > 0 && IsWordChar(spec[m.Index - 1]);
                bool wordAfter = end < spec.Length && (IsWordChar(spec[end]) || spec[end] == '[');
                return (wordBefore ? " " : "") + m.Groups[1].Value.ToUpperInvariant() + (wordAfter ? " " : "");
            });
        }

        // Removes every [ ] / [] (the caller trims).
        internal static string StripEmptyBrackets(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return EmptyBracketsRegex.Replace(s, "");
        }

        private static string Key(string keyword) => KeySeparatorRegex.Replace(keyword, "").ToUpperInvariant();

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
