/*
 * Holds the settings objects for a panel layout configuration, and parses slider options out of
 * free-text context strings. SliderTags.Parse scans a context string for bracketed tags and fills
 * a SliderTags. UIElement keeps the result in its sliderTags property next to many other
 * per-widget fields. The other classes carry no logic and only hold values and defaults. Toolbar
 * holds ToolbarItem lists, and ToolbarItem and UIElement each nest ToolbarItem lists through their
 * menu property. Nullable fields keep "not set" apart from false or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino;
using Rhino.UI;
using Grasshopper;
using Grasshopper.Kernel.Special;
using TelleBex.Engine;

namespace TelleBex
{
    /// <summary>Slider options parsed from the context tags:
    /// [RANGE], [BLOCK], [VERTICAL N], [SNAP x], [RULER minor/major], [FILL #hex] or [FILL r,g,b].</summary>
    public class SliderTags {
        /// <summary>
        /// Set whenever "[RANGE]" appears anywhere in the context, in any letter case.
        /// </summary>
        public bool isRange { get; set; }
        public bool isBlock { get; set; }
        public bool isVertical { get; set; }
        /// <summary>
        /// Starts at 160 and is overwritten only by a "[VERTICAL N]" tag, so a bare "[VERTICAL]"
        /// keeps 160.
        /// </summary>
        public int verticalHeight { get; set; } = 160;
        /// <summary>
        /// Stays 0 when no "[SNAP x]" tag is present.
        /// </summary>
        public double snap { get; set; }
        /// <summary>
        /// Both ruler values stay 0 without a "[RULER …]" tag; with one, rulerMajor is never left
        /// at 0 unless rulerMinor is 0 too.
        /// </summary>
        public double rulerMinor { get; set; }
        public double rulerMajor { get; set; }
        public bool fill { get; set; }
        /// <summary>
        /// Null when the tag is a bare "[FILL]", otherwise "#…" or "rgb(r,g,b)" exactly as written
        /// in the tag.
        /// </summary>
        public string fillColor { get; set; }

        /// <summary>
        /// The patterns are static and compiled, so every Parse call shares them; IgnoreCase means
        /// "[range]" and "[Range]" also match.
        /// </summary>
        static readonly Regex RangeRx = new Regex(@"\[RANGE\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex BlockRx = new Regex(@"\[BLOCK\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 (the height) is optional, which is why Parse checks Groups[1].Success before
        /// parsing it.
        /// </summary>
        static readonly Regex VerticalRx = new Regex(@"\[VERTICAL(?:\s+(\d+))?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The number needs at least one whitespace after SNAP and accepts "5", ".5" or "0.25", but
        /// not "5.", a sign or an exponent; the matched text always uses '.' as its separator.
        /// </summary>
        static readonly Regex SnapRx = new Regex(@"\[SNAP\s+([0-9]*\.?[0-9]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// "[RULER 1/5]" captures 1 and 5; "[RULER 2]" leaves group 2 unmatched; spaces around the
        /// slash are allowed.
        /// </summary>
        static readonly Regex RulerRx = new Regex(@"\[RULER\s+([0-9]*\.?[0-9]+)(?:\s*/\s*([0-9]*\.?[0-9]+))?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a bare "[FILL]" as well as "[FILL #…]" with 3 to 8 hex digits, so 4-, 5- or
        /// 7-digit values also pass.
        /// </summary>
        static readonly Regex FillRx = new Regex(@"\[FILL(?:\s+#([0-9A-Fa-f]{3,8}))?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Each channel is 1–3 digits with no spaces after the commas; no 0–255 check is made, so
        /// "[FILL 300,0,0]" yields "rgb(300,0,0)".
        /// </summary>
        static readonly Regex FillRgbRx = new Regex(@"\[FILL\s+(\d{1,3}),(\d{1,3}),(\d{1,3})\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Each tag is matched on its own and only its first occurrence counts; a null context is
        /// treated as empty and returns the defaults (verticalHeight 160, everything else off or
        /// zero).
        /// </summary>
        public static SliderTags Parse(string context) {
            string text = context ?? "";
            var tags = new SliderTags();
            tags.isRange = RangeRx.IsMatch(text);
            tags.isBlock = BlockRx.IsMatch(text);

            Match vertical = VerticalRx.Match(text);
            tags.isVertical = vertical.Success;
            // int.Parse uses the invariant culture; a digit run beyond Int32 range (e.g.
            // "[VERTICAL 99999999999]") throws OverflowException, because \d+ has no length limit.
            if (vertical.Success && vertical.Groups[1].Success)
                tags.verticalHeight = int.Parse(vertical.Groups[1].Value, CultureInfo.InvariantCulture);

            Match snap = SnapRx.Match(text);
            if (snap.Success)
                tags.snap = double.Parse(snap.Groups[1].Value, CultureInfo.InvariantCulture);

            Match ruler = RulerRx.Match(text);
            if (ruler.Success) {
                tags.rulerMinor = double.Parse(ruler.Groups[1].Value, CultureInfo.InvariantCulture);
                // An unmatched group 2 gives 0, which the next line treats the same as an explicit
                // "/0".
                double major = ruler.Groups[2].Success ? double.Parse(ruler.Groups[2].Value, CultureInfo.InvariantCulture) : 0d;
                // Major falls back to minor, so "[RULER 2]" and "[RULER 2/0]" both give minor 2,
                // major 2.
                tags.rulerMajor = major != 0d ? major : tags.rulerMinor;
            }

            // The hex/bare form is tried first, and the rgb form only when it fails; a context
            // holding both "[FILL]" and "[FILL 1,2,3]" therefore gives fill on with a null colour.
            Match fillHex = FillRx.Match(text);
            if (fillHex.Success) {
                tags.fill = true;
                // The "#" is put back in front of the captured digits, keeping their case and
                // length.
                if (fillHex.Groups[1].Success) tags.fillColor = "#" + fillHex.Groups[1].Value;
            } else {
                Match fillRgb = FillRgbRx.Match(text);
                if (fillRgb.Success) {
                    tags.fill = true;
                    // Builds a CSS rgb() string from the three captured channels as written,
                    // leading zeros included.
                    tags.fillColor = "rgb(" + fillRgb.Groups[1].Value + "," + fillRgb.Groups[2].Value + "," + fillRgb.Groups[3].Value + ")";
                }
            }
            return tags;
        }
    }

/// <summary>
/// A label/value pair, with no logic of its own.
/// </summary>
public class OptionItem {
    public string label { get; set; }
    public string value { get; set; }
}

    public class AttrEditorConfig {
        public string zone { get; set; }
        public string position { get; set; }
        public bool enabled { get; set; }
        /// <summary>
        /// Keys compare without regard to case, so "Color" and "color" reach the same list; the
        /// property starts as an empty dictionary rather than null.
        /// </summary>
        public Dictionary<string, List<OptionItem>> options { get; set; } = new Dictionary<string, List<OptionItem>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts empty and, like options, ignores letter case on lookups.
        /// </summary>
        public HashSet<string> hintKeys { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    // One gap override: physical pixels, or null to keep that side's default (tight-under-header).
    public class SectionGap { public int? top { get; set; } public int? bottom { get; set; } }

    public class DesignConfig {
        /// <summary>
        /// Slider fields are nullable so that "not configured" stays distinct from false or 0.
        /// </summary>
        public bool? SliderFill { get; set; }
        public string SliderFillColor { get; set; }
        public bool? SliderBlock { get; set; }
        public bool? SliderVertical { get; set; }
        public int? SliderVerticalHeight { get; set; }
        public decimal? SliderSnap { get; set; }
        public decimal? SliderRulerMinor { get; set; }
        public decimal? SliderRulerMajor { get; set; }
        public int BusyDelay { get; set; } = 250;                        // ms before the busy overlay shows
        public string BusyLabel { get; set; } = "Computing…";            // text on the busy pill
        public int? ButtonSize { get; set; }
        public string ButtonLabelMode { get; set; }
        public string PillWidth { get; set; }
        public int? PillRadius { get; set; }
        public bool PillRadiusFull { get; set; }
        /// <summary>
        /// PillAlign and CompactSliderAlign default to "right" when nothing sets them.
        /// </summary>
        public string PillAlign { get; set; } = "right";
        public string PillLeverMode { get; set; }
        public int? PillLeverWidth { get; set; }
        public int? PillHeight { get; set; }
        public string CompactSliderAlign { get; set; } = "right";
        public int? DropdownHeight { get; set; }
        public string ToggleSpacing { get; set; }
        public int? ToggleSize { get; set; }
        public string ToggleLabelMode { get; set; }
        public int? SwitchSize { get; set; }
        public string SwitchLabelMode { get; set; }
        public string SwitchSpacing { get; set; }
        public string SwitchAccentColor { get; set; }
        public int? BlockSliderHeight { get; set; }
        public int? ButtonHeight { get; set; }
        public int? SwitchHeight { get; set; }
        public int? TabHeight { get; set; }
        public int? SubTabHeight { get; set; }
        public string BigButtonColor { get; set; }
        public string ButtonColor { get; set; }
        public int? ToolbarButtonSize { get; set; }
        public string ToolbarButtonLabelMode { get; set; }
        public int? ToolbarButtonHeight { get; set; }
        public string ToolbarButtonColor { get; set; }
        public string SectionInactiveColor { get; set; }
        public string SliderLabelPos { get; set; }
        public string SliderValuePos { get; set; }
        public string DropdownLabelPos { get; set; }
        public string TextinputLabelPos { get; set; }
        public string CycleLabelPos { get; set; }
        public string MultiselectLabelPos { get; set; }
        public bool BusyOverlay { get; set; }
        public bool AutoOpenMain { get; set; }
        public bool AutoOpenInfo { get; set; }
        public bool? CardToolbarStretch { get; set; }
        public string CardToolbarOverflow { get; set; }
        public int? CardToolbarHorizontalLabelThreshold { get; set; }
        public int? CardToolbarLines { get; set; }
        public int? CardToolbarMinWidth { get; set; }
        public bool? CardToolbarMinWidthAuto { get; set; }
        public int? CardToolbarMaxWidth { get; set; }
        public bool? TableDefault { get; set; }
        public bool? TableHeaderDefault { get; set; }
        public bool? TableWrapDefault { get; set; }
        public int? TableBorderWidth { get; set; }
        public string TableBorderColor { get; set; }
        public bool TableOuterOnly { get; set; }
        public bool TableInnerOnly { get; set; }
        public bool TableZebra { get; set; }
        public string TableZebraColor { get; set; }
        public string CompactSliderWidth { get; set; }
        /// <summary>
        /// Unlike the dictionaries in AttrEditorConfig, this starts out null, so readers must check
        /// it before indexing.
        /// </summary>
        public Dictionary<string, SectionGap> SectionGaps { get; set; }
    }

    /// <summary>Per-tab metadata parsed from the [tabs] section.
    /// A card may carry several positional names (pipe-split),
    /// giving it extra group memberships (e.g. ControlClusterMid
    /// appears in both "Left:" and "Right:" group overview pills).</summary>
    public class TabsConfigEntry {
        public string TabName { get; set; }
        public string CardName { get; set; }
        /// <summary>
        /// Nullable so that an entry with no card number stays distinct from card 0.
        /// </summary>
        public int? CardNumber { get; set; }
        public bool IsSubCard { get; set; }
        public string ParentCard { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsOpen { get; set; }
        public bool IsDot { get; set; }
        public string TabGroup { get; set; }
        /// <summary>
        /// Defaults to 0 when unset.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// The three link-target lists start empty rather than null.
        /// </summary>
        public List<string> CardLinkTargets { get; set; } = new List<string>();
        public List<string> TabLinkTargets { get; set; } = new List<string>();
        public List<string> SubCardLinkTargets { get; set; } = new List<string>();
    }

    public class UIElement {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public string tab { get; set; }
        public string group { get; set; }
        public string subGroup { get; set; }
        public bool subGroupStartOpen { get; set; }
        public string cardTabGroup { get; set; }           // [card N: GroupName] group for card navigation overview pills
        public Dictionary<string, List<string>> sectionsConfig { get; set; }   // "Main:0|Extra:0|P2:1" → {Main:[0], Extra:[0], P2:[1]}
        public string sectionColor { get; set; }           // section-switch button colour (CSS), or null → Rhino accent at render
        public int sectionWidth { get; set; }              // section-switch button width in px (0 = flexible)
        public int boldWeight { get; set; }                // 0–45, default 0 — resting label stroke width
        public int activeBoldWeight { get; set; }          // 0–45, default 0 — active/pressed label stroke width
        public List<string> sectionsSw { get; set; }       // multi-section e.g. ["Main:0", "P1:0"]
        public bool swAll { get; set; }
        public string zone { get; set; }
        public string context { get; set; }
        /// <summary>
        /// Typed as object, so the stored value can be of any type.
        /// </summary>
        public object val { get; set; }
        public bool isRow { get; set; }
        public bool isFitRow { get; set; }
        public bool isFlat { get; set; }
        public bool startOpen { get; set; }
        public string tooltip { get; set; }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public double[] rowWeights { get; set; }
        /// <summary>
        /// Defaults: rowSize 2, legendSize 24, legendRatio "1:1".
        /// </summary>
        public int rowSize { get; set; } = 2;
        public int legendSize { get; set; } = 24;
        public string legendRatio { get; set; } = "1:1";
        public int? gapTop { get; set; }                   // [top: N] — override the vertical gap above
        public int? gapBottom { get; set; }                // [bottom: N] — override the gap below
        // Table mode (resolved): one-cell rows + one column with the same label — the column header.
        // Which one cell is its content is picked at render time by the PAGE name in the row
        // context ("Main", "Extra", "P2"…), falling back to the live P-page.
        public bool? tableMode { get; set; }             // [table] on
        public bool? tableHeader { get; set; }           // [table header] → first body row as a header row
        public bool? tableWrap { get; set; }             // [table wrap|nowrap]
        public string tableBody { get; set; }            // [table body <header>] — column header spanning all the content columns
        public bool tableEditable { get; set; }          // [editable] (on widgets) — the live controls stay, content hidden
        public bool isColTable { get; set; }             // [table columns] on the column cluster
        public int colTableCols { get; set; }            // [table columns [N]]
        // resolved from context
        public string switchLabel { get; set; }
        public bool switchGroup { get; set; }
        public bool switchGroupRadio { get; set; }
        public string spacing { get; set; }
        public string labelPos { get; set; }
        public string valuePos { get; set; }
        public decimal min { get; set; }
        public decimal max { get; set; }
        public int decimals { get; set; }
        /// <summary>
        /// Null until a caller assigns it, for example from SliderTags.Parse.
        /// </summary>
        public SliderTags sliderTags { get; set; }
        public int buttonSize { get; set; }
        public string gridLabelMode { get; set; }
        public bool isMomentary { get; set; }
        public string groupContext { get; set; }
        public string toolbarGroupId { get; set; }
        public string buttonColor { get; set; }
        public bool isBold { get; set; }
        public int textGap { get; set; }
        public int textRows { get; set; }
        public bool textRowsFixed { get; set; }
        public bool legendMatch { get; set; }
        public string legendHeader { get; set; }
        public bool legendCircle { get; set; }
        public List<string> values { get; set; }
        public List<string> options { get; set; }
        public List<ToolbarItem> menu { get; set; }   // [dropdown: Item1 | Item2 | …] → proper Eto MenuItem tree
        public int configOrder { get; set; } = -1;    // position of the [tag] line in the Config (-1 = not listed)
    }

    /// <summary>
    /// A toolbar entry that can hold a nested list of further ToolbarItem objects through menu.
    /// </summary>
    public class ToolbarItem {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public bool val { get; set; }
        public string tooltip { get; set; }
        public List<ToolbarItem> menu { get; set; }   // dropdown menu items — rendered as native Eto MenuItem tree
    }

    /// <summary>
    /// Defaults: order 10, size 32 and labelMode "inside", the same string
    /// ObmetraDesign.ToolbarLabelsValue returns for mode 0; items starts as an empty list.
    /// </summary>
    public class Toolbar {
        public int order { get; set; } = 10;
        public int size { get; set; } = 32;
        public string labelMode { get; set; } = "inside";
        public int subOrder { get; set; }
        public string[] positions { get; set; }
        public string zone { get; set; }
        public bool isMomentary { get; set; }
        public string tab { get; set; }
        public string name { get; set; }
        public List<ToolbarItem> items { get; set; } = new List<ToolbarItem>();
    }
}
