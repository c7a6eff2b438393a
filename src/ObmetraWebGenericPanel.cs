using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace TelleBex
{
    /// <summary>
    /// Single dockable panel that hosts the active web UI (declared via web_decl).
    /// One window at a time; switching content reloads the URL.
    /// </summary>
    [System.Runtime.InteropServices.Guid("E8F90123-4567-89AB-CDEF-0123456789AB")]
    public class ObmetraWebGenericPanel : ObmetraDockablePanelBase
    {
        /// <summary>
        /// Read from the Guid attribute on the class. OpenPanel and ClosePanel must get this exact
        /// ID.
        /// </summary>
        public static Guid PanelId => typeof(ObmetraWebGenericPanel).GUID;

        /// <summary>Singleton — the panel is unique because Rhino docks one instance per ID.</summary>
        public static ObmetraWebGenericPanel Instance { get; internal set; }

        /// <summary>
        /// Same 900 × 700 default as WebWindowDecl.W and H.
        /// </summary>
        public static Size StaticPreferredSize = new Size(900, 700);
        public ObmetraWebGenericPanel() : base("WEB")
        {
            // The last constructed panel wins. Instance stays null until Rhino creates the panel,
            // which is why callers use ?. on it.
            Instance = this;
        }
    }

    /// <summary>
    /// Window declaration injected by Python `web_decl`. Each unique (key, window) maps
    /// to either a docked panel (ObmetraWebGenericPanel) or a floating popup window.
    /// </summary>
    public class WebWindowDecl
    {
        /// <summary>
        /// Name is the lookup key in the popup manager, matched ignoring case. A null Name is
        /// stored and found as "".
        /// </summary>
        public string Name;
        public bool Dock;
        public bool Top;
        /// <summary>
        /// Pixel size of a floating window. Zero or negative values fall back to 900 × 700 in the
        /// form.
        /// </summary>
        public int W = 900;
        public int H = 700;
    }

    public class WebContentDecl
    {
        public string Key;
        public string WindowName;
        public string Url;
        /// <summary>
        /// When empty, OpenContent uses Key as the window title.
        /// </summary>
        public string Title;
    }

    /// <summary>Lifecycle helper used by the CPython entry points to open/close extra web pages.</summary>
    internal static class ObmetraWebPopupManager
    {
        /// <summary>
        /// One floating form per window name, ignoring case, so "Help" and "help" share a window.
        /// </summary>
        private static readonly Dictionary<string, ObmetraFloatingWebForm> _floatingForms = new Dictionary<string, ObmetraFloatingWebForm>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Docked content always goes to the single shared panel. Floating content reuses an open
        /// form of the same window name or creates a new one. Failures are logged to the Rhino
        /// command line and not thrown.
        /// </summary>
        public static void OpenContent(WebContentDecl content, WebWindowDecl window)
        {
            if (content == null || window == null) return;
            var url = NormalizeUrl(content.Url);
            if (string.IsNullOrEmpty(url)) return;
            var title = !string.IsNullOrEmpty(content.Title) ? content.Title : content.Key;
            try
            {
                if (window.Dock)
                {
                    // The panel is opened first so Instance exists before Navigate. If Instance is
                    // still null afterwards, no navigation happens.
                    Panels.OpenPanel(ObmetraWebGenericPanel.PanelId);
                    ObmetraWebGenericPanel.Instance?.Navigate(url);
                    return;
                }
                // A closed form stays in the map until its Closed handler runs; IsOpen keeps a
                // closed form from being reused.
                if (_floatingForms.TryGetValue(window.Name ?? "", out var existing) && existing != null && existing.IsOpen)
                {
                    existing.Title = title;
                    existing.Navigate(url);
                    existing.BringToFront();
                    return;
                }
                var form = new ObmetraFloatingWebForm(title, window.W, window.H, window.Top);
                // Registered before Show so a second call with the same window name finds it.
                _floatingForms[window.Name ?? ""] = form;
                form.Closed += (s, e) =>
                {
                    // Removes the entry only if it still points at this form, so a newer form
                    // stored under the same name is kept.
                    if (_floatingForms.TryGetValue(window.Name ?? "", out var current) && current == form)
                        _floatingForms.Remove(window.Name ?? "");
                };
                form.Show();
                // Navigate runs after Show, on a form that is already visible.
                form.Navigate(url);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("TelleBex Web popup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The content argument is not used. Docked windows close the shared panel whatever content
        /// it holds.
        /// </summary>
        public static void CloseContent(WebContentDecl content, WebWindowDecl window)
        {
            if (window == null) return;
            try
            {
                if (window.Dock)
                {
                    try { Panels.ClosePanel(ObmetraWebGenericPanel.PanelId); } catch { }
                    return;
                }
                if (_floatingForms.TryGetValue(window.Name ?? "", out var existing) && existing != null)
                {
                    try { existing.Close(); } catch { }
                    // Removed even when Close threw, so the next open creates a fresh form.
                    _floatingForms.Remove(window.Name ?? "");
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("TelleBex Web close failed: " + ex.Message);
            }
        }

        public static void CloseAll()
        {
            try
            {
                foreach (var kvp in _floatingForms)
                {
                    // Each Close is guarded on its own, so one failing form does not skip the
                    // rest.
                    try { kvp.Value?.Close(); } catch { }
                }
                _floatingForms.Clear();
            }
            catch { }
        }

        private static string NormalizeUrl(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            // Already absolute — pass through (works for http(s) and file:// URIs alike).
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                return raw;
            // Otherwise treat as a filesystem path; Uri ctor normalizes Windows/Unix forms to file://.
            try { return new Uri(raw).AbsoluteUri; }
            catch { return null; }
        }
    }
}
