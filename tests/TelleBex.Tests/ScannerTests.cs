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
        static List<UIElement> Scan(GH_Document doc, out List<Toolbar> toolbars)
        {
            var ctx = new ScanContext
            {
                ObjectMap = new(), LiveObjectMap = new(), LiveObjectZoneMap = new(), LiveTableGuids = new(),
                ValueListZoneMap = new(), ValueListSwitchMap = new(), SubGroupMap = new(), RadioGroupMap = new(),
                WebWindows = new(), WebContents = new(), WebButtonContentKey = new(), SolveWarnings = new(),
                TabLinks = new(), SectionLinks = new(), ElementLinks = new(), SubCardLinks = new()
            };
            return new TelleBexScanner(ctx).ScanDocumentForUI(doc, out toolbars, out _, out _, out _, out _, out _);
        }

        [Fact]
        public void ReadableTagsDriveToolbarsAndRadioGroups()
        {
            using var d = new Definition(show: false);
            d.Group("#t 30 [right] [B1] [MOMENTARY] Tools", d.Add(new GH_ButtonObject(), "Run"));
            var a = d.Toggle("A");
            var b = d.Toggle("B");
            d.Group("#Main", a, b);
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

            var elements = Scan(d.Doc, out _);

            Assert.Equal("cycle", elements.Single(e => e.name == "Step").type);
            var g = elements.Single(e => e.name == "Heat");
            Assert.Equal(("gradient", "#FF0000 0.0%,#0000FF 100.0%"), (g.type, g.val));
        }
    }
}
