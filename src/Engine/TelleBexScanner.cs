/*
 * Turns a Grasshopper document into the flat list of UIElement records behind the frontend
 * payload, and also returns toolbars, tab and section names, the attribute-editor settings for
 * each zone and the design config. ScanDocumentForUI sorts groups by their nickname prefix and
 * reads the config panels. It matches TABS config entries to card groups through
 * MatchConfigEntries, then walks the card groups in number order. Toolbar groups become Toolbar
 * records built by CreateToolbarElement, and every other claimed member becomes an element built
 * by CreateElement. The dictionaries taken from ScanContext are written to as a side effect, so
 * the caller reads object, zone, live, link, radio and web-button maps from them after the scan.
 * The static regexes and helpers parse the bracket tags found in nicknames and panel text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleBex.Engine
{
    // Scanner — reads a GH document and produces the ordered list of UIElement records that get
    // serialised into the frontend payload, plus the toolbars, tabs and sections it finds.
    //
    // Approach:
    //   · Groups whose nickname starts with `#` are cards (`#i` = I zone, `#t` = toolbar).
    //   · Other named groups give context to their members; `&` groups form flyout menus.
    //   · [CONFIG] panels ([DESIGN], [WEB], [TABS], [TABS][i]) are read first.
    //   · Each card member becomes one element, ordered by its vertical position on the canvas.
    public class TelleBexScanner
    {
        /// <summary>
        /// GUID → document object for each control the scan turns into an element, toolbar item or
        /// flyout child, plus buttons and toggles that carry links from a plain group; a switch's
        /// label panel is removed again once its toggle absorbs it.
        /// </summary>
        private readonly Dictionary<Guid, IGH_DocumentObject> _objectMap;
        /// <summary>
        /// Filled by CreateElement for panels whose nickname carries [LIVE] or [~]; the matching
        /// zone goes into the map below.
        /// </summary>
        private readonly Dictionary<Guid, IGH_DocumentObject> _liveObjectMap;
        private readonly Dictionary<Guid, string> _liveObjectZoneMap;  // LIVE object GUID → zone
        /// <summary>
        /// Gets an entry only when a live panel is also a whole-panel [TABLE], not when it is a
        /// column of a context table.
        /// </summary>
        private readonly HashSet<Guid> _liveTableGuids;  // [LIVE]-tagged table panel GUIDs (real tables only)
        /// <summary>
        /// Filled for every dropdown element; the switch map below only gets the dropdowns whose
        /// context group carries [SW].
        /// </summary>
        private readonly Dictionary<Guid, string> _valueListZoneMap;   // dropdown GUID → zone (M/I), for two-way sync
        private readonly Dictionary<Guid, bool> _valueListSwitchMap;   // [SW]-tagged dropdown GUID, for two-way sync
        private readonly Dictionary<Guid, string> _subGroupMap;        // object GUID → "parentGroupGuid|childGroupName"
        private readonly Dictionary<Guid, string> _radioGroupMap;      // radio element GUID → GH_Group GUID
        /// <summary>
        /// Filled by the config parser from the first [CONFIG][WEB] panel; after parsing, every
        /// content entry is checked against this map and a warning is added when its window is
        /// unknown.
        /// </summary>
        private readonly Dictionary<string, WebWindowDecl> _webWindows;
        private readonly Dictionary<string, WebContentDecl> _webContents;
        private readonly Dictionary<Guid, string> _webButtonContentKey;  // button | toggle GUID → [WEB:key]
        /// <summary>
        /// Collects the human-readable problems found during the scan: duplicate card numbers, TABS
        /// name mismatches, ambiguous fuzzy matches, extra config panels and web content aimed at
        /// unknown windows. The scan never throws on these.
        /// </summary>
        private readonly List<string> _solveWarnings;
        /// <summary>
        /// Normalised tab name → link targets, filled from `[&gt;&gt;Name]` tags on M-zone card
        /// groups and from TABS config entries; lists for the same tab are appended to, not
        /// replaced.
        /// </summary>
        private readonly Dictionary<string, List<string>> _tabLinks;
        private readonly Dictionary<string, List<string>> _sectionLinks; // "Tab|Card" → linked sub-tabs
        private readonly Dictionary<Guid, List<string>> _elementLinks;   // element GUID → linked sub-tabs
        private readonly Dictionary<string, List<string>> _subCardLinks; // "Tab|Parent/Card" → linked sub-tabs
        // Object GUID → its group's zone ("M"/"I"). Optional — null skips it.
        private readonly Dictionary<Guid, string> _objectZoneMap;

        // Prefix that marks a tab-toggle target inside an element's link list.
        internal const string TabToggleSentinel = ">TAB:";

        /// <summary>
        /// Stores the context's collections in fields; the scan writes into these rather than
        /// returning them, so a ScanContext must supply all of them before ScanDocumentForUI runs,
        /// except the optional zone map.
        /// </summary>
        public TelleBexScanner(ScanContext ctx) {
            _objectMap = ctx.ObjectMap;
            _liveObjectMap = ctx.LiveObjectMap;
            _liveObjectZoneMap = ctx.LiveObjectZoneMap;
            _liveTableGuids = ctx.LiveTableGuids;
            _valueListZoneMap = ctx.ValueListZoneMap;
            _valueListSwitchMap = ctx.ValueListSwitchMap;
            _subGroupMap = ctx.SubGroupMap;
            _radioGroupMap = ctx.RadioGroupMap;
            _webWindows = ctx.WebWindows;
            _webContents = ctx.WebContents;
            _webButtonContentKey = ctx.WebButtonContentKey;
            _solveWarnings = ctx.SolveWarnings;
            _tabLinks = ctx.TabLinks;
            _sectionLinks = ctx.SectionLinks;
            _elementLinks = ctx.ElementLinks;
            _subCardLinks = ctx.SubCardLinks;
            _objectZoneMap = ctx.ObjectZoneMap;
        }

        // Leading icon tag: `[icon] Name`.
        internal static readonly Regex IconTagRegex =
            new Regex(@"^\[(.*?)\]\s*(.*)", RegexOptions.Compiled);
        /// <summary>
        /// Number right after `#`, with at most one zone letter allowed before it: "#i2 Foo" → 2
        /// and "# 12" → 12. "#ti3" has two letters before the digits, so it does not match and the
        /// group sorts as unnumbered.
        /// </summary>
        internal static readonly Regex GroupNumberRegex =
            new Regex(@"^#\s*(?:[iItT]\s*)?(\d+)", RegexOptions.Compiled);

        // Live re-evaluation: a panel marked [LIVE] (or the [~] shorthand) is tracked for refresh.
        internal static readonly Regex LiveTagRegex =
            new Regex(@"\[LIVE\]|\[~\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// `[GAP12]` in a text panel's nickname gives that text element a textGap of 12.
        /// </summary>
        internal static readonly Regex GapTagRegex =
            new Regex(@"\[GAP(\d+)\]", RegexOptions.Compiled);

        /// <summary>
        /// Either `[=N]` (group 1) or a plain `=N` after text with no other '=' before it (group
        /// 2). For "Row =3", group 2 is "3". CreateElement uses this only when no weighted `=A:B`
        /// ratio applies.
        /// </summary>
        internal static readonly Regex RowSizeRegex =
            new Regex(@"\[=(\d+)\]|[^=]*=(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Group 1 holds a numeric size such as "[30]" or "[SIZE 30px]". Group 2 holds a size word,
        /// which must be in capitals because the pattern has no IgnoreCase. Callers map the words
        /// TINY..XLARGE to 24, 28, 32, 36 and 40.
        /// </summary>
        internal static readonly Regex SizeTagRegex =
            new Regex(@"\[\s*(?:SIZE\s*)?(\d+)\s*(?:px)?\s*\]|(TINY|SMALL|MEDIUM|LARGE|XLARGE)", RegexOptions.Compiled);

        /// <summary>
        /// On a LEGEND panel, the first `[N]` gives the swatch size, for example "[48]" → 48.
        /// </summary>
        internal static readonly Regex LegendSizeRegex =
            new Regex(@"\[(\d+)\]", RegexOptions.Compiled);

        /// <summary>
        /// On a LEGEND panel, an aspect such as "[16:9]" is kept as the string "16:9".
        /// </summary>
        internal static readonly Regex LegendRatioRegex =
            new Regex(@"\[(\d+:\d+)\]", RegexOptions.Compiled);

        /// <summary>
        /// Whole-string match of six hex digits with an optional leading '#', used to turn plain
        /// text panels into colour swatches.
        /// </summary>
        internal static readonly Regex HexColorRegex =
            new Regex(@"^#?[0-9A-Fa-f]{6}$", RegexOptions.Compiled);

        // Comma-separated decimal RGB, converted to hex at scan time (e.g. "210,156,156" → #D29C9C).
        internal static readonly Regex RgbColorRegex =
            new Regex(@"^\d+\s*,\s*\d+\s*,\s*\d+$", RegexOptions.Compiled);

        /// <summary>
        /// Finds a card's order number, either parenthesised "(2)" or a bare digit run. Only the
        /// first match is removed from the card spec, so "2 Settings" and "(2) Settings" both leave
        /// "Settings".
        /// </summary>
        internal static readonly Regex OrderExtractRegex =
            new Regex(@"\((\d+)\)|(?<!\[)(\d+)(?!\])", RegexOptions.Compiled);

        // Toolbar group nickname parts: order, sub-order and positions.
        internal static readonly Regex ToolbarOrderRegex =
            new Regex(@"^(\d+)\s+", RegexOptions.Compiled);
        /// <summary>
        /// `[B2]` on a toolbar group gives sub-order 2. It is case-insensitive and allows spaces,
        /// as in "[ b 2 ]".
        /// </summary>
        internal static readonly Regex ToolbarSubOrderRegex =
            new Regex(@"\[\s*B\s*(\d+)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive whole words. Every occurrence is collected, so a single toolbar group can
        /// be placed at several positions at once.
        /// </summary>
        internal static readonly Regex ToolbarPositionRegex =
            new Regex(@"\b(TOP|LEFT|RIGHT|BOTTOM|MENU)\b", RegexOptions.Compiled);

        // Row flag on a context group: [=] (even split) or [=N] (N per row).
        internal static readonly Regex RowContextRegex =
            new Regex(@"\[=\d*\]", RegexOptions.Compiled);

        // Name-extraction helpers — strip the metadata before the display name is computed.
        internal static readonly Regex CleanNameNumberRegex =
            new Regex(@"\[\d+\]", RegexOptions.Compiled);
        internal static readonly Regex CleanNameRatioRegex =
            new Regex(@"\[\d+:\d+\]", RegexOptions.Compiled);
        internal static readonly Regex CleanNameGapRegex =
            new Regex(@"\[GAP\d+\]", RegexOptions.Compiled);

        // Attribute editor panels:
        //   [ATTR] / [ATTR:TOP] / [ATTR:BOTTOM]  → enables the editor at that position
        //   [ATTR LIST]                          → "key: a, b, c" lines of options
        //   [ATTR LIST: key]                     → one option list under that key
        internal static readonly Regex AttrTagRegex =
            new Regex(@"\[ATTR(?::?(TOP|BOTTOM))?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches only the bare `[ATTR LIST]` with no key. `[ATTR LIST: key]` needs at least one
        /// separator and one key character, so it falls to the live pattern below.
        /// </summary>
        internal static readonly Regex AttrListStaticRegex =
            new Regex(@"\[ATTR\s+LIST\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the key of a keyed option list: "[ATTR LIST: finish]" and "[ATTR LIST finish]"
        /// both give "finish". The bare form has no key characters and does not match.
        /// </summary>
        internal static readonly Regex AttrListLiveRegex =
            new Regex(@"\[ATTR\s+LIST[\s:]+([^\]]+?)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // [hint] on an attribute list panel marks its keys as hint keys.
        internal static readonly Regex AttrHintFlagRegex =
            new Regex(@"\[\s*hint\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Tab links: `[>TAB:Name]` toggles a tab, `[>Name]` links a sub-tab, `[>>Name]` links a section.
        internal static readonly Regex TabToggleRegex =
            new Regex(@"\[>\s*TAB\s*:?\s*([^\]]+?)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The name part excludes '&gt;' so `[&gt;&gt;Name]` never matches here. `[&gt;TAB:Name]`
        /// does match, as a link to "TAB:Name", which is why callers remove tab toggles before
        /// applying this pattern.
        /// </summary>
        internal static readonly Regex TabLinkRegex =
            new Regex(@"\[>([^\]>]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The section-link form; the captured name may itself contain '&gt;'.
        /// </summary>
        internal static readonly Regex SectionLinkRegex =
            new Regex(@"\[>>([^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // `[->TabName]` on a sub-card links that sub-card to a sub-tab.
        internal static readonly Regex SubCardLinkRegex =
            new Regex(@"\[->([^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Colour tag: `[#RGB]` / `[#RRGGBB]` / `[#RRGGBBAA]`.
        internal static readonly Regex HexColorTagRegex =
            new Regex(@"\[#([0-9A-Fa-f]{3,8})\]", RegexOptions.Compiled);

        // RGB triple spelled as `[r,g,b]`.
        internal static readonly Regex RgbColorTagRegex =
            new Regex(@"\[(\d{1,3}),(\d{1,3}),(\d{1,3})\]", RegexOptions.Compiled);

        // Assign cards to card tabs via [T:TabName] or [TAB:TabName]; bare `[T]` / `[TAB]` = "default".
        internal static readonly Regex CardTabRegex =
            new Regex(@"\[\s*(?:TAB|T)(?:\s*:{1,2}\s*(\w+)|(\d+))?\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A panel carrying [SECTIONS] defines the section rail. It is read inside a card, or on
        /// its own when no card claimed it.
        /// </summary>
        internal static readonly Regex SectionsConfigRegex =
            new Regex(@"\[SECTIONS\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Both tags are needed, in either order; only the first matching panel is parsed.
        /// </summary>
        internal static readonly Regex DesignConfigRegex =
            new Regex(@"\[CONFIG\].*\[DESIGN\]|\[DESIGN\].*\[CONFIG\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // WEB config panel: windows, content pages and [WEB:key] buttons.
        internal static readonly Regex WebConfigRegex =
            new Regex(@"\[CONFIG\].*\[WEB\]|\[WEB\].*\[CONFIG\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// `[WEB: gallery]` on a button or toggle records "gallery" as that control's content key.
        /// </summary>
        internal static readonly Regex WebButtonTagRegex =
            new Regex(@"\[\s*WEB\s*:\s*([^\]]+?)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A heading line inside the WEB config text that switches between its window and content
        /// parts, such as "--- WINDOWS ---".
        /// </summary>
        internal static readonly Regex WebSectionDashRegex =
            new Regex(@"^\s*-{1,}\s*(WINDOWS|CONTENT)\s*-{1,}\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// "[SIZE 800x600]" captures 800 and 600; the 'x' may be upper or lower case.
        /// </summary>
        internal static readonly Regex WebSizeTagRegex =
            new Regex(@"\[\s*SIZE\s+(\d+)\s*[xX]\s*(\d+)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// "[TITLE Main View]" captures "Main View", with the surrounding spaces trimmed by the
        /// lazy group.
        /// </summary>
        internal static readonly Regex WebTitleTagRegex =
            new Regex(@"\[\s*TITLE\s+([^\]]+?)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Section dashes in a design panel: ---HEADER---, ---SLIDERS--- etc.
        internal static readonly Regex DesignSectionDashRegex =
            new Regex(@"^\s*-{1,}\s*([A-Za-z]+(?:\s+[A-Za-z]+)*)\s*-{1,}\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Exactly one of the three groups succeeds, telling low, normal or high apart, whether the
        /// short or long form is used.
        /// </summary>
        internal static readonly Regex HeightTagRegex =
            new Regex(@"\[(?:(LOW|L)|(NORMAL|N)|(HIGH|H))\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Section-gap tags [GAP-TOP n] / [GAP-BOTTOM n] (n = pixels or S/M/L).
        internal static readonly Regex GapTopRegex =
            new Regex(@"\[GAP-TOP\s+(\d+(?:\.\d+)?|S|M|L)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal static readonly Regex GapBottomRegex =
            new Regex(@"\[GAP-BOTTOM\s+(\d+(?:\.\d+)?|S|M|L)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Rows cap on a text input: `["::R]` or `[INPUT::R]`, optionally `,fixed` / `,auto`; clamped 1..20.
        internal static readonly Regex TextInputRowsRegex =
            new Regex(@"\[\s*(?:""|INPUT)\s*::\s*(\d+)(?:\s*,\s*(fixed|auto))?\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Row ratio: `=A:B..`. Only digits, so colour hex stays untouched.
        internal static readonly Regex RowRatioRegex =
            new Regex(@"=\s*(\d+(?:\.\d+)?(?:\s*:\s*\d+(?:\.\d+)?)+)", RegexOptions.Compiled);

        // Leading [TABLE] / [NO TABLE] / [TABLE::n] flag on a context.
        internal static readonly Regex TableFlagPrefixRegex =
            new Regex(@"^\s*\[\s*(?:NO\s+)?TABLE\s*(?:::\s*\d+\s*)?\]\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // [TABLE] anywhere in the name.
        internal static readonly Regex TableTagAnywhereRegex =
            new Regex(@"\[\s*TABLE\s*(?:::\s*\d+\s*)?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // [NO TABLE] anywhere opts out.
        internal static readonly Regex NoTableTagRegex =
            new Regex(@"\[\s*NO\s+TABLE\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// "[TABLE::3]" captures 3. The same count is used as the column count of a context table
        /// and, failing other row tags, as a row's item count.
        /// </summary>
        internal static readonly Regex TableCountRegex =
            new Regex(@"\[\s*TABLE\s*::\s*(\d+)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The `["]` tag, which marks a text panel as an input or a table as editable.
        /// </summary>
        internal static readonly Regex QuoteTagRegex =
            new Regex(@"\[\s*""\s*\]", RegexOptions.Compiled);
        internal static readonly Regex HeaderTagRegex =
            new Regex(@"\[\s*HEADER\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal static readonly Regex NoHeaderTagRegex =
            new Regex(@"\[\s*NO\s+HEADER\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal static readonly Regex WrapTagRegex =
            new Regex(@"\[\s*WRAP\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Accepts "[NO WRAP]", "[NOWRAP]" and "[NO-WRAP]".
        /// </summary>
        internal static readonly Regex NoWrapTagRegex =
            new Regex(@"\[\s*NO\s*[- ]?WRAP\s*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // [CONFIG][TABS] panel (M zone) and [TABS][i] panel (I zone).
        internal static readonly Regex TabsConfigRegex =
            new Regex(@"\[CONFIG\].*\[TABS\]|\[TABS\].*\[CONFIG\]|\[TABS\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Two lookaheads require both [TABS] and [i] anywhere, in either order. The scan tests
        /// this first, because the bare [TABS] alternative above would also match an I-zone panel.
        /// </summary>
        internal static readonly Regex TabsConfigInfoRegex =
            new Regex(@"(?=.*\[TABS\])(?=.*\[i\])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// One line of a TABS config: a leading `|`, `||`, `-` or `--`, optional `+` and `.`
        /// markers, an optional number, the name, optional trailing markers and an optional
        /// `[T:group]` tag.
        /// </summary>
        internal static readonly Regex TabsConfigEntryRegex =
            new Regex(@"^(\|{1,2}|-{1,2})\s*(\+)?(\.)?\(?(\d+)?\s*(.*?)\)?\s*(\+)?(\.)?\s*(?:\[\s*(?:T|TAB)(?:\s*:{1,2}\s*(\w+)|(\d+))?\s*\])?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Divider width and rail tags:
        //   · `[NNN]` — width
        //   · `[ACTIVEB]` / `[ACTIVEBnnn]` — active bold weight
        //   · `[B]` / `[Bnnn]` — bold weight (700 when no weight is given)
        //   · `[SW]` — switch styling for all sections
        internal static readonly Regex DividerWidthRegex = new Regex(@"^\[(\d+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Only two- or three-digit widths count, so "[180]" → 180 while "[8]" is ignored.
        /// </summary>
        internal static readonly Regex RailWidthRegex = new Regex(@"\[(\d{2,3})\]", RegexOptions.Compiled);
        internal static readonly Regex RailActiveBoldRegex = new Regex(@"\[ACTIVEB(\d+)?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// `[B]` alone gives weight 700 in callers; `[B600]` gives 600.
        /// </summary>
        internal static readonly Regex RailBoldRegex = new Regex(@"\[B(\d+)?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal static readonly Regex RailSwRegex = new Regex(@"\[SW\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Removes every label-mode marker from a toolbar name once the mode has been read.
        /// </summary>
        internal static readonly Regex ToolbarLabelsStripRegex = new Regex(@"\[LABELS\]|-LABELS-|\bLABELS\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Zero-width space, zero-width non-joiner, zero-width joiner and byte-order mark. They are
        /// invisible in nicknames but would break exact name comparisons.
        /// </summary>
        internal static readonly Regex ZeroWidthRegex = new Regex("[\u200B\u200C\u200D\uFEFF]", RegexOptions.Compiled);
        internal static readonly Regex WhitespaceRunRegex = new Regex(@"\s+", RegexOptions.Compiled);

        // Canonical form for name matching: zero-width characters removed, whitespace runs collapsed.
        internal static string NormalizeName(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            s = ZeroWidthRegex.Replace(s, "");
            s = WhitespaceRunRegex.Replace(s, " ");
            return s.Trim();
        }

        // Signature of the payload's structure, ignoring live values.
        public static string ComputeStructureSignature(string payloadJson) {
            // Two payloads that differ only in `val`/`values` give the same string, so the result
            // can be compared to tell a structural change from a value change. When parsing fails,
            // the raw JSON is returned unchanged.
            try {
                JToken root = JToken.Parse(payloadJson);
                StripLiveValues(root);
                return JsonConvert.SerializeObject(root);
            } catch {
                // Unparseable input is returned unchanged, so it only equals an identical string.
                return payloadJson;
            }
        }

        // Strip `val` and `values` fields from the tree — live-only. Recurses arrays AND sub-objects.
        private static void StripLiveValues(JToken token) {
            // The fields are removed before the properties are enumerated, so the enumeration
            // never sees them; nested objects and arrays at any depth are cleaned too.
            var obj = token as JObject;
            if (obj != null) {
                obj.Remove("val");
                obj.Remove("values");
                foreach (var prop in obj.Properties()) StripLiveValues(prop.Value);
                return;
            }
            var arr = token as JArray;
            if (arr != null) foreach (var child in arr) StripLiveValues(child);
        }

        // Parse one option: `label==value` or `label||value`; otherwise label and value are the same text.
        internal static OptionItem ParseOptionItem(string raw) {
            // Blank input gives null, and callers filter the nulls out.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string s = raw.Trim();
            int i1 = s.IndexOf("==", StringComparison.Ordinal);
            int i2 = s.IndexOf("||", StringComparison.Ordinal);
            // The separator that comes first wins. For "a||b==c", '||' at index 1 beats '==' at
            // index 4, giving label "a" and value "b==c".
            int sep = (i1 >= 0 && (i2 < 0 || i1 < i2)) ? i1 : i2;
            // A separator at index 0 is not treated as one, so "==x" is a plain option labelled
            // "==x". "Red==" gives label "Red" with an empty value.
            if (sep > 0) {
                string lbl = s.Substring(0, sep).Trim();
                string val = s.Substring(sep + 2).Trim();
                if (lbl.Length > 0) { var it = new OptionItem(); it.label = lbl; it.value = val; return it; }
            }
            var plain = new OptionItem();
            plain.label = s;
            plain.value = s;
            return plain;
        }

        // Index of the first key separator: ':' or a single '=' (not part of '==').
        internal static int FirstKeySepIndex(string line) {
            // Scans left to right. For "color: a==b" the result is 5, and for "a==b=c" it is 4,
            // the lone '='. Returns -1 when there is no separator.
            for (int k = 0; k < line.Length; k++) {
                char ch = line[k];
                if (ch == ':') return k;
                if (ch == '=') {
                    // An '=' next to another '=' belongs to a `label==value` option, so it must
                    // not split the key from the options.
                    bool prev = k > 0 && line[k - 1] == '=';
                    bool next = k + 1 < line.Length && line[k + 1] == '=';
                    if (!prev && !next) return k;
                }
            }
            return -1;
        }

        // Non-empty lines of a panel: its output data, or its user text when there is none.
        private static List<string> ReadPanelLines(GH_Panel panel) {
            // Prefers the panel's computed output, splitting multi-line items and dropping blank
            // lines. User text is read only when the output gave no lines, including when reading
            // it threw.
            var lines = new List<string>();
            try {
                // The catch below swallows any error here, and the method then falls back to the
                // user text.
                if (panel.VolatileData != null && !panel.VolatileData.IsEmpty) {
                    foreach (var goo in panel.VolatileData.AllData(true)) {
                        if (goo == null) continue;
                        string s = goo.ToString();
                        if (string.IsNullOrWhiteSpace(s)) continue;
                        if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0) {
                            foreach (var part in s.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)) {
                                string t = part.Trim();
                                if (t.Length > 0) lines.Add(t);
                            }
                        } else {
                            lines.Add(s.Trim());
                        }
                    }
                }
            } catch { /* fall through to UserText fallback */ }
            // Typed text is used only when the output produced nothing; the same blank-line
            // filtering applies.
            if (lines.Count == 0) {
                foreach (var ln in (panel.UserText ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)) {
                    string t = ln.Trim();
                    if (t.Length > 0) lines.Add(t);
                }
            }
            return lines;
        }

        // Extract the value a panel/slider/toggle/colour control currently has.
        internal static string GetElementValue(IGH_DocumentObject obj, string separator = "<br>") {
            // For panels, each output item is split into lines and joined with the separator;
            // blank lines are kept here, unlike ReadPanelLines.
            if (obj is GH_Panel p) {
                // With no output, the user text is returned as typed and the separator is not
                // applied.
                if (p.VolatileData.IsEmpty) return p.UserText ?? "";
                var allLines = new List<string>();
                foreach (var g in p.VolatileData.AllData(true)) {
                    if (g == null) continue;
                    string s = g.ToString();
                    if (s.Contains("\n") || s.Contains("\r"))
                        allLines.AddRange(s.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
                    else
                        allLines.Add(s);
                }
                return string.Join(separator, allLines);
            } else if (obj is GH_NumberSlider s) {
                return s.Slider.Value.ToString("0.00");
            } else if (obj is GH_BooleanToggle t) {
                return t.Value.ToString();
            } else if (obj is GH_ColourSwatch c) {
                return System.Drawing.ColorTranslator.ToHtml(c.SwatchColour);
            }
            return "";
        }

        // Current values of the given controls (sliders, toggles, swatches) with their zones.
        internal static List<object> CollectControlValues(GH_Document doc, IEnumerable<Guid> ids, Func<Guid, string> zoneOf) {
            // Builds anonymous {key, val, zone} records ready for serialisation. GUIDs the
            // document no longer contains are skipped, and kinds other than sliders, toggles and
            // swatches add nothing.
            var list = new List<object>();
            if (doc == null || ids == null) return list;
            foreach (var id in ids) {
                var obj = doc.FindObject(id, false);
                if (obj == null) continue;
                // The zone falls back to "M" when no resolver is given or when it returns null.
                string zone = zoneOf == null ? "M" : (zoneOf(id) ?? "M");
                string key = id.ToString();
                if (obj is GH_NumberSlider s) list.Add(new { key, val = s.Slider.Value, zone });
                else if (obj is GH_BooleanToggle t) list.Add(new { key, val = t.Value, zone });
                else if (obj is GH_ColourSwatch c) list.Add(new { key, val = System.Drawing.ColorTranslator.ToHtml(c.SwatchColour), zone });
            }
            return list;
        }

        // Extract a group nickname's number (e.g. "#1 Textured" → 1, "#i2 ..." → 2); null otherwise.
        private int? ExtractGroupNumber(string s) {
            // Defers to GroupNumberRegex, so "#t2 Bar" → 2 and "#Tools" → null.
            if (string.IsNullOrEmpty(s)) return null;
            Match m = GroupNumberRegex.Match(s);
            if (!m.Success) return null;
            return int.Parse(m.Groups[1].Value);
        }

        // Object kinds the scanner turns into elements.
        private bool IsSupported(IGH_DocumentObject o) {
            // These eight kinds are the only objects that can become elements, toolbar items or
            // flyout children; everything else in a group is ignored.
            return o is GH_NumberSlider
                || o is GH_BooleanToggle
                || o is GH_ButtonObject
                || o is GH_ColourSwatch
                || o is GH_Panel
                || o is GH_ValueList
                || o is GH_Scribble
                || o is GH_GradientControl;
        }

        /// <summary>True when a group nickname (after leading '#') starts with '@'.</summary>
        private static bool IsContextSubGroup(string nickName) {
            // "#@Options" and "@Options" give true. These `@` sub-groups replace an object's
            // earlier context group in ScanDocumentForUI.
            if (string.IsNullOrEmpty(nickName)) return false;
            return nickName.TrimStart('#').Trim().StartsWith("@");
        }

        // Extract the bare card name from a group nickname: `#`, zone letters, number, tab part,
        // sub-card part, bracket tags and `+`/`.` markers are removed.
        private static string ExtractBareCardName(string nickName) {
            // Used to compare TABS config names with groups. Trace: "#3 Main|Shadow Grid [T:x] +"
            // → "Main|Shadow Grid [T:x] +" → "Shadow Grid [T:x] +" → "Shadow Grid" once the
            // brackets and '+' are gone and whitespace is normalised.
            if (string.IsNullOrEmpty(nickName)) return "";
            string s = nickName.Trim();
            if (s.StartsWith("#")) s = s.Substring(1).Trim();
            if (s.StartsWith("i", StringComparison.OrdinalIgnoreCase)) {
                s = s.Substring(1).Trim();
            } else if (s.StartsWith("t", StringComparison.OrdinalIgnoreCase)) {
                s = s.Substring(1).Trim();
                if (s.StartsWith("i", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1).Trim();
            }
            // Only leading digits and the spaces after them are removed; a number later in the
            // name stays.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\d+\s*", "");
            // `Tab|Card` — keep the card part.
            if (s.Contains("|")) {
                s = s.Substring(s.IndexOf('|') + 1).Trim();
            }
            // `Card/SubCard` — keep the card part.
            if (s.Contains("/")) {
                s = s.Substring(0, s.IndexOf('/')).Trim();
            }
            // Every bracket tag is dropped, and then every '+' and '.' anywhere in the name.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\[[^\]]*\]", "").Trim();
            s = s.Replace("+", "").Replace(".", "").Trim();
            return NormalizeName(s);
        }

        // Match TABS config entries to the numbered card groups of one zone.
        private Dictionary<Guid, TabsConfigEntry> MatchConfigEntries(
            List<TabsConfigEntry> configEntries, List<GH_Group> groups, string zone) {

            // Card-group GUID → the TABS entry that claimed it. Several groups can share an entry,
            // but each group is claimed once, by the first entry that reaches it.
            var result = new Dictionary<Guid, TabsConfigEntry>();

            var groupInfo = new List<(int? num, string name, GH_Group group)>();
            var seenNumbers = new Dictionary<int, string>();
            foreach (var g in groups) {
                // The nickname without '#' has its aliases resolved, so the zone letter is read
                // from the canonical form.
                string spec = ObmetraTagRegistry.ResolveAliases(g.NickName.Substring(1).Trim());
                string groupZone = "M";
                if (spec.StartsWith("i", StringComparison.OrdinalIgnoreCase)) {
                    groupZone = "I";
                    spec = spec.Substring(1).Trim();
                }
                else if (spec.StartsWith("t", StringComparison.OrdinalIgnoreCase)) continue;  // toolbar group: never matched
                // Groups of the other zone are dropped before any matching, so an entry can only
                // claim groups in its own zone.
                if (!groupZone.Equals(zone, StringComparison.OrdinalIgnoreCase)) continue;

                // The number comes from the raw nickname and the name from ExtractBareCardName.
                // Duplicates are warned about, but both groups stay candidates.
                int? gNum = ExtractGroupNumber(g.NickName);
                string gName = ExtractBareCardName(g.NickName);
                if (gNum.HasValue) {
                    string prior;
                    // Only the first nickname seen per number is kept for the warning text; later
                    // duplicates each add their own warning.
                    if (seenNumbers.TryGetValue(gNum.Value, out prior)) {
                        _solveWarnings.Add($"[CONFIG][TABS] Duplicate group #{gNum.Value} in zone {zone}: '{prior}' and '{g.NickName}' — first wins.");
                    } else seenNumbers[gNum.Value] = g.NickName;
                }
                groupInfo.Add((gNum, gName, g));
            }

            var matchedGroups = new HashSet<Guid>();
            foreach (var entry in configEntries) {
                // Virtual entries become placeholder cards later and never claim a group.
                if (entry.IsVirtual) continue;  // virtual cards have no member groups to match

                var candidates = new List<GH_Group>();

                // Number match first: the first unclaimed group with that number decides. If the
                // entry also names a card and the names differ, the entry is skipped with a
                // warning and does not fall through to the name matches.
                if (entry.CardNumber.HasValue) {
                    // The number must match; a given name must match too.
                    var numMatches = groupInfo.Where(gi => gi.num == entry.CardNumber.Value && !matchedGroups.Contains(gi.group.InstanceGuid)).ToList();
                    if (numMatches.Count > 0) {
                        var gi = numMatches[0];
                        if (!string.IsNullOrEmpty(entry.CardName) && !gi.name.Equals(entry.CardName, StringComparison.OrdinalIgnoreCase)) {
                            _solveWarnings.Add($"[CONFIG][TABS] #{entry.CardNumber} name mismatch: config='{entry.CardName}', group='{gi.name}' — skipped.");
                            continue;
                        }
                        string matchedName = gi.name;
                        // Every unclaimed group with that number and the same bare name is taken,
                        // so numbered duplicates of one card merge into it.
                        candidates = numMatches.Where(gi2 => gi2.name.Equals(matchedName, StringComparison.OrdinalIgnoreCase)).Select(gi2 => gi2.group).ToList();
                    }
                }

                // Strict: exact (case-insensitive) name match.
                if (candidates.Count == 0 && !string.IsNullOrEmpty(entry.CardName)) {
                    // Runs only when the number path found nothing. All unclaimed groups with
                    // exactly that name, case-insensitive, are taken together.
                    var matches = groupInfo.Where(gi => gi.name.Equals(entry.CardName, StringComparison.OrdinalIgnoreCase) && !matchedGroups.Contains(gi.group.InstanceGuid)).ToList();
                    if (matches.Count >= 1) candidates = matches.Select(gi => gi.group).ToList();
                }

                // Fuzzy: contained match. Exactly one candidate wins; several with different
                // names (e.g. "Shadow Grid" vs "Detailed Shadow Grid") is ambiguous → skipped with a warning.
                if (candidates.Count == 0 && !string.IsNullOrEmpty(entry.CardName)) {
                    // Containment in either direction: entry "Grid" matches group "Shadow Grid",
                    // and entry "Shadow Grid Large" matches group "Shadow Grid".
                    var matches = groupInfo.Where(gi => (gi.name.IndexOf(entry.CardName, StringComparison.OrdinalIgnoreCase) >= 0 || entry.CardName.IndexOf(gi.name, StringComparison.OrdinalIgnoreCase) >= 0) && !matchedGroups.Contains(gi.group.InstanceGuid)).ToList();
                    if (matches.Count == 1) candidates.Add(matches[0].group);
                    else if (matches.Count > 1) {
                        // Several groups with the same name all merge in.
                        if (matches.Select(m => m.name.ToLowerInvariant()).Distinct().Count() == 1) {
                            // Every match has the same name ignoring case, so they are the same
                            // card spread over several groups and all merge.
                            candidates = matches.Select(m => m.group).ToList();
                        } else {
                            _solveWarnings.Add($"[CONFIG][TABS] Ambiguous match for '{entry.CardName}' — {matches.Count} candidates, skipped.");
                            continue;
                        }
                    }
                }

                // Claiming here removes these groups from the candidate lists of every later
                // entry, so entry order decides who wins.
                foreach (var g in candidates) {
                    result[g.InstanceGuid] = entry;
                    matchedGroups.Add(g.InstanceGuid);
                }
            }

            return result;
        }

        // Build a toolbar item for a button or toggle (with an optional flyout menu).
        private ToolbarItem CreateToolbarElement(IGH_DocumentObject obj, string tooltip, List<ToolbarItem> menuItems = null) {
            // Same tag handling as CreateElement, but producing a toolbar item: web key, then a
            // leading `[icon]` tag, then `[>Name]` links.
            string id = obj.InstanceGuid.ToString();
            string rawName = ObmetraTagRegistry.ResolveAliases(obj.NickName ?? "");
            // Strip a [WEB:key] button tag and remember its content key.
            if (obj is GH_ButtonObject || obj is GH_BooleanToggle) {
                // The tag is cut out of the name so it never shows in the label; the key goes into
                // the shared web-button map.
                var wm = WebButtonTagRegex.Match(rawName);
                if (wm.Success) {
                    _webButtonContentKey[obj.InstanceGuid] = wm.Groups[1].Value.Trim();
                    rawName = rawName.Remove(wm.Index, wm.Length).Trim();
                }
            }
            string iconName = null;
            string displayName = rawName;

            // "[gear] Settings" → icon "gear", name "Settings". Only a bracket at the very start
            // of the name counts as an icon.
            Match iconMatch = IconTagRegex.Match(rawName);
            if (iconMatch.Success) {
                iconName = iconMatch.Groups[1].Value;
                displayName = iconMatch.Groups[2].Value;
            }

            // Strip tab link tokens and register them as element-level link targets.
            var linkms = TabLinkRegex.Matches(displayName);
            // Link targets are normalised and appended to any already recorded for this control,
            // so group-level links added later merge with them.
            if (linkms.Count > 0) {
                displayName = TabLinkRegex.Replace(displayName, "").Trim();
                var targets = new List<string>();
                foreach (Match lm in linkms) { string t = NormalizeName(lm.Groups[1].Value); if (!string.IsNullOrEmpty(t)) targets.Add(t); }
                if (targets.Count > 0) { List<string> ex; if (_elementLinks.TryGetValue(obj.InstanceGuid, out ex)) ex.AddRange(targets); else _elementLinks[obj.InstanceGuid] = targets; }
            }

            // A head with flyout children is always a dropdown with val false, whatever its own
            // state; buttons and toggles get different dropdown types.
            if (menuItems != null && menuItems.Count > 0) {
                string menuType = obj is GH_ButtonObject ? "toolbar_dropdown" : "toolbar_dropdown_toggle";
                return new ToolbarItem { id = id, type = menuType, name = displayName, icon = iconName, val = false, tooltip = tooltip, menu = menuItems };
            }

            // Only toggles and buttons yield a plain item; any other kind returns null.
            if (obj is GH_BooleanToggle toggle) {
                return new ToolbarItem { id = id, type = "toolbar_toggle", name = displayName, icon = iconName, val = toggle.Value, tooltip = tooltip };
            } else if (obj is GH_ButtonObject btn) {
                return new ToolbarItem { id = id, type = "toolbar_button", name = displayName, icon = iconName, val = btn.ButtonDown, tooltip = tooltip };
            }

            return null;
        }

        // Scan the whole document: config panels, toolbars, cards and their elements.
        public List<UIElement> ScanDocumentForUI(GH_Document doc, out List<Toolbar> toolbars, out List<string> allTabs, out List<string> allSections, out AttrEditorConfig attrConfigM, out AttrEditorConfig attrConfigI, out DesignConfig designConfigOut, int defaultToolbarSize = 32, string defaultToolbarLabels = "inside") {
            // The scan runs in this order: sort the groups, read the config panels, walk the card
            // and toolbar groups, add virtual cards and config links, retab unlisted groups, apply
            // plain-group links, handle sections, and finally order by config.
            var elements = new List<UIElement>();
            toolbars = new List<Toolbar>();
            allTabs = new List<string>();
            allSections = new List<string>();
            attrConfigM = null;
            attrConfigI = null;
            designConfigOut = null;

            // GUIDs already consumed by a config panel, toolbar, card, flyout or attribute panel.
            // Each object is checked here before it becomes anything, so the first group to reach
            // it owns it.
            var claimed = new HashSet<Guid>();
            var cardGroups = new List<GH_Group>();
            var contextGroups = new List<GH_Group>();
            var menuGroups = new List<GH_Group>();
            // Nicknames starting with '#' are cards or toolbars; all others are context groups,
            // and those starting with '&' are also flyout menus. Groups with no nickname are
            // ignored.
            foreach (var g in doc.Objects.OfType<GH_Group>()) {
                if (string.IsNullOrEmpty(g.NickName)) continue;
                if (g.NickName.StartsWith("#")) {
                    cardGroups.Add(g);
                } else {
                    contextGroups.Add(g);
                    if (g.NickName.StartsWith("&")) menuGroups.Add(g);
                }
            }
            // Unnumbered groups go last. OrderBy is stable, so groups with the same number keep
            // their document order.
            var sortedCardGroups = cardGroups.OrderBy(g => ExtractGroupNumber(g.NickName) ?? int.MaxValue).ToList();

            // Object → its context group; `@` sub-groups take precedence.
            var contextGroupOf = new Dictionary<Guid, GH_Group>();
            foreach (var g in contextGroups) {
                foreach (Guid oid in g.ObjectIDs) {
                    // The first group listing an object becomes its context, unless a later group
                    // is an `@` sub-group, which overrides it; between two `@` groups the last one
                    // wins.
                    if (!contextGroupOf.ContainsKey(oid) || IsContextSubGroup(g.NickName)) contextGroupOf[oid] = g;
                }
            }

            // `&` menu groups: the top member owns the rest as its flyout menu.
            var menuChildren = new Dictionary<Guid, List<IGH_DocumentObject>>();
            var menuChildIds = new HashSet<Guid>();
            foreach (var mg in menuGroups) {
                // The member with the smallest pivot Y is the head and the rest are its children;
                // a menu group with no supported members is ignored.
                var members = mg.ObjectIDs.Select(x => doc.FindObject(x, false)).Where(o => o != null && IsSupported(o)).OrderBy(o => o.Attributes.Pivot.Y).ToList();
                if (members.Count > 0) {
                    // Children are recorded in menuChildIds so no card or toolbar turns them into
                    // separate elements; they appear only inside their head's menu.
                    var head = members[0];
                    var children = members.Skip(1).ToList();
                    menuChildren[head.InstanceGuid] = children;
                    foreach (var child in children) menuChildIds.Add(child.InstanceGuid);
                }
            }

            // Config panels.
            DesignConfig designConfig = null;
            bool designFound = false;
            bool webFound = false;
            List<TabsConfigEntry> tabsEntriesM = null;
            List<TabsConfigEntry> tabsEntriesI = null;
            Dictionary<Guid, TabsConfigEntry> matchedM = null;
            Dictionary<Guid, TabsConfigEntry> matchedI = null;
            Dictionary<string, List<string>> inlineSectionsM = null;
            Dictionary<string, List<string>> inlineSectionsI = null;
            HashSet<string> inlineSwM = null;
            HashSet<string> inlineSwI = null;
            string tabsPanelNameM = null;
            // A single panel can match several config patterns, so each test below runs
            // independently, except that the I-zone TABS test shadows the M-zone one.
            foreach (var panel in doc.Objects.OfType<GH_Panel>()) {
                string nick = panel.NickName ?? "";
                // Only the first design panel is parsed and claimed; any later one stays unclaimed
                // and may become an ordinary panel element.
                if (!designFound && DesignConfigRegex.IsMatch(nick)) {
                    designConfig = ObmetraConfigParser.ParseDesignConfig(panel.UserText);
                    claimed.Add(panel.InstanceGuid);
                    designFound = true;
                }
                // Extra WEB panels are claimed as well, so they never show up as text, and only
                // warn.
                if (WebConfigRegex.IsMatch(nick)) {
                    if (webFound) {
                        _solveWarnings.Add("[CONFIG][WEB] Multiple config panels found — first wins.");
                        claimed.Add(panel.InstanceGuid);
                    } else {
                        ObmetraConfigParser.ParseWebConfig(panel.UserText, _webWindows, _webContents, _solveWarnings);
                        claimed.Add(panel.InstanceGuid);
                        webFound = true;
                    }
                }
                // An empty TABS panel, with no entries and no inline sections, resets the slot and
                // stays unclaimed, so a later panel can still serve as the config.
                if (TabsConfigInfoRegex.IsMatch(nick)) {
                    if (tabsEntriesI != null) {
                        _solveWarnings.Add("[CONFIG][TABS][i] Multiple config panels found — first wins.");
                    } else {
                        tabsEntriesI = ObmetraConfigParser.ParseTabsConfig(panel.UserText, out inlineSectionsI, out inlineSwI);
                        if (tabsEntriesI.Count == 0 && (inlineSectionsI == null || inlineSectionsI.Count == 0)) {
                            tabsEntriesI = null;
                            continue;
                        }
                        matchedI = MatchConfigEntries(tabsEntriesI, cardGroups, "I");
                        claimed.Add(panel.InstanceGuid);
                    }
                } else if (TabsConfigRegex.IsMatch(nick)) {
                    if (tabsEntriesM != null) {
                        _solveWarnings.Add("[CONFIG][TABS] Multiple config panels found — first wins.");
                    } else {
                        tabsEntriesM = ObmetraConfigParser.ParseTabsConfig(panel.UserText, out inlineSectionsM, out inlineSwM);
                        if (tabsEntriesM.Count == 0 && (inlineSectionsM == null || inlineSectionsM.Count == 0)) {
                            tabsEntriesM = null;
                            continue;
                        }
                        matchedM = MatchConfigEntries(tabsEntriesM, cardGroups, "M");
                        tabsPanelNameM = nick;
                        claimed.Add(panel.InstanceGuid);
                    }
                }
            }
            designConfigOut = designConfig;

            // Checked after the loop because the WEB panel may come after others; problems become
            // warnings, and the content stays in the map.
            foreach (var content in _webContents.Values) {
                if (string.IsNullOrEmpty(content.WindowName) || !_webWindows.ContainsKey(content.WindowName)) {
                    _solveWarnings.Add($"[CONFIG][WEB] content '{content.Key}' targets unknown window '{content.WindowName}'.");
                }
            }

            // Every group claimed by a TABS entry of either zone. Groups left out here get their
            // elements moved to the "..." tab later.
            var configuredGroups = new HashSet<Guid>();
            if (matchedM != null) foreach (var key in matchedM.Keys) configuredGroups.Add(key);
            if (matchedI != null) foreach (var key in matchedI.Keys) configuredGroups.Add(key);

            foreach (var group in sortedCardGroups) {
                // Zone letter: 'i' gives I, 't' gives a toolbar, and anything else gives M; the
                // letter is removed before the spec is parsed.
                string spec = ObmetraTagRegistry.ResolveAliases(group.NickName.Substring(1).Trim());
                string zone = "M";
                if (spec.StartsWith("i", StringComparison.OrdinalIgnoreCase)) {
                    zone = "I";
                    spec = spec.Substring(1).Trim();
                } else if (spec.StartsWith("t", StringComparison.OrdinalIgnoreCase)) {
                    // Toolbar group.
                    string tbZone = "M";
                    spec = spec.Substring(1).Trim();
                    if (spec.StartsWith("i", StringComparison.OrdinalIgnoreCase)) {
                        tbZone = "I";
                        spec = spec.Substring(1).Trim();
                    }
                    // The order defaults to 10. The pattern needs whitespace after the digits, so
                    // "2 LEFT Draw" → order 2 and the rest "LEFT Draw", while "2Draw" keeps 10.
                    int tbOrder = 10;
                    var orderMatch = ToolbarOrderRegex.Match(spec);
                    if (orderMatch.Success) {
                        tbOrder = int.Parse(orderMatch.Groups[1].Value);
                        spec = spec.Substring(orderMatch.Length).Trim();
                    }
                    int tbSubOrder = 0;
                    var subOrderMatch = ToolbarSubOrderRegex.Match(spec);
                    if (subOrderMatch.Success) {
                        tbSubOrder = int.Parse(subOrderMatch.Groups[1].Value);
                        spec = ToolbarSubOrderRegex.Replace(spec, "").Trim();
                    }
                    spec = ObmetraTagRegistry.ResolveToolbarPositions(spec);
                    // The positions are read after the registry resolves position aliases. With no
                    // position word the toolbar sits at TOP.
                    string[] positions = ToolbarPositionRegex.Matches(spec).Cast<Match>().Select(m => m.Value).ToArray();
                    if (positions.Length == 0) positions = new[] { "TOP" };
                    bool tbMomentary = false;
                    // A '^' anywhere makes every item of the toolbar momentary.
                    if (spec.Contains("^")) {
                        tbMomentary = true;
                        spec = spec.Replace("^", "").Trim();
                    }
                    // A `[>>Tab]` tag here names the tab the toolbar belongs to. Only the first
                    // one is kept, but all of them are removed from the spec.
                    string tbTab = null;
                    var tabMatch = SectionLinkRegex.Match(spec);
                    if (tabMatch.Success) {
                        tbTab = tabMatch.Groups[1].Value.Trim();
                        spec = SectionLinkRegex.Replace(spec, "").Trim();
                    }
                    // Tab toggles are collected with the sentinel prefix and removed before
                    // TabLinkRegex runs; otherwise "[>TAB:X]" would also register a plain link to
                    // "TAB:X".
                    var tbLinks = new List<string>();
                    foreach (Match m in TabToggleRegex.Matches(spec)) {
                        string t = NormalizeName(m.Groups[1].Value);
                        if (!string.IsNullOrEmpty(t)) tbLinks.Add(TabToggleSentinel + t);
                    }
                    spec = TabToggleRegex.Replace(spec, "");
                    foreach (Match m in TabLinkRegex.Matches(spec)) {
                        string t = NormalizeName(m.Groups[1].Value);
                        if (!string.IsNullOrEmpty(t)) tbLinks.Add(t);
                    }
                    spec = TabLinkRegex.Replace(spec, "").Trim();
                    // The explicit size wins over the default; the words map to 24, 28, 32, 36 and
                    // 40.
                    int tbSize = defaultToolbarSize;
                    var sizeMatch = SizeTagRegex.Match(spec);
                    if (sizeMatch.Success) {
                        if (sizeMatch.Groups[1].Success) {
                            tbSize = int.Parse(sizeMatch.Groups[1].Value);
                        } else {
                            string sz = sizeMatch.Groups[2].Value.ToUpper();
                            if (sz == "TINY") tbSize = 24;
                            else if (sz == "SMALL") tbSize = 28;
                            else if (sz == "MEDIUM") tbSize = 32;
                            else if (sz == "LARGE") tbSize = 36;
                            else if (sz == "XLARGE") tbSize = 40;
                        }
                    }
                    // Checked in this order because "[LABELS]" and "-LABELS-" both contain
                    // "LABELS". The tests are case-sensitive.
                    string tbLabels = defaultToolbarLabels;
                    if (spec.Contains("[LABELS]")) tbLabels = "inside";
                    else if (spec.Contains("-LABELS-")) tbLabels = "none";
                    else if (spec.Contains("LABELS")) tbLabels = "below";
                    // What remains after positions, size, label markers and empty brackets are
                    // removed is the toolbar's name; nothing left gives null.
                    string tbRest = ToolbarPositionRegex.Replace(spec, "");
                    tbRest = SizeTagRegex.Replace(tbRest, "");
                    tbRest = ToolbarLabelsStripRegex.Replace(tbRest, "").Trim();
                    tbRest = ObmetraTagRegistry.StripEmptyBrackets(tbRest).Trim();
                    string tbName = string.IsNullOrWhiteSpace(tbRest) ? null : tbRest;

                    var items = new List<ToolbarItem>();
                    // Items follow ascending pivot Y. Claimed objects, flyout children and
                    // unsupported kinds are skipped.
                    var tbMembers = group.ObjectIDs.Select(x => doc.FindObject(x, false)).Where(o => o != null).OrderBy(o => o.Attributes.Pivot.Y).ToList();
                    foreach (var obj in tbMembers) {
                        Guid oid = obj.InstanceGuid;
                        if (claimed.Contains(oid) || menuChildIds.Contains(oid)) continue;
                        if (!IsSupported(obj)) continue;
                        // Toggles whose nickname starts with "[@]" are left unclaimed here, so
                        // they can still become elements of a card group listed later.
                        if (obj is GH_BooleanToggle radioToggle && ObmetraTagRegistry.ResolveAliases(radioToggle.NickName ?? "").StartsWith("[@]")) continue;
                        claimed.Add(oid);
                        // Registered with the toolbar's own zone, which may differ from the zone
                        // of the card that lists the same object.
                        _objectMap[oid] = obj;
                        if (_objectZoneMap != null) _objectZoneMap[oid] = tbZone;
                        List<ToolbarItem> menu = null;
                        List<IGH_DocumentObject> children;
                        // Children are claimed together with their head, so no later group turns
                        // them into elements.
                        if (menuChildren.TryGetValue(oid, out children)) {
                            menu = new List<ToolbarItem>();
                            foreach (var child in children) {
                                claimed.Add(child.InstanceGuid);
                                _objectMap[child.InstanceGuid] = child;
                                if (_objectZoneMap != null) _objectZoneMap[child.InstanceGuid] = tbZone;
                                menu.Add(CreateToolbarElement(child, "", null));
                            }
                        }
                        items.Add(CreateToolbarElement(obj, "", menu));
                        // Toolbar-level links are added to each button and toggle, after any links
                        // from the item's own nickname.
                        if (tbLinks.Count > 0 && (obj is GH_BooleanToggle || obj is GH_ButtonObject)) {
                            List<string> ex;
                            if (_elementLinks.TryGetValue(oid, out ex)) ex.AddRange(tbLinks); else _elementLinks[oid] = new List<string>(tbLinks);
                        }
                    }
                    // Toolbars are collected unordered; order, subOrder and positions travel with
                    // each record.
                    toolbars.Add(new Toolbar { zone = tbZone, order = tbOrder, subOrder = tbSubOrder, positions = positions, size = tbSize, labelMode = tbLabels, items = items, isMomentary = tbMomentary, tab = tbTab, name = tbName });
                    continue;
                }

                // Card group.
                string cardSpec = spec;
                // The first order number is removed; card ordering itself already came from
                // ExtractGroupNumber.
                var numberMatch = OrderExtractRegex.Match(cardSpec);
                if (numberMatch.Success) cardSpec = cardSpec.Remove(numberMatch.Index, numberMatch.Length).Trim();

                // `[>>X]` on a card links its tab (keyed by tab), while `[>X]` links the card
                // (keyed by "Tab|Card"); both are removed from the spec before the name is parsed.
                var groupTabLinks = new List<string>();
                var groupSectionLinks = new List<string>();
                var sectionLinkMatches = SectionLinkRegex.Matches(cardSpec);
                foreach (Match m in sectionLinkMatches) {
                    string t = NormalizeName(m.Groups[1].Value);
                    if (!string.IsNullOrEmpty(t)) groupTabLinks.Add(t);
                }
                if (sectionLinkMatches.Count > 0) cardSpec = SectionLinkRegex.Replace(cardSpec, "").Trim();
                var tabLinkMatches = TabLinkRegex.Matches(cardSpec);
                foreach (Match m in tabLinkMatches) {
                    string t = NormalizeName(m.Groups[1].Value);
                    if (!string.IsNullOrEmpty(t)) groupSectionLinks.Add(t);
                }
                if (tabLinkMatches.Count > 0) cardSpec = TabLinkRegex.Replace(cardSpec, "").Trim();

                // A TABS entry matched to this group overrides every naming rule in the nickname
                // below.
                var zoneMatches = zone == "M" ? matchedM : zone == "I" ? matchedI : null;
                TabsConfigEntry configEntry = null;
                if (zoneMatches != null) zoneMatches.TryGetValue(group.InstanceGuid, out configEntry);

                string tab;
                string card;
                string subCard = null;
                bool subCardOpen = false;
                string cardTabGroup = null;
                string subCardTabGroup = null;
                bool startOpen;
                bool isFlat;
                if (configEntry != null) {
                    // Config path: tab, card, open state, dot style and tab group all come from
                    // the entry, with ExtractBareCardName as the name fallback.
                    tab = configEntry.TabName;
                    if (configEntry.IsSubCard) {
                        // A sub-card entry without a parent goes under a card named "Main".
                        card = configEntry.ParentCard ?? "Main";
                        subCard = !string.IsNullOrEmpty(configEntry.CardName) ? configEntry.CardName : ExtractBareCardName(group.NickName);
                        subCardOpen = configEntry.IsOpen;
                    } else {
                        card = !string.IsNullOrEmpty(configEntry.CardName) ? configEntry.CardName : ExtractBareCardName(group.NickName);
                        subCard = null;
                    }
                    // Only top-level cards start open from the entry; a sub-card's open flag is
                    // carried separately.
                    startOpen = configEntry.IsOpen && !configEntry.IsSubCard;
                    isFlat = configEntry.IsDot;
                    cardTabGroup = configEntry.TabGroup != null ? configEntry.TabGroup.ToLower() : null;
                } else {
                    // Nickname path. Trace: "Tools|Display/+Extra [T:a]" → tab "Tools", card
                    // "Display", sub-card "Extra" starting open with tab group "a". With no '|'
                    // the tab is "Main".
                    tab = "Main";
                    card = cardSpec;
                    if (cardSpec.Contains("|")) {
                        string[] parts = cardSpec.Split('|');
                        tab = parts[0].Trim();
                        card = parts[1].Trim();
                    }
                    // Only the first '/' splits, so "A/B/C" gives card "A" and sub-card "B/C".
                    if (card.Contains("/")) {
                        string[] parts = card.Split(new[] { '/' }, 2);
                        card = parts[0].Trim();
                        subCard = parts[1].Trim();
                        subCardOpen = subCard.Contains("[+]") || subCard.StartsWith("+");
                        subCard = subCard.Replace("[+]", "").Trim();
                        if (subCard.StartsWith("+")) subCard = subCard.Substring(1).Trim();
                    }
                    // "[T:Views]" → "views", "[T2]" → "2", and a bare "[T]" or "[TAB]" →
                    // "default".
                    var cardTabMatch = CardTabRegex.Match(card);
                    if (cardTabMatch.Success) {
                        string tg = cardTabMatch.Groups[1].Success ? cardTabMatch.Groups[1].Value : cardTabMatch.Groups[2].Success ? cardTabMatch.Groups[2].Value : "";
                        cardTabGroup = tg.Length > 0 ? tg.ToLower() : "default";
                        card = CardTabRegex.Replace(card, "").Trim();
                    }
                    if (subCard != null) {
                        var subTabMatch = CardTabRegex.Match(subCard);
                        if (subTabMatch.Success) {
                            string tg = subTabMatch.Groups[1].Success ? subTabMatch.Groups[1].Value : subTabMatch.Groups[2].Success ? subTabMatch.Groups[2].Value : "";
                            subCardTabGroup = tg.Length > 0 ? tg.ToLower() : "default";
                            subCard = CardTabRegex.Replace(subCard, "").Trim();
                        }
                    }
                    // "[+]" or a leading '+' opens the card; after that every '+' in the name is
                    // removed.
                    startOpen = card.Contains("[+]") || card.StartsWith("+");
                    card = card.Replace("[+]", "").Replace("+", "").Trim();
                    isFlat = zone == "I" && (card.Contains("[.]") || card.StartsWith("."));
                    card = card.Replace("[.]", "").Replace(".", "").Trim();
                }

                if (subCard != null && zone == "M") {
                    // `[->X]` is read only for M-zone sub-cards and is keyed by the normalised
                    // "Tab|Card/SubCard".
                    var subLinkMatches = SubCardLinkRegex.Matches(subCard);
                    if (subLinkMatches.Count > 0) {
                        var targets = new List<string>();
                        foreach (Match m in subLinkMatches) {
                            string t = NormalizeName(m.Groups[1].Value);
                            if (!string.IsNullOrEmpty(t)) targets.Add(t);
                        }
                        subCard = SubCardLinkRegex.Replace(subCard, "").Trim();
                        string sk = $"{NormalizeName(tab)}|{NormalizeName(card)}/{NormalizeName(subCard)}";
                        List<string> ex;
                        if (_subCardLinks.TryGetValue(sk, out ex)) ex.AddRange(targets); else _subCardLinks[sk] = targets;
                    }
                }

                // Card-group links are recorded only for the M zone; I-zone cards' tags are
                // removed but not recorded.
                if (zone == "M") {
                    if (groupTabLinks.Count > 0) {
                        string tk = NormalizeName(tab);
                        List<string> ex;
                        if (_tabLinks.TryGetValue(tk, out ex)) ex.AddRange(groupTabLinks); else _tabLinks[tk] = groupTabLinks;
                    }
                    if (groupSectionLinks.Count > 0) {
                        string sk = NormalizeName(tab) + "|" + NormalizeName(card);
                        List<string> ex;
                        if (_sectionLinks.TryGetValue(sk, out ex)) ex.AddRange(groupSectionLinks); else _sectionLinks[sk] = groupSectionLinks;
                    }
                }

                // Names are kept in first-seen order without duplicates; sub-card names share the
                // section list with card names.
                if (!allTabs.Contains(tab)) allTabs.Add(tab);
                if (!allSections.Contains(card)) allSections.Add(card);
                if (subCard != null && !allSections.Contains(subCard)) allSections.Add(subCard);

                // Members are claimed here, before any is processed, so later groups that list the
                // same objects skip them.
                var members = new List<IGH_DocumentObject>();
                foreach (Guid oid in group.ObjectIDs) {
                    if (claimed.Contains(oid) || menuChildIds.Contains(oid)) continue;
                    var o = doc.FindObject(oid, false);
                    if (o != null && IsSupported(o)) {
                        members.Add(o);
                        claimed.Add(oid);
                    }
                }

                // OrderBy buffers the list on its first step, so removing a label panel from
                // members below does not disturb this loop.
                foreach (var obj in members.OrderBy(o => o.Attributes.Pivot.Y)) {
                    // The check skips a panel that an earlier switch toggle has taken as its
                    // label.
                    if (!members.Contains(obj)) continue;   // a switch's label panel, taken by its toggle
                    var memberPanel = obj as GH_Panel;
                    if (memberPanel != null) {
                        // `[ATTR]` enables the editor for this card's zone and places it. The
                        // config is reused if a list panel already created it, so its options
                        // survive.
                        var attrMatch = AttrTagRegex.Match(memberPanel.NickName ?? "");
                        if (attrMatch.Success) {
                            // "[ATTR:TOP]" → "top"; a plain "[ATTR]" gives "bottom".
                            string position = attrMatch.Groups[1].Success && !string.IsNullOrEmpty(attrMatch.Groups[1].Value) ? attrMatch.Groups[1].Value.ToLower() : "bottom";
                            var attrConfig = (zone == "M" ? attrConfigM : attrConfigI) ?? new AttrEditorConfig { zone = zone };
                            attrConfig.position = position; attrConfig.enabled = true;   // keeps the options of an [ATTR LIST] above it
                            if (zone == "M") attrConfigM = attrConfig; else attrConfigI = attrConfig;
                            claimed.Add(obj.InstanceGuid);
                            continue;
                        }
                        // Static option lists: each "key: a, b==B" line becomes options under that
                        // key. For "finish: matte, gloss==G", key "finish" gets matte/matte and
                        // gloss/G.
                        if (AttrListStaticRegex.IsMatch(memberPanel.NickName ?? "")) {
                            if (zone == "M" && attrConfigM == null) attrConfigM = new AttrEditorConfig { zone = "M", position = "", enabled = true };
                            else if (zone == "I" && attrConfigI == null) attrConfigI = new AttrEditorConfig { zone = "I", position = "", enabled = true };
                            var cfg = zone == "M" ? attrConfigM : attrConfigI;
                            if (cfg != null) {
                                bool hint = AttrHintFlagRegex.IsMatch(memberPanel.NickName ?? "");
                                foreach (string line in ReadPanelLines(memberPanel)) {
                                    int sep = FirstKeySepIndex(line);
                                    // Lines with no separator, or one at index 0, are skipped. An
                                    // existing key keeps its first list.
                                    if (sep <= 0) continue;
                                    string key = line.Substring(0, sep).Trim();
                                    var opts = line.Substring(sep + 1).Split(',').Select(ParseOptionItem).Where(x => x != null).ToList();
                                    if (key.Length > 0 && opts.Count > 0 && !cfg.options.ContainsKey(key)) {
                                        cfg.options[key] = opts;
                                        if (hint) cfg.hintKeys.Add(key);
                                    }
                                }
                            }
                            claimed.Add(obj.InstanceGuid);
                            continue;
                        }
                        // A keyed panel list: each non-blank line of the panel is one option under
                        // the key from the nickname. The panel is claimed even when the key is
                        // empty.
                        var liveListMatch = AttrListLiveRegex.Match(memberPanel.NickName ?? "");
                        if (liveListMatch.Success) {
                            string listKey = liveListMatch.Groups[1].Value.Trim();
                            if (listKey.Length > 0) {
                                if (zone == "M" && attrConfigM == null) attrConfigM = new AttrEditorConfig { zone = "M", position = "", enabled = true };
                                else if (zone == "I" && attrConfigI == null) attrConfigI = new AttrEditorConfig { zone = "I", position = "", enabled = true };
                                var cfg = zone == "M" ? attrConfigM : attrConfigI;
                                if (cfg != null) {
                                    var opts = ReadPanelLines(memberPanel).Select(ParseOptionItem).Where(x => x != null).ToList();
                                    if (opts.Count > 0 && !cfg.options.ContainsKey(listKey)) {
                                        cfg.options[listKey] = opts;
                                        if (AttrHintFlagRegex.IsMatch(memberPanel.NickName ?? "")) cfg.hintKeys.Add(listKey);
                                    }
                                }
                            }
                            claimed.Add(obj.InstanceGuid);
                            continue;
                        }
                    }
                    var memberList = obj as GH_ValueList;
                    if (memberList != null) {
                        // A dropdown can also feed an option list; its item names become the
                        // options.
                        var liveListMatch = AttrListLiveRegex.Match(memberList.NickName ?? "");
                        if (liveListMatch.Success) {
                            string listKey = liveListMatch.Groups[1].Value.Trim();
                            if (listKey.Length > 0) {
                                if (zone == "M" && attrConfigM == null) attrConfigM = new AttrEditorConfig { zone = "M", position = "", enabled = true };
                                else if (zone == "I" && attrConfigI == null) attrConfigI = new AttrEditorConfig { zone = "I", position = "", enabled = true };
                                var cfg = zone == "M" ? attrConfigM : attrConfigI;
                                if (cfg != null) {
                                    var opts = memberList.ListItems.Select(it => ParseOptionItem(it.Name ?? "")).Where(x => x != null).ToList();
                                    if (opts.Count > 0) {
                                        // Unlike the panel forms, this replaces an earlier list
                                        // under the same key.
                                        cfg.options[listKey] = opts;
                                        if (AttrHintFlagRegex.IsMatch(memberList.NickName ?? "")) cfg.hintKeys.Add(listKey);
                                    }
                                }
                            }
                            claimed.Add(obj.InstanceGuid);
                            continue;
                        }
                    }
                    // A [SECTIONS] panel inside a card yields a config element in that card's tab
                    // and zone, or nothing when it defines no sections; it is claimed either way.
                    if (memberPanel != null && SectionsConfigRegex.IsMatch(memberPanel.NickName ?? "")) {
                        int sectionWidth, boldWeight, activeBoldWeight;
                        string sectionColor;
                        HashSet<string> swSections;
                        bool swAll;
                        var sections = ParseSectionsConfig(memberPanel.UserText, memberPanel.NickName, out sectionWidth, out sectionColor, out boldWeight, out activeBoldWeight, out swSections, out swAll);
                        if (sections.Count > 0) {
                            elements.Add(new UIElement {
                                id = obj.InstanceGuid.ToString(), type = "sections_config", tab = tab, group = card, zone = zone,
                                sectionsConfig = sections, sectionColor = sectionColor, sectionWidth = sectionWidth, boldWeight = boldWeight, activeBoldWeight = activeBoldWeight,
                                sectionsSw = swSections.Count > 0 ? swSections.ToList() : null, swAll = swAll
                            });
                        }
                        claimed.Add(obj.InstanceGuid);
                        continue;
                    }

                    // Anything not consumed above becomes a real control, registered with its
                    // card's zone.
                    _objectMap[obj.InstanceGuid] = obj;
                    if (_objectZoneMap != null) _objectZoneMap[obj.InstanceGuid] = zone;
                    GH_Group contextGroup;
                    contextGroupOf.TryGetValue(obj.InstanceGuid, out contextGroup);
                    if (contextGroup != null) {
                        // Value is the card group's GUID in "N" form, then '|', then the raw
                        // context nickname.
                        _subGroupMap[obj.InstanceGuid] = group.InstanceGuid.ToString("N") + "|" + contextGroup.NickName;
                    }
                    List<ToolbarItem> menuItems = null;
                    List<IGH_DocumentObject> menuObjects;
                    // A flyout head inside a card takes its children with it; they are claimed and
                    // registered with the card's zone.
                    if (menuChildren.TryGetValue(obj.InstanceGuid, out menuObjects)) {
                        menuItems = new List<ToolbarItem>();
                        foreach (var child in menuObjects) {
                            claimed.Add(child.InstanceGuid);
                            _objectMap[child.InstanceGuid] = child;
                            if (_objectZoneMap != null) _objectZoneMap[child.InstanceGuid] = zone;
                            menuItems.Add(CreateToolbarElement(child, "", null));
                        }
                    }
                    // The sub-card's own tab group wins when it has one; otherwise the card's tab
                    // group applies.
                    var element = CreateElement(obj, tab, card, zone, contextGroup != null ? contextGroup.NickName : null, startOpen, isFlat, "", menuItems, defaultToolbarSize, defaultToolbarLabels, subCard, subCardOpen, subCard != null && subCardTabGroup != null ? subCardTabGroup : cardTabGroup, designConfig);
                    // Radios, and [SW] groups that are also radio, are keyed to their context
                    // group so choices can be kept exclusive.
                    if (element != null && (element.type == "radio" || element.switchGroupRadio) && contextGroup != null) {
                        _radioGroupMap[obj.InstanceGuid] = contextGroup.InstanceGuid.ToString("N");
                    }
                    // A switch toggle's context group may hold a label panel; a lone toggle becomes a "switch".
                    if (element != null && element.switchGroup && !element.switchGroupRadio && contextGroup != null && obj is GH_BooleanToggle) {
                        // The first panel in the switch's context group becomes its label. It may
                        // sit in another card or above the toggle, hence the removal from members,
                        // elements and the object map.
                        GH_Panel labelPanel = null;
                        int toggleCount = 0;
                        // Every toggle in the context group is counted, whether or not it belongs
                        // to this card.
                        foreach (Guid sid in contextGroup.ObjectIDs) {
                            var sibling = doc.FindObject(sid, false);
                            if (sibling == null) continue;
                            if (sibling is GH_BooleanToggle) toggleCount++;
                            if (labelPanel == null && sibling is GH_Panel siblingPanel && sibling.InstanceGuid != obj.InstanceGuid) labelPanel = siblingPanel;
                        }
                        if (labelPanel != null) {
                            element.switchLabel = (labelPanel.UserText ?? "").Trim();
                            claimed.Add(labelPanel.InstanceGuid);
                            // Removing it from members stops the loop above from turning it into a
                            // text element later.
                            members.Remove(labelPanel);   // also a member of this card: not a text element of its own
                            elements.RemoveAll(e => e.id == labelPanel.InstanceGuid.ToString());
                            _objectMap.Remove(labelPanel.InstanceGuid);
                            // Only a group with exactly one toggle and a label becomes a "switch";
                            // with more toggles, each keeps its type and the same label.
                            if (toggleCount == 1) element.type = "switch";
                        }
                    }
                    if (element != null && contextGroup != null) {
                        // The colour comes from the context nickname: "[#3af]" → "#3af", and
                        // "[300,20,5]" → "#FF1405" after clamping.
                        element.toolbarGroupId = contextGroup.InstanceGuid.ToString("N");
                        element.buttonColor = ExtractColorTag(contextGroup.NickName);
                    }
                    // A switch with no colour tag falls back to the design accent colour.
                    if (element != null && element.buttonColor == null && element.switchGroup && designConfig?.SwitchAccentColor != null) {
                        element.buttonColor = designConfig.SwitchAccentColor;
                    }
                    // Elements without a config entry keep their default order and are placed
                    // after configured ones in the final sort.
                    if (element != null && configEntry != null) element.configOrder = configEntry.Order;
                    elements.Add(element);
                }
            }

            // Virtual cards from the TABS configs.
            foreach (var entries in new[] { tabsEntriesM, tabsEntriesI }) {
                if (entries == null) continue;
                // The zone is known by reference comparison with the M list.
                string vZone = entries == tabsEntriesM ? "M" : "I";
                foreach (var entry in entries.Where(e => e.IsVirtual)) {
                    if (string.IsNullOrWhiteSpace(entry.CardName)) continue;
                    string vTab = entry.TabName;
                    string vCard;
                    string vSubCard = null;
                    if (entry.IsSubCard) {
                        vCard = entry.ParentCard ?? "Main";
                        vSubCard = entry.CardName;
                    } else {
                        vCard = entry.CardName;
                    }
                    // The id is built from zone and entry order, for example "virtual_M_3", so two
                    // virtual cards of one zone share an id only if their orders match.
                    elements.Add(new UIElement {
                        id = $"virtual_{vZone}_{entry.Order}", type = "virtual_card", name = entry.CardName, tab = vTab, group = vCard, subGroup = vSubCard,
                        subGroupStartOpen = entry.IsSubCard && entry.IsOpen, startOpen = !entry.IsSubCard && entry.IsOpen, isFlat = entry.IsDot, zone = vZone, cardTabGroup = entry.TabGroup?.ToLower()
                    });
                    if (!allTabs.Contains(vTab)) allTabs.Add(vTab);
                    if (!allSections.Contains(vCard)) allSections.Add(vCard);
                    if (vSubCard != null && !allSections.Contains(vSubCard)) allSections.Add(vSubCard);
                }
            }

            // Config links are applied after the card-group links, so their targets are appended
            // after any from nicknames.
            if (tabsEntriesM != null) ApplyConfigLinks(tabsEntriesM, _tabLinks, _sectionLinks, _subCardLinks);
            if (tabsEntriesI != null) ApplyConfigLinks(tabsEntriesI, _tabLinks, _sectionLinks, _subCardLinks);

            // With a TABS config, elements of card groups it does not list go to the "..." tab.
            foreach (var pass in new[] { (zone: "M", entries: tabsEntriesM), (zone: "I", entries: tabsEntriesI) }) {
                // Only zones with a TABS config are touched. There, each element of a card group
                // the config did not claim moves to the "..." tab.
                if (pass.entries == null) continue;
                foreach (var g in sortedCardGroups) {
                    if (configuredGroups.Contains(g.InstanceGuid)) continue;
                    string gSpec = ObmetraTagRegistry.ResolveAliases(g.NickName.Substring(1).Trim());
                    string gZone = "M";
                    if (gSpec.StartsWith("i", StringComparison.OrdinalIgnoreCase)) gZone = "I";
                    else if (gSpec.StartsWith("t", StringComparison.OrdinalIgnoreCase)) continue;
                    if (gZone != pass.zone) continue;
                    // The element's id is the member's GUID string, so membership is found by
                    // comparing the two strings.
                    foreach (var el in elements) {
                        if (el.zone != pass.zone || el.id == null) continue;
                        foreach (Guid oid in g.ObjectIDs) {
                            if (el.id == oid.ToString()) {
                                el.tab = "...";
                                break;
                            }
                        }
                    }
                }
            }

            // Tab toggles and links on plain groups apply to their buttons and toggles.
            foreach (var g in contextGroups) {
                // Plain group links go onto every button and toggle in the group, whether or not a
                // card claimed it, and are registered in the object map.
                string nick = g.NickName ?? "";
                var links = new List<string>();
                foreach (Match m in TabToggleRegex.Matches(nick)) {
                    string t = NormalizeName(m.Groups[1].Value);
                    if (!string.IsNullOrEmpty(t)) links.Add(TabToggleSentinel + t);
                }
                // Toggles are removed before plain links are read so "[>TAB:X]" is not also
                // recorded as a link to "TAB:X".
                string rest = TabToggleRegex.Replace(nick, "");
                foreach (Match m in TabLinkRegex.Matches(rest)) {
                    string t = NormalizeName(m.Groups[1].Value);
                    if (!string.IsNullOrEmpty(t)) links.Add(t);
                }
                if (links.Count == 0) continue;
                foreach (Guid oid in g.ObjectIDs) {
                    var o = doc.FindObject(oid, false);
                    if (o == null) continue;
                    if (o is GH_BooleanToggle || o is GH_ButtonObject) {
                        _objectMap[oid] = o;
                        List<string> ex;
                        if (_elementLinks.TryGetValue(oid, out ex)) ex.AddRange(links); else _elementLinks[oid] = new List<string>(links);
                    }
                }
            }

            // [SECTIONS] panels outside any card.
            bool looseSectionsFound = false;
            // [SECTIONS] panels that no card claimed are placed in tab "Main", group "Config",
            // zone M.
            foreach (var panel in doc.Objects.OfType<GH_Panel>()) {
                if (claimed.Contains(panel.InstanceGuid)) continue;
                if (!SectionsConfigRegex.IsMatch(panel.NickName ?? "")) continue;
                int sectionWidth, boldWeight, activeBoldWeight;
                string sectionColor;
                HashSet<string> swSections;
                bool swAll;
                var sections = ParseSectionsConfig(panel.UserText, panel.NickName, out sectionWidth, out sectionColor, out boldWeight, out activeBoldWeight, out swSections, out swAll);
                // Every loose panel adds its own element; none replaces another.
                if (sections.Count > 0) {
                    looseSectionsFound = true;
                    elements.Add(new UIElement {
                        id = panel.InstanceGuid.ToString(), type = "sections_config", tab = "Main", group = "Config", zone = "M",
                        sectionsConfig = sections, sectionColor = sectionColor, sectionWidth = sectionWidth, boldWeight = boldWeight, activeBoldWeight = activeBoldWeight,
                        sectionsSw = swSections.Count > 0 ? swSections.ToList() : null, swAll = swAll
                    });
                }
            }

            // Fall back to the sections declared inline in the M TABS config.
            if (!(looseSectionsFound || elements.Any(e => e.type == "sections_config")) && inlineSectionsM != null && inlineSectionsM.Count > 0) {
                // Inline sections from the M TABS panel are used only when no sections element
                // exists anywhere. The rail styling tags are then read from that panel's nickname.
                int railWidth = 0;
                string railColor = null;
                int railBold = 0;
                int railActiveBold = 0;
                bool railSwAll = false;
                if (!string.IsNullOrWhiteSpace(tabsPanelNameM)) {
                    railColor = ExtractColorTag(tabsPanelNameM);
                    var widthMatch = RailWidthRegex.Match(tabsPanelNameM);
                    if (widthMatch.Success) railWidth = int.Parse(widthMatch.Groups[1].Value);
                    var activeBoldMatch = RailActiveBoldRegex.Match(tabsPanelNameM);
                    // "[ACTIVEB]" alone gives 700; "[ACTIVEB600]" gives 600.
                    if (activeBoldMatch.Success) railActiveBold = activeBoldMatch.Groups[1].Success ? int.Parse(activeBoldMatch.Groups[1].Value) : 700;
                    var boldMatch = RailBoldRegex.Match(tabsPanelNameM);
                    if (boldMatch.Success && !boldMatch.Value.Equals(activeBoldMatch.Value, StringComparison.OrdinalIgnoreCase)) railBold = boldMatch.Groups[1].Success ? int.Parse(boldMatch.Groups[1].Value) : 700;
                    if (RailSwRegex.IsMatch(tabsPanelNameM)) railSwAll = true;
                }
                var railSw = inlineSwM ?? new HashSet<string>();
                elements.Add(new UIElement {
                    id = "inline_sections_M", type = "sections_config", tab = "Main", group = "Config", zone = "M",
                    sectionsConfig = inlineSectionsM, sectionColor = railColor, sectionWidth = railWidth, boldWeight = railBold, activeBoldWeight = railActiveBold,
                    sectionsSw = railSw.Count > 0 ? railSw.ToList() : null, swAll = railSwAll
                });
            }

            // With a TABS config, configured elements come first in config order.
            if (tabsEntriesM != null || tabsEntriesI != null) {
                // The sort is stable: configured elements come first in ascending configOrder, and
                // the rest keep their scan order.
                elements = elements.OrderBy(e => e.configOrder < 0 ? 1 : 0).ThenBy(e => e.configOrder >= 0 ? e.configOrder : int.MaxValue).ToList();
            }
            return elements;
        }

        // Build one UIElement for a card member; `context` is the nickname of its context group.
        private UIElement CreateElement(IGH_DocumentObject obj, string tab, string group, string zone, string context, bool startOpen, bool isFlat, string tooltip, List<ToolbarItem> menuItems, int defaultToolbarSize = 32, string defaultToolbarLabels = "inside", string subGroup = null, bool subGroupStartOpen = false, string cardTabGroup = null, DesignConfig designConfig = null) {
            // Reads every tag from the object's nickname and its context group's nickname, picks a
            // type by object kind, and returns null for kinds it does not handle.
            string id = obj.InstanceGuid.ToString();
            // Aliases resolve once up front so the parsing below only sees canonical forms.
            string rawName = ObmetraTagRegistry.ResolveAliases(obj.NickName ?? "");
            context = ObmetraTagRegistry.ResolveAliases(context);
            // The object's own `[WEB:key]` is removed from its name. A key on the context group,
            // used only when the object has none, is recorded but left in the context text.
            if (obj is GH_ButtonObject || obj is GH_BooleanToggle) {
                var wm = WebButtonTagRegex.Match(rawName);
                if (wm.Success) {
                    _webButtonContentKey[obj.InstanceGuid] = wm.Groups[1].Value.Trim();
                    rawName = rawName.Remove(wm.Index, wm.Length).Trim();
                }
            }
            if (obj is GH_ButtonObject || obj is GH_BooleanToggle) {
                if (!_webButtonContentKey.ContainsKey(obj.InstanceGuid) && !string.IsNullOrEmpty(context)) {
                    var wm = WebButtonTagRegex.Match(context);
                    if (wm.Success) _webButtonContentKey[obj.InstanceGuid] = wm.Groups[1].Value.Trim();
                }
            }
            string iconName = null;
            string displayName = rawName;

            // A leading `[icon]` tag is split off before links and other tags are removed from the
            // display name.
            Match iconMatch = IconTagRegex.Match(rawName);
            if (iconMatch.Success) {
                iconName = iconMatch.Groups[1].Value;
                displayName = iconMatch.Groups[2].Value;
            }

            // Element-level links from the nickname are appended to any links already recorded for
            // this GUID.
            var linkms = TabLinkRegex.Matches(displayName);
            if (linkms.Count > 0) {
                displayName = TabLinkRegex.Replace(displayName, "").Trim();
                var targets = new List<string>();
                foreach (Match lm in linkms) { string t = NormalizeName(lm.Groups[1].Value); if (!string.IsNullOrEmpty(t)) targets.Add(t); }
                if (targets.Count > 0) { List<string> ex; if (_elementLinks.TryGetValue(obj.InstanceGuid, out ex)) ex.AddRange(targets); else _elementLinks[obj.InstanceGuid] = targets; }
            }

            // Context flags: [*] grid, [@] radio, [=..] row, [!] pill, [SW] switch, [ ] compact, ^ momentary.
            bool isGrid = context != null && (context.Contains("[*]") || context.StartsWith("*"));
            bool isRadio = context != null && (context.Contains("[@]") || context.StartsWith("@"));
            // A leading table flag is removed first so "[TABLE::3] =2" still counts as a row
            // starting with '='.
            string rowContext = context != null ? TableFlagPrefixRegex.Replace(context, "") : null;
            bool isRow = rowContext != null && (RowContextRegex.IsMatch(rowContext) || rowContext.StartsWith("="));
            bool? tableMode = null;
            bool? tableHeaderFlag = null;
            bool? tableWrapFlag = null;
            if (context != null) {
                // The negative tag is tested first and wins; neither tag leaves the value null,
                // meaning unspecified.
                if (NoTableTagRegex.IsMatch(context)) tableMode = false;
                else if (TableTagAnywhereRegex.IsMatch(context)) tableMode = true;
                if (NoHeaderTagRegex.IsMatch(context)) tableHeaderFlag = false;
                else if (HeaderTagRegex.IsMatch(context)) tableHeaderFlag = true;
                if (NoWrapTagRegex.IsMatch(context)) tableWrapFlag = false;
                else if (WrapTagRegex.IsMatch(context)) tableWrapFlag = true;
            }
            // "FIT" anywhere in the context, in any case, or "[F]" marks a fit row.
            bool isFitRow = context != null && (context.IndexOf("FIT", StringComparison.OrdinalIgnoreCase) >= 0 || context.IndexOf("[F]", StringComparison.OrdinalIgnoreCase) >= 0);
            // A row holds 2 items unless a ratio, a count or a table count says otherwise.
            int rowSize = 2;
            double[] rowWeights = null;
            if (isRow) {
                // `=A:B:C` weighted row; otherwise `[=N]` / `=N` items per row, or the [TABLE::n] count.
                var ratioMatch = RowRatioRegex.Match(rowContext);
                // "=2:1:1" → weights [2, 1, 1] and rowSize 3. Parts that do not parse or are not
                // positive are dropped, and fewer than two remaining weights fall through to the
                // count forms.
                if (ratioMatch.Success && ratioMatch.Groups[1].Value.Contains(":")) {
                    var weights = new List<double>();
                    foreach (var part in ratioMatch.Groups[1].Value.Split(':')) {
                        double w;
                        if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0) weights.Add(w);
                    }
                    if (weights.Count >= 2) {
                        rowWeights = weights.ToArray();
                        rowSize = weights.Count;
                    }
                }
                // "[=4]" or "=4" gives 4. A zero or unparseable count keeps 2, and a context
                // table's [TABLE::n] applies only when neither form is present.
                if (rowWeights == null) {
                    var sizeMatch = RowSizeRegex.Match(rowContext);
                    if (sizeMatch.Success) {
                        int n;
                        if (int.TryParse(sizeMatch.Groups[1].Success ? sizeMatch.Groups[1].Value : sizeMatch.Groups[2].Value, out n) && n > 0) rowSize = n;
                    } else if (TableCountRegex.IsMatch(context)) {
                        rowSize = int.Parse(TableCountRegex.Match(context).Groups[1].Value);
                    }
                }
            }
            // "[ ]" and "[]" both mark compact, and '^' anywhere marks momentary.
            bool isPill = context != null && (context.Contains("[!]") || context.StartsWith("!"));
            bool sw = context != null && context.IndexOf("[SW]", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isCompact = context != null && (context.Contains("[ ]") || context.Contains("[]"));
            bool isMomentary = context != null && context.Contains("^");
            string labelPos = ParseLabelPosTag(context);
            string valuePos = ParseValuePosTag(context);
            bool switchRadio = sw && isRadio;

            // Label mode: design defaults per kind, then context tags.
            string toolbarLabels = defaultToolbarLabels;
            // Label mode precedence: the design default for the element's kind, then a LABELS tag
            // (grid and switch contexts only), then the fallbacks below.
            if (sw && designConfig?.SwitchLabelMode != null) {
                toolbarLabels = designConfig.SwitchLabelMode;
            } else if (!sw && (!(obj is GH_BooleanToggle) || isGrid || isRow) && designConfig?.ButtonLabelMode != null) {
                toolbarLabels = designConfig.ButtonLabelMode;
            } else if (!isGrid && !sw && obj is GH_BooleanToggle && designConfig?.ToggleLabelMode != null) {
                toolbarLabels = designConfig.ToggleLabelMode;
            }
            // Checked in this order because "[LABELS]" and "-LABELS-" both contain "LABELS".
            if ((isGrid || sw) && context != null) {
                if (context.Contains("[LABELS]")) toolbarLabels = "inside";
                else if (context.Contains("-LABELS-")) toolbarLabels = "none";
                else if (context.Contains("LABELS")) toolbarLabels = "below";
            }
            // Switches fall back to "inside" and non-grid pills to "below", but only when nothing
            // moved the mode off the default and the design gives no value for that kind.
            if (sw && toolbarLabels == defaultToolbarLabels && designConfig?.SwitchLabelMode == null) toolbarLabels = "inside";
            if (isPill && !isGrid && toolbarLabels == defaultToolbarLabels && designConfig?.ToggleLabelMode == null) toolbarLabels = "below";

            // Spacing comes from the design for switches or plain toggles; a [COMPACT] or
            // [RELAXED] context tag then overrides it.
            string spacing = null;
            if (sw && designConfig?.SwitchSpacing != null) {
                spacing = designConfig.SwitchSpacing;
            } else if (!isGrid && !sw && obj is GH_BooleanToggle && designConfig?.ToggleSpacing != null) {
                spacing = designConfig.ToggleSpacing;
            }
            if (context != null) {
                if (context.IndexOf("[COMPACT]", StringComparison.OrdinalIgnoreCase) >= 0) spacing = "compact";
                else if (context.IndexOf("[RELAXED]", StringComparison.OrdinalIgnoreCase) >= 0) spacing = "relaxed";
            }

            // Gaps: [GAP-TOP n] / [GAP-BOTTOM n], else the design section's defaults.
            int? gapTopPx = null;
            int? gapBottomPx = null;
            // Explicit gaps: "[GAP-TOP M]" → 8 and "[GAP-BOTTOM 2.6]" → 3 after rounding.
            if (context != null) {
                var topMatch = GapTopRegex.Match(context);
                if (topMatch.Success) gapTopPx = ResolveGapPx(topMatch.Groups[1].Value);
                var bottomMatch = GapBottomRegex.Match(context);
                if (bottomMatch.Success) gapBottomPx = ResolveGapPx(bottomMatch.Groups[1].Value);
            }
            // The design section this element's default gaps come from. Panels, swatches,
            // gradients and scribbles have no section and get no design gap.
            string sectionKey = null;
            if (isPill && !isGrid) sectionKey = "PILLS";
            else if (sw) sectionKey = "SWITCHES";
            else if (isGrid) sectionKey = "TOOLBAR BUTTONS";
            else if (obj is GH_NumberSlider) sectionKey = isCompact ? "COMPACT SLIDERS" : "SLIDERS";
            else if (obj is GH_BooleanToggle) sectionKey = "TOGGLES";
            else if (obj is GH_ButtonObject) sectionKey = "BIG BUTTONS";
            else if (obj is GH_ValueList) sectionKey = "DROPDOWNS";
            // Only a side with no explicit tag takes the design value, so a tag on one side keeps
            // the design value on the other.
            if (!gapTopPx.HasValue || !gapBottomPx.HasValue) {
                SectionGap sectionGap;
                if (designConfig?.SectionGaps != null && sectionKey != null && designConfig.SectionGaps.TryGetValue(sectionKey, out sectionGap)) {
                    if (!gapTopPx.HasValue) gapTopPx = sectionGap.top;
                    if (!gapBottomPx.HasValue) gapBottomPx = sectionGap.bottom;
                }
            }

            // Button size: design defaults, then a size tag on grid/row/switch contexts.
            int buttonSize = defaultToolbarSize;
            // Design size first (switch size for [SW], button size for non-toggles or grid and row
            // toggles); a size tag then wins in grid, row and switch contexts.
            if (sw && designConfig?.SwitchSize != null) {
                buttonSize = designConfig.SwitchSize.Value;
            } else if (!sw && (!(obj is GH_BooleanToggle) || isGrid || isRow) && designConfig?.ButtonSize != null) {
                buttonSize = designConfig.ButtonSize.Value;
            }
            if ((isGrid || isRow || sw) && context != null) {
                var ms = SizeTagRegex.Match(context);
                if (ms.Success) {
                    if (ms.Groups[1].Success) {
                        buttonSize = int.Parse(ms.Groups[1].Value);
                    } else {
                        string sz = ms.Groups[2].Value.ToUpper();
                        if (sz == "TINY") buttonSize = 24;
                        else if (sz == "SMALL") buttonSize = 28;
                        else if (sz == "MEDIUM") buttonSize = 32;
                        else if (sz == "LARGE") buttonSize = 36;
                        else if (sz == "XLARGE") buttonSize = 40;
                    }
                }
            }

            // Flyout menu in a grid or row.
            if (menuItems != null && menuItems.Count > 0 && (isGrid || isRow)) {
                // A flyout head becomes a dropdown only in a grid or row. Elsewhere the element is
                // built from its own kind, and the menu items gathered for it are not attached.
                return new UIElement {
                    id = id, type = "grid_dropdown", name = displayName, icon = iconName, val = false, tooltip = tooltip, menu = menuItems,
                    context = context, isRow = isRow, isFlat = isFlat, tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, buttonSize = buttonSize, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                };
            }

            if (obj is GH_NumberSlider numSlider) {
                // Integer sliders report 0 decimals whatever their DecimalPlaces setting.
                int decimals = numSlider.Slider.Type == Grasshopper.GUI.Base.GH_SliderAccuracy.Integer ? 0 : numSlider.Slider.DecimalPlaces;
                return new UIElement {
                    id = id, type = isCompact ? "slider_compact" : "slider", name = displayName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFitRow = isFitRow, isFlat = isFlat,
                    val = numSlider.Slider.Value, min = numSlider.Slider.Minimum, max = numSlider.Slider.Maximum,
                    decimals = decimals, startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag,
                    labelPos = labelPos, valuePos = valuePos, sliderTags = SliderTags.Parse(context)
                };
            }

            if (obj is GH_BooleanToggle toggle) {
                // [SW] → grid_toggle; [@] → radio; [*] → grid_toggle; [!] → toggle; otherwise a checkbox.
                string toggleType = "checkbox";
                // Precedence [SW] > [@] > [*] > [!]; a toggle with none of these is a checkbox.
                if (sw) toggleType = "grid_toggle";
                else if (isRadio) toggleType = "radio";
                else if (isGrid) toggleType = "grid_toggle";
                else if (isPill) toggleType = "toggle";
                // Plain toggles use the design toggle size, or 0 when none is set; grid, row and
                // switch toggles use the button size worked out above.
                int toggleSize = !(isGrid || sw || isRow) ? (designConfig?.ToggleSize ?? 0) : buttonSize;
                return new UIElement {
                    id = id, type = toggleType, name = displayName, icon = iconName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFitRow = isFitRow, isFlat = isFlat,
                    val = toggle.Value, groupContext = context, startOpen = startOpen, buttonSize = toggleSize,
                    gridLabelMode = toolbarLabels, isMomentary = isMomentary, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag,
                    switchGroup = sw, switchGroupRadio = switchRadio
                };
            }

            if (obj is GH_ButtonObject button) {
                // Only a [*] grid gives "grid_button"; buttons in rows or switch groups stay
                // "button".
                return new UIElement {
                    id = id, type = isGrid ? "grid_button" : "button", name = displayName, icon = iconName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                    val = button.ButtonDown, startOpen = startOpen, buttonSize = buttonSize, gridLabelMode = toolbarLabels, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                };
            }

            if (obj is GH_ColourSwatch swatch) {
                return new UIElement {
                    id = id, type = "color", name = displayName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                    val = System.Drawing.ColorTranslator.ToHtml(swatch.SwatchColour),
                    startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                };
            }

            if (obj is GH_GradientControl gradientControl) {
                // Gradient value: "#RRGGBB p%" per grip, comma-separated.
                var gradient = gradientControl.Gradient;
                // A grip at 0.5 with left colour pure red gives "#FF0000 50.0%". Only each grip's
                // left colour is used.
                var stops = new List<string>();
                for (int gi = 0; gi < gradient.GripCount; gi++) {
                    var grip = gradient.get_Grip(gi);
                    Color colour = grip.ColourLeft;
                    string hex = "#" + colour.R.ToString("X2") + colour.G.ToString("X2") + colour.B.ToString("X2");
                    // The invariant culture keeps '.' as the decimal mark whatever the machine
                    // locale is.
                    stops.Add(hex + " " + (grip.Parameter * 100d).ToString("F1", CultureInfo.InvariantCulture) + "%");
                }
                return new UIElement {
                    id = id, type = "gradient", name = displayName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                    val = string.Join(",", stops),
                    startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                };
            }

            if (obj is GH_Panel panel) {
                // `-` divider: optional [DASH] style and leading [N] width.
                if (displayName.StartsWith("-")) {
                    // A divider name starting with '-': "- [DASH] [3] Notes" → dashed, width 3,
                    // label "Notes". The width travels in buttonSize and the dash flag in isBold.
                    string trimmed = displayName.Substring(1).Trim();
                    int dw = 1;
                    bool dashed = false;
                    if (trimmed.Contains("[DASH]")) {
                        dashed = true;
                        trimmed = trimmed.Replace("[DASH]", "").Trim();
                    }
                    // The width tag must lead the remaining text, after [DASH] has been removed.
                    var dwMatch = DividerWidthRegex.Match(trimmed);
                    if (dwMatch.Success) { dw = int.Parse(dwMatch.Groups[1].Value); trimmed = trimmed.Substring(dwMatch.Length).Trim(); }
                    return new UIElement {
                        id = id, type = "divider", name = trimmed,
                        tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                        startOpen = startOpen, buttonSize = dw, isBold = dashed, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx, rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                    };
                }
                // Live panels are registered with their zone for later refresh; the tag is removed
                // from the display name only, and later tests still see it in rawName.
                bool isLive = LiveTagRegex.IsMatch(rawName);
                if (isLive) {
                    _liveObjectMap[obj.InstanceGuid] = obj;
                    _liveObjectZoneMap[obj.InstanceGuid] = zone;
                    displayName = LiveTagRegex.Replace(displayName, "").Trim();
                }
                // Column of a [TABLE::n] context table.
                if (!isRow && context != null && TableCountRegex.IsMatch(context)) {
                    // A panel in a context tagged [TABLE::n] that is not a row becomes one column
                    // of that table, with its lines joined by "\n".
                    int colCount = int.Parse(TableCountRegex.Match(context).Groups[1].Value);
                    // A quote anywhere in the context or in the panel's own nickname makes the
                    // column editable.
                    bool eEditable = context.IndexOf('"') >= 0 || QuoteTagRegex.IsMatch(context) || rawName.IndexOf('"') >= 0 || QuoteTagRegex.IsMatch(rawName);
                    string eName = QuoteTagRegex.Replace(displayName, "");
                    eName = TableTagAnywhereRegex.Replace(eName, "");
                    eName = eName.Replace("\"", "").Trim();
                    bool? eHeader = NoHeaderTagRegex.IsMatch(context) ? false : (HeaderTagRegex.IsMatch(context) ? true : (bool?)null);
                    bool? eWrap = NoWrapTagRegex.IsMatch(context) ? false : (WrapTagRegex.IsMatch(context) ? true : (bool?)null);
                    return new UIElement {
                        id = id, type = "table_column", name = eName,
                        tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                        startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx,
                        rowWeights = rowWeights, isColTable = true, colTableCols = colCount, tableEditable = eEditable, tableHeader = eHeader, tableWrap = eWrap, val = GetElementValue(panel, "\n")
                    };
                }
                // Panel tagged [TABLE] in its own name: the whole panel is one table.
                if (!isRow && TableTagAnywhereRegex.IsMatch(rawName) && !NoTableTagRegex.IsMatch(rawName)) {
                    // A panel tagged [TABLE] in its own name, and not [NO TABLE], is a complete
                    // table; a live one is also recorded in the live table set.
                    if (isLive) _liveTableGuids.Add(obj.InstanceGuid);
                    double[] tableWidths = null;
                    // "[TABLE] =3:1" → column widths [3, 1]. Unlike row weights, a single valid
                    // width is also kept.
                    var wtm = RowRatioRegex.Match(rawName);
                    if (wtm.Success && wtm.Groups[1].Value.Contains(":")) {
                        var parts = wtm.Groups[1].Value.Split(':');
                        var widths = new List<double>();
                        foreach (var p in parts) { double w; if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w) && w > 0) widths.Add(w); }
                        if (widths.Count >= 1) tableWidths = widths.ToArray();
                    }
                    bool? tHeader = NoHeaderTagRegex.IsMatch(rawName) ? false : (HeaderTagRegex.IsMatch(rawName) ? true : (bool?)null);
                    bool? tWrap = NoWrapTagRegex.IsMatch(rawName) ? false : (WrapTagRegex.IsMatch(rawName) ? true : (bool?)null);
                    // A quote or ["] in the panel's own name makes the table editable.
                    bool tEditable = rawName.IndexOf('"') >= 0 || QuoteTagRegex.IsMatch(rawName);
                    // The column count is 0 when the name carries no [TABLE::n].
                    int tCols = TableCountRegex.IsMatch(rawName) ? int.Parse(TableCountRegex.Match(rawName).Groups[1].Value) : 0;
                    string tBody = GetElementValue(panel, "\n");
                    // Every table, header, wrap, quote and ratio tag is removed, so only the
                    // caption is left.
                    string tName = TableTagAnywhereRegex.Replace(displayName, "");
                    tName = NoTableTagRegex.Replace(tName, "");
                    tName = HeaderTagRegex.Replace(tName, "");
                    tName = NoHeaderTagRegex.Replace(tName, "");
                    tName = WrapTagRegex.Replace(tName, "");
                    tName = NoWrapTagRegex.Replace(tName, "");
                    tName = QuoteTagRegex.Replace(tName, "").Replace("\"", "");
                    tName = RowRatioRegex.Replace(tName, "").Trim();
                    return new UIElement {
                        id = id, type = "embedded_table", name = tName,
                        tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                        startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx,
                        rowWeights = tableWidths, tableMode = true, tableHeader = tHeader, tableWrap = tWrap, tableBody = tBody, tableEditable = tEditable, colTableCols = tCols
                    };
                }
                string type = "text";
                // "[B]" anywhere in the nickname makes the text bold.
                bool isBold = rawName.Contains("[B]") || rawName.StartsWith("[B]");
                int textGap = 0;
                // "[GAP12]" gives a text gap of 12; without the tag the gap is 0.
                var gapMatch = GapTagRegex.Match(rawName);
                if (gapMatch.Success) textGap = int.Parse(gapMatch.Groups[1].Value);

                // Headers: [###]/### h3, [##]/## h2, [#]/# h1; a leading quote, ["] or a rows tag makes a text input.
                if (rawName.Contains("[###]") || rawName.StartsWith("###")) type = "h3";
                else if (rawName.Contains("[##]") || rawName.StartsWith("##")) type = "h2";
                else if (rawName.Contains("[#]") || rawName.StartsWith("#")) type = "h1";
                else if (rawName.StartsWith("\"") || QuoteTagRegex.IsMatch(rawName) || TextInputRowsRegex.IsMatch(rawName)) type = "textinput";

                // Row settings apply only to text inputs. With no rows tag the cap stays 0 and
                // fixed stays true.
                int textRowsCap = 0;
                bool textRowsFixed = true;
                if (type == "textinput") {
                    // Values are clamped: "["::30]" → 20 and "[INPUT::0]" → 1. A ",auto" suffix
                    // turns fixed off, and ",fixed" or no suffix keeps it on.
                    var textRowsMatch = TextInputRowsRegex.Match(rawName);
                    if (textRowsMatch.Success) {
                        textRowsCap = System.Math.Min(System.Math.Max(int.Parse(textRowsMatch.Groups[1].Value), 1), 20);
                        textRowsFixed = (textRowsMatch.Groups[2].Success ? textRowsMatch.Groups[2].Value.ToLowerInvariant() : "fixed")
                                            != "auto";
                    }
                }

                // LEGEND panels: [MATCH], [CIRCLE]/[O], [N] size, [N:M] ratio; a header level becomes the caption style.
                bool legendMarker = rawName.IndexOf("LEGEND", StringComparison.OrdinalIgnoreCase) >= 0;
                // LEGEND anywhere in the name, in any case, turns the panel into a legend and
                // keeps any header level as its caption style. The defaults are size 24 and ratio
                // "1:1".
                int legendSize = 24;
                string legendRatio = "1:1";
                bool legendMatch = false;
                string legendHeader = "";
                bool legendCircle = false;
                // "[48]" sets the size and "[4:3]" the ratio; [MATCH] and [CIRCLE]/[O] are
                // case-sensitive.
                if (legendMarker) {
                    if (type == "h1") legendHeader = "h1";
                    else if (type == "h2") legendHeader = "h2";
                    else if (type == "h3") legendHeader = "h3";
                    type = "legend";
                    if (rawName.Contains("[MATCH]")) legendMatch = true;
                    if (rawName.Contains("[CIRCLE]") || rawName.Contains("[O]")) legendCircle = true;
                    var legMs = LegendSizeRegex.Match(rawName);
                    if (legMs.Success) legendSize = int.Parse(legMs.Groups[1].Value);
                    var ratioMs = LegendRatioRegex.Match(rawName);
                    if (ratioMs.Success) legendRatio = ratioMs.Groups[1].Value;
                }

                // Text inputs keep real line breaks so their value can be edited as multi-line
                // text; other kinds join lines with "<br>".
                string separator = type == "textinput" ? "\r\n" : "<br>";
                string val = GetElementValue(panel, separator);

                // Plain text that is a hex or r,g,b colour becomes a colour swatch.
                if (!legendMarker && type == "text") {
                    // The "<br>" joins are removed first, so a value split over several lines is
                    // tested as one string. "ff8800" → "#ff8800", keeping its case.
                    string trimmed = val.Replace("<br>", "").Trim();
                    if (HexColorRegex.IsMatch(trimmed)) {
                        val = trimmed.StartsWith("#") ? trimmed : ("#" + trimmed);
                        type = "colorswatch";
                    } else if (RgbColorRegex.IsMatch(trimmed)) {
                        // A triple with any channel above 255, such as "300,0,0", stays plain
                        // text.
                        var rgb = trimmed.Split(',').Select(x => int.Parse(x.Trim())).ToArray();
                        if (rgb.Length == 3 && rgb.All(x => x >= 0 && x <= 255)) {
                            val = $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
                            type = "colorswatch";
                        }
                    }
                }

                // Header, legend and bold markers are removed from the label; note that every '#'
                // and every "LEGEND" in the name goes, not only a leading one.
                displayName = displayName.Replace("[###]", "").Replace("###", "").Replace("[##]", "").Replace("##", "").Replace("[#]", "").Replace("#", "").Replace("[LEGEND]", "").Replace("LEGEND", "").Replace("[MATCH]", "").Replace("[CIRCLE]", "").Replace("[O]", "").Replace("[B]", "").Trim('#', '"');
                displayName = CleanNameNumberRegex.Replace(displayName, "");
                displayName = CleanNameRatioRegex.Replace(displayName, "");
                displayName = CleanNameGapRegex.Replace(displayName, "");
                // Rows and quote tags are removed from the label only for text inputs; in other
                // panels they stay visible.
                if (type == "textinput") {
                    displayName = TextInputRowsRegex.Replace(displayName, "");
                    displayName = QuoteTagRegex.Replace(displayName, "").Trim();
                }

                // The label position goes out only for text inputs; other panels get null.
                return new UIElement {
                    id = id, type = type, name = displayName, tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat, val = val,
                    isBold = isBold,
                    legendSize = legendSize, legendRatio = legendRatio, legendMatch = legendMatch, legendHeader = legendHeader, legendCircle = legendCircle, textGap = textGap,
                    textRows = textRowsCap, textRowsFixed = textRowsFixed, startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx,
                    rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag,
                    labelPos = type == "textinput" ? labelPos : null
                };
            }

            if (obj is GH_ValueList valueList) {
                // Every dropdown records its zone; only [SW] ones are flagged as switches, for the
                // two-way sync maps.
                _valueListZoneMap[obj.InstanceGuid] = zone;
                if (sw) _valueListSwitchMap[obj.InstanceGuid] = true;
                string type = "dropdown";
                var values = new List<string>();
                // Check-list mode, or more than one selected item, gives a multiselect holding all
                // selected names; cycle mode and plain lists hold just the first selected name.
                if (valueList.ListMode == GH_ValueListMode.CheckList || valueList.ListItems.Count(i => i.Selected) > 1) {
                    type = "multiselect";
                    foreach (var item in valueList.ListItems) if (item.Selected) values.Add(item.Name);
                } else if (valueList.ListMode == GH_ValueListMode.Cycle) {
                    type = "cycle";
                    if (valueList.FirstSelectedItem != null) values.Add(valueList.FirstSelectedItem.Name);
                } else {
                    if (valueList.FirstSelectedItem != null) values.Add(valueList.FirstSelectedItem.Name);
                }

                // val is the first selected name or ""; options list every item name. The
                // switch-only fields are set only for [SW].
                return new UIElement {
                    id = id, type = type, name = displayName,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                    val = values.FirstOrDefault() ?? "", values = values,
                    options = valueList.ListItems.Select(li => li.Name).ToList(),
                    startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx,
                    rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag, switchGroup = sw,
                    buttonSize = sw ? buttonSize : 0, gridLabelMode = sw ? toolbarLabels : null, labelPos = sw ? null : labelPos
                };
            }

            if (obj is GH_Scribble scribble) {
                // The default nickname "Scribble" becomes an empty name; any other nickname is
                // shown as typed.
                string scribbleName = scribble.NickName;
                if (scribbleName == "Scribble") scribbleName = "";
                return new UIElement {
                    id = id, type = "scribble", name = scribbleName, val = scribble.Text,
                    tab = tab, group = group, subGroup = subGroup, subGroupStartOpen = subGroupStartOpen, cardTabGroup = cardTabGroup, zone = zone, context = context, isRow = isRow, isFlat = isFlat,
                    startOpen = startOpen, tooltip = tooltip, spacing = spacing, rowSize = rowSize, gapTop = gapTopPx, gapBottom = gapBottomPx,
                    rowWeights = rowWeights, tableMode = tableMode, tableHeader = tableHeaderFlag, tableWrap = tableWrapFlag
                };
            }

            // Kinds outside the handled set produce no element.
            return null;
        }

        // [SECTIONS] panel: "Section = row, row, ..." lines plus colour, width, bold and [SW] tags.
        private static Dictionary<string, List<string>> ParseSectionsConfig(string text, string panelName, out int sectionWidth, out string sectionColor, out int boldWeight, out int activeBoldWeight, out HashSet<string> swSections, out bool swAll) {
            // Tags are read from the panel name and text together; then the tags are removed from
            // the text and each "Section = row, row" line becomes an entry.
            sectionWidth = 0;
            sectionColor = null;
            boldWeight = 0;
            activeBoldWeight = 0;
            swSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            swAll = false;
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // With both name and text blank, all outputs stay at their defaults and the dictionary
            // is empty.
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(panelName)) return sections;

            // The name comes first, so a colour or width tag in the name wins over one in the
            // text.
            var allText = panelName + "\n" + text;
            sectionColor = ExtractColorTag(allText);
            var widthMatch = RailWidthRegex.Match(allText);
            if (widthMatch.Success) sectionWidth = int.Parse(widthMatch.Groups[1].Value);
            var activeBoldMatch = RailActiveBoldRegex.Match(allText);
            if (activeBoldMatch.Success) activeBoldWeight = activeBoldMatch.Groups[1].Success ? int.Parse(activeBoldMatch.Groups[1].Value) : 700;
            var boldMatch = RailBoldRegex.Match(allText);
            if (boldMatch.Success && !boldMatch.Value.Equals(activeBoldMatch.Value, StringComparison.OrdinalIgnoreCase)) boldWeight = boldMatch.Groups[1].Success ? int.Parse(boldMatch.Groups[1].Value) : 700;
            // [SW] in the panel name applies switch styling to all sections; per-line [SW] tags
            // are collected below.
            if (!string.IsNullOrWhiteSpace(panelName) && RailSwRegex.IsMatch(panelName)) swAll = true;

            if (!string.IsNullOrWhiteSpace(text)) {
                // The styling tags are removed so they are not read as section lines or row names.
                text = HexColorTagRegex.Replace(text, "");
                text = RgbColorTagRegex.Replace(text, "");
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\[\d{2,3}\]", "");
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\[ACTIVEB\d*\]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                text = System.Text.RegularExpressions.Regex.Replace(text, @"\[B\d*\]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // A panel with tags only in its name yields styling but no sections.
            if (string.IsNullOrWhiteSpace(text)) return sections;

            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which Trim then
            // removes.
            foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.None)) {
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // The first '=' or ':' separates the name from the rows; a line without one, or
                // starting with one, is skipped.
                int eqIdx = trimmed.IndexOfAny(new[] { '=', ':' });
                if (eqIdx < 1) continue;

                string sectionName = trimmed.Substring(0, eqIdx).Trim();
                string rowsValue = trimmed.Substring(eqIdx + 1).Trim();

                // "[SW] Display = Lights" marks "Display" for switch styling.
                bool swFlag = sectionName.IndexOf("[SW]", StringComparison.OrdinalIgnoreCase) >= 0;
                if (swFlag) sectionName = RailSwRegex.Replace(sectionName, "").Trim();

                // One pair of outer braces is removed: "{Display}" → "Display".
                string key = System.Text.RegularExpressions.Regex.Replace(sectionName, @"^\{|\}$", "").Trim();

                if (!string.IsNullOrEmpty(key)) {
                    if (swFlag) swSections.Add(key);
                    // "Lights, [Shadows], " → ["Lights", "Shadows"]: brackets around a row are
                    // removed and empty rows dropped.
                    var rows = rowsValue.Split(new[] { ',' }, StringSplitOptions.None)
                        .Select(t => t.Trim().TrimStart('[').TrimEnd(']').Trim())
                        .Where(t => t.Length > 0)
                        .ToList();
                    // Keys ignore case, so a later line for the same section replaces the earlier
                    // one.
                    sections[key] = rows;
                }
            }

            return sections;
        }

        // Parse [LABEL-INSIDE] / [LABEL-INLINE] from the element's context.
        internal static string ParseLabelPosTag(string s) {
            // When both tags are present, INSIDE wins because it is checked first.
            if (string.IsNullOrEmpty(s)) return null;
            if (s.IndexOf("[LABEL-INSIDE]", StringComparison.OrdinalIgnoreCase) >= 0) return "inside";
            if (s.IndexOf("[LABEL-INLINE]", StringComparison.OrdinalIgnoreCase) >= 0) return "inline";
            return null;
        }

        // Parse [VAL-INSIDE] / [VAL-INLINE] / [VAL-FLOAT] from the element's context.
        internal static string ParseValuePosTag(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            if (s.IndexOf("[VAL-INSIDE]", StringComparison.OrdinalIgnoreCase) >= 0) return "inside";
            if (s.IndexOf("[VAL-INLINE]", StringComparison.OrdinalIgnoreCase) >= 0) return "inline";
            if (s.IndexOf("[VAL-FLOAT]", StringComparison.OrdinalIgnoreCase) >= 0) return "float";
            return null;
        }

        // Width value: "180", "180px" or "30%", clamped to the given ranges; anything else → null.
        internal static string ParseWidthValue(string raw, int minPx, int maxPx, int minPct, int maxPct) {
            // With bounds 100..400 px and 10..90 %, "500" → "400px", "5%" → "10%" and "12em" →
            // null.
            if (string.IsNullOrEmpty(raw)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(raw, @"^\s*(\d+)\s*(%|px)?\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // No unit and "px" both take the pixel range.
            int v = int.Parse(m.Groups[1].Value);
            if (m.Groups[2].Success && m.Groups[2].Value == "%") {
                if (v < minPct) v = minPct; else if (v > maxPct) v = maxPct;
                return v + "%";
            } else {
                if (v < minPx) v = minPx; else if (v > maxPx) v = maxPx;
                return v + "px";
            }
        }

        // Resolve a gap token → pixels: S = 4, M = 8, L = 16, or a non-negative number.
        internal static int? ResolveGapPx(string token) {
            // Tokens from the gap tags: "S" → 4, "M" → 8, "L" → 16, "2.6" → 3. Negative or
            // unparseable tokens give null.
            if (string.IsNullOrEmpty(token)) return null;
            if (token.Equals("S", StringComparison.OrdinalIgnoreCase)) return 4;
            if (token.Equals("M", StringComparison.OrdinalIgnoreCase)) return 8;
            if (token.Equals("L", StringComparison.OrdinalIgnoreCase)) return 16;
            double d;
            // Math.Round uses banker's rounding by default, so "2.5" → 2.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0) return (int)System.Math.Round(d);
            return null;
        }

        // Add the link targets of TABS config entries to the tab, section and sub-card link maps.
        private static void ApplyConfigLinks(List<TabsConfigEntry> entries, Dictionary<string, List<string>> tabLinks, Dictionary<string, List<string>> sectionLinks, Dictionary<string, List<string>> subCardLinks) {
            // Every list stored here is a new copy, so appending to a map entry later never
            // changes the config entry's own lists.
            foreach (var entry in entries) {
                if (entry.TabLinkTargets.Count > 0) {
                    string tk = NormalizeName(entry.TabName);
                    List<string> ex;
                    if (tabLinks.TryGetValue(tk, out ex)) ex.AddRange(entry.TabLinkTargets); else tabLinks[tk] = new List<string>(entry.TabLinkTargets);
                }
                // Card links of a tab-level entry with no card name go onto the tab; sub-card
                // entries never add card links.
                if (entry.CardLinkTargets.Count > 0 && !entry.IsSubCard) {
                    if (string.IsNullOrEmpty(entry.CardName)) {
                        string tk = NormalizeName(entry.TabName);
                        List<string> ex;
                        if (tabLinks.TryGetValue(tk, out ex)) ex.AddRange(entry.CardLinkTargets); else tabLinks[tk] = new List<string>(entry.CardLinkTargets);
                    } else {
                        string sk = NormalizeName(entry.TabName) + "|" + NormalizeName(entry.CardName);
                        List<string> ex;
                        if (sectionLinks.TryGetValue(sk, out ex)) ex.AddRange(entry.CardLinkTargets); else sectionLinks[sk] = new List<string>(entry.CardLinkTargets);
                    }
                }
                // Sub-card links need a parent; the key is the normalised "Tab|Parent/Sub".
                if (entry.SubCardLinkTargets.Count > 0 && entry.IsSubCard && entry.ParentCard != null) {
                    string sk = $"{NormalizeName(entry.TabName)}|{NormalizeName(entry.ParentCard)}/{NormalizeName(entry.CardName)}";
                    List<string> ex;
                    if (subCardLinks.TryGetValue(sk, out ex)) ex.AddRange(entry.SubCardLinkTargets); else subCardLinks[sk] = new List<string>(entry.SubCardLinkTargets);
                }
            }
        }

        // First `[#hex]` or `[r,g,b]` colour tag in the text, as "#..." (RGB channels clamped to 0..255).
        private static string ExtractColorTag(string text) {
            // Null or empty text gives null.
            if (string.IsNullOrEmpty(text)) return null;
            var hexMatch = HexColorTagRegex.Match(text);
            // A hex tag wins even when an RGB tag appears earlier in the text; the digits are kept
            // as written, so "[#abc]" → "#abc".
            if (hexMatch.Success) return "#" + hexMatch.Groups[1].Value;
            var rgbMatch = RgbColorTagRegex.Match(text);
            // Each channel is clamped to 0..255 and written as two uppercase hex digits.
            if (rgbMatch.Success) {
                int r = System.Math.Min(System.Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                int g = System.Math.Min(System.Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                int b = System.Math.Min(System.Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                return $"#{r:X2}{g:X2}{b:X2}";
            }
            return null;
        }
    }
}
