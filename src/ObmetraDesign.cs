/*
 * Routes three actions (open or toggle panels, refresh, settings) from buttons added to
 * Grasshopper's WinForms canvas toolbar to the active Obmetra component. It also turns theme
 * settings into JSON. ObmetraCanvasToolbar.Register hooks CanvasCreated once and also tries to
 * inject straight away; TryInject finds the toolbar strip by reflection and appends a tagged
 * separator plus three buttons with drawn icons. The "TelleBex" tag lets later attempts see that
 * the buttons already exist, and _injected then short-circuits further attempts. When injection
 * fails, ObmetraToolbarWidget.Register is called instead. ObmetraDesign maps integer modes to
 * strings and back, and BuildJson packs all values into one JSON object.
 */
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;
using Grasshopper;
using Grasshopper.Kernel.Types;
using TelleBex.Engine;

namespace TelleBex
{
    /// <summary>Entry points the dockable panels call back into.
    /// Each one targets the Obmetra component resolved by ObmetraEtoBuilderComponent.ResolveActiveOwner,
    /// so several Obmetra components can run side by side without their buttons cross-triggering.</summary>
    internal static class ObmetraApi {
        internal static void RefreshPanels() {
            // The owner is resolved fresh on every call, so the refresh goes to whichever
            // component is active right now.
            var owner = ObmetraEtoBuilderComponent.ResolveActiveOwner();
            if (owner != null) { owner.RequestRefresh(); return; }
            Rhino.RhinoApp.WriteLine("TelleBex: no Obmetra component on the active Grasshopper canvas to refresh.");
        }
        internal static void TogglePanels() {
            // Either Obmetra panel open → close them; otherwise (re)open on the active component's canvas.
            bool open = false;
            // If the query throws, open stays false and the branch below reopens instead of
            // closing.
            try { var ids = Rhino.UI.Panels.GetOpenPanelIds(); open = ids.Contains(ObmetraDockablePanel_M.PanelId) || ids.Contains(ObmetraDockablePanel_I.PanelId); } catch { }
            if (open) {
                // Each close has its own try, so a failure on the first panel still lets the
                // second one close.
                try { Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_M.PanelId); } catch { }
                try { Rhino.UI.Panels.ClosePanel(ObmetraDockablePanel_I.PanelId); } catch { }
            } else {
                ObmetraEtoBuilderComponent c = ObmetraEtoBuilderComponent.ResolveActiveOwner();
                // The panels open through the resolved component, or a message goes to the command
                // line when there is none.
                if (c != null) c.ShowPanels();
                else Rhino.RhinoApp.WriteLine("TelleBex: no Obmetra component on the active Grasshopper canvas to launch.");
            }
        }
        internal static void OpenSettings() {
            ObmetraSettingsForm.ShowSettings();
        }
    }

    /// <summary>Puts the three actions — Open / Refresh / Settings — straight on
    /// the native Grasshopper canvas toolbar.
    /// It doesn't depend on our dockable panels or a page refresh.
    /// Injected into the GH document editor's toolbar, once, via Grasshopper.Instances.CanvasCreated;
    /// if that fails, the toolbar widget is registered instead.</summary>
    internal static class ObmetraCanvasToolbar {
        /// <summary>
        /// _hooked stops a second CanvasCreated subscription; _injected is set once the buttons
        /// exist or are found on the strip.
        /// </summary>
        static bool _hooked;
        static bool _injected;

        /// <summary>
        /// The order is: subscribe, mark hooked, then try an immediate inject. If the += throws,
        /// _hooked stays false and a later Register tries again. The immediate widget fallback runs
        /// only when a canvas already exists.
        /// </summary>
        internal static void Register() {
            if (_hooked) return;
            try { Grasshopper.Instances.CanvasCreated += (canvas) => {
                // The canvas argument is not used; TryInject always goes through
                // Instances.DocumentEditor.
                bool ok = false;
                try { ok = TryInject(); } catch (System.Exception ex) { TelleBex.Engine.ObmetraPlatform.LogQuiet("canvas toolbar inject failed: " + ex.Message); }
                if (!ok) { try { ObmetraToolbarWidget.Register(); } catch { } }
            }; _hooked = true; if (!TryInject() && Grasshopper.Instances.ActiveCanvas != null) { try { ObmetraToolbarWidget.Register(); } catch { } } } catch { }
        }

        static bool TryInject() {
            if (_injected) return true;
            try {
                Grasshopper.GUI.GH_DocumentEditor editor = Grasshopper.Instances.DocumentEditor;
                if (editor == null) return false;
                System.Windows.Forms.ToolStrip toolbar = GetCanvasToolbar(editor);
                if (toolbar == null) return false;
                // Finding any item tagged "TelleBex" means the buttons are already there, so
                // repeated calls never add a second set.
                foreach (System.Windows.Forms.ToolStripItem it in toolbar.Items)
                    if (it != null && "TelleBex".Equals(it.Tag as string)) { _injected = true; return true; }
                // Icons follow the strip's ImageScalingSize width, or 16 when that is 0; MakeIcon
                // also raises anything under 16 to 16.
                int size = toolbar.ImageScalingSize.Width > 0 ? toolbar.ImageScalingSize.Width : 16;
                // The separator carries the same tag, so it counts as a marker for the scan above.
                toolbar.Items.Add(new System.Windows.Forms.ToolStripSeparator { Tag = "TelleBex" });
                toolbar.Items.Add(MakeButton("Open",     "TelleBex — open / toggle the panels", "open",     size, () => ObmetraApi.TogglePanels()));
                toolbar.Items.Add(MakeButton("Refresh",  "TelleBex — refresh the panels",       "refresh",  size, () => ObmetraApi.RefreshPanels()));
                toolbar.Items.Add(MakeButton("Settings", "TelleBex — open the Settings window", "settings", size, () => ObmetraApi.OpenSettings()));
                _injected = true;
                return true;
            } catch { return false; }
        }

        /// <summary>The canvas toolbar is a private member in GH's WinForms code; try the known
        /// names across GH minor versions.</summary>
        static System.Windows.Forms.ToolStrip GetCanvasToolbar(object editor) {
            // The property is tried first, public or not, and then the private field. Each lookup
            // has its own try, so a failure in the first still lets the second run; null means
            // neither was found.
            try { var p = editor.GetType().GetProperty("CanvasToolbar", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); if (p != null) { if (p.GetValue(editor) is System.Windows.Forms.ToolStrip s) return s; } } catch { }
            try { var f = editor.GetType().GetField("_CanvasToolbar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); if (f != null) { if (f.GetValue(editor) is System.Windows.Forms.ToolStrip s) return s; } } catch { }
            return null;
        }

        /// <summary>Icon button with text + a drawn vector glyph (no external image files to ship).</summary>
        static System.Windows.Forms.ToolStripButton MakeButton(string text, string tip, string kind, int size, System.Action onClick) {
            System.Drawing.Image img = null;
            // A failed icon leaves img null, and the button then shows text only.
            try { img = MakeIcon(kind, size); } catch { }
            var b = new System.Windows.Forms.ToolStripButton(text) {
                Tag = "TelleBex",
                DisplayStyle = (img != null) ? System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText : System.Windows.Forms.ToolStripItemDisplayStyle.Text,
                Image = img, ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None,
                ToolTipText = tip, AutoToolTip = true
            };
            // Exceptions from the action are written to the Rhino command line instead of escaping
            // into the WinForms click handler.
            b.Click += (_, __) => { try { onClick(); } catch (System.Exception ex) { Rhino.RhinoApp.WriteLine("TelleBex: " + ex.Message); } };
            return b;
        }

        /// <summary>Draws a simple dark vector glyph into a System.Drawing.Image.</summary>
        static System.Drawing.Image MakeIcon(string kind, int size) {
            // Example with size 24: s = 24, pen width max(1.4, 24/11) ≈ 2.18, padding p = 4.8, so
            // glyphs sit in the central 14.4 px.
            int s = System.Math.Max(16, size);
            var bmp = new System.Drawing.Bitmap(s, s);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) {
                g.Clear(System.Drawing.Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var ink = System.Drawing.Color.FromArgb(70, 70, 70);
                // The stroke grows with size but never drops below 1.4 px; at s = 16 it is 16/11 ≈
                // 1.45.
                float lw = System.Math.Max(1.4f, s / 11f);
                using (var pen = new System.Drawing.Pen(ink, lw) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round }) {
                    using (var brush = new System.Drawing.SolidBrush(ink)) {
                        float p = s * 0.2f;
                        if (kind == "open") {
                            // a plain window rectangle with a filled title bar
                            var rc = new System.Drawing.RectangleF(p, p, s - 2 * p, s - 2 * p);
                            g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
                            // The title bar is 16 % of s but at least 2 px tall; at s = 16 that is
                            // 2.56 px.
                            g.FillRectangle(brush, rc.X, rc.Y, rc.Width, System.Math.Max(2f, s * 0.16f));
                        } else if (kind == "refresh") {
                            // a circular sync arrow
                            var rc = new System.Drawing.RectangleF(p, p, s - 2 * p, s - 2 * p);
                            // GDI+ measures angles clockwise from the +x axis, so the arc starts
                            // at 55° and sweeps 285°, leaving a 20° gap.
                            g.DrawArc(pen, rc, 55f, 285f);
                            double a = 55 * System.Math.PI / 180.0;
                            float cx = rc.X + rc.Width / 2f, cy = rc.Y + rc.Height / 2f;
                            // The arrowhead sits at the arc's start point. At s = 20, rc is 12×12
                            // centred on (10,10), so the tip is at about (13.44, 14.92) with h =
                            // 4.8.
                            float fx = (float)(cx + (rc.Width / 2f) * System.Math.Cos(a)), fy = (float)(cy + (rc.Height / 2f) * System.Math.Sin(a));
                            float h = s * 0.24f;
                            g.FillPolygon(brush, new[] { new System.Drawing.PointF(fx + h * 0.1f, fy + h * 0.1f), new System.Drawing.PointF(fx - h, fy), new System.Drawing.PointF(fx, fy - h) });
                        } else { // settings — a gear
                            // At s = 20, the gear ring radius r1 is 4.8 and the eight spokes run
                            // from 4.8 to 7.0 px from the centre, one every 45°.
                            float cx = s / 2f, cy = s / 2f, r1 = s * 0.24f, r2 = s * 0.11f;
                            for (int i = 0; i < 8; i++) {
                                double an = i * System.Math.PI / 4;
                                float x1 = (float)(cx + System.Math.Cos(an) * r1), y1 = (float)(cy + System.Math.Sin(an) * r1);
                                float x2 = (float)(cx + System.Math.Cos(an) * (r1 + r2)), y2 = (float)(cy + System.Math.Sin(an) * (r1 + r2));
                                g.DrawLine(pen, x1, y1, x2, y2);
                            }
                            g.DrawEllipse(pen, cx - r1, cy - r1, r1 * 2, r1 * 2);
                            // The hub ring has a radius of 8 % of s.
                            float hub = s * 0.08f;
                            g.DrawEllipse(pen, cx - hub, cy - hub, hub * 2, hub * 2);
                        }
                    }
                }
            }
            // The bitmap is not disposed here; it becomes the image of the button.
            return bmp;
        }
    }

    /// <summary>Design settings → JSON for the panel theme.</summary>
    internal static class ObmetraDesign {

        /// <summary>
        /// 0 gives "compact" and 2 gives "relaxed"; any other number, such as -1 or 5, gives
        /// "normal".
        /// </summary>
        internal static string SpacingValue(int mode) => mode == 0 ? "compact" : mode == 2 ? "relaxed" : "normal";
        internal static string ToolbarLabelsValue(int mode) => mode == 1 ? "below" : mode == 2 ? "none" : "inside";
        internal static string TabLabelsValue(int mode) => mode == 1 ? "labels" : mode == 2 ? "icons" : "default";
        /// <summary>
        /// The reverse maps trim and lower-case their input, and null or unknown text falls back to
        /// the value-to-string default (spacing 1, toolbar and tab 0). For 0–2,
        /// SpacingMode(SpacingValue(m)) returns m.
        /// </summary>
        internal static int SpacingMode(string v) => (v ?? "").Trim().ToLowerInvariant() == "compact" ? 0 : (v ?? "").Trim().ToLowerInvariant() == "relaxed" ? 2 : 1;
        internal static int ToolbarLabelsMode(string v) => (v ?? "").Trim().ToLowerInvariant() == "below" ? 1 : (v ?? "").Trim().ToLowerInvariant() == "none" ? 2 : 0;
        internal static int TabLabelsMode(string v) => (v ?? "").Trim().ToLowerInvariant() == "labels" ? 1 : (v ?? "").Trim().ToLowerInvariant() == "icons" ? 2 : 0;

        internal static string BuildJson(string accent, string page, string card, string header, string text,
            string font, int headingSize, int bodyFontSize, int radius, int spacingMode, int shadow, bool darkMode,
            string darkAccent, string logoName, int logoSize, int preset, int toolbarSize, int toolbarLabelsMode, int tabLabelsMode, int tabIconSize) {
            // The anonymous object's member names become the JSON keys as written. Only spacing,
            // toolbarLabels and tabLabels change from ints to strings (spacingMode 0 gives
            // "spacing":"compact"), and null strings are written as null under Newtonsoft's
            // defaults.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new {
                accent = accent, page = page, card = card, header = header, text = text,
                font = font, headingSize = headingSize, bodyFontSize = bodyFontSize, radius = radius,
                spacing = SpacingValue(spacingMode), shadow = shadow,
                darkMode = darkMode, darkAccent = darkAccent,
                logoName = logoName, logoSize = logoSize, preset = preset,
                toolbarSize = toolbarSize, toolbarLabels = ToolbarLabelsValue(toolbarLabelsMode),
                tabLabels = TabLabelsValue(tabLabelsMode), tabIconSize = tabIconSize
            });
        }
    }
}
