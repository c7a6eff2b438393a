/*
 * Runs the HTML pages that the builder components write in headless Chromium through Playwright,
 * and checks both directions of the link between a page and the Grasshopper document.
 * ChromiumFixture starts one browser for the test class and closes it afterwards, while each test
 * opens its own page and closes it in finally. Each test builds a document with Definition and
 * solves it so the app folder is written, then loads index_main.html, or a copy of it, from disk.
 * Waits on browser tasks go through Pumped so the Eto UI queue keeps being served.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Playwright;
using TelleBex.Engine;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>Headless Chromium for the page tests (Debian's chromium, no browser download).</summary>
    public sealed class ChromiumFixture : IAsyncLifetime
    {
        IPlaywright _playwright;
        /// <summary>
        /// Set by InitializeAsync, which xUnit runs before the test class receives the fixture.
        /// </summary>
        internal IBrowser Browser;

        public async Task InitializeAsync()
        {
            _playwright = await Playwright.CreateAsync();
            // Launches the executable at the given path instead of a Playwright-managed browser.
            // The flags turn off the sandbox, GPU use, background networking, component updates,
            // sync and first-run setup.
            Browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = true,
                Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run" }
            });
        }

        public async Task DisposeAsync()
        {
            // The browser is closed while the Playwright instance that launched it is still alive,
            // and only then is that instance disposed.
            await Browser.CloseAsync();
            _playwright.Dispose();
        }
    }

    /// <summary>The pages the builders write, run in a real browser: rendered from build_ui, and a change in the page moves the Grasshopper control.</summary>
    public class PageTests : IClassFixture<ChromiumFixture>
    {
        readonly IBrowser _browser;
        public PageTests(ChromiumFixture f) { _browser = f.Browser; }

        /// <summary>Awaits a browser task while serving the UI queue (the builders' messages pass through it).</summary>
        static async Task<T> Pumped<T>(Task<T> t)
        {
            // Serves the UI queue for up to 15 seconds. If the task is still pending after that,
            // the await below waits on it without pumping.
            TestHost.Pump(() => t.IsCompleted, 15000);
            return await t;
        }

        [Fact]
        public async Task WebPageShowsTheCardAndItsSliderDrivesTheDocument()
        {
            using var d = new Definition();
            var slider = d.Slider("Size", 4);
            var toggle = d.Toggle("Show Grid");
            var notes = d.Panel("[\"] Notes");
            d.Group("#Main", slider, toggle, notes);
            // Asks the system for an unused loopback port for the Web builder's server.
            int port = SocketClient.FreePort();
            d.Web(port);
            d.Solve();

            var page = await _browser.NewPageAsync();
            try
            {
                await page.GotoAsync(new Uri(Path.Combine(d.AppFolder, "index_main.html")).AbsoluteUri);
                // The group "#Main" shows up as data-group "Main", so the leading hash is not part
                // of the card's name.
                var card = await Pumped(page.WaitForSelectorAsync("details.card[data-group='Main']"));
                // Cards are details elements, and clicking the summary opens the card so the
                // visibility checks below can see its inputs.
                await (await card.QuerySelectorAsync("summary")).ClickAsync();
                string el(Guid id) => ".el[data-id='" + id + "']";
                Assert.True(await page.IsVisibleAsync(el(slider.InstanceGuid) + " input[type=range]"));
                Assert.True(await page.IsVisibleAsync(el(toggle.InstanceGuid) + " input[type=checkbox]"));
                Assert.True(await page.IsVisibleAsync(el(notes.InstanceGuid) + " textarea"));

                // Setting the range input to 7 must reach the Grasshopper slider. Pump serves the
                // queue until the value is 7 or the default five seconds pass.
                await page.FillAsync(el(slider.InstanceGuid) + " input[type=range]", "7");
                Assert.True(TestHost.Pump(() => slider.Slider.Value == 7m));
            }
            finally { await page.CloseAsync(); }
        }

        [Fact]
        public async Task EtoPageSendsAChangeThatTheWebFormApplies()
        {
            using var d = new Definition();
            var slider = d.Slider("Size", 4);
            d.Group("#Main", slider);
            var c = d.Add(new ObmetraEtoBuilderComponent());
            d.Set(c, "Update", true);
            d.Set(c, "Launch Main", true);
            d.Solve();
            // With Update and Launch Main set, the solve must have opened exactly one
            // ObmetraWebForm window; Single fails on none or several.
            var form = Eto.Forms.Application.Instance.Windows.OfType<ObmetraWebForm>().Single();

            var page = await _browser.NewPageAsync();
            try
            {
                await page.GotoAsync(new Uri(Path.Combine(d.AppFolder, "index_main.html")).AbsoluteUri);
                // Passes the builder's cached UI JSON as Base64 of its UTF-8 bytes, the same form
                // TestHost.Pushed decodes from updateFromGH calls.
                await page.EvaluateAsync("b => window.updateFromGH(b)", Convert.ToBase64String(Encoding.UTF8.GetBytes(c.GetCachedUiJson())));
                await page.ClickAsync("details.card[data-group='Main'] > summary");   // also navigates: save_ui_state
                var change = page.WaitForRequestAsync(r => r.Url.StartsWith("obmetra://") && Message(r.Url).Id != null);
                await page.FillAsync(".el[data-id='" + slider.InstanceGuid + "'] input[type=range]", "7");
                string url = (await change).Url;

                var msg = Message(url);
                // The message must name the slider, carry the value as the string "7", and carry
                // this builder's owner token.
                Assert.Equal((slider.InstanceGuid.ToString(), "7", c.OwnerToken), (msg.Id, msg.Val, msg.OwnerId));
                ((Eto.Forms.WebView)form.Content).Url = new Uri(url);   // the navigation the form's web view sees
                Assert.True(TestHost.Pump(() => slider.Slider.Value == 7m));
            }
            finally { await page.CloseAsync(); }
        }

        [Fact]
        public async Task RunnerPageOpenedAtItsInfoAddressShowsTheInfoZone()
        {
            using var d = new Definition();
            d.Group("#Massing", d.Slider("Height", 4));
            d.Group("#i Metrics", d.Panel("[LIVE] Area", "42"));
            int port = SocketClient.FreePort();
            var web = d.Web(port);
            d.Solve();
            // The Web builder is removed after it has written the app folder, and a Runner on the
            // same port takes its place.
            d.Doc.RemoveObject(web, false);
            d.Runner(port);
            // Runner writes a placeholder Demo.html, so it is overwritten here with a copy of the
            // generated page before the second solve.
            File.Copy(Path.Combine(d.AppFolder, "index_main.html"), Path.Combine(d.AppFolder, "Demo.html"), true);
            d.Solve();

            var page = await _browser.NewPageAsync();
            try
            {
                // The "#I" fragment opens the info address. The "#i Metrics" card and the
                // attribute card must show, and the Massing card must be absent.
                await page.GotoAsync(new Uri(Path.Combine(d.AppFolder, "Demo.html")).AbsoluteUri + "#I");
                await Pumped(page.WaitForSelectorAsync("details.card[data-group='Metrics']"));
                Assert.NotNull(await page.QuerySelectorAsync("details.card[data-group='__attr__']"));
                Assert.Null(await page.QuerySelectorAsync("details.card[data-group='Massing']"));
            }
            finally { await page.CloseAsync(); }
        }

        static ObmetraBridgeMessage Message(string url) => ObmetraBridgeMessage.Parse(new Uri(url).Query);
    }
}
