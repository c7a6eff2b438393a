/*
 * Checks the Eto builder's pages in both directions. Tests post a page message to a WebView
 * through TestHost.Post, naming the component that should receive it, then Pump the UI queue until
 * the document shows the change. Messages pushed into a page are read back by TestHost.Pushed from
 * the view's ExecutedScripts; passing a start count keeps only pushes made after that point. The
 * docked panels are reached through static Instance properties shared by every definition. Tests
 * that dock therefore close both panels first, and again in finally, so no panel stays open for
 * the next test.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>The Eto builder's windows and docked panels: page messages drive the document, panel state
    /// persists, live values flow back, and the docked Main panel follows its owning component.</summary>
    public class EtoPanelTests
    {
        /// <summary>
        /// Single fails if the builder opened no floating main window or more than one.
        /// </summary>
        static WebView FloatingMainView() => (WebView)Application.Instance.Windows.OfType<ObmetraWebForm>().Single().Content;

        /// <summary>
        /// A docked panel wraps its WebView in a Panel, so the view is two Content steps down.
        /// </summary>
        static WebView DockedView(ObmetraDockablePanelBase panel) => (WebView)((Panel)panel.Content).Content;

        /// <summary>
        /// Serializes the value as JSON, then escapes it for the message query. Val(7) gives 7,
        /// while Val("new &amp; more") gives %22new%20%26%20more%22, so the &amp; cannot split the
        /// message into another field.
        /// </summary>
        static string Val(object json) => Uri.EscapeDataString(Newtonsoft.Json.JsonConvert.SerializeObject(json));

        /// <summary>
        /// Update is always set; the launch and dock inputs are set only when a flag asks for them.
        /// </summary>
        static ObmetraEtoBuilderComponent Builder(Definition d, bool launchMain, bool docked, bool launchInfo = false)
        {
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Set(c, "Update", true);
            if (launchMain) d.Set(c, "Launch Main", true);
            if (launchInfo) d.Set(c, "Launch Info", true);
            if (docked) d.Set(c, "Float/Dock", true);
            return c;
        }

        /// <summary>A card with a slider, a [LIVE] panel wired to it and a value list.</summary>
        static (GH_NumberSlider, GH_Panel, GH_ValueList) LiveCard(Definition d)
        {
            var size = d.Slider("Size", 4);
            var area = d.Panel("[LIVE] Area");
            // The slider is the panel's source, so its text follows the slider: "4" after the
            // first solve, "7" once the slider moves.
            area.AddSource(size);
            var mode = d.List("Mode", "Fast", "Fine");
            d.Group("#Main", size, area, mode);
            return (size, area, mode);
        }

        static void CloseDockedPanels()
        {
            Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_M.PanelId);
            Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_I.PanelId);
        }

        [Fact]
        public void FloatingWindowMessagesDriveSliderToggleListAndTextInput()
        {
            using var d = new Definition();
            var size = d.Slider("Size", 4);
            var grid = d.Toggle("Show Grid");
            var mode = d.List("Mode", "Fast", "Fine");
            var notes = d.Panel("[\"] Notes", "old");
            d.Group("#Main", size, grid, mode, notes);
            var c = Builder(d, launchMain: true, docked: false);
            d.Solve();

            var view = FloatingMainView();
            // Each control message has the form id=<InstanceGuid>&val=<Val(...)>, whether it
            // targets the slider, toggle, list or text panel.
            TestHost.Post(view, "id=" + size.InstanceGuid + "&val=" + Val(7), c);
            TestHost.Post(view, "id=" + grid.InstanceGuid + "&val=" + Val(true), c);
            TestHost.Post(view, "id=" + mode.InstanceGuid + "&val=" + Val("Fine"), c);
            TestHost.Post(view, "id=" + notes.InstanceGuid + "&val=" + Val("new & more"), c);

            // All four changes are checked in one Pump; if any of them never lands, the failure
            // message shows every current value.
            Assert.True(TestHost.Pump(() => size.Slider.Value == 7m && grid.Value && mode.FirstSelectedItem.Name == "Fine" && notes.UserText == "new & more"),
                $"slider {size.Slider.Value}, toggle {grid.Value}, list {mode.FirstSelectedItem.Name}, text '{notes.UserText}'");
            Assert.Equal(new Uri(Path.Combine(d.AppFolder, "index_main.html")), view.Url);   // the bridge navigation was cancelled
        }

        /// <summary>The docked panel is owned by A (the last to open it); a range_update from the page B painted
        /// (its ownerId) moves B's sliders, though A's copy of the definition has the same control ids.</summary>
        [Fact]
        public void DockedPanelMessagesReachTheComponentNamedByOwnerId()
        {
            CloseDockedPanels();
            using var dA = new Definition();
            var loA = dA.Slider("Lo", 1); var hiA = dA.Slider("Hi", 9);
            dA.Group("#Main", loA, hiA);
            using var dB = new Definition();   // a second open copy of the same definition: the same control ids
            var loB = dB.Slider("Lo", 1); var hiB = dB.Slider("Hi", 9);
            // NewInstanceGuid gives B's sliders A's ids, so a control id alone cannot tell the two
            // definitions apart.
            loB.NewInstanceGuid(loA.InstanceGuid); hiB.NewInstanceGuid(hiA.InstanceGuid);
            dB.Group("#Main", loB, hiB);
            var b = Builder(dB, launchMain: false, docked: true);
            dB.Solve();
            // B docks first and A second, so A owns the panel before the message is posted.
            var a = Builder(dA, launchMain: true, docked: true);
            dA.Solve();
            try
            {
                var panel = ObmetraDockablePanel_M.Instance;
                Assert.Same(a, panel.Owner);
                // The third argument names B as the sender, even though A owns the panel.
                TestHost.Post(DockedView(panel), "type=range_update&minId=" + loB.InstanceGuid + "&minVal=2.5&maxId=" + hiB.InstanceGuid + "&maxVal=8", b);
                Assert.True(TestHost.Pump(() => loB.Slider.Value == 2.5m && hiB.Slider.Value == 8m), $"B range {loB.Slider.Value}..{hiB.Slider.Value}");
                // A's sliders keep 1 and 9, so the message was routed by its sender and not by the
                // matching control ids.
                Assert.Equal((1m, 9m), (loA.Slider.Value, hiA.Slider.Value));
                // Handling B's message also hands ownership of the panel to B.
                Assert.Same(b, panel.Owner);
            }
            finally { CloseDockedPanels(); }
        }

        [Fact]
        public void SavedUiStateAndLanguageComeBackInTheNextBuild()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = Builder(d, launchMain: true, docked: false);
            d.Solve();

            var view = FloatingMainView();
            // The tab name and the sections JSON are escaped because they hold spaces, braces and
            // quotes.
            TestHost.Post(view, "type=save_ui_state&activeTab=" + Uri.EscapeDataString("Tab 2") + "&sections=" + Uri.EscapeDataString("{\"Card A\":false}")
                + "&zoom=1.25&theme=dark", c);
            TestHost.Post(view, "type=language_change&language=TH", c);

            // The file is read straight after the posts with no Pump, so the state is expected on
            // disk as soon as Post returns.
            var state = JObject.Parse(File.ReadAllText(Path.Combine(d.AppFolder, "ui_state.json")));
            Assert.Equal(("Tab 2", false, 1.25, "dark"), ((string)state["M"]["activeTab"], (bool)state["M"]["sections"]["Card A"], (double)state["M"]["zoom"], (string)state["M"]["theme"]));
            // The theme saved with the M state also appears under I, and the language change is
            // written under both keys.
            Assert.Equal(("dark", "TH", "TH"), ((string)state["I"]["theme"], (string)state["M"]["language"], (string)state["I"]["language"]));

            // The definition reopened: a new builder reads the folder and its build_ui carries the state.
            var inputs = c.Params.Input.Where(p => p.SourceCount > 0).ToDictionary(p => p.NickName, p => p.Sources[0]);
            d.Doc.RemoveObject(c, false);
            var again = d.Add(new ObmetraEtoBuilderComponent());
            foreach (var kv in inputs) d.Wire(again, kv.Key, kv.Value);
            d.Solve();

            var view2 = FloatingMainView();
            Assert.True(TestHost.Pump(() => TestHost.Pushed(view2).Any(m => (string)m["cmd"] == "build_ui")));
            // First takes the earliest build_ui; its window.posM object must carry all five saved
            // values.
            var posM = TestHost.Pushed(view2).First(m => (string)m["cmd"] == "build_ui")["window"]["posM"];
            Assert.Equal(("Tab 2", false, 1.25, "dark", "TH"), ((string)posM["activeTab"], (bool)posM["sections"]["Card A"], (double)posM["zoom"], (string)posM["theme"], (string)posM["language"]));
        }

        [Fact]
        public void ActivateLinkReachesTheInfoPanelOnlyWhileItIsOpen()
        {
            CloseDockedPanels();
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = Builder(d, launchMain: true, docked: true, launchInfo: true);
            d.Solve();
            try
            {
                var main = DockedView(ObmetraDockablePanel_M.Instance);
                var info = DockedView(ObmetraDockablePanel_I.Instance);
                // Script counts taken here mark where later pushes begin, so pushes from the
                // initial build are ignored.
                int mainFrom = main.ExecutedScripts.Count, infoFrom = info.ExecutedScripts.Count;

                TestHost.Post(main, "type=activate_link&linkTarget=" + Uri.EscapeDataString("Results Card") + "&linkDeactivate=false", c);
                Assert.True(TestHost.Pump(() => TestHost.Pushed(info, infoFrom).Any(m => (string)m["cmd"] == "activate_link")));
                var link = TestHost.Pushed(info, infoFrom).Single(m => (string)m["cmd"] == "activate_link");
                Assert.Equal(("Results Card", false), ((string)link["target"], (bool)link["deactivate"]));
                // The link goes only to the other panel; the main page that sent it gets no
                // activate_link back.
                Assert.DoesNotContain(TestHost.Pushed(main, mainFrom), m => (string)m["cmd"] == "activate_link");

                Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_I.PanelId);
                // Recounted after the close, so only pushes made after it are checked.
                infoFrom = info.ExecutedScripts.Count;
                TestHost.Post(main, "type=activate_link&linkTarget=Other&linkDeactivate=true", c);
                // Pump gets 500 as its limit and must return false: no activate_link may reach the
                // closed panel within that wait.
                Assert.False(TestHost.Pump(() => TestHost.Pushed(info, infoFrom).Any(m => (string)m["cmd"] == "activate_link"), 500));
            }
            finally { CloseDockedPanels(); }
        }

        [Fact]
        public void ChangedLiveValuesArePushedToTheEtoPanelOnce()
        {
            using var d = new Definition();
            var (size, area, mode) = LiveCard(d);
            var c = Builder(d, launchMain: true, docked: false);
            d.Solve();
            var view = FloatingMainView();
            // The first build sends the [LIVE] panel's value as "4", the slider's starting value.
            Assert.True(TestHost.Pump(() => TestHost.Pushed(view).Any(m => (string)m["cmd"] == "value_update" && m["updates"].Any(u => (string)u["id"] == area.InstanceGuid.ToString() && (string)u["val"] == "4"))));

            int from = view.ExecutedScripts.Count;
            size.SetSliderValue(7); size.ExpireSolution(true);
            Assert.True(TestHost.Pump(() => TestHost.Pushed(view, from).Any(m => (string)m["cmd"] == "value_update")));
            var updates = TestHost.Pushed(view, from).Single(m => (string)m["cmd"] == "value_update")["updates"];
            // Moving the slider sends a single entry, the [LIVE] panel's new text, and no entry
            // for the slider itself.
            var live = Assert.Single(updates);
            Assert.Equal((area.InstanceGuid.ToString(), "7"), ((string)live["id"], (string)live["val"]));

            from = view.ExecutedScripts.Count;
            mode.SelectItem(1); mode.ExpireSolution(true);
            Assert.True(TestHost.Pump(() => TestHost.Pushed(view, from).Any(m => (string)m["cmd"] == "value_update")));
            updates = TestHost.Pushed(view, from).Single(m => (string)m["cmd"] == "value_update")["updates"];
            var list = Assert.Single(updates);   // the unchanged [LIVE] value is not sent again
            // List updates carry the selected item names in selectedItems rather than in val.
            Assert.Equal((mode.InstanceGuid.ToString(), "Fine"), ((string)list["id"], (string)list["selectedItems"].Single()));
        }

        [Fact]
        public void ChangedLiveValuesAreBroadcastToWebClientsOnce()
        {
            using var d = new Definition();
            var (size, area, mode) = LiveCard(d);
            int port = SocketClient.FreePort();
            // d.Web starts the web builder on the chosen port, so the same card reaches a socket
            // client instead of an Eto page.
            d.Web(port);
            d.Solve();
            using var client = new SocketClient(port);
            Assert.NotNull(client.Next("build_ui"));
            d.Solve();   // a solution with a client connected: the current values go out once
            Assert.NotNull(client.Next("value_update"));

            size.SetSliderValue(7); size.ExpireSolution(true);
            // Web clients get the entries under "data", where the Eto page gets them under
            // "updates".
            var live = Assert.Single(client.Next("value_update")["data"]);
            Assert.Equal((area.InstanceGuid.ToString(), "7"), ((string)live["id"], (string)live["val"]));

            mode.SelectItem(1); mode.ExpireSolution(true);
            var list = Assert.Single(client.Next("value_update")["data"]);   // the unchanged [LIVE] value is not sent again
            // The list entry names its selection under "selected", not the "selectedItems" used in
            // the Eto push.
            Assert.Equal((mode.InstanceGuid.ToString(), "Fine"), ((string)list["id"], (string)list["selected"].Single()));
        }

        [Fact]
        public void DockedBuilderOpensTheMainPanelAndHandsItOnWhenRemoved()
        {
            CloseDockedPanels();
            using var dB = new Definition();
            dB.Group("#Main", dB.Slider("Size", 4));
            var b = Builder(dB, launchMain: false, docked: true);
            dB.Solve();
            using var dA = new Definition();
            dA.Group("#Main", dA.Slider("Size", 4));
            var a = Builder(dA, launchMain: true, docked: true);
            dA.Solve();
            try
            {
                var panel = ObmetraDockablePanel_M.Instance;
                string page = Path.Combine(dA.AppFolder, "index_main.html");
                Assert.Contains(ObmetraDockablePanel_M.PanelId, Rhino.UI.Panels.GetOpenPanelIds());
                // A, which docked last, owns the panel and points it at its own index_main.html,
                // both as a path and as the WebView's Uri.
                Assert.Equal((a, page, new Uri(page)), (panel.Owner, panel.CurrentUrl, DockedView(panel).Url));

                dA.Doc.RemoveObject(a, false);
                // Removing the owner passes the panel to B, the other builder that opened it
                // docked.
                Assert.Same(b, panel.Owner);

                dB.Dispose();
                // With neither builder left, the panel has no owner and no page.
                Assert.Null(panel.Owner);
                Assert.Null(panel.CurrentUrl);
                Assert.Equal(dA.AppFolder, DockedView(panel).Url.LocalPath.TrimEnd('/'));   // the idle watermark, against the folder
            }
            finally { CloseDockedPanels(); }
        }
    }
}
