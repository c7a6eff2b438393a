/*
 * Starts each builder as a user would. A Definition places controls in a "#Main" group, adds the
 * component, feeds its inputs by nickname through Set and solves. The tests then read the written
 * pages, the open Eto windows, or a SocketClient connected to the server's port. The using
 * declaration disposes each Definition at the end of its test.
 */
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>Each builder started as a user starts it: placed in a document, wired, solved.</summary>
    public class BuilderStartTests
    {
        [Fact]
        public void EtoBuilderWritesThePagesAndOpensTheMainWindow()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4), d.Toggle("Show Grid"), d.Panel("[\"] Notes"));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Set(c, "Title", "Demo");
            d.Set(c, "Update", true);
            d.Set(c, "Launch Main", true);
            d.Solve();

            // One item per grouped control: the slider, toggle and panel make 3.
            Assert.Equal("Built: 3 items.", Definition.Status(c));
            string main = Path.Combine(d.AppFolder, "index_main.html");
            Assert.Contains("<title>Demo</title>", File.ReadAllText(main));
            Assert.Contains("<title>Demo</title>", File.ReadAllText(Path.Combine(d.AppFolder, "index_info.html")));
            Assert.True(File.Exists(Path.Combine(d.AppFolder, "style.css")));
            // Single fails on zero or several forms, so Launch Main must open exactly one main
            // window.
            var form = Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().Single();
            Assert.Equal(main, form.CurrentUrl);
            // CurrentUrl holds the plain file path, while the WebView gets the file Uri built from
            // the same path.
            Assert.Equal(new System.Uri(main), ((Eto.Forms.WebView)form.Content).Url);
        }

        [Fact]
        public void WebBuilderServesTheUiAndAppliesUpdates()
        {
            using var d = new Definition();
            var slider = d.Slider("Size", 4);
            d.Group("#Main", slider);
            int port = SocketClient.FreePort();
            d.Web(port);
            d.Solve();

            using var client = new SocketClient(port);
            var build = client.Next("build_ui");
            Assert.Contains(build["elements"], e => (string)e["name"] == "Size" && (string)e["type"] == "slider");
            client.Send(new { type = "update", id = slider.InstanceGuid.ToString(), value = 7 });
            // The change arrives over the socket, so the test pumps the UI queue until the slider
            // reads 7 rather than checking at once.
            Assert.True(TestHost.Pump(() => slider.Slider.Value == 7m));

            // Only this machine's pages reach the server: no other address, no page of a web site
            Assert.True(SocketClient.ListensOnLoopbackOnly(port));
            Assert.ThrowsAny<System.Exception>(() => new SocketClient(port, "https://example.com"));
        }

        [Fact]
        public void WebBuilderWithoutUpdateBuildsForTheFirstBrowserOnTheUiThread()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraWebComponent());
            int port = SocketClient.FreePort();
            d.Set(c, "Port", port);
            d.Solve();
            var solvedOn = new System.Collections.Generic.List<int>();
            // The handler is attached after the first Solve, so only solutions caused by the
            // connecting browser are recorded.
            d.Doc.SolutionEnd += (s, e) => solvedOn.Add(System.Environment.CurrentManagedThreadId);

            using var client = new SocketClient(port);
            Assert.NotNull(client.Next("build_ui"));
            // Distinct over the recorded thread ids must equal just this thread. A solution on any
            // other thread fails the assert, and so does no solution at all.
            Assert.Equal(new[] { System.Environment.CurrentManagedThreadId }, solvedOn.Distinct());
        }

        [Fact]
        public void RunnerServesItsPageOnlyWhenThePageExists()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 4));
            var c = d.Add(new ObmetraWebRunnerComponent());
            int port = SocketClient.FreePort();
            d.Set(c, "Port", port);
            d.Set(c, "Title", "Demo");
            d.Solve();
            // Before the page exists, the error names the missing file (the Title plus .html) and
            // the folder searched.
            Assert.Contains("Demo.html not found in " + d.AppFolder, c.RuntimeMessages(GH_RuntimeMessageLevel.Error));

            Directory.CreateDirectory(d.AppFolder);
            File.WriteAllText(Path.Combine(d.AppFolder, "Demo.html"), "<html></html>");
            // Re-solves the runner now that the page exists; the client below connects to the
            // server this solution starts.
            c.ExpireSolution(true);
            using var client = new SocketClient(port);
            var build = client.Next("build_ui");
            // The runner's build_ui lists its controls under "c", not "elements".
            Assert.Contains(build["c"], e => (string)e["name"] == "Size");
            Assert.True(SocketClient.ListensOnLoopbackOnly(port));
            Assert.ThrowsAny<System.Exception>(() => new SocketClient(port, "https://example.com"));
        }
    }
}
