using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using TelleBex.Engine;
using Xunit;

namespace TelleBex.Tests
{
    /// <summary>What a builder makes of its inputs and of the files beside it: design, CSS, folder,
    /// CSV stores, config panels; plus the Settings window and the tag cheat sheet.</summary>
    public class BuilderJobTests
    {
        static ObmetraEtoBuilderComponent Eto(Definition d, bool update = true)
        {
            d.Group("#Main", d.Slider("Size", 1), d.Toggle("Grid"));
            var c = d.Add(new ObmetraEtoBuilderComponent());
            if (update) d.Set(c, "Update", true);
            return c;
        }

        static string MainHtml(Definition d) => File.ReadAllText(Path.Combine(d.AppFolder, "index_main.html"));

        [Fact]
        public void StylerPresetKeepsItsSizesAndAnOverrideReachesTheBuildersCssVariables()
        {
            using var d = new Definition();
            var styler = d.Add(new ObmetraStylerComponent());
            d.Set(styler, "Preset", 2);   // Coral: heading 22, radius 18, relaxed, shadow 1
            d.Wire(styler, "Accent", d.Add(new GH_ColourSwatch { SwatchColour = Color.FromArgb(0x12, 0x34, 0x56) }));
            d.Set(styler, "Radius", 9);
            var c = Eto(d);
            d.Wire(c, "Design", styler.Params.Output[0]);
            d.Solve();

            var design = JObject.Parse(Definition.Status(styler));
            Assert.Equal(("#123456", "#F8F8F8", "#FFFFFF"), ((string)design["accent"], (string)design["page"], (string)design["card"]));
            Assert.Equal((22, 9, "relaxed", 1), ((int)design["headingSize"], (int)design["radius"], (string)design["spacing"], (int)design["shadow"]));
            string html = MainHtml(d);
            Assert.Contains("--accent: #123456;", html);
            Assert.Contains("--bg: #F8F8F8;", html);
            Assert.Contains("--panel: #FFFFFF;", html);
            Assert.Contains("--heading-h1: 22px;", html);
            Assert.Contains("--radius: 9px;", html);
        }

        [Fact]
        public void SettingsWindowSavesThePresetRefreshesTheComponentAndReadsItBack()
        {
            using var d = new Definition();
            var c = Eto(d, update: false);
            d.Solve();
            string saved = ObmetraEtoBuilderComponent.ResolveGlobalSettingsPath();
            try
            {
                ObmetraApi.OpenSettings();
                ObmetraApi.OpenSettings();
                var form = Assert.Single(Application.Instance.Windows.OfType<ObmetraSettingsForm>());
                form.Children.OfType<DropDown>().First().SelectedIndex = 2;   // Coral
                var file = JObject.Parse(File.ReadAllText(saved));
                Assert.Equal(("#E8725E", 22), ((string)file["accent"], (int)file["headingSize"]));
                Assert.Contains("--heading-h1: 22px;", MainHtml(d));

                // A colour picked by hand turns the preset into Custom; dark mode is kept.
                Rhino.UI.Dialogs.QueueColorAnswer(Color.FromArgb(0x12, 0x34, 0x56));
                form.Children.OfType<Button>().First().PerformClick();
                form.Children.OfType<CheckBox>().Single().Checked = true;
                form.Close();

                ObmetraApi.OpenSettings();
                var again = Assert.Single(Application.Instance.Windows.OfType<ObmetraSettingsForm>());
                Assert.Equal(0, again.Children.OfType<DropDown>().First().SelectedIndex);
                Assert.Equal("#123456", again.Children.OfType<Button>().First().Text);
                Assert.Equal(22, again.Children.OfType<NumericStepper>().First().Value);
                Assert.True(again.Children.OfType<CheckBox>().Single().Checked);
                again.Close();
            }
            finally { File.Delete(saved); }
        }

