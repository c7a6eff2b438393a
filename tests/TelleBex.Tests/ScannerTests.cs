/*
 * Runs TelleBexScanner.ScanDocumentForUI on small documents built with Definition, which are not
 * shown on the canvas, and checks the elements, toolbars and attribute-editor config it reports.
 * The Scan helpers keep only the outputs the tests read and discard the rest. The last test uses
 * ObmetraConfigParser.ParseTabsConfig instead of the scanner.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using TelleBex.Engine;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>The document scan on readable tags and on the element kinds it maps.</summary>
    public class ScannerTests
    {
        /// <summary>
        /// Overload for tests that need only elements and toolbars; the attribute config is
        /// discarded.
        /// </summary>
        static List<UIElement> Scan(GH_Document doc, out List<Toolbar> toolbars) => Scan(doc, out toolbars, out _);

        static List<UIElement> Scan(GH_Document doc, out List<Toolbar> toolbars, out AttrEditorConfig attrConfigM)
        {
            // Every map and list in the context is a new empty instance, so no state carries over
            // from an earlier scan.
            var ctx = new ScanContext
            {
                ObjectMap = new(), LiveObjectMap = new(), LiveObjectZoneMap = new(), LiveTableGuids = new(),
                ValueListZoneMap = new(), ValueListSwitchMap = new(), SubGroupMap = new(), RadioGroupMap = new(),
                WebWindows = new(), WebContents = new(), WebButtonContentKey = new(), SolveWarnings = new(),
                TabLinks = new(), SectionLinks = new(), ElementLinks = new(), SubCardLinks = new()
            };
            return new TelleBexScanner(ctx).ScanDocumentForUI(doc, out toolbars, out _, out _, out attrConfigM, out _, out _);
        }

        [Fact]
        public void ReadableTagsDriveToolbarsAndRadioGroups()
        {
            using var d = new Definition(show: false);
            // The group nickname carries the whole toolbar setup. The assertion below expects
            // order 30, sub-order 1, position RIGHT, momentary buttons and the name "Tools".
            d.Group("#t 30 [right] [B1] [MOMENTARY] Tools", d.Add(new GH_ButtonObject(), "Run"));
            var a = d.Toggle("A");
            var b = d.Toggle("B");
            d.Group("#Main", a, b);
            // The same two toggles are also in a [RADIO] group, and that makes both of them scan
            // as radio elements.
            d.Group("[RADIO] Mode", a, b);

            var elements = Scan(d.Doc, out var toolbars);

            var tb = Assert.Single(toolbars);
            Assert.Equal((30, 1, "RIGHT", true, "Tools"), (tb.order, tb.subOrder, tb.positions.Single(), tb.isMomentary, tb.name));
            Assert.Equal(new[] { "radio", "radio" }, elements.Select(e => e.type));
        }

        [Fact]
        public void CycleListsAndGradientsScanAsTheirOwnKinds()
        {
            using var d = new Definition(show: false);
            var cycle = d.List("Step", "One", "Two");
            cycle.ListMode = GH_ValueListMode.Cycle;
            var gradient = d.Add(new GH_GradientControl(), "Heat");
            gradient.Gradient.AddGrip(0, Color.Red);
            gradient.Gradient.AddGrip(1, Color.Blue);
            d.Group("#Main", cycle, gradient);

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The scan runs under German culture. The expected "0.0%" with a dot shows that
            // percentages must be formatted independently of culture, and the old culture is
            // restored even if the scan throws.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // a decimal comma
            List<UIElement> elements;
            try { elements = Scan(d.Doc, out _); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

            Assert.Equal("cycle", elements.Single(e => e.name == "Step").type);
            var g = elements.Single(e => e.name == "Heat");
            // Each grip becomes a hex colour and a percentage with one decimal, joined by commas:
            // red at 0 gives "#FF0000 0.0%".
            Assert.Equal(("gradient", "#FF0000 0.0%,#0000FF 100.0%"), (g.type, g.val));
        }

        [Fact]
        public void ACardsOrderNumberIsTakenOutOnceAndItsOtherDigitsStay()
        {
            using var d = new Definition(show: false);
            d.Group("#2 Phase 2 Works", d.Slider("Size", 4));

            // In "#2 Phase 2 Works" the leading 2 is the card order and is removed, while the 2
            // inside the title stays.
            Assert.Equal("Phase 2 Works", Scan(d.Doc, out _).Single().group);
        }

        [Fact]
        public void AnAttrListAboveTheAttrPanelKeepsItsOptions()
        {
            using var d = new Definition(show: false);
            // The [ATTR LIST] panel comes before the [ATTR:TOP] panel. Its "Material: Steel, Wood"
            // text must still become options under key Material, and [hint] adds that key to
            // hintKeys.
            d.Group("#Main", d.Panel("[ATTR LIST] [hint]", "Material: Steel, Wood"), d.Panel("[ATTR:TOP]"), d.Slider("Size", 4));

            Scan(d.Doc, out _, out var attr);

            Assert.Equal("top", attr.position);
            Assert.Equal(new[] { "Steel", "Wood" }, attr.options["Material"].Select(o => o.label));
            Assert.Contains("Material", attr.hintKeys);
        }

        [Fact]
        public void AVirtualTabKeepsEachKindOfLinkAsACardDoes()
        {
            // The first line is a virtual tab and the second, starting with "|", a card named
            // Main, and both carry the same three links. The two out values are ignored.
            var entries = ObmetraConfigParser.ParseTabsConfig("[Geometry] [>>Site] [>Plan] [->Detail]\n| Main [>>Site] [>Plan] [->Detail]", out _, out _);

            var (tab, card) = (entries[0], entries[1]);
            Assert.Equal((true, null), (tab.IsVirtual, tab.CardName));
            Assert.Equal(card.TabLinkTargets, tab.TabLinkTargets);
            Assert.Equal(card.CardLinkTargets, tab.CardLinkTargets);
            Assert.Equal(card.SubCardLinkTargets, tab.SubCardLinkTargets);
            // This check stops the equalities above from passing on two empty lists: the sub-card
            // link must be captured exactly once.
            Assert.Single(tab.SubCardLinkTargets);
        }
    }
}
