/*
 * Exercises the plug-in's host jobs: the attribute editor fed by the Rhino selection, popups and a
 * docked panel opened by [WEB :: name] buttons, the canvas Open and Refresh actions, the web
 * builder's port choice and the runner's Auto resend. Attribute tests run inside InRhino, which
 * makes a headless document active and restores the previous one afterwards. WaitForPush pumps the
 * UI queue until a matching JSON push reaches a WebView. NextWhere reads socket messages of one
 * type until one matches. Both return null when time runs out, so tests assert NotNull on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>What the plug-in does with its host: the attribute editor on Rhino's selection, web popups,
    /// the canvas toolbar's Open / Refresh, the Web builder's port and the Web Runner's auto update.</summary>
    public class HostJobTests
    {
        // ---- 5. Attribute editor ----

        [Fact]
        public void AttributeEditorShowsTheSelectionAndEditsItThroughThePage()
        {
            InRhino(rhino =>
            {
                // Layers.Add returns the new index, and the indexer turns it into the Layer whose
                // Id makes Cut Parts its child. That gives the path Parts::Cut Parts used below.
                var parent = rhino.Layers[rhino.Layers.Add(new Layer { Name = "Parts" })];
                int cut = rhino.Layers.Add(new Layer { Name = "Cut Parts", ParentLayerId = parent.Id });
                var a = Point(rhino, ("Material", "Steel"));
                var b = Point(rhino, ("Material", "Steel"));
                Point(rhino, ("Material", "Wood"));   // not selected

                using var d = new Definition();
                var c = WithInfoWindow(d, out _);
                var info = InfoView(c);

                a.Select(true); b.Select(true);
                // Waits up to 5000 for an update that counts both selected objects; pushes with
                // another count are passed over.
                var update = WaitForPush(info, m => (string)m["cmd"] == "attr_update" && (int)m["selectionCount"] == 2, 5000);
                Assert.NotNull(update);
                // The ids come joined by a comma, with a's id first.
                Assert.Equal(a.Id + "," + b.Id, (string)update["objectIds"]);
                // Both points sit on the document's default layer, which the update reports by
                // name.
                Assert.Equal("Default", (string)update["layerName"]);
                // The single attribute is Material with Steel, shared by both selected points.
                var material = Assert.Single(update["attrs"]);
                Assert.Equal("Material", (string)material["key"]);
                Assert.Equal("Steel", (string)material["val"]);

                // The page: sendAttrChange(ids, key, value) -> obmetra://message?type=attr_change&objId=<ids>&key=..&attrVal=..
                string ids = (string)update["objectIds"];
                // The whole comma-joined id list goes into objId, so one message edits both
                // objects.
                TestHost.Post(info, "type=attr_change&objId=" + ids + "&key=" + Uri.EscapeDataString("Finish") + "&attrVal=" + Uri.EscapeDataString("Matte black"), c);
                // The __layer__ key moves the objects instead of writing a user string; its value
                // is a full layer path joined by ::.
                TestHost.Post(info, "type=attr_change&objId=" + ids + "&key=__layer__&attrVal=" + Uri.EscapeDataString("Parts::Cut Parts"), c);
                foreach (var o in new[] { a, b })
                {
                    Assert.Equal("Matte black", o.Attributes.GetUserStrings()["Finish"]);
                    // A new key is added alongside the existing strings, so Material stays Steel.
                    Assert.Equal("Steel", o.Attributes.GetUserStrings()["Material"]);
                    Assert.Equal(cut, o.Attributes.LayerIndex);
                }
            });
        }

        [Fact]
        public void AttributeEditorShowsOnlySharedKeysMarksMixedValuesAndClearsOnDeselect()
        {
            InRhino(rhino =>
            {
                int parts = rhino.Layers.Add(new Layer { Name = "Parts" });
                // Note exists only on a, Count differs, and Material and Visible match, covering a
                // dropped key, a mixed value and shared values.
                var a = Point(rhino, ("Material", "Steel"), ("Count", "3"), ("Visible", "True"), ("Note", "only here"));
                var b = Point(rhino, ("Material", "Steel"), ("Count", "4"), ("Visible", "True"));
                // b moves to Parts through a duplicated attribute set while a stays on layer 0, so
                // the layer is mixed.
                var moved = b.Attributes.Duplicate(); moved.LayerIndex = parts; rhino.Objects.ModifyAttributes(b, moved, true);

                using var d = new Definition();
                var c = WithInfoWindow(d, out _);
                var info = InfoView(c);

                a.Select(true); b.Select(true);
                var update = WaitForPush(info, m => (string)m["cmd"] == "attr_update" && (int)m["selectionCount"] == 2, 5000);
                Assert.NotNull(update);
                Assert.Equal("(mixed)", (string)update["layerName"]);
                var attrs = update["attrs"].ToDictionary(t => (string)t["key"]);
                // Only keys present on every selected object appear; Note, held by a alone, is
                // left out.
                Assert.Equal(new[] { "Count", "Material", "Visible" }, attrs.Keys.OrderBy(k => k));
                Assert.Equal(("text", "Steel", false), ((string)attrs["Material"]["type"], (string)attrs["Material"]["val"], (bool)attrs["Material"]["mixed"]));
                // Count is reported as a number, and because 3 and 4 differ its val is "(mixed)"
                // with mixed set to true.
                Assert.Equal(("number", "(mixed)", true), ((string)attrs["Count"]["type"], (string)attrs["Count"]["val"], (bool)attrs["Count"]["mixed"]));
                // Visible, "True" on both points, is reported as bool.
                Assert.Equal("bool", (string)attrs["Visible"]["type"]);

                // A layer path that doesn't exist leaves the objects where they are
                TestHost.Post(info, "type=attr_change&objId=" + a.Id + "&key=__layer__&attrVal=" + Uri.EscapeDataString("Nowhere"), c);
                // a stays on index 0, where it was added.
                Assert.Equal(0, a.Attributes.LayerIndex);

                rhino.Objects.UnselectAll();
                var cleared = WaitForPush(info, m => (string)m["cmd"] == "attr_update" && (int)m["selectionCount"] == 0, 5000);
                Assert.NotNull(cleared);
                // An empty selection sends a count of 0 and no objectIds.
                Assert.Null((string)cleared["objectIds"]);
            });
        }

        [Fact]
        public void AReopenedInfoWindowIsGivenTheCurrentSelection()
        {
            InRhino(rhino =>
            {
                var a = Point(rhino, ("Material", "Steel"));
                using var d = new Definition();
                var c = WithInfoWindow(d, out var launch);
                a.Select(true);
                // The first window must see the selection before it is closed.
                Assert.NotNull(WaitForPush(InfoView(c), m => (string)m["cmd"] == "attr_update" && (int)m["selectionCount"] == 1, 5000));

                InfoView(c).ParentWindow.Close();
                // Expiring the Launch Info toggle re-solves the builder, which opens a new Info
                // window.
                launch.ExpireSolution(true);
                // InfoView now finds the new window. The selection does not change, yet the window
                // must still receive the current count of 1.
                Assert.NotNull(WaitForPush(InfoView(c), m => (string)m["cmd"] == "attr_update" && (int)m["selectionCount"] == 1, 7000));
            });
        }

        [Fact]
        public void ABrowserConnectingAfterTheSelectionIsGivenIt()
        {
            InRhino(rhino =>
            {
                var a = Point(rhino, ("Material", "Steel"));
                using var d = new Definition();
                d.Group("#Main", d.Slider("Size", 4));
                int port = SocketClient.FreePort();
                d.Web(port);
                d.Solve();
                // The first client is disposed at the end of this block, before the second one
                // connects.
                using (var first = new SocketClient(port))
                {
                    a.Select(true);
                    Assert.NotNull(NextWhere(first, "attr_update", m => (int)m["selectionCount"] == 1, 5000));
                }
                using var later = new SocketClient(port);
                // The later client arrives after the selection changed and must still receive it
                // within 7000.
                Assert.NotNull(NextWhere(later, "attr_update", m => (int)m["selectionCount"] == 1, 7000));
            });
        }

        [Fact]
        public void ARunnerClientConnectingAfterTheSelectionIsGivenIt()
        {
            InRhino(rhino =>
            {
                // The point is selected before the runner exists, so no selection change happens
                // while a client is connected.
                Point(rhino, ("Load", "40kN")).Select(true);
                using var d = new Definition();
                d.Group("#Main", d.Slider("Size", 4));
                int port = SocketClient.FreePort();
                d.Runner(port);
                d.Solve();
                TestHost.Pump(2000);   // the attribute timer ticks with no client connected

                using var client = new SocketClient(port);
                // Passes on any attr_update that lists the Load key within 4000.
                Assert.NotNull(NextWhere(client, "attr_update", m => m["attrs"].Any(a => (string)a["key"] == "Load"), 4000));
            });
        }

        // ---- 6. Web popups ----

        const string WebConfig =
            "-WINDOWS-\n" +
            "[FLOAT] [SIZE 800x600] Viewer\n" +
            "[DOCK] Side\n" +
            "-CONTENT-\n" +
            "docs > Viewer https://example.com/docs [TITLE Docs]\n" +
            "help > Side https://example.com/help\n";

        [Fact]
        public void WebButtonsOpenAndCloseTheirPopupWindowsAndTheDockedWebPanel()
        {
            using var d = new Definition();
            // The [CONFIG][WEB] panel declares the windows: Viewer floats at 800x600 and Side
            // docks. Under -CONTENT-, each line maps a content name through > to a window, an
            // address and an optional [TITLE].
            d.Panel("[CONFIG][WEB]", WebConfig);
            // Buttons name their content with [WEB :: name], and the toggle below does the same.
            var open = d.Add(new GH_ButtonObject(), "[WEB :: docs] Open Docs");
            var show = d.Toggle("[WEB :: docs] Show Docs", true);
            var help = d.Add(new GH_ButtonObject(), "[WEB :: help] Help");
            d.Group("#Main", open, show, help);
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Set(c, "Launch Main", true);
            d.Solve();
            var main = (WebView)Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().Single().Content;
            try
            {
                // Pressing the button opens one floating popup with the window's size and the
                // content's TITLE.
                TestHost.Post(main, "id=" + open.InstanceGuid + "&val=true", c);
                var popup = Assert.Single(Eto.Forms.Application.Instance.Windows.OfType<ObmetraFloatingWebForm>());
                Assert.Equal("Docs", popup.Title);
                Assert.Equal((800, 600), (popup.ClientSize.Width, popup.ClientSize.Height));
                Assert.Equal("https://example.com/docs", popup.CurrentUrl);
                Assert.Equal(new Uri("https://example.com/docs"), ((WebView)((Panel)popup.Content).Content).Url);

                // A false value from the toggle bound to the same content closes its popup.
                TestHost.Post(main, "id=" + show.InstanceGuid + "&val=false", c);
                Assert.Empty(Eto.Forms.Application.Instance.Windows.OfType<ObmetraFloatingWebForm>());

                // help targets the [DOCK] window Side, so it opens in the docked generic web panel
                // rather than in a popup.
                TestHost.Post(main, "id=" + help.InstanceGuid + "&val=true", c);
                Assert.Contains(ObmetraWebGenericPanel.PanelId, Rhino.UI.Panels.GetOpenPanelIds());
                Assert.Equal("https://example.com/help", ObmetraWebGenericPanel.Instance.CurrentUrl);
                Assert.Equal(new Uri("https://example.com/help"), ((WebView)((Panel)ObmetraWebGenericPanel.Instance.Content).Content).Url);
            }
            finally { Rhino.UI.Panels.ClosePanel(ObmetraWebGenericPanel.PanelId); }
        }

        [Fact]
        public void AWebWindowStaysOpenOnReleaseAndIsReusedForOtherContent()
        {
            using var d = new Definition();
            d.Panel("[CONFIG][WEB]", WebConfig + "news > Viewer https://example.com/news\n");
            var docs = d.Add(new GH_ButtonObject(), "[WEB :: docs] Docs");
            var news = d.Add(new GH_ButtonObject(), "[WEB :: news] News");
            d.Group("#Main", docs, news);
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Set(c, "Launch Main", true);
            d.Solve();
            var main = (WebView)Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().Single().Content;

            TestHost.Post(main, "id=" + docs.InstanceGuid + "&val=true", c);
            // val=false releases the button; unlike the toggle's false above, this leaves the
            // popup open.
            TestHost.Post(main, "id=" + docs.InstanceGuid + "&val=false", c);   // release
            var popup = Assert.Single(Eto.Forms.Application.Instance.Windows.OfType<ObmetraFloatingWebForm>());

            // news targets the same Viewer window, so the open popup is reused.
            TestHost.Post(main, "id=" + news.InstanceGuid + "&val=true", c);
            Assert.Same(popup, Assert.Single(Eto.Forms.Application.Instance.Windows.OfType<ObmetraFloatingWebForm>()));
            // With no [TITLE] given, the title falls back to the content name.
            Assert.Equal("news", popup.Title);
            Assert.Equal("https://example.com/news", popup.CurrentUrl);
        }

        [Fact]
        public void WebConfigMistakesAreReportedInTheStatus()
        {
            using var d = new Definition();
            // Contains deliberate mistakes: a second [DOCK] window, content aimed at an undeclared
            // window and a content line with no '>'.
            d.Panel("[CONFIG][WEB]",
                "-WINDOWS-\n[DOCK] Side\n[DOCK] Other\nViewer\n" +
                "-CONTENT-\ndocs > Lost https://example.com/docs\nbroken https://example.com\n");
            // This button names content that the config never declares.
            d.Group("#Main", d.Add(new GH_ButtonObject(), "[WEB :: nothing] Go"));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Solve();

            string status = Definition.Status(c);
            // All four reports land in the builder's status text.
            Assert.Contains("[CONFIG][WEB] Multiple [DOCK] windows declared — 'Other' ignored, first wins.", status);
            Assert.Contains("[CONFIG][WEB] content 'docs' targets unknown window 'Lost'.", status);
            Assert.Contains("[CONFIG][WEB] -CONTENT- line missing '>': broken https://example.com", status);
            Assert.Contains("Button [WEB: nothing] has no matching content in [CONFIG][WEB].", status);
        }

        // ---- 9. Open / Refresh (canvas toolbar actions) ----

        [Fact]
        public void OpenShowsTheDockedPanelsAndClosesThemWhenOpen()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            // Setting Float/Dock to true makes this builder dock, so Open shows docked panels
            // instead of floating windows.
            d.Set(c, "Float/Dock", true);
            d.Solve();
            var panels = new[] { ObmetraDockablePanel_M.PanelId, ObmetraDockablePanel_I.PanelId };
            try
            {
                // The first call opens both panels and loads the builder's main page into the main
                // panel.
                ObmetraApi.TogglePanels();
                Assert.Subset(Rhino.UI.Panels.GetOpenPanelIds().ToHashSet(), panels.ToHashSet());
                Assert.Same(c, ObmetraDockablePanel_M.Instance.Owner);
                Assert.Equal(Path.Combine(d.AppFolder, "index_main.html"), ObmetraDockablePanel_M.Instance.CurrentUrl);

                // A second call, made while the panels are open, closes both.
                ObmetraApi.TogglePanels();
                Assert.Empty(Rhino.UI.Panels.GetOpenPanelIds().Intersect(panels));
            }
            finally { foreach (var id in panels) Rhino.UI.Panels.ClosePanel(id); }
        }

        [Fact]
        public void OpenInFloatingModeOpensTheMainAndInfoWindowsOnce()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Solve();

            // Two calls in a row still leave exactly one main and one info window: in floating
            // mode the second call neither closes them nor opens duplicates.
            ObmetraApi.TogglePanels();
            ObmetraApi.TogglePanels();
            var forms = Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().ToList();
            Assert.Equal(new[] { "index_info.html", "index_main.html" }, forms.Select(f => Path.GetFileName(f.CurrentUrl)).OrderBy(n => n));
        }

        [Fact]
        public void RefreshRebuildsTheComponentOnTheActiveCanvas()
        {
            // This definition's builder must keep its old count after Refresh, while the shown
            // definition's builder rebuilds.
            using var hidden = new Definition(show: false);
            var hiddenGroup = hidden.Group("#Main", hidden.Slider("Size", 4));
            var other = hidden.Add(new ObmetraEtoBuilderComponent());
            hidden.Solve();
            using var d = new Definition();
            var group = d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Solve();
            Assert.Equal("Built: 1 items.", Definition.Status(c));

            // changes the canvas doesn't solve: a second slider in each card
            group.ObjectIDs.Add(d.Slider("Depth", 2).InstanceGuid);
            hiddenGroup.ObjectIDs.Add(hidden.Slider("Depth", 2).InstanceGuid);
            // Refresh rebuilds without a solve: the shown builder's count rises from 1 to 2, and
            // the other stays at 1.
            ObmetraApi.RefreshPanels();
            Assert.Equal("Built: 2 items.", Definition.Status(c));
            Assert.Equal("Built: 1 items.", Definition.Status(other));
        }

        [Fact]
        public void OpenAndRefreshWithoutAComponentSaySoOnTheCommandLine()
        {
            TestHost.Start();
            Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_M.PanelId);   // Open closes docked panels when any is open
            Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_I.PanelId);
            // Console.Out is swapped for a StringWriter and restored in finally, even if either
            // call throws.
            var console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                ObmetraApi.TogglePanels();
                ObmetraApi.RefreshPanels();
            }
            finally { Console.SetOut(console); }
            // Both messages are expected with no component present: Open's says launch and
            // Refresh's says refresh.
            Assert.Contains("TelleBex: no Obmetra component on the active Grasshopper canvas to launch.", captured.ToString());
            Assert.Contains("TelleBex: no Obmetra component on the active Grasshopper canvas to refresh.", captured.ToString());
        }

        // ---- 14. Web builder port ----

        [Fact]
        public void WebBuilderMovesToTheNextFreePortWhenItsPortIsTaken()
        {
            int port = SocketClient.FreePort();
            // A listener on IPAddress.Any at the chosen port makes that port busy for the builder.
            var holder = new TcpListener(IPAddress.Any, port);
            holder.Start();
            try
            {
                using var d = new Definition();
                d.Group("#Main", d.Slider("Size", 4));
                var c = d.Web(port);
                d.Solve();

                var warning = Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), w => w.StartsWith("Port " + port + " was busy"));
                // The warning carries the port actually bound, which the regex captures; for "Port
                // 50000 was busy — server bound to 50001 instead." the group gives 50001.
                var m = Regex.Match(warning, @"^Port \d+ was busy — server bound to (\d+) instead\.");
                Assert.True(m.Success, warning);
                int bound = int.Parse(m.Groups[1].Value);
                Assert.NotEqual(port, bound);
                // The status and the written page both use the bound port, so the page's socket
                // connects to the server that actually listens.
                Assert.StartsWith("Active (" + bound + "): ", Definition.Status(c));
                Assert.Contains("new WebSocket('ws://127.0.0.1:" + bound + "')", File.ReadAllText(Path.Combine(d.AppFolder, "index_main.html")));
                using var client = new SocketClient(bound);
                Assert.NotNull(client.Next("build_ui"));
            }
            finally { holder.Stop(); }
        }

        [Fact]
        public void WebBuilderWithTenBusyPortsReportsAnErrorAndStartsNoServer()
        {
            // The builder tries ten ports, from port to port+9; with all of them held and a start
            // of 50000, the error names 50000–50009.
            var holders = HoldTenPorts(out int port);
            try
            {
                using var d = new Definition();
                d.Group("#Main", d.Slider("Size", 4));
                var c = d.Web(port);
                d.Solve();

                Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Error), e => e.StartsWith("Mac/WebSocketSharp error: no free port in " + port + "–" + (port + 9) + ": "));
                // With no server started, there is no status and no page written.
                Assert.Null(Definition.Status(c));
                Assert.False(File.Exists(Path.Combine(d.AppFolder, "index_main.html")));
            }
            finally { foreach (var h in holders) h.Stop(); }
        }

        [Fact]
        public void WebBuilderOnANewPortRewritesThePageWithoutUpdate()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraWebComponent());
            int first = SocketClient.FreePort();
            var portInput = (GH_NumberSlider)d.Set(c, "Port", first);
            var update = (GH_BooleanToggle)d.Set(c, "Update", true);
            d.Solve();
            // ExpireSolution(false) marks the toggle changed without solving, so Update is already
            // false before the port moves.
            update.Value = false; update.ExpireSolution(false);
            int second = SocketClient.FreePort();
            // Only the port changes, and the page must still be rewritten with the new address
            // even though Update is off.
            portInput.Slider.Value = second; portInput.ExpireSolution(true);

            Assert.StartsWith("Active (" + second + "): ", Definition.Status(c));
            Assert.Contains("ws://127.0.0.1:" + second + "'", File.ReadAllText(Path.Combine(d.AppFolder, "index_main.html")));
            using var client = new SocketClient(second);
            Assert.NotNull(client.Next("build_ui"));
        }

        // ---- 15. Web Runner auto update ----

        [Fact]
        public void RunnerWithAutoResendsTheControlValuesOnItsInterval()
        {
            using var d = new Definition();
            var slider = d.Slider("Size", 4);
            d.Group("#Main", slider);
            int port = SocketClient.FreePort();
            // d.Runner starts the runner on the port, and Set feeds 200 to its Auto input.
            d.Set(d.Runner(port), "Auto", 200);
            d.Solve();
            using var client = new SocketClient(port);
            Assert.NotNull(client.Next("build_ui"));

            slider.Slider.Value = 7m;   // as the canvas does, without a solution
            // Runner updates name each control under "key", not "id", and carry the number itself;
            // the match waits for the slider's new 7.
            var update = NextWhere(client, "value_update", m => m["updates"].Any(u => (string)u["key"] == slider.InstanceGuid.ToString() && (decimal)u["val"] == 7m), 3000);
            Assert.NotNull(update);
        }

        // ---- helpers ----

        /// <summary>Runs the body with a new Rhino document as the active one.</summary>
        static void InRhino(Action<RhinoDoc> body)
        {
            var previous = RhinoDoc.ActiveDoc;
            // The headless document is made active before the body runs, so anything reading
            // ActiveDoc sees it.
            var rhino = RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
            // finally clears the selection and restores the previous document, even when an assert
            // in the body throws.
            try { body(rhino); }
            finally { rhino.Objects.UnselectAll(); RhinoDoc.ActiveDoc = previous; }
        }

        /// <summary>Ten consecutive ports held open (the first one returned).</summary>
        static List<TcpListener> HoldTenPorts(out int first)
        {
            while (true)
            {
                // Only the first port comes from FreePort; the next nine are tried as they are.
                first = SocketClient.FreePort();
                var held = new List<TcpListener>();
                try
                {
                    // A busy port makes Start throw SocketException. A start near 65535 makes the
                    // constructor throw ArgumentOutOfRangeException (65530 fails at 65536). Either
                    // way the catch stops the listeners already held and the loop tries a new
                    // start.
                    for (int p = first; p < first + 10; p++) { var l = new TcpListener(IPAddress.Any, p); l.Start(); held.Add(l); }
                    return held;
                }
                catch (Exception e) when (e is SocketException || e is ArgumentOutOfRangeException) { foreach (var l in held) l.Stop(); }
            }
        }

        static RhinoObject Point(RhinoDoc doc, params (string key, string value)[] strings)
        {
            var attributes = new ObjectAttributes();
            foreach (var (key, value) in strings) attributes.SetUserString(key, value);
            // AddPoint returns the new object's Guid, and FindId turns it into the RhinoObject the
            // tests select and inspect; every point sits at the origin.
            return doc.Objects.FindId(doc.Objects.AddPoint(new Point3d(), attributes));
        }

        /// <summary>An Eto builder, solved with its Info window launched.</summary>
        static ObmetraEtoBuilderComponent WithInfoWindow(Definition d, out IGH_Param launch)
        {
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            // The launch control is handed back so a test can expire it and relaunch the window.
            launch = d.Set(c, "Launch Info", true);
            d.Solve();
            return c;
        }

        static WebView InfoView(ObmetraEtoBuilderComponent c)
            => (WebView)Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().Single(f => f.CurrentUrl != null && f.CurrentUrl.EndsWith("index_info.html")).Content;

        /// <summary>The JSON pushed into the page (updateFromGH with base64), serving the UI queue until one matches.</summary>
        static JObject WaitForPush(WebView view, Func<JObject, bool> match, int timeoutMs)
        {
            JObject found = null;
            // The lambda stores its match in found each time Pump polls. LastOrDefault takes the
            // newest matching push, and found stays null if none comes in time.
            TestHost.Pump(() => (found = TestHost.Pushed(view).LastOrDefault(match)) != null, timeoutMs);
            return found;
        }

        static JObject NextWhere(SocketClient client, string type, Func<JObject, bool> match, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                // Each read waits only for the time left, but at least 1, so a wait of 0 or less
                // is never passed; with 5000 allowed and 4999.6 spent, 0.4 is raised to 1.
                // Messages that fail match are dropped and reading continues.
                var m = client.Next(type, (int)Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds));
                if (m != null && match(m)) return m;
            }
            return null;
        }
    }
}
