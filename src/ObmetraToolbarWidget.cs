/*
 * Draws a three-button bar (Open, Refresh, Settings) at a fixed spot in the top-left of each
 * Grasshopper canvas and routes left clicks on it to ObmetraApi. Register subscribes to canvas
 * widget-list creation and also covers the canvas already active, and EnsureWidget adds at most
 * one instance per canvas. Render re-measures the labels and writes the widths into the shared
 * _buttonWidths array. RectFor, BarBounds, Contains and the mouse handlers then read that array,
 * so hit areas follow the most recent paint. Drawing and hit-testing both use control coordinates,
 * so the bar does not move or scale with canvas pan and zoom.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Rhino;

namespace TelleBex
{
    /// <summary>
    /// Floating button bar on the Grasshopper canvas — Open / Refresh / Settings.
    /// Registered once via WidgetListCreated so it shows on every canvas.
    /// </summary>
    public class ObmetraToolbarWidget : IGH_Widget, IGH_TooltipAwareObject
    {
        /// <summary>
        /// Process-wide guard so repeated Register calls subscribe to WidgetListCreated only once.
        /// </summary>
        private static bool _registered;

        // Top-left, in control coordinates.
        private const int OriginX = 10, OriginY = 10, ButtonHeight = 26, Gap = 4, PadH = 12;
        /// <summary>
        /// Index order matters: RespondToMouseDown maps 0, 1 and anything else to the three API
        /// calls, and Render paints index 2 pink.
        /// </summary>
        private static readonly string[] Labels = { "Open", "Refresh", "Settings" };
        /// <summary>
        /// Starting widths, used until the first Render replaces them with measured ones; the array
        /// must stay as long as Labels.
        /// </summary>
        private readonly int[] _buttonWidths = { 62, 82, 88 };

        public bool Visible { get; set; } = true;

        public GH_Canvas Owner { get; set; }

        public string Name { get { return "TelleBex Toolbar"; } }
        public string Description { get { return "Open, Refresh and Settings for TelleBex panels."; } }
        // Sidebar drag-list icon.
        public Bitmap Icon_24x24
        {
            get
            {
                // If loading the resource throws, the sidebar gets no icon instead of an
                // exception.
                try { return Properties.Resources.ObmetraMainIcon; }
                catch { return null; }
            }
        }
        public string TooltipText { get { return "TelleBex — Open / Refresh panels, open Settings."; } }
        public bool TooltipEnabled { get { return false; } }   // suppress bubble; label text already communicates

        /// <summary>Call once on GH load. Handles canvases created now and later.</summary>
        internal static void Register()
        {
            // Set before the subscription attempt, so a failure inside the try is not retried on a
            // later call.
            if (_registered) return;
            _registered = true;
            try
            {
                GH_Canvas.WidgetListCreated += OnWidgetListCreated;

                // Canvases created before the subscription never raise the event, so the current
                // one is handled directly.
                GH_Canvas active = Instances.ActiveCanvas;
                if (active != null) EnsureWidget(active);
            }
            catch { }
        }

        private static void OnWidgetListCreated(object sender, GH_CanvasWidgetListEventArgs e)
        {
            try { EnsureWidget(sender as GH_Canvas); }
            catch { }
        }

        private static void EnsureWidget(GH_Canvas canvas)
        {
            try
            {
                if (canvas?.Widgets == null) return;
                // An existing instance means the canvas already has the bar; this keeps repeated
                // events from stacking duplicates.
                foreach (IGH_Widget w in canvas.Widgets)
                    if (w is ObmetraToolbarWidget) return;
                canvas.Widgets.Add(new ObmetraToolbarWidget());
            }
            catch { }
        }

        private Rectangle RectFor(int i)
        {
            int x = OriginX;
            // Each button starts after all earlier widths plus one Gap each; with the initial
            // widths, button 2 starts at 10 + 66 + 86 = 162.
            for (int j = 0; j < i; j++) x += _buttonWidths[j] + Gap;
            return new Rectangle(x, OriginY, _buttonWidths[i], ButtonHeight);
        }
        private Rectangle BarBounds()
        {
            // Starting at -Gap drops the gap after the last button: 62+82+88 plus two gaps of 4
            // gives 240.
            int total = -Gap;
            for (int i = 0; i < _buttonWidths.Length; i++) total += _buttonWidths[i] + Gap;
            return new Rectangle(OriginX, OriginY, total, ButtonHeight);
        }

        // Hit-test in control coordinates, same frame the widget is painted in.
        public bool Contains(System.Drawing.Point pt_control, System.Drawing.PointF pt_canvas)
        {
            // Tests the whole strip, gaps included, so clicks between buttons still count as over
            // the widget.
            return Visible && BarBounds().Contains(pt_control);
        }

        // Guard everything: a Render exception must never reach the canvas paint loop.
        public void Render(GH_Canvas canvas)
        {
            if (!Visible || canvas == null) return;
            Graphics g = null;
            Matrix prevTransform = null;
            SmoothingMode prevSmoothing = SmoothingMode.Default;
            try
            {
                g = canvas.Graphics;
                if (g == null) return;
                prevTransform = g.Transform;
                prevSmoothing = g.SmoothingMode;
                // Clearing the canvas pan and zoom transform draws in control pixels, the same
                // frame as Contains and ControlLocation.
                g.ResetTransform();
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (SolidBrush barBrush = new SolidBrush(Color.FromArgb(235, 34, 34, 38)))
                using (SolidBrush pinkBrush = new SolidBrush(Color.FromArgb(255, 214, 0, 122)))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (Font font = MakeFont())
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // Widths come from the actual font on this Graphics plus PadH on each side,
                    // and RectFor reads them straight after.
                    for (int i = 0; i < Labels.Length; i++)
                        _buttonWidths[i] = (int)Math.Ceiling(g.MeasureString(Labels[i], font).Width) + 2 * PadH;

                    for (int i = 0; i < Labels.Length; i++)
                    {
                        Rectangle r = RectFor(i);
                        g.FillRectangle(i == 2 ? pinkBrush : barBrush, r);
                        g.DrawString(Labels[i], font, textBrush, r, sf);
                    }
                }
            }
            catch { }
            finally
            {
                try
                {
                    // Runs even on an early return or exception, so the canvas paint after this
                    // widget gets its own transform and smoothing back.
                    if (g != null && prevTransform != null)
                    {
                        g.Transform = prevTransform;
                        g.SmoothingMode = prevSmoothing;
                        // The Matrix read from Graphics.Transform is a separate object, so it is
                        // disposed once it has been assigned back.
                        prevTransform.Dispose();
                    }
                }
                catch { }
            }
        }

        private static Font MakeFont()
        {
            // Falls back to the generic sans-serif family if creating the named font throws.
            try { return new Font("Segoe UI", 8.0f, FontStyle.Regular); }
            catch { return new Font(FontFamily.GenericSansSerif, 8.0f, FontStyle.Regular); }
        }

        public GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Only left clicks are considered; anything else passes through to the canvas.
            if (!Visible || e == null || e.Button != MouseButtons.Left) return GH_ObjectResponse.Ignore;
            Point p = e.ControlLocation;
            for (int i = 0; i < Labels.Length; i++)
            {
                if (!RectFor(i).Contains(p)) continue;
                try
                {
                    switch (i)
                    {
                        case 0: ObmetraApi.TogglePanels(); break;
                        case 1: ObmetraApi.RefreshPanels(); break;
                        default: ObmetraApi.OpenSettings(); break;
                    }
                }
                catch (Exception ex) { RhinoApp.WriteLine("TelleBex toolbar error: " + ex.Message); }
                // Handled is returned even when the API call threw, so the click never also
                // reaches the canvas beneath the bar.
                return GH_ObjectResponse.Handled;
            }
            return GH_ObjectResponse.Ignore;
        }

        public GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            => GH_ObjectResponse.Ignore;
        public GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            => GH_ObjectResponse.Ignore;
        /// <summary>
        /// Hit-tests BarBounds rather than a single button, matching Contains.
        /// </summary>
        public GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Swallow the double-click over the bar entirely.
            return Visible && e != null && BarBounds().Contains(e.ControlLocation)
                ? GH_ObjectResponse.Handled
                : GH_ObjectResponse.Ignore;
        }
        public GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e)
            => GH_ObjectResponse.Ignore;
        public GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, KeyEventArgs e)
            => GH_ObjectResponse.Ignore;
        /// <summary>
        /// The widget adds no items to the canvas menu.
        /// </summary>
        public void AppendToMenu(ToolStripDropDownMenu menu)
        {
        }

        /// <summary>
        /// No point ever counts as a tooltip region, consistent with TooltipEnabled returning
        /// false.
        /// </summary>
        public bool IsTooltipRegion(PointF canvasPoint) => false;
        public void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e) { }
    }
}
