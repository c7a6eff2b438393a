/*
 * Hosts a web page inside a dockable Eto panel and carries messages both ways between the page and
 * Grasshopper components. The page talks back by navigating to the custom "obmetra" scheme.
 * DocumentLoading cancels that navigation, parses it and routes it to a component: first by owner
 * token, then by control GUID, then to the active owner. Data flows the other way through
 * Navigate, which queues JSON for DocumentLoaded to push through the transport, and the transport
 * runs scripts via ExecuteScript. The WPF elements wrapping the web view are re-stretched on size
 * and display-scale changes. Two subclasses bind the base to the zones "M" and "I".
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino.UI;
using Newtonsoft.Json;
using TelleBex.Engine;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

namespace TelleBex
{
    public abstract partial class ObmetraDockablePanelBase : Panel
    {
        /// <summary>
        /// The one web view of the panel, created in the constructor and reached later both through
        /// the loader helpers and by reflection on its handler.
        /// </summary>
        protected WebView _webView;
        /// <summary>
        /// JSON waiting for the next DocumentLoaded. Navigate sets it, a successful push or
        /// ShowIdleWatermark clears it, and DocumentLoading refills it from the Owner's cache when
        /// it is empty.
        /// </summary>
        private string _pendingJson;
        /// <summary>
        /// Created with ExecuteScript as its sink, so every PushData ends up as a script queued on
        /// the UI thread.
        /// </summary>
        private EtoWebViewTransport _transport;

        // Idle watermark shown when no page is loaded.
        private const string IdleHtml =
            "<!DOCTYPE html><html><head><meta charset='utf-8'><style>\r\n" +
            "html,body{height:100%;margin:0}\r\n" +
            "body{display:flex;flex-direction:column;align-items:center;justify-content:center;\r\n" +
            " font-family:'Segoe UI',system-ui,sans-serif;background:#1e1e1e;color:#e6e6e6;\r\n" +
            " -webkit-user-select:none;user-select:none}\r\n" +
            "@media (prefers-color-scheme:light){body{background:#f4f4f5;color:#3f3f46}}\r\n" +
            ".brand{font-size:44px;font-weight:800;letter-spacing:.5px}\r\n" +
            ".brand .a{color:#c4356a}\r\n" +
            ".tag{margin-top:10px;font-size:15px;font-weight:400;opacity:.6}\r\n" +
            "</style></head><body>\r\n" +
            "<div class='brand'>Obmetra<span class='a'>UI</span></div>\r\n" +
            "<div class='tag'>Beautiful UI, effortlessly</div>\r\n" +
            "</body></html>";

        /// <summary>
        /// The component messages are dispatched to; the bridge handler reassigns it whenever a
        /// message resolves to a different live component.
        /// </summary>
        internal ObmetraEtoBuilderComponent Owner { get; set; }
        /// <summary>
        /// "M" or "I" as passed by the subclasses; it tags log lines and is handed to
        /// DispatchBridgeMessage.
        /// </summary>
        internal string Zone { get; }

        /// <summary>
        /// URL of the last full Navigate, or null after the idle watermark; Navigate compares
        /// against it to avoid reloading the same page.
        /// </summary>
        public string CurrentUrl { get; private set; }

        /// <summary>
        /// Both event handlers are attached before the web view is placed in Content, so the first
        /// load is already observed.
        /// </summary>
        protected ObmetraDockablePanelBase(string zone)
        {
            Zone = zone;
            _webView = new WebView();
            _webView.DocumentLoading += (s, e) =>
            {
                // A navigation to this scheme is a message from the page, not a page change;
                // cancelling it keeps the current page loaded.
                if (e.Uri.Scheme == "obmetra")
                {
                    e.Cancel = true;
                    // All message fields come from the URI query string.
                    var msg = ObmetraBridgeMessage.Parse(e.Uri.Query);
                    string type = msg.Type;
                    string id = msg.Id;
                    string val = msg.Val;
                    string minId = msg.MinId;

                    // Route to the instance that authored the page instead of
                    // trusting `Owner`; fall back to the live component that
                    // can drive the addressed control.
                    ObmetraEtoBuilderComponent target = Owner;
                    // An owner token in the message wins over Owner, but only when it resolves to
                    // a component.
                    if (!string.IsNullOrEmpty(msg.OwnerId))
                    {
                        ObmetraEtoBuilderComponent byToken = ObmetraEtoBuilderComponent.ResolveByToken(msg.OwnerId);
                        if (byToken != null) target = byToken;
                    }
                    // Routing key: the id when both id and val are present, otherwise minId for a
                    // "range_update", otherwise none. For example, a range_update without val but
                    // with a GUID in minId is routed by that GUID.
                    string targetId = (id != null && val != null) ? id : (type == "range_update" ? minId : null);
                    if (targetId != null && Guid.TryParse(targetId, out var guid))
                    {
                        // Even a token-resolved target is replaced when it cannot drive this
                        // control; the GUID lookup may itself yield null.
                        if (target == null || !target.CanDriveControl(guid))
                            target = ObmetraEtoBuilderComponent.ResolveForGuid(guid);
                        // Counted only for the log line below; routing does not depend on it.
                        int peers = ObmetraEtoBuilderComponent.LiveComponentsWithGuid(guid);
                        if (peers > 1)
                            ObmetraEtoBuilderComponent.LogBridge($"bridge[{Zone}]: shared GUID {guid} across {peers} live comps — ownerId={msg.OwnerId ?? "-"} routed to {(target == null ? "null" : target.OwnerToken)}");
                    }
                    else
                    {
                        // Messages without a parseable GUID keep the token or Owner target and
                        // only fall back to the active owner when both are missing.
                        if (target == null) target = ObmetraEtoBuilderComponent.ResolveActiveOwner();
                    }

                    // Without any target the message is logged and dropped; the navigation has
                    // already been cancelled, so the page stays as it is.
                    if (target == null)
                    {
                        ObmetraEtoBuilderComponent.LogBridge($"bridge[{Zone}]: dropped msg (type={type ?? "ctrl"}, id={id ?? "-"}) — no live owner");
                        return;
                    }
                    // Adopting the resolved target makes later messages and the cached-JSON
                    // fallbacks use the same component.
                    if (target != Owner)
                    {
                        ObmetraEtoBuilderComponent.LogBridge($"bridge[{Zone}]: self-healed Owner {(Owner == null ? "null" : Owner.InstanceGuid.ToString())} -> {target.InstanceGuid} (id={id ?? "-"})");
                        Owner = target;
                    }
                    Owner.DispatchBridgeMessage(msg, Zone);
                }
                else
                {
                    // Fallback for delayed loading
                    if (string.IsNullOrEmpty(_pendingJson) && Owner != null)
                    {
                        // Any ordinary navigation with nothing queued takes the Owner's cached
                        // JSON, so the following DocumentLoaded has data to push.
                        _pendingJson = Owner.GetCachedUiJson();
                    }
                }
            };

            // Pushes at most one JSON payload per load event.
            _webView.DocumentLoaded += (s, e) =>
            {
                // Inject data ONLY after page is fully loaded with pending data.
                string dataToPush = _pendingJson;
                // Off Windows, with nothing queued but a page and Owner present, the Owner's
                // cached JSON is used; a failure there leaves nothing to push.
                if (string.IsNullOrEmpty(dataToPush) && !ObmetraPlatform.IsWindows && CurrentUrl != null && Owner != null)
                {
                    // Linux/Mac fallback: if _pendingJson was consumed by a stale
                    // Navigate() but the webview has a page, push fresh data.
                    try { dataToPush = Owner.GetCachedUiJson(); } catch { }
                }
                if (!string.IsNullOrEmpty(dataToPush))
                {
                    PushData(dataToPush);
                    // Cleared only after a push, so a later load event pushes again only if the
                    // queue is refilled.
                    _pendingJson = null;
                }
            };

            // The web view sits in an inner Panel rather than directly in this panel's Content.
            Content = new Panel { Content = _webView };
            _transport = new EtoWebViewTransport(ExecuteScript);
        }

        /// <summary>
        /// Counts the page as lost when the web view has no URL, shows about:blank, or throws when
        /// its URL is read.
        /// </summary>
        private bool IsPageStale()
        {
            try
            {
                var u = _webView.Url;
                return u == null || u.AbsoluteUri == "about:blank";
            }
            catch { return true; }
        }

        /// <summary>
        /// Replaces the page with inline HTML and resets state so that no queued data is pushed
        /// into the watermark.
        /// </summary>
        public void ShowIdleWatermark()
        {
            // Folder of the last real page, if any, is passed on to the loader.
            string folder = null;
            // The directory part of the last URL is handed to the loader; any exception just
            // leaves it null.
            try { if (!string.IsNullOrEmpty(CurrentUrl)) folder = Path.GetDirectoryName(CurrentUrl); } catch { }
            _pendingJson = null;
            ObmetraWebViewLoader.LoadInlineHtml(_webView, IdleHtml, folder);
            // With CurrentUrl null, the next Navigate to any URL, even the previous one, performs
            // a full load.
            CurrentUrl = null;
        }

        /// <summary>
        /// Same-URL fast path: calling Navigate("a.html", j) twice pushes j straight into the live
        /// page the second time. If the page has gone blank, or the URL is empty, it reloads and
        /// queues j instead.
        /// </summary>
        public void Navigate(string url, string initialJson = null)
        {
            // If the same URL is already loaded, push the component's current
            // data straight away instead of queueing it for a reload.
            if (CurrentUrl == url && !string.IsNullOrEmpty(CurrentUrl) && !IsPageStale())
            {
                // A null or empty initialJson on the fast path pushes nothing.
                if (!string.IsNullOrEmpty(initialJson))
                    PushData(initialJson);
                return;
            }

            // Queued before the load starts, so DocumentLoaded finds it however quickly the page
            // finishes.
            _pendingJson = initialJson;
            CurrentUrl = url;
            // The loader reports the load mode as a string, which is only logged.
            string mode = ObmetraWebViewLoader.LoadLocalPage(_webView, url);
            ObmetraPlatform.LogQuiet($"panel[{Zone}]: navigate mode={mode} url={url}");
        }

        /// <summary>
        /// Both hooks are deferred with AsyncInvoke so they run after the show has been processed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reassert the actual panel client size on the next dispatcher turn
            // so the hosted WebView does not keep an empty native layout.
            Eto.Forms.Application.Instance.AsyncInvoke(() => ForceWebViewWpfResize());
            // Subscribe to display scale changes of the top-level WPF host.
            Eto.Forms.Application.Instance.AsyncInvoke(() => EnsureDpiChangeHook());

            // Reload the page if it was lost during a hide/show cycle.
            if (IsPageStale()
                && !string.IsNullOrEmpty(CurrentUrl)
                && Owner != null)
            {
                string navUrl = CurrentUrl;
                // Clearing CurrentUrl first stops Navigate from taking its same-URL path, so the
                // page is fully reloaded with fresh cached data.
                CurrentUrl = null;
                Navigate(navUrl, Owner.GetCachedUiJson());
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Unsubscribes from the WPF window's DpiChanged so a closed host window no longer
            // calls into this panel.
            DetachDpiChangeHook();
            base.OnUnLoad(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Every Eto size change re-stretches the WPF elements around the web view to the new
            // client size.
            ForceWebViewWpfResize();
        }

        /// <summary>
        /// Sends the JSON through the transport; delivery happens asynchronously via ExecuteScript.
        /// </summary>
        public void PushData(string json)
        {
            _transport.PushJson(json);
        }

        /// <summary>
        /// Returns before the script runs; a web view that is not ready or already disposed makes
        /// the script vanish silently.
        /// </summary>
        public void ExecuteScript(string script)
        {
            // Always marshal onto the Eto UI thread.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                try { ObmetraWebViewLoader.Execute(_webView, script); }
                catch { /* webview not ready / disposed */ }
            });
        }

        /// <summary>
        /// Sizes the containing Eto window's client area to w by h when there is one, otherwise the
        /// native top-level window; failures are swallowed.
        /// </summary>
        public void TryResizeContainer(int w, int h)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    var parentWin = this.ParentWindow;
                    if (parentWin != null)
                    {
                        parentWin.ClientSize = new Eto.Drawing.Size(w, h);
                    }
                    else
                    {
                        // Native panel host: no Eto parent window.
                        NativeResizeTopLevel(w, h);
                    }
                }
                catch { }
            });
        }

        // Native-panel fallback for TryResizeContainer: the webview's ancestor
        // HWND chain is walked up to the top-level window, which is resized
        // while keeping its position.
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        private const uint GA_ROOT = 2;   // the parent chain only, not the owner of a popup
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Reads the top-level window's current screen rectangle before it is resized.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after,
            int x, int y, int cx, int cy, uint flags);
        private const uint SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Uses the web view's window handle to find its root window. With SWP_NOMOVE the position
        /// arguments are ignored, and w and h become the whole window size, frame included. Nothing
        /// happens when there is no handle or the web view is its own root.
        /// </summary>
        private void NativeResizeTopLevel(int w, int h)
        {
            try
            {
                IntPtr child = GetWebViewHwnd();
                if (child == IntPtr.Zero) return;
                IntPtr top = GetAncestor(child, GA_ROOT);
                if (top == child) return;
                GetWindowRect(top, out RECT r);
                SetWindowPos(top, IntPtr.Zero, r.Left, r.Top, w, h,
                    SWP_NOMOVE | SWP_NOZORDER);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Display-scale change handling.
        //
        // EnsureDpiChangeHook finds the top-level WPF Window once and
        // subscribes DpiChanged. ForceWebViewWpfResize reapplies the
        // WPF layout metadata whenever the host's client size changes.
        // ------------------------------------------------------------------

        private System.Windows.FrameworkElement _cachedFe;
        /// <summary>
        /// Window whose DpiChanged is subscribed; _dpiHookAttached records whether that
        /// subscription is live.
        /// </summary>
        private System.Windows.Window _dpiHookWindow;
        private bool _dpiHookAttached;

        /// <summary>
        /// Subscribes at most one window at a time and moves the subscription when the web view is
        /// now hosted in a different window.
        /// </summary>
        private void EnsureDpiChangeHook()
        {
            try
            {
                var fe = GetWebViewWpfElement();
                if (fe == null) return;
                // The root visual of the presentation source is preferred; Window.GetWindow is the
                // fallback.
                var win = System.Windows.PresentationSource.FromVisual(fe)?.RootVisual as System.Windows.Window
                       ?? System.Windows.Window.GetWindow(fe);
                if (win == null) return;
                if (_dpiHookAttached)
                {
                    if (win == _dpiHookWindow) return; // already hooked the right window
                    DetachDpiChangeHook();
                }
                win.DpiChanged += OnHostDpiChanged;
                _dpiHookWindow = win;
                _dpiHookAttached = true;
            }
            catch { /* hooking is best-effort */ }
        }

        /// <summary>
        /// Resets the hook state even if unsubscribing throws, so EnsureDpiChangeHook can attach
        /// afresh.
        /// </summary>
        private void DetachDpiChangeHook()
        {
            try { if (_dpiHookWindow != null) _dpiHookWindow.DpiChanged -= OnHostDpiChanged; }
            catch { }
            _dpiHookWindow = null;
            _dpiHookAttached = false;
        }

        private void OnHostDpiChanged(object sender, System.Windows.DpiChangedEventArgs e)
        {
            // Marshal through the dispatcher so the new scale has settled
            // before the layout is reapplied.
            try
            {
                // Uses the sender's dispatcher, whether the sender is a Window or another Visual,
                // so the resize is queued behind the scale change.
                var disp = (sender as System.Windows.Window)?.Dispatcher
                        ?? (sender as System.Windows.Media.Visual)?.Dispatcher;
                if (disp != null)
                    disp.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new System.Action(ForceWebViewWpfResize));
                else
                    ForceWebViewWpfResize();
            }
            catch { }
        }

        /// <summary>
        /// Resolve the WPF host element that contains the Eto WebView.
        /// Step 1 reads the handler's Control / ContainerControl via reflection.
        /// Step 2 falls back to a visual-tree search for the WebView2 control.
        /// Result is cached in _cachedFe.
        /// </summary>
        private System.Windows.FrameworkElement GetWebViewWpfElement()
        {
            try
            {
                // The cached element is reused only while it is still attached to a presentation
                // source; a detached one triggers a new search.
                if (_cachedFe != null
                    && System.Windows.PresentationSource.FromVisual(_cachedFe) != null)
                    return _cachedFe;

                var handler = _webView?.Handler;
                if (handler != null)
                {
                    var hType = handler.GetType();
                    var flags = System.Reflection.BindingFlags.Instance
                              | System.Reflection.BindingFlags.Public
                              | System.Reflection.BindingFlags.NonPublic;
                    // "Control" is tried before "ContainerControl", and the first one that is a
                    // FrameworkElement wins.
                    foreach (var name in new[] { "Control", "ContainerControl" })
                    {
                        var p = hType.GetProperty(name, flags);
                        var fe = p?.GetValue(handler) as System.Windows.FrameworkElement;
                        if (fe != null) { _cachedFe = fe; return fe; }
                    }
                }

                // Fallback: every current presentation source is searched, and the first WebView2
                // found is cached.
                foreach (var src in System.Windows.PresentationSource.CurrentSources)
                {
                    var fe = FindWebView2InTree(((System.Windows.PresentationSource)src).RootVisual);
                    if (fe != null) { _cachedFe = fe; return fe; }
                }
            }
            catch { }
            return null;
        }

        private static System.Windows.FrameworkElement FindWebView2InTree(
            System.Windows.DependencyObject node)
        {
            if (node == null) return null;
            try
            {
                // Matched by full type name, so no compile-time reference to the WebView2 assembly
                // is needed.
                if (node.GetType().FullName == "Microsoft.Web.WebView2.Wpf.WebView2")
                    return node as System.Windows.FrameworkElement;
                int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
                // Depth-first over visual children; the first match ends the search.
                for (int i = 0; i < n; i++)
                {
                    var fe = FindWebView2InTree(
                        System.Windows.Media.VisualTreeHelper.GetChild(node, i));
                    if (fe != null) return fe;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Force the WPF host around our Eto WebView to actually resize.
        /// </summary>
        private void ForceWebViewWpfResize()
        {
            try
            {
                var fe = GetWebViewWpfElement();
                if (fe == null) return;

                // The Eto client size is the target; a zero or negative size, as for a hidden
                // panel, skips the resize.
                var size = this.ClientSize;
                if (size.Width <= 0 || size.Height <= 0) return;
                int w = size.Width, h = size.Height;

                // Applies immediately on the element's own thread, otherwise queues without
                // blocking the caller.
                var disp = fe.Dispatcher;
                // Run directly on the element's thread, otherwise queue it
                // without blocking.
                if (disp.CheckAccess())
                    ApplyWpfResize(fe, w, h);
                else
                    disp.BeginInvoke(new System.Action(() => ApplyWpfResize(fe, w, h)));
            }
            catch { }
        }

        /// <summary>
        /// Make fe and up to 40 of its ancestors (stopping at the hosting
        /// root visual) stretch to their parent: Stretch alignment, zero
        /// Margin, identity RenderTransform, origin (0,0), no explicit size
        /// smaller than the target and no Canvas offset.
        /// </summary>
        private static void ApplyWpfResize(System.Windows.FrameworkElement fe, int w, int h)
        {
            try
            {
                // The web view element itself is reset unconditionally, including an explicit
                // Width and Height, which return to auto (NaN).
                fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                fe.VerticalAlignment   = System.Windows.VerticalAlignment.Stretch;
                if (fe.Margin.Left != 0 || fe.Margin.Top != 0 ||
                    fe.Margin.Right != 0 || fe.Margin.Bottom != 0)
                    fe.Margin = new System.Windows.Thickness(0);
                if (fe.RenderTransform != null &&
                    !(fe.RenderTransform is System.Windows.Media.MatrixTransform mt &&
                      mt.Matrix.IsIdentity))
                    fe.RenderTransform = System.Windows.Media.Transform.Identity;
                fe.RenderTransformOrigin = new System.Windows.Point(0, 0);
                if (!double.IsNaN(fe.Width))
                    fe.Width = double.NaN;
                if (!double.IsNaN(fe.Height))
                    fe.Height = double.NaN;

                // Walk the ancestors, stopping at the host's root visual.
                var rootVisual = System.Windows.PresentationSource.FromVisual(fe)?.RootVisual;
                System.Windows.DependencyObject cur = fe;
                // At most 40 steps up the tree; fe itself is skipped in the body because it was
                // handled above.
                for (int depth = 0; depth < 40 && cur != null; depth++)
                {
                    var fx = cur as System.Windows.FrameworkElement;
                    if (fx != null && fx != fe)
                    {
                        if (fx.HorizontalAlignment != System.Windows.HorizontalAlignment.Stretch)
                            fx.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        if (fx.VerticalAlignment != System.Windows.VerticalAlignment.Stretch)
                            fx.VerticalAlignment   = System.Windows.VerticalAlignment.Stretch;
                        if (fx.Margin.Left != 0 || fx.Margin.Top != 0 ||
                            fx.Margin.Right != 0 || fx.Margin.Bottom != 0)
                            fx.Margin = new System.Windows.Thickness(0);
                        if (fx.RenderTransform != null &&
                            !(fx.RenderTransform is System.Windows.Media.MatrixTransform ancestorMatrix &&
                              ancestorMatrix.Matrix.IsIdentity))
                            fx.RenderTransform = System.Windows.Media.Transform.Identity;
                        fx.RenderTransformOrigin = new System.Windows.Point(0, 0);
                        // An ancestor's explicit size is cleared only when it is positive and more
                        // than half a unit below the target. With w = 350, a Width of 200 is
                        // cleared, while 350 or 500 is kept.
                        if (!double.IsNaN(fx.Width) && fx.Width > 0 && fx.Width < w - 0.5)
                            fx.Width = double.NaN;
                        if (!double.IsNaN(fx.Height) && fx.Height > 0 && fx.Height < h - 0.5)
                            fx.Height = double.NaN;

                        var element = cur as System.Windows.UIElement;
                        if (element != null)
                        {
                            // Reset Canvas offsets on hosts that place the
                            // element inside a Canvas.
                            double canvasLeft = System.Windows.Controls.Canvas.GetLeft(element);
                            double canvasTop = System.Windows.Controls.Canvas.GetTop(element);
                            // Offsets within half a unit of zero, or unset (NaN), are left
                            // untouched.
                            if (!double.IsNaN(canvasLeft) && Math.Abs(canvasLeft) > 0.5)
                                System.Windows.Controls.Canvas.SetLeft(element, 0);
                            if (!double.IsNaN(canvasTop) && Math.Abs(canvasTop) > 0.5)
                                System.Windows.Controls.Canvas.SetTop(element, 0);
                        }

                        fx.InvalidateMeasure();
                        fx.InvalidateArrange();
                    }

                    // Walk up via the visual parent first, then the logical
                    // parent as a fallback.
                    System.Windows.DependencyObject parent = null;
                    // The visual parent is tried first; elements not yet in a visual tree fall
                    // back to their logical Parent.
                    try { parent = System.Windows.Media.VisualTreeHelper.GetParent(cur); }
                    catch { /* not a Visual yet */ }
                    if (parent == null)
                    {
                        var lfx = cur as System.Windows.FrameworkElement;
                        if (lfx != null) parent = lfx.Parent;
                    }
                    if (parent == null) break;
                    cur = parent;
                    // The loop stops on reaching the root visual, before the body runs on it, so
                    // the root itself is never modified.
                    if (rootVisual != null && cur == rootVisual) break;
                }

                fe.InvalidateMeasure();
                fe.InvalidateArrange();
                // UpdateLayout forces the invalidated layout to run synchronously on this thread.
                fe.UpdateLayout();
            }
            catch { }
        }
    }

    /// <summary>
    /// PanelId below reads this attribute's value back through typeof(...).GUID.
    /// </summary>
    [Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890")]
    public class ObmetraDockablePanel_M : ObmetraDockablePanelBase
    {
        public static Guid PanelId => typeof(ObmetraDockablePanel_M).GUID;
        
        // Static reference to the active panel instance (set on construction)
        public static ObmetraDockablePanel_M Instance { get; internal set; }

        /// <summary>
        /// Zone "M"; each construction overwrites Instance, so it refers to the most recently
        /// created M panel.
        /// </summary>
        public ObmetraDockablePanel_M() : base("M")
        {
            Instance = this;
        }
        
        /// <summary>
        /// Static size hint for the M-zone panel.
        /// </summary>
        public static Eto.Drawing.Size StaticPreferredSize = new Eto.Drawing.Size(350, 600);
    }

    [Guid("B2C3D4E5-F6A7-8901-BCDE-F12345678901")]
    public class ObmetraDockablePanel_I : ObmetraDockablePanelBase
    {
        public static Guid PanelId => typeof(ObmetraDockablePanel_I).GUID;
        public static ObmetraDockablePanel_I Instance { get; internal set; }

        /// <summary>
        /// Zone "I"; like the M panel, it stores itself in Instance on every construction.
        /// </summary>
        public ObmetraDockablePanel_I() : base("I")
        {
            Instance = this;
        }
        /// <summary>
        /// Same 350 by 600 hint as the M panel.
        /// </summary>
        public static Eto.Drawing.Size StaticPreferredSize = new Eto.Drawing.Size(350, 600);
    }
}
