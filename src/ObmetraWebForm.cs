/*
 * Hosts TelleBex HTML UI in Eto windows that wrap a WebView. ObmetraWebForm cancels any navigation
 * with the obmetra scheme and sends its query to the owner as a bridge message tagged with the
 * window's zone. After each document load, it pushes pending or cached UI JSON through an
 * EtoWebViewTransport, whose scripts run on the UI thread through ExecuteScript. Navigate stores
 * the initial JSON before loading so DocumentLoaded can consume it once. ObmetraFloatingWebForm
 * only loads local pages, skips the URL it already shows, and tracks whether it is open.
 */
using Eto.Forms;
using Eto.Drawing;
using System;
using Rhino.UI.Controls;
using TelleBex.Engine;

namespace TelleBex {
    // A standard Obmetra Web UI Panel (Inspector or Main) using Eto.Forms.WebView
    public class ObmetraWebForm : Form {
        private WebView _webView;
        private ObmetraEtoBuilderComponent _owner;
        private string _zone;
        private string _pendingJson;
        private EtoWebViewTransport _transport;

        public string CurrentUrl { get; private set; }

        public ObmetraWebForm(ObmetraEtoBuilderComponent owner, string title, int width, int height, string zone) {
            _owner = owner;
            _zone = zone;
            this.Title = title;
            this.ClientSize = new Size(width, height);
            this.MinimumSize = new Size(200, 200);
            this.Topmost = true;

            _webView = new WebView();
            // Runs before every navigation; only obmetra-scheme links are intercepted, so ordinary
            // page loads go through and may pick up cached JSON.
            _webView.DocumentLoading += (s, e) => {
                if (e.Uri.Scheme == "obmetra") {
                    e.Cancel = true;
                    var msg = ObmetraBridgeMessage.Parse(e.Uri.Query);
                    _owner.DispatchBridgeMessage(msg, _zone);
                } else {
                    // Lazy-cache read if the pending JSON is still null at doc-load
                    if (String.IsNullOrEmpty(_pendingJson) && _owner != null) {
                        _pendingJson = _owner.GetCachedUiJson();
                    }
                }
            };
            _webView.DocumentLoaded += (s, e) => {
                // Off Windows, fall back to the cached UI JSON when nothing is pending.
                string json = _pendingJson;
                // On Windows the cache is read only in DocumentLoading, so only non-Windows hosts
                // read it again here; a failed read leaves nothing to push.
                if (String.IsNullOrEmpty(json) && !ObmetraPlatform.IsWindows && _owner != null) {
                    try { json = _owner.GetCachedUiJson(); } catch { /* no cached UI yet */ }
                }
                if (!String.IsNullOrEmpty(json)) {
                    this.PushData(json);
                    // Cleared only after a push, so the same JSON is not sent again on a later
                    // reload unless Navigate or the cache supplies it.
                    _pendingJson = null; // consumed
                }
            };
            // The zone passed at construction keys the saved location and client size.
            this.Closing += (s, e) => {
                // Save position on close
                _owner.SavePosition(_zone, this.Location.X, this.Location.Y, this.ClientSize.Width, this.ClientSize.Height);
            };

            this.Content = _webView;
            // The transport sends its scripts through ExecuteScript, so PushData relies on this
            // line having run.
            _transport = new EtoWebViewTransport(ExecuteScript);
        }

        public void Navigate(string url, string initialJson = null) {
            // A null initialJson lets DocumentLoading fill the pending JSON from the owner's
            // cache.
            _pendingJson = initialJson;
            this.CurrentUrl = url;
            TelleBex.Engine.ObmetraWebViewLoader.LoadLocalPage(_webView, url);
        }

        public void PushData(string json) {
            _transport.PushJson(json);
        }

        public void ExecuteScript(string script) {
            // Queues the script on the UI thread so callers on other threads can push data; script
            // errors are swallowed.
            Eto.Forms.Application.Instance.AsyncInvoke(delegate {
                try {
                    TelleBex.Engine.ObmetraWebViewLoader.Execute(_webView, script);
                } catch {
                }
            });
        }
    }

    /// <summary>Secondary floating TelleBex HTML window.</summary>
    public class ObmetraFloatingWebForm : Form {
        private readonly WebView _webView;

        public string CurrentUrl { get; private set; }

        public bool IsOpen { get; private set; }

        public ObmetraFloatingWebForm(string title, int width, int height, bool topmost)
        {
            this.Title = string.IsNullOrEmpty(title) ? "TelleBex Web" : title;
            // Non-positive sizes fall back to defaults, e.g. width 0 and height 500 give 900 by
            // 500.
            this.ClientSize = new Size(width > 0 ? width : 900, height > 0 ? height : 700);
            this.Topmost = topmost;
            _webView = new WebView();
            this.Content = new Panel { Content = _webView };
            this.Shown += (s, e) => IsOpen = true;
            this.Closed += (s, e) => IsOpen = false;
        }

        public void Navigate(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            // Navigating to the URL already shown does nothing, so the page is not reloaded.
            if (CurrentUrl == url)
                return;

            try
            {
                CurrentUrl = url;
                TelleBex.Engine.ObmetraWebViewLoader.LoadLocalPage(_webView, url);
            }
            catch
            {
                CurrentUrl = null;   // not loaded: the same URL is tried again
            }
        }

        public void BringToFront()
        {
            try
            {
                // Focus failures are ignored, so the call never throws.
                Focus();
            }
            catch
            {
            }
        }
    }
}
