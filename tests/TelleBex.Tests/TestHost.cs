/*
 * Holds the scaffolding the other test files share: TestHost stands in for Rhino and Grasshopper,
 * Definition builds and tears down a small document, and SocketClient talks to a builder's
 * WebSocket server. TestHost.Start must run before any Eto, plug-in or canvas use. Definition's
 * constructor calls it, and it does its work only once per process. Work posted to the Eto queue
 * runs only while a test calls Pump, so every wait for a UI effect goes through Pump. Parallel
 * test runs are off for the assembly, so tests take turns on the one application and canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleBex.Tests
{
    /// <summary>Plays the hosts' part once per test run: the UI queue, Rhino loading the plug-in,
    /// Grasshopper loading the assembly, a canvas. Settings go to a private config folder.</summary>
    static class TestHost
    {
        /// <summary>
        /// _started is read and set under _lock, so two concurrent first calls still set up the
        /// host only once.
        /// </summary>
        static readonly object _lock = new object();
        static bool _started;
        internal static GH_Canvas Canvas;

        internal static void Start()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                // Set first, before the Eto application and the plug-in are created.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("tellebex-config").FullName);
                // The application is created but never run; Pump serves its queue one RunIteration
                // at a time.
                new Eto.Forms.Application();
                PlugIn.LoadPlugIn(typeof(ObmetraPlugin).Assembly.Location, out _);
                Instances.ComponentServer.LoadAssembly(typeof(TelleBexInfo).Assembly);
                Canvas = new GH_Canvas();
            }
        }

        /// <summary>Serves the UI queue until the condition holds (or the timeout passes).</summary>
        internal static bool Pump(Func<bool> until, int timeoutMs = 5000)
        {
            // The condition is checked after each iteration, so a condition that already holds
            // still costs one round. With the default 5000 ms and 10 ms sleeps, that is at most
            // about 500 rounds before Pump returns false.
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                Eto.Forms.Application.Instance.RunIteration();
                if (until()) return true;
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The condition never holds, so this serves the queue for the given milliseconds and
        /// always returns false.
        /// </summary>
        internal static void Pump(int ms) => Pump(() => false, ms);

        /// <summary>The JSON pushed into an Eto web view's page (window.updateFromGH calls), from script `from` on.</summary>
        internal static List<Newtonsoft.Json.Linq.JObject> Pushed(Eto.Forms.WebView view, int from = 0) => view.ExecutedScripts.ToList().Skip(from)
            .Select(s => System.Text.RegularExpressions.Regex.Match(s, @"updateFromGH\('([^']*)'\)")).Where(m => m.Success)
            .Select(m => Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)))).ToList();

        /// <summary>The page sending a message: its obmetra:// navigation, with the owner's token.</summary>
        internal static void Post(Eto.Forms.WebView view, string query, ObmetraEtoBuilderComponent owner)
            => view.Url = new Uri("obmetra://message?" + query + "&ownerId=" + owner.OwnerToken);
    }

    /// <summary>One definition in its own document, saved as Demo.gh in a fresh folder and shown
    /// on the canvas. Disposing deletes its objects as a user would.</summary>
    sealed class Definition : IDisposable
    {
        internal readonly GH_Document Doc = new GH_Document();
        /// <summary>
        /// Each definition gets its own temporary folder, and Dispose deletes it.
        /// </summary>
        internal readonly string Folder = Directory.CreateTempSubdirectory("tellebex").FullName;
        /// <summary>
        /// Each Add moves this down by 10, so objects sit in a column instead of on one point.
        /// </summary>
        float _y;

        internal Definition(bool show = true)
        {
            TestHost.Start();
            // AppFolder below pairs this Demo.gh with a folder named TelleBex_Demo beside it.
            Doc.FilePath = Path.Combine(Folder, "Demo.gh");
            // A shown definition replaces whatever document the shared canvas was holding.
            if (show) TestHost.Canvas.Document = Doc;
        }

        internal string AppFolder => Path.Combine(Folder, "TelleBex_Demo");

        internal T Add<T>(T obj, string nick = null) where T : IGH_DocumentObject
        {
            if (nick != null) obj.NickName = nick;
            // Pre-increment, so the first object lands at y = 10 and the next at 20.
            obj.Attributes.Pivot = new PointF(0, _y += 10);
            Doc.AddObject(obj, false);
            return obj;
        }

        internal GH_NumberSlider Slider(string nick, decimal value, decimal min = 0, decimal max = 10)
        {
            var s = new GH_NumberSlider();
            s.Slider.Minimum = min; s.Slider.Maximum = max; s.Slider.Value = value; s.Slider.DecimalPlaces = 2;
            return Add(s, nick);
        }

        internal GH_BooleanToggle Toggle(string nick, bool value = false) => Add(new GH_BooleanToggle { Value = value }, nick);

        internal GH_Panel Panel(string nick, string text = "") => Add(new GH_Panel { UserText = text }, nick);

        internal GH_ValueList List(string nick, params string[] items)
        {
            var l = new GH_ValueList();
            // Each item's expression is its text in double quotes, and the first item is selected.
            foreach (var i in items) l.ListItems.Add(new GH_ValueListItem(i, "\"" + i + "\""));
            l.SelectItem(0);
            return Add(l, nick);
        }

        internal GH_Group Group(string nick, params IGH_DocumentObject[] members)
        {
            var g = new GH_Group();
            // Membership is by instance guid, so members must exist before the group; they are
            // added to the document separately.
            g.ObjectIDs.AddRange(members.Select(m => m.InstanceGuid));
            return Add(g, nick);
        }

        /// <summary>Wires a source into the component input of that nickname.</summary>
        internal void Wire(GH_Component c, string input, IGH_Param source)
            => c.Params.Input.First(p => p.NickName == input).AddSource(source);

        /// <summary>A toggle (bool), slider (number) or panel (text) wired into the input.</summary>
        internal IGH_Param Set(GH_Component c, string input, object value)
        {
            // Chosen by runtime type: a bool makes a toggle, a string makes a panel, and anything
            // else goes through Convert.ToDecimal into a slider from 0 to 100000, wide enough for
            // a port number. The new source takes the input's nickname.
            IGH_Param src = value is bool b ? Toggle(input, b)
                : value is string s ? Panel(input, s)
                : (IGH_Param)Slider(input, Convert.ToDecimal(value), 0, 100000);
            Wire(c, input, src);
            return src;
        }

        /// <summary>A Web builder on that port, with Update on.</summary>
        internal ObmetraWebComponent Web(int port)
        {
            var c = Add(new ObmetraWebComponent());
            // Port and Update are wired through Set as a slider and a toggle.
            Set(c, "Port", port);
            Set(c, "Update", true);
            return c;
        }

        /// <summary>A Web Runner titled Demo on that port, with a page Demo.html in the app folder.</summary>
        internal ObmetraWebRunnerComponent Runner(int port)
        {
            // The app folder and a placeholder Demo.html are written before the Runner component
            // is added.
            Directory.CreateDirectory(AppFolder);
            File.WriteAllText(Path.Combine(AppFolder, "Demo.html"), "<html></html>");
            var c = Add(new ObmetraWebRunnerComponent());
            Set(c, "Port", port);
            Set(c, "Title", "Demo");
            return c;
        }

        /// <summary>
        /// Passing false runs a new solution without first expiring every object.
        /// </summary>
        internal void Solve() => Doc.NewSolution(false);

        /// <summary>
        /// Text of the first item in the first output, across all branches, or null when that
        /// output holds nothing.
        /// </summary>
        internal static string Status(GH_Component c) => c.Params.Output[0].VolatileData.AllData(true).FirstOrDefault()?.ToString();

        public void Dispose()
        {
            // Objects are removed from a copy of the list, because removing them changes
            // Doc.Objects during the loop.
            foreach (var o in Doc.Objects.ToList()) Doc.RemoveObject(o, false);
            // The canvas is detached only if it still shows this document.
            if (TestHost.Canvas.Document == Doc) TestHost.Canvas.Document = null;
            // Errors while deleting the folder are swallowed so that disposal does not throw.
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}

namespace TelleBex.Tests
{
    /// <summary>A browser-side WebSocket client of a builder's server.</summary>
    sealed class SocketClient : IDisposable
    {
        readonly System.Net.WebSockets.ClientWebSocket _ws = new System.Net.WebSockets.ClientWebSocket();
        /// <summary>
        /// Filled by the Receive thread and drained by Next on the test thread.
        /// </summary>
        readonly System.Collections.Concurrent.BlockingCollection<string> _inbox = new System.Collections.Concurrent.BlockingCollection<string>();

        internal SocketClient(int port, string origin = null)
        {
            // When an origin is given, it is sent as the Origin header of the upgrade request.
            if (origin != null) _ws.Options.SetRequestHeader("Origin", origin);
            _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(5000);
            // A background thread, so an unfinished receive loop does not keep the process alive.
            new Thread(Receive) { IsBackground = true }.Start();
        }

        void Receive()
        {
            // A 1 MiB buffer; longer messages are read in several pieces and joined below.
            var buffer = new byte[1 << 20];
            try
            {
                while (_ws.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    var sb = new System.Text.StringBuilder();
                    System.Net.WebSockets.WebSocketReceiveResult r;
                    // Reads pieces until EndOfMessage and joins their text into one inbox entry.
                    // The loop ends once the socket leaves the Open state or a read throws.
                    do { r = _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result; sb.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, r.Count)); }
                    while (!r.EndOfMessage);
                    _inbox.Add(sb.ToString());
                }
            }
            catch { }
        }

        /// <summary>The next message of that type, serving the UI queue while waiting.</summary>
        internal Newtonsoft.Json.Linq.JObject Next(string type, int timeoutMs = 5000)
        {
            // Messages of other types are taken out and dropped while searching. The search stops
            // at the first match, so later messages stay queued for the next call.
            Newtonsoft.Json.Linq.JObject found = null;
            // Returns null when no message of that type arrives within timeoutMs.
            TestHost.Pump(() =>
            {
                while (found == null && _inbox.TryTake(out var m))
                {
                    var o = Newtonsoft.Json.Linq.JObject.Parse(m);
                    if ((string)o["type"] == type) found = o;
                }
                return found != null;
            }, timeoutMs);
            return found;
        }

        internal void Send(object message)
        {
            // Serialised with Json.NET and sent as one complete text message.
            var bytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(message));
            _ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        internal static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // and only the number is kept.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>True when the port is listened on, and only on the loopback address.</summary>
        internal static bool ListensOnLoopbackOnly(int port)
        {
            // No listener on the port gives false, and so does any listener on an address other
            // than loopback.
            var listeners = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(e => e.Port == port).ToList();
            return listeners.Count > 0 && listeners.All(e => System.Net.IPAddress.IsLoopback(e.Address));
        }

        /// <summary>
        /// Abort drops the connection without a close handshake, which also ends the receive loop.
        /// </summary>
        public void Dispose() { try { _ws.Abort(); } catch { } }
    }
}