        [Fact]
        public void CustomCssPicksAGalleryPresetWarnsOnAnUnknownOneAndTakesText()
        {
            using var d = new Definition();
            var c = Eto(d);
            var css = (GH_Panel)d.Set(c, "CSS", "2");
            d.Solve();
            string style = Path.Combine(d.AppFolder, "style.css");
            Assert.Equal(File.ReadAllText(Path.Combine(d.AppFolder, "Obmetra_Assets", "css_gallery", "style02_brutalist.css")), File.ReadAllText(style));

            css.UserText = "9";
            css.ExpireSolution(true);
            Assert.Contains("Style 9 not found.", Definition.Status(c));
            using (var embedded = new StreamReader(typeof(ObmetraEtoBuilderComponent).Assembly.GetManifestResourceStream("TelleBex.Resources.style.css")))
                Assert.Equal(embedded.ReadToEnd(), File.ReadAllText(style));

            css.UserText = "body { color: red; }";
            css.ExpireSolution(true);
            Assert.Equal("body { color: red; }", File.ReadAllText(style));
        }

        [Fact]
        public void FolderInputWindowsPathFallsBackBesideTheGhAndAnUnwritableFolderIsAnError()
        {
            using var d = new Definition();
            Directory.CreateDirectory(Path.Combine(d.Folder, "MyUI"));
            var c = Eto(d);
            var folder = (GH_Panel)d.Set(c, "Folder", @"C:\Users\x\MyUI");
            d.Solve();
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("is a Windows path"));
            Assert.True(File.Exists(Path.Combine(d.Folder, "MyUI", "index_main.html")));

