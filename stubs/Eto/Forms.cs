// Stand-in for Eto.Forms (Eto.dll): controls keep their state and raise their events as Eto
// does; nothing is rendered.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public class Control : Widget
    {
        public Control Parent { get; internal set; }
        public int Width { get; set; } = -1;
        public Color BackgroundColor { get; set; }
        public bool Visible { get; set; } = true;

        /// <summary>Native handle of the control; nothing native exists here.</summary>
        public IntPtr NativeHandle => IntPtr.Zero;

        /// <summary>The window this control sits in, if any.</summary>
        public Window ParentWindow
        {
            get
            {
                for (var c = Parent; c != null; c = c.Parent)
                    if (c is Window w) return w;
                return null;
            }
        }

        public event EventHandler<EventArgs> Shown;
        /// <summary>Nothing takes the focus here, so this is never raised.</summary>
        public event EventHandler<EventArgs> LostFocus { add { } remove { } }

        protected virtual void OnShown(EventArgs e) { Shown?.Invoke(this, e); }
        /// <summary>
        /// This and OnUnLoad are never called by this stub, unlike Eto, which calls them when a
        /// control resizes or unloads.
        /// </summary>
        protected virtual void OnSizeChanged(EventArgs e) { }
        protected virtual void OnUnLoad(EventArgs e) { }

        /// <summary>
        /// Focus does nothing here, unlike Eto, where it moves keyboard focus to the control.
        /// </summary>
        public void Focus() { }

        /// <summary>Shown reaches a control and everything it contains.</summary>
        internal virtual void RaiseShown() { OnShown(EventArgs.Empty); }
    }

    public abstract class Container : Control
    {
        public Size ClientSize { get; set; }

        /// <summary>Direct children.</summary>
        public abstract IEnumerable<Control> Controls { get; }

        /// <summary>All contained controls, including those inside child containers.</summary>
        public IEnumerable<Control> Children
        {
            get
            {
                foreach (var c in Controls)
                {
                    yield return c;
                    if (c is Container inner) foreach (var d in inner.Children) yield return d;
                }
            }
        }

        internal override void RaiseShown()
        {
            base.RaiseShown();
            foreach (var c in Controls.ToList()) c.RaiseShown();
        }

        protected void Adopt(Control child) { if (child != null) child.Parent = this; }
    }

    public class Panel : Container
    {
        Control _content;
        public Control Content
        {
            get => _content;
            set { if (_content != null && _content.Parent == this) _content.Parent = null; _content = value; Adopt(value); }
        }
        public Padding Padding { get; set; }
        public override IEnumerable<Control> Controls { get { if (_content != null) yield return _content; } }
    }

    /// <summary>
    /// Only None exists in this stub; Eto's BorderType also has Bezel and Line.
    /// </summary>
    public enum BorderType { None = 2 }

    public class Scrollable : Panel
    {
        public BorderType Border { get; set; }
    }

    public class DynamicLayout : Panel
    {
        readonly List<Control> _items = new List<Control>();
        public Size DefaultSpacing { get; set; }
        public void AddRow(params Control[] controls) { foreach (var c in controls) Add(c); }
        public void Add(Control control) { if (control == null) return; _items.Add(control); Adopt(control); }
        public override IEnumerable<Control> Controls => _items;
    }

    public class Window : Panel
    {
        public string Title { get; set; }
        public Point Location { get; set; }
        public Size MinimumSize { get; set; }
        public bool Topmost { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;

        public event EventHandler<CancelEventArgs> Closing;
        public event EventHandler<EventArgs> Closed;

        /// <summary>
        /// This does nothing here, unlike Eto, which raises the window above others.
        /// </summary>
        public void BringToFront() { }

        /// <summary>Closing (cancellable), then Closed; the window is disposed afterwards.</summary>
        public void Close()
        {
            if (IsDisposed) return;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            Application.Instance?.OpenWindows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
            Dispose();
        }
    }

    public class Form : Window
    {
        /// <summary>Opens the window: it joins Application.Windows and Shown reaches it and its content.</summary>
        public void Show()
        {
            var app = Application.Instance;
            if (app != null && !app.OpenWindows.Contains(this)) app.OpenWindows.Add(this);
            RaiseShown();
        }
    }

    public class Label : Control
    {
        public string Text { get; set; }
        public Font Font { get; set; }
    }

    public class Button : Control
    {
        public string Text { get; set; }
        public event EventHandler<EventArgs> Click;
        public void PerformClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class TextBox : Control
    {
        public string Text { get; set; }
    }

    public class CheckBox : Control
    {
        bool? _checked = false;
        public event EventHandler<EventArgs> CheckedChanged;
        public bool? Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public class NumericStepper : Control
    {
        double _value;
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public int DecimalPlaces { get; set; }
        public double Increment { get; set; } = 1;
        public event EventHandler<EventArgs> ValueChanged;
        public double Value
        {
            get => _value;
            set
            {
                double v = Math.Max(MinValue, Math.Min(MaxValue, value));
                if (v == _value) return;
                _value = v;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ListItem
    {
        public string Text { get; set; }
    }

    public class DropDown : Control
    {
        int _index = -1;
        public List<ListItem> Items { get; } = new List<ListItem>();
        public event EventHandler<EventArgs> SelectedIndexChanged;
        public int SelectedIndex
        {
            get => _index;
            set { if (_index == value) return; _index = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public class WebViewLoadingEventArgs : CancelEventArgs
    {
        public WebViewLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    /// <summary>A web view without a browser engine: navigations and loads raise their events,
    /// scripts are recorded but not run.</summary>
    public class WebView : Control
    {
        Uri _url;
        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;

        /// <summary>Scripts handed to ExecuteScript, in order.</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        /// <summary>Navigating raises DocumentLoading (cancellable), then DocumentLoaded.</summary>
        public Uri Url
        {
            get => _url;
            set
            {
                var e = new WebViewLoadingEventArgs(value);
                DocumentLoading?.Invoke(this, e);
                if (e.Cancel) return;
                _url = value;
                DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(value));
            }
        }

        /// <summary>Loads inline HTML; relative links resolve against baseUri.</summary>
        public void LoadHtml(string html, Uri baseUri = null)
        {
            _url = baseUri ?? new Uri("about:blank");
            DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(_url));
        }

        public string ExecuteScript(string script)
        {
            ExecutedScripts.Add(script);
            // This always gives null here, unlike Eto, where ExecuteScript returns the script's
            // result as text.
            return null;
        }
    }

    public class Screen
    {
        public static Screen PrimaryScreen { get; } = new Screen();
        /// <summary>
        /// The bounds are fixed at 1920×1080 with a 40-pixel strip off the working area, unlike
        /// Eto, which reports the real display.
        /// </summary>
        public RectangleF Bounds => new RectangleF(0, 0, 1920, 1080);
        public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1040);

        /// <summary>The screen holding the point, or null when it lies outside every screen.</summary>
        public static Screen FromPoint(Point point) => PrimaryScreen.Bounds.Contains(point) ? PrimaryScreen : null;
    }
}
