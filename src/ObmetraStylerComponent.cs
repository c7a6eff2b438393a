/*
 * Builds a theme-and-toolbar settings string for a Grasshopper canvas, and keeps a reference table
 * of header tags that can be rendered as an HTML page. The component fills its values in three
 * layers: built-in defaults first, then a numbered preset that replaces most of them, then any
 * wired input, which overrides both. The final set goes to ObmetraDesign.BuildJson, and the string
 * it returns is the component's only output. The cheat-sheet class is static and independent of
 * the component: BuildHtml walks its Entries list, grouping rows by their Group field under one
 * heading and table per group.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Data;
using System.Linq;
using Newtonsoft.Json;
using Rhino.Geometry;
using Rhino.Display;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace TelleBex
{
    // ─────────────────────────────────────────────────────────────────────────
    //  ObmetraStylerComponent  –  Obmetra Styler (design + toolbar controls)
    // ─────────────────────────────────────────────────────────────────────────
    public class ObmetraStylerComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// The base constructor takes, in order, the display name, nickname, description, the
        /// ribbon category "Params" and the subcategory "TelleBex" where the component is listed.
        /// </summary>
        public ObmetraStylerComponent()
          : base("Obmetra Styler", "Styler",
              "v1.00.0: Theme & Toolbar controls",
              "Params", "TelleBex") { }

        /// <summary>
        /// Registers twenty inputs. SolveInstance reads them by position, 0 to 19, so inserting,
        /// removing or reordering a parameter here shifts every index there and must be mirrored in
        /// both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The preset carries a default of 0, so it always yields a value even though it is the
            // only input left required by the loop below.
            pManager.AddIntegerParameter("Theme Preset", "Preset", "0=Custom, 1=Analytics, 2=Coral, 3=Mint, 4=Honey, 5=Soft, 6=Brutalist, 7=Bauhaus", GH_ParamAccess.item, 0);
            // This and the other colour inputs have no default, so GetData returns false when
            // nothing is wired. That lets the preset or default colour survive instead of being
            // replaced.
            pManager.AddColourParameter("Accent Color", "Accent", "Interaction color", GH_ParamAccess.item);
            pManager.AddColourParameter("Page Color", "Page", "Background color", GH_ParamAccess.item);
            pManager.AddColourParameter("Card Color", "Card", "Panel background", GH_ParamAccess.item);
            pManager.AddColourParameter("Header Color", "Header", "Header/toolbar background", GH_ParamAccess.item);
            pManager.AddColourParameter("Text Color", "Text", "Font color", GH_ParamAccess.item);
            pManager.AddTextParameter("Font Family", "Font", "Font name", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Heading Size", "H1", "Heading size in px", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Body Font Size", "BSize", "Body & input text size (11-16px)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Border Radius", "Radius", "Corner radius in px", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Spacing", "Space", "0=Compact, 1=Normal, 2=Relaxed", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Shadow Level", "Shadow", "Shadow intensity (0-5)", GH_ParamAccess.item);
            pManager.AddTextParameter("Logo Name", "Logo", "Logo filename in Assets folder", GH_ParamAccess.item);
            // Inputs registered with a default (Logo Size, Dark Mode, Toolbar Size, Toolbar
            // Labels, Tab Labels, Tab Icon Size) hold that value when unwired, so reading them in
            // SolveInstance succeeds with the default.
            pManager.AddIntegerParameter("Logo Size", "Logo Size", "0=Small, 1=Medium, 2=Large", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Dark Mode", "Dark", "Enable dark mode palette", GH_ParamAccess.item, false);
            pManager.AddColourParameter("Dark Accent", "Dark Accent", "Optional: Override accent for dark mode", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Toolbar Size", "ToolbarSize", "Global toolbar button size (24-60, default: 32)", GH_ParamAccess.item, 32);
            pManager.AddIntegerParameter("Toolbar Labels", "ToolbarLabels", "0=Inside, 1=Below, 2=None", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Tab Labels", "TabLabels", "0=icon+text if icons, 1=Default Labels only, 2=Icons only", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Tab Icon Size", "TabIconSize", "Tab icon size in px (12-32, default: 16)", GH_ParamAccess.item, 16);
            // Starts at 1 so that every input except the preset is optional; the component then
            // solves with any subset of inputs connected.
            for (int i = 1; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The single output is read as item 0 in SolveInstance.
            pManager.AddTextParameter("Design Options", "Design", "Connect to TelleBex Builder", GH_ParamAccess.item);
        }

        /// <summary>
        /// Resolution order matters: defaults, then preset, then wired inputs. Running the preset
        /// switch after the input reads would silently discard the user's overrides.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int Preset = 0;
            // If the preset cannot be read, Preset stays 0 and only the defaults and wired inputs
            // apply.
            DA.GetData(0, ref Preset);

            // Defaults
            string Accent = "#C9B38F";
            // Fallback values used when Preset is 0, negative or unmatched, and for any field a
            // preset does not touch.
            string Page = "#f4f4f4";
            string Card = "#ffffff";
            string Header = "#e8e8e8";
            string Text = "#222222";
            string Font = "'Lato', 'Segoe UI', sans-serif";
            // BodySize is not set by any preset case, so it stays 13 unless input 8 is wired.
            int H1 = 18, BodySize = 13, Radius = 4, Space = 1, Shadow = 2;
            bool Dark = false;

            // Apply preset first, before GUI inputs


            if (Preset > 0)
            {
                // A Preset above 7 matches no case and leaves the defaults untouched. The raw
                // number is still passed to BuildJson below.
                switch (Preset)
                {
                    // Each case overwrites the same nine fields (five colours, font, H1, Radius,
                    // Space, Shadow); Dark and BodySize are never changed by a preset.
                    case 1: // Analytics
                        Accent = "#0066FF";
                        Page = "#F5F5F5";
                        Card = "#FFFFFF";
                        Header = "#E8E8E8";
                        Text = "#1A1A1A";
                        Font = "'Inter', sans-serif";
                        H1 = 20;
                        Radius = 10;
                        Space = 2;
                        Shadow = 2;
                        break;

                    case 2: // Coral
                        Accent = "#E8725E";
                        Page = "#F8F8F8";
                        Card = "#FFFFFF";
                        Header = "#F0F0F0";
                        Text = "#2D2D2D";
                        Font = "'-apple-system', sans-serif";
                        H1 = 22;
                        Radius = 18;
                        Space = 2;
                        Shadow = 1;
                        break;

                    case 3: // Mint
                        Accent = "#5CD5CB";
                        Page = "#F5F5F5";
                        Card = "#FFFFFF";
                        Header = "#E8F5F4";
                        Text = "#2A2A2A";
                        Font = "'Inter', sans-serif";
                        H1 = 20;
                        Radius = 16;
                        Space = 1;
                        Shadow = 1;
                        break;

                    case 4: // Honey
                        Accent = "#F5C842";
                        Page = "#F0EBE3";
                        Card = "#F5F1E8";
                        Header = "#E8DCC8";
                        Text = "#3D3D3D";
                        Font = "'Inter', sans-serif";
                        H1 = 22;
                        Radius = 20;
                        Space = 2;
                        Shadow = 2;
                        break;

                    case 5: // Soft
                        Accent = "#5B9FED";
                        Page = "#E0E5EC";
                        // Page and Card share one colour in this preset, so panels are set apart
                        // from the page by shadow rather than by fill.
                        Card = "#E0E5EC";
                        Header = "#D1D8E0";
                        Text = "#2D3748";
                        Font = "'Inter', sans-serif";
                        H1 = 20;
                        Radius = 16;
                        Space = 1;
                        Shadow = 2;
                        break;

                    case 6: // Brutalist
                        Accent = "#000000";
                        Page = "#FFFFFF";
                        Card = "#FFFFFF";
                        Header = "#E5E5E5";
                        Text = "#000000";
                        Font = "'Courier New', monospace";
                        H1 = 18;
                        // Radius, Space and Shadow are all zero here, giving square corners,
                        // compact spacing and no shadow.
                        Radius = 0;
                        Space = 0;
                        Shadow = 0;
                        break;

                    case 7: // Bauhaus
                        Accent = "#E1000F";
                        Page = "#F0F0F0";
                        Card = "#FFFFFF";
                        Header = "#E8E8E8";
                        Text = "#000000";
                        Font = "'Century Gothic', sans-serif";
                        // The largest heading size among the presets.
                        H1 = 24;
                        Radius = 2;
                        Space = 0;
                        Shadow = 0;
                        break;
                }
            }

            // These temporaries are reused across many GetData calls. Each assignment below is
            // guarded by GetData's boolean result, so a value left over from an earlier read is
            // never copied into the wrong field.
            System.Drawing.Color tempCol = System.Drawing.Color.Empty;
            string tempStr = null;
            int inInt = -1;
            bool inBool = false;

            // Apply GUI inputs (override preset values)
            if (DA.GetData(1, ref tempCol)) Accent = System.Drawing.ColorTranslator.ToHtml(tempCol);
            // ColorTranslator.ToHtml drops the alpha channel, so any transparency on a wired
            // colour is lost in the string form.
            if (DA.GetData(2, ref tempCol)) Page = System.Drawing.ColorTranslator.ToHtml(tempCol);
            if (DA.GetData(3, ref tempCol)) Card = System.Drawing.ColorTranslator.ToHtml(tempCol);
            if (DA.GetData(4, ref tempCol)) Header = System.Drawing.ColorTranslator.ToHtml(tempCol);
            if (DA.GetData(5, ref tempCol)) Text = System.Drawing.ColorTranslator.ToHtml(tempCol);
            // A wired font string replaces the whole font stack, fallbacks included, exactly as
            // typed.
            if (DA.GetData(6, ref tempStr)) Font = tempStr;
            // Sizes are taken as given with no clamping here; for example an H1 of 200 or a
            // negative radius passes straight through to BuildJson.
            if (DA.GetData(7, ref inInt)) H1 = inInt;
            if (DA.GetData(8, ref inInt)) BodySize = inInt;
            if (DA.GetData(9, ref inInt)) Radius = inInt;
            if (DA.GetData(10, ref inInt)) Space = inInt;
            if (DA.GetData(11, ref inInt)) Shadow = inInt;

            // Logo and LogoSize are read without checking the result: Logo stays null when
            // unwired, and LogoSize keeps 1 if the read fails.
            string Logo = null;
            int LogoSize = 1; // Default medium
            DA.GetData(12, ref Logo);
            DA.GetData(13, ref LogoSize);

            // Dark Mode has a registered default of false, so this read normally succeeds; the
            // guard only matters if the read fails.
            if (DA.GetData(14, ref inBool)) Dark = inBool;

            // DarkAccent stays null unless a colour is wired, and that null is passed on as is to
            // BuildJson.
            string DarkAccent = null;
            if (DA.GetData(15, ref tempCol)) DarkAccent = System.Drawing.ColorTranslator.ToHtml(tempCol);

            // Toolbar inputs
            int ToolbarSize = 32; // Default 32px
            // Like ToolbarSize above, this local starts at the same value as the registered
            // default, so a failed read and an unwired input give the same result.
            int ToolbarLabels = 0; // Default: 0 = Inside

            // The 24–60 range named in the input description is not enforced here; the wired value
            // passes through unchanged.
            DA.GetData(16, ref ToolbarSize);
            DA.GetData(17, ref ToolbarLabels);

            // Tab inputs
            int TabLabels = 0;
            // TabLabels above starts at 0 while the input's registered default is 1, so an unwired
            // input yields 1 through GetData and the 0 applies only if the read fails.
            int TabIconSize = 16;

            // As with the toolbar inputs, these reads are unguarded and their values are not
            // range-checked.
            DA.GetData(18, ref TabLabels);
            DA.GetData(19, ref TabIconSize);

            // Build JSON
            string jsonOutput = ObmetraDesign.BuildJson(
                Accent, Page, Card, Header, Text, Font,
                H1, BodySize, Radius, Space, Shadow, Dark,
                DarkAccent, Logo, LogoSize, Preset, ToolbarSize, ToolbarLabels,
                TabLabels, TabIconSize);

            // Writes the string returned by BuildJson to the single output registered in
            // RegisterOutputParams.
            DA.SetData(0, jsonOutput);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.StylerIcon;
        /// <summary>
        /// Grasshopper identifies the component type by this GUID when saving and loading
        /// definitions, so it must stay fixed and unique.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("22222222-1234-1234-1234-123456799621"); } }
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  ObmetraTagCheatSheet  –  header tag reference (icons + old aliases)
    // ─────────────────────────────────────────────────────────────────────────
    static class ObmetraTagCheatSheet
    {
        /// <summary>
        /// One row of the cheat sheet. Group selects the heading the row appears under, and the
        /// remaining six strings fill the table's six columns in the order they are declared.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// A value of "—" marks an empty cell. BuildHtml handles "—" specially only for Icon
            /// and prints it literally in the other columns.
            /// </summary>
            public string Group, Concept, Promoted, Icon, Accepted, Value, Example;
            public Entry(string g, string c, string p, string icon, string acc, string val, string ex)
            { Group = g; Concept = c; Promoted = p; Icon = icon; Accepted = acc; Value = val; Example = ex; }
        }

        /// <summary>
        /// List order drives the page layout: group headings appear in the order their first entry
        /// occurs, and rows within a group keep their order in this list. Putting an entry with a
        /// new Group string anywhere in the list creates a new section.
        /// </summary>
        internal static readonly List<Entry> Entries = new List<Entry>
        {
            // ── Text & labels ────────────────────────────────────────────────
            new Entry("Text","Header level 1 / 2 / 3","[H1] [H2] [H3]","# ## ###","[#] [##] [###]","—","[H1] Project Inputs"),
            new Entry("Text","Bold text","[BOLD]","—","[B]","—","[BOLD] Important"),
            new Entry("Text","Text input field","[INPUT :: N]","—","[\":: N], leading \", [\"], [INPUT]  (+ ,fixed / ,auto) — standalone, no leading \" needed",
                      "N = rows 1–20; omit or ,fixed = fixed height, ,auto = grow past N",
                      "[INPUT :: 4,fixed] Notes"),
            new Entry("Text","Live (auto-update each solve)","[LIVE]","~","[~]","—","[LIVE] Area: 42"),
            new Entry("Text","Legend swatches","[LEGEND]","—","[CIRCLE]/[O], [MATCH], [N] size, [a:b] ratio","—","[LEGEND] [CIRCLE]"),

            // ── Buttons & toggles ────────────────────────────────────────────
            new Entry("Buttons & toggles","Radio (pick one)","[@]  ·  [RADIO]","@","bare @","—","[@] Mode"),
            new Entry("Buttons & toggles","Toolbar button","[*]  ·  [TOOLBAR]","*","bare *","—","[*] Tools"),
            new Entry("Buttons & toggles","Pill toggle","[!]  ·  [PILL]","!","bare !","—","[!]"),
            new Entry("Buttons & toggles","Momentary (hold)","[^]  ·  [MOMENTARY]","^","bare ^","—","[^] Jog"),
            new Entry("Buttons & toggles","Switch / segmented","[SWITCH]","—","[SW]","—","[SWITCH]"),
            new Entry("Buttons & toggles","Command button (web key)","[WEB :: key]","—","[WEB: key]","content key","[WEB :: report]"),

            // ── Layout & sizing ───────────────────────────────────────────────
            new Entry("Layout","Compact (tight slider/row)","[COMPACT]","—","[ ], []","—","[COMPACT]"),
            new Entry("Layout","Fit row to content","[FIT]","—","[F]","—","[FIT] =2"),
            new Entry("Layout","Row split (columns)","[ROW] (=N)","=N","=N, [=N], ratios =a:b","N or a:b","=2:1"),
            new Entry("Layout","Gap above element","[GAP TOP :: N]","—","[GAP TOP: N], [GAP-TOP N], [GAPTOP N]","N or S/M/L","[GAP TOP :: 10]"),
            new Entry("Layout","Gap below element","[GAP BOTTOM :: N]","—","[GAP BOTTOM: N], [GAP-BOTTOM N]","N or S/M/L","[GAP BOTTOM :: 8]"),
            new Entry("Layout","Card expand / collapsed","[+] / [.]","+ / .","—","—","[+] Details"),
            new Entry("Layout","Card sub-tab","[TAB :: Name]","—","[TAB:Name], [T], [T1], [TAB1]","index or name","[TAB :: Geometry]"),
            new Entry("Layout","Height tier (CONFIG DESIGN)","[LOW] [NORMAL] [HIGH]","—","[L] [N] [H]","—","-SLIDERS- [HIGH]"),
            new Entry("Layout","Min / Max button width (DESIGN)","[MIN WIDTH :: N] / [MAX WIDTH :: N]","—","[MIN WIDTH: N], [MIN-WIDTH N], [MinWidth N], AUTO","N or AUTO","[MIN WIDTH :: 120]"),

            // ── Sliders ──────────────────────────────────────────────────────
            new Entry("Sliders","Value-box position","[VAL FLOAT] / [VAL INSIDE] / [VAL INLINE]","—","[VAL-FLOAT] …","—","[VAL FLOAT]"),
            new Entry("Sliders","Fill colour","[FILL :: #hex]","—","[FILL COLOR :: #hex], [FILL #hex], [FILL r,g,b]","#hex or r,g,b","[FILL :: #4ea1ff]"),
            new Entry("Sliders","Pill knob","[KNOB :: N]","—","[KNOB N], [LEVER N]","N or AUTO","[KNOB :: AUTO]"),
            new Entry("Sliders","Range (dual thumb)","[RANGE]","—","—","—","[RANGE]"),
            new Entry("Sliders","Snap to step","[SNAP :: N]","—","[SNAP N]","N","[SNAP :: 5]"),
            new Entry("Sliders","Ruler ticks","[RULER :: N]","—","[RULER N], [RULER N/M]","N or N/M","[RULER :: 10/2]"),
            new Entry("Sliders","Vertical slider","[VERTICAL]  ·  [VERTICAL :: N]","—","[VERTICAL N]","optional height","[VERTICAL :: 200]"),

            // ── Tables ───────────────────────────────────────────────────────
            new Entry("Tables","Mark as table","[TABLE]  ·  [TABLE :: N]","—","[NO TABLE]; a =N row is a row-table","N = column count (embedded / column tables)","[TABLE :: 3]"),
            new Entry("Tables","Column table (panels → columns)","[TABLE :: N]","—","on a subgroup wrapping N text panels","each panel = a column; panel name = header, body lines = rows","[TABLE :: 3] on a subgroup"),
            new Entry("Tables","Editable cells","[\"]","—","on the panel/subgroup name; on one column panel = that column only","cells become text inputs that write back to the panel","[TABLE :: 3][\"]"),
            new Entry("Tables","Add / delete rows","+  ·  ×","—","editable tables only","click the + footer to add a blank row; hover a row and click × to delete (no Enter)","—"),
            new Entry("Tables","Bold header row","[HEADER] / [NO HEADER]","—","—","—","[TABLE][HEADER]"),
            new Entry("Tables","Wrap cells","[WRAP] / [NO WRAP]","—","[NO-WRAP], [NOWRAP]","—","[NO WRAP]"),
            new Entry("Tables","Grid lines","[GRID LINES]","—","[GRID], [INNER]/[OUTER]","—","[GRID LINES]"),
            new Entry("Tables","Zebra striping","[STRIPES]  ·  [STRIPES :: #hex]","—","[ZEBRA], [ZEBRA #hex]","optional #hex","[STRIPES :: #223344]"),

            // ── Links ────────────────────────────────────────────────────────
            new Entry("Links","Card link","[>Target]",">","—","card name","[>Results]"),
            new Entry("Links","Tab link","[>>Target]","—","—","tab name","[>>Metrics]"),
            new Entry("Links","Sub-card link","[->Target]","—","—","sub-card name","[->Detail]"),

            // ── Colour ───────────────────────────────────────────────────────
            new Entry("Colour","Hex colour swatch / accent","[#hex]","—","panel value #hex","hex","[#4ea1ff]"),
            new Entry("Colour","RGB colour","[R,G,B]","—","panel value r,g,b","r,g,b","[120,40,200]"),

            // ── Config & panels ──────────────────────────────────────────────
            new Entry("Config & panels","Toolbar group + position","#t [TOP|LEFT|RIGHT|BOTTOM|MENU]","—","bracketed OR bare position","—","#t [RIGHT] Tools"),
            new Entry("Config & panels","Merge toolbars into one bar","same #NN + zone + placement","—","#tNN / #tiNN unite when number+zone+placement match","same number = one seamless bar","#t 30 RIGHT  +  #t 30 RIGHT"),
            new Entry("Config & panels","Toolbar sub-order (within a merged bar)","[B<n>]","—","[B1] [B2] …; optional, else canvas order","n = position within the merged bar","#t 30 RIGHT [B1] Tools"),
            new Entry("Config & panels","Design defaults panel","[CONFIG][DESIGN]","—","—","—","[CONFIG][DESIGN]"),
            new Entry("Config & panels","Tabs/layout panel","[CONFIG][TABS]","—","[TABS]","—","[CONFIG][TABS]"),
            new Entry("Config & panels","Web window/content panel","[CONFIG][WEB]","—","[WEB], [SIZE WxH], [TITLE ..]","—","[CONFIG][WEB]"),
            new Entry("Config & panels","Attr dropdown — one key (live)","[ATTR LIST :: key]","—","[ATTR LIST: key], [ATTR LIST key]","key names ONE attribute; its options = this panel's body lines OR a wired GH value list (value list wins)","[ATTR LIST :: Land Use]"),
            new Entry("Config & panels","Attr dropdown — many keys (static)","[ATTR LIST]","—","—","NO key in the tag; each body line defines a key: 'Key = v1,v2' (or 'Key: v1,v2') — several keys in one panel","[ATTR LIST]  (body: Zone = A,B,C)"),
            new Entry("Config & panels","Show bound value hint","[HINT]","—","[hint]","—","[ATTR LIST :: K][HINT]"),
            new Entry("Config & panels","Auto-open on file open","[AUTOOPEN]  ·  [AUTOOPEN :: M]","—","[AUTOOPEN M], [AUTOOPEN I]","M / I / both","[AUTOOPEN]"),
        };

        /// <summary>
        /// Replaces "&amp;" first so that the "&amp;" inside the "&amp;lt;" and "&amp;gt;" produced
        /// afterwards is not escaped a second time. Null becomes an empty string. For example,
        /// "[&gt;Results]" becomes "[&amp;gt;Results]". Quotes are left as they are, and every use
        /// in BuildHtml places the result in element text.
        /// </summary>
        private static string Esc(string s) =>
            (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Builds the whole HTML document as a single string on each call, so any edit to Entries
        /// appears the next time it is called.
        /// </summary>
        public static string BuildHtml()
        {
            var sb = new System.Text.StringBuilder();
            // The head, stylesheet, title and rules box are fixed markup written with entities
            // already escaped, so this block is not passed through Esc.
            sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">\n" +
"<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
"<title>TelleBex Tag Cheat Sheet</title>\n" +
"<style>\n" +
":root{--bg:#0f1115;--card:#171a21;--line:#262b35;--txt:#e6e9ef;--mut:#9aa3b2;--accent:#c4356a;--icon:#4ea1ff;--code:#1d222b;}\n" +
"*{box-sizing:border-box}\n" +
"body{margin:0;background:var(--bg);color:var(--txt);font:14px/1.5 -apple-system,Segoe UI,Roboto,sans-serif;padding:32px}\n" +
"h1{margin:0 0 4px;font-size:24px}h1 .a{color:var(--accent)}\n" +
".sub{color:var(--mut);margin:0 0 18px}\n" +
".rules{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:14px 16px;margin:0 0 24px}\n" +
".rules b{color:var(--icon)}\n" +
"h2{font-size:15px;letter-spacing:.04em;text-transform:uppercase;color:var(--mut);margin:26px 0 8px;border-bottom:1px solid var(--line);padding-bottom:6px}\n" +
"table{width:100%;border-collapse:collapse;background:var(--card);border:1px solid var(--line);border-radius:10px;overflow:hidden}\n" +
"th,td{text-align:left;padding:9px 12px;border-bottom:1px solid var(--line);vertical-align:top}\n" +
"th{font-size:11px;text-transform:uppercase;letter-spacing:.05em;color:var(--mut);background:#12151c}\n" +
"tr:last-child td{border-bottom:none}\n" +
"code{background:var(--code);padding:1px 6px;border-radius:5px;font-family:Consolas,Menlo,monospace;font-size:13px;white-space:nowrap}\n" +
".icon code{color:var(--icon)}\n" +
".prom code{color:var(--txt);font-weight:600}\n" +
".mut{color:var(--mut)}\n" +
"footer{color:var(--mut);margin-top:28px;font-size:12px}\n" +
"</style></head><body>\n" +
"<h1>Obmetra<span class=\"a\">UI</span> &mdash; Tag Cheat Sheet</h1>\n" +
"<p class=\"sub\">The vocabulary you type into Grasshopper group names &amp; component nicknames.</p>\n" +
"<div class=\"rules\">\n" +
"<b>One standard, forgiving input.</b> Teach the <b>Promoted</b> form, but everything in <i>Also accepted</i> works too &mdash;\n" +
"plus: tags work <b>bracketed or bare</b>; input is <b>case-insensitive</b> (we show CAPITALS); multi-word tags accept <b>space, hyphen or glued</b>;\n" +
"values use <b>::</b> (spaces around it optional) &mdash; a single <b>:</b> or a plain <b>space</b> still work.\n" +
"e.g. <code>[GAP TOP :: 10]</code> = <code>[GAP TOP: 10]</code> = <code>[GAP-TOP 10]</code> = <code>[gaptop 10]</code>.\n" +
"</div>");
            // Distinct over the group names produces one section per group; with the ordering
            // noted on Entries, a group whose entries are scattered still appears once, at its
            // first position.
            foreach (var grp in Entries.Select(e => e.Group).Distinct())
            {
                sb.Append($"<h2>{Esc(grp)}</h2>");
                // Six header cells match the six td cells appended per row below; changing the
                // column count means changing both.
                sb.Append("<table><thead><tr><th>Concept</th><th>Promoted</th><th>Icon</th><th>Also accepted</th><th>Value</th><th>Example</th></tr></thead><tbody>");
                // Scans the full list once per group, so the cost grows with the number of groups
                // times the number of entries, which is small for this table.
                foreach (var e in Entries.Where(x => x.Group == grp))
                {
                    // Every field is passed through Esc before it goes into a cell, so tag text
                    // containing "<" or ">" such as "[>Target]" shows literally instead of being
                    // read as markup.
                    sb.Append("<tr>")
                      .Append($"<td>{Esc(e.Concept)}</td>")
                      .Append($"<td class=\"prom\"><code>{Esc(e.Promoted)}</code></td>")
                      .Append($"<td class=\"icon\">{(e.Icon == "—" ? "<span class=\"mut\">—</span>" : "<code>"+Esc(e.Icon)+"</code>")}</td>")
                      .Append($"<td class=\"mut\">{Esc(e.Accepted)}</td>")
                      .Append($"<td class=\"mut\">{Esc(e.Value)}</td>")
                      .Append($"<td><code>{Esc(e.Example)}</code></td>")
                      .Append("</tr>");
                }
                // Each group closes its own table, so every section is a separate, complete table.
                sb.Append("</tbody></table>");
            }
            // The footer shows the entry count taken live from Entries, together with
            // ObmetraVersion.DisplayV.
            sb.Append($"<footer>Generated from <code>ObmetraTagCheatSheet.Entries</code> &mdash; TelleBex {ObmetraVersion.DisplayV}. {Entries.Count} entries. Reflects parser + ObmetraTagRegistry behaviour as of v3.23.</footer>");
            sb.Append("</body></html>");
            // Returns the finished document; nothing is cached between calls.
            return sb.ToString();
        }
    }
} // namespace TelleBex