            File.WriteAllText(Path.Combine(d.Folder, "notes.txt"), "");
            folder.UserText = Path.Combine(d.Folder, "notes.txt", "UI");
            folder.ExpireSolution(true);
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("TelleBex couldn't write UI files to"));
            Assert.Null(Definition.Status(c));
        }

        [Fact]
        public void ChangedFolderInputGetsBothPagesFromEitherBuilder()
        {
            foreach (bool web in new[] { false, true })
            {
                using var d = new Definition();
                GH_Component c = web ? d.Web(SocketClient.FreePort()) : Eto(d);
                if (web) d.Group("#Main", d.Slider("Size", 1));
                var folder = (GH_Panel)d.Set(c, "Folder", "Dashboards");
                d.Solve();
                Assert.True(File.Exists(Path.Combine(d.Folder, "Dashboards", "index_main.html")));

                Directory.CreateDirectory(Path.Combine(d.Folder, "Projects"));
                string board = Path.Combine(d.Folder, "Projects", "Board");
                folder.UserText = board;
                folder.ExpireSolution(true);
                Assert.True(File.Exists(Path.Combine(board, "index_main.html")), web ? "Web" : "ETO");
                Assert.True(File.Exists(Path.Combine(board, "index_info.html")), web ? "Web" : "ETO");
            }
        }

        [Fact]
        public void FolderResolverRules()
        {
            string root = "/projects/site", home = "/home/ann";
            string Resolve(string input, bool windows, out string warning) => ObmetraFolderResolver.Resolve(input, root, "TelleBex_Demo", windows, home, out warning);

            Assert.Equal("/projects/site/TelleBex_Demo", Resolve(" ", false, out _));
            Assert.Equal("/projects/site/UI/Main", Resolve(@"UI\Main", false, out _));
            Assert.Equal("/home/ann/UI", Resolve("~/UI", false, out _));
            Assert.Equal("/projects/site/TelleBex_Demo", Resolve(@"\\server\share\UI", false, out var warning));
            Assert.NotNull(warning);
            Assert.Equal("/projects/site/UI", Resolve("UI", true, out warning));
            Assert.Null(warning);
        }

        [Fact]
        public void BuildWritesTheCsvStoresAndTheNextBuildReadsTheirEdits()
        {
            using var d = new Definition();
            d.Group("#Notes", d.Panel("Note", "Line one\nLine two"));
            var c = Eto(d);
            d.Solve();
            c.ExpireSolution(true);
            string extras = Path.Combine(d.AppFolder, "Obmetra_Assets", "Extras");
            Assert.Contains("Size,Size,", File.ReadAllLines(Path.Combine(extras, "tooltips.csv")));
            Assert.Contains("Size,Size", File.ReadAllLines(Path.Combine(extras, "language.csv")));
            Assert.Single(File.ReadAllLines(Path.Combine(extras, "language.csv")), "Line one<br>Line two,Line one<br>Line two");   // one row, kept by the next build
            Assert.Contains("Grid,checkbox,Main > Main", File.ReadAllLines(Path.Combine(extras, "icons.csv")));

            File.WriteAllText(Path.Combine(extras, "tooltips.csv"), "Key,EN_Header,EN_Body\nSize,Slider size,Drag it\n");
            File.WriteAllText(Path.Combine(extras, "language.csv"), "key,EN,FR\nSize,Size,Taille\n");
            c.ExpireSolution(true);
            var build = JObject.Parse(c.GetCachedUiJson());
            Assert.Equal("**Slider size**\nDrag it", (string)build["tooltips"]["Size"]["EN"]);
            Assert.Equal(new[] { "EN", "FR" }, build["languages"].ToObject<string[]>());
            Assert.Equal("Taille", (string)build["languageData"]["Size"]["FR"]);
        }

        [Fact]
        public void ConfigPanelsSetTheDesignOpenThePanelsAndPlaceCardsOnTabs()
        {
            using var d = new Definition();
            d.Panel("[CONFIG][DESIGN]", "-SLIDERS-\n[FILL :: #ff0000]\n-OPTIONS-\n[AUTOOPEN :: M]");
            d.Panel("[CONFIG][TABS]", "[Geometry]\n| Main");
            var c = Eto(d, update: false);
            d.Solve();

            var build = JObject.Parse(c.GetCachedUiJson());
            Assert.Equal((true, "#ff0000"), ((bool)build["design"]["sliderFill"], (string)build["design"]["sliderFillColor"]));
            Assert.Equal("Geometry", (string)build["ui"].Single(e => (string)e["name"] == "Size")["tab"]);
            Assert.Single(Application.Instance.Windows.OfType<ObmetraWebForm>());
        }

        [Fact]
        public void WebPageTakesTheDesignsPageAndCardColoursAndFillsEveryPlaceholder()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 1));
            var c = d.Web(SocketClient.FreePort());
            d.Set(c, "Design", "{\"page\":\"#101010\",\"card\":\"#202020\"}");
            d.Solve();

            string html = MainHtml(d);
            Assert.Contains("--bg: #101010;", html);
            Assert.Contains("--panel: #202020;", html);
            Assert.DoesNotContain("{{", html);
        }

        [Fact]
        public void RunnerFirstLaunchUsesTheDefaultWindowPlaces()
        {
            using var d = new Definition();
            d.Group("#Main", d.Slider("Size", 1));
            d.Group("#i Info", d.Panel("Note", "x"));
            d.Runner(SocketClient.FreePort());
            d.Solve();

            var state = JObject.Parse(File.ReadAllText(Path.Combine(d.AppFolder, "ui_state.json")));
            int[] Place(string zone) => new[] { "x", "y", "w", "h" }.Select(k => (int)state[zone][k]).ToArray();
            Assert.Equal(new[] { 10, 10, 350, 800 }, Place("M"));
            Assert.Equal(new[] { 1920 - 350 - 10, 10, 350, 800 }, Place("I"));
        }

        [Fact]
        public void CheatSheetListsEveryEntryUnderItsGroupWithTheVersionStamp()
        {
            string html = ObmetraTagCheatSheet.BuildHtml();
            string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            foreach (var group in ObmetraTagCheatSheet.Entries.GroupBy(e => e.Group))
            {
                int start = html.IndexOf("<h2>" + Esc(group.Key) + "</h2>");
                Assert.True(start >= 0, group.Key);
                int end = html.IndexOf("<h2>", start + 1);
                string section = end < 0 ? html.Substring(start) : html.Substring(start, end - start);
                foreach (var e in group) Assert.Contains("<code>" + Esc(e.Promoted) + "</code>", section);
            }
            Assert.Contains("TelleBex v3.38. " + ObmetraTagCheatSheet.Entries.Count + " entries.", html);
        }
    }
}
