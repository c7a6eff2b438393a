using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.IO;
using WebSocketSharp;
using WebSocketSharp.Server;
using WebSocketBehavior = WebSocketSharp.Server.WebSocketBehavior;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing.Text;
using Newtonsoft.Json;
using Fleck;
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using System.Runtime.Loader;
using System.Xml;
using System.Threading;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using System.Timers;

namespace TelleBex
{
    /// <summary>
    /// Each instance owns one server, its client list and every scan map. The maps are rebuilt on
    /// each full scan and read afterwards by the message handlers and the solution-end broadcaster.
    /// </summary>
    public class ObmetraWebRunnerComponent : GH_Component
    {
        /// <summary>
        /// Set once in the constructor. It picks the backend for starting the server, broadcasting,
        /// counting clients and launching browser windows.
        /// </summary>
        private bool _isWindows;
        /// <summary>
        /// Used only on Windows. Fleck calls its socket handlers on its own threads, so the client
        /// list below is read and changed only under _socketsLock.
        /// </summary>
        private Fleck.WebSocketServer _fleckServer;
        /// <summary>
        /// Holds accepted Windows connections: added on open after the origin check, removed on
        /// close, and emptied by StopServer.
        /// </summary>
        private List<IWebSocketConnection> _fleckSockets = new List<IWebSocketConnection>();
        private readonly object _socketsLock = new object();

        // macOS Backend
        private WebSocketSharp.Server.WebSocketServer _sharpServer;

        /// <summary>
        /// Cleared by StopServer. When it is false, the next solve tries to bind the port again.
        /// </summary>
        private bool _serverStarted = false;
        /// <summary>
        /// Stays false until the first full scan has run the window launch step. Only the Show
        /// input or a restart or port change makes the windows relaunch after that.
        /// </summary>
        private bool _windowsOpened = false;
        /// <summary>
        /// Starts null, so the first scan's signature differs from it and is broadcast.
        /// </summary>
        private string _lastStructureSig = null; // server-side dedupe: only broadcast when UI tree changes

        /// <summary>
        /// Maps each scanned control guid to its object. HandleMessage and HandleRangeMessage
        /// ignore any id that is not a key here, so only scanned controls can be changed from a
        /// page.
        /// </summary>
        private Dictionary<Guid, IGH_DocumentObject> _objectMap = new Dictionary<Guid, IGH_DocumentObject>();
        /// <summary>
        /// Sub-group label per toggle. Only labels containing "@" or "*" make the toggles in that
        /// group exclusive.
        /// </summary>
        private Dictionary<Guid, string> _subGroupMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Radio group per toggle. Switching one member on switches every other mapped member of
        /// the same group off.
        /// </summary>
        private Dictionary<Guid, string> _radioGroupMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Zone ("M" or "I") per mapped object for value_update entries. A missing entry falls back
        /// to "M".
        /// </summary>
        private Dictionary<Guid, string> _objectZoneMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Live objects whose text is joined with "\n" in OnSolutionEnd instead of "&lt;br&gt;" or
        /// "\r\n".
        /// </summary>
        internal HashSet<Guid> _liveTableGuids = new HashSet<Guid>();
        /// <summary>
        /// Case-insensitive keys, so a button that names its content in a different letter case
        /// still matches in the missing-content check.
        /// </summary>
        internal Dictionary<string, WebWindowDecl> _webWindows = new Dictionary<string, WebWindowDecl>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, WebContentDecl> _webContents = new Dictionary<string, WebContentDecl>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Web button guid to the content name it targets. Every distinct value is checked against
        /// _webContents after each scan.
        /// </summary>
        internal Dictionary<Guid, string> _webButtonContentKey = new Dictionary<Guid, string>();
        /// <summary>
        /// Objects re-read after every solution. An entry is sent only when _liveObjectZoneMap also
        /// holds its guid.
        /// </summary>
        internal Dictionary<Guid, IGH_DocumentObject> _liveObjectMap = new Dictionary<Guid, IGH_DocumentObject>();
        internal Dictionary<Guid, string> _liveObjectZoneMap = new Dictionary<Guid, string>();
        /// <summary>
        /// ui_state.json is read once per component instance, from the folder of the solve that
        /// first loads it.
        /// </summary>
        private bool _positionsLoaded = false;
        private bool _eventsAttached = false;
        /// <summary>
        /// Value lists whose options and selection are re-sent after solutions. The switch map is
        /// only tested for membership.
        /// </summary>
        private Dictionary<Guid, string> _valueListZoneMap = new Dictionary<Guid, string>();
        private Dictionary<Guid, bool> _valueListSwitchMap = new Dictionary<Guid, bool>();
        /// <summary>
        /// Per-id signature of the last value sent from OnSolutionEnd. It is cleared on every
        /// rescan, so the next solution end resends every live value.
        /// </summary>
        private Dictionary<string, string> _lastSentValues = new Dictionary<string, string>();
        /// <summary>
        /// Tooltip and language tables are reloaded only when their CSV path or last write time
        /// changes, or when the cached table is empty.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _tooltipData = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, string>> _languageData = new Dictionary<string, Dictionary<string, string>>();
        private List<string> _availableLanguages = new List<string>();

        /// <summary>
        /// Keyed by zone ("M", "I"). The whole dictionary is written to ui_state.json on each save.
        /// </summary>
        private Dictionary<string, WindowPosition> _positions = new Dictionary<string, WindowPosition>();
        private string _positionsFile = "";
        /// <summary>
        /// Latest build_ui JSON, sent to each new connection. While it is empty, a connection
        /// triggers a recompute so that a scan produces it.
        /// </summary>
        private string _cachedUiJson = "";
        /// <summary>
        /// Project name, sent as "id" in build_ui and value_update messages.
        /// </summary>
        private string _fileId = "";
        /// <summary>
        /// Matches the Port input's default, so a first solve on 8181 does not count as a port
        /// change.
        /// </summary>
        private int _currentPort = 8181;
        /// <summary>
        /// MinValue makes the first auto-update tick due at once.
        /// </summary>
        private DateTime _lastAutoUpdate = DateTime.MinValue;
        private DateTime _lastTooltipCsvMod = DateTime.MinValue;
        private string _lastTooltipCsvPath = "";
        private DateTime _lastLanguageCsvMod = DateTime.MinValue;
        private string _lastLanguageCsvPath = "";

        // Links between tabs, sections, elements and sub-cards collected by the scanner
        private Dictionary<string, List<string>> _tabLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys compare case-insensitively. The scanner fills these through the ScanContext, and
        /// they are sent under "links" in build_ui.
        /// </summary>
        private Dictionary<string, List<string>> _sectionLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by guid. The maps are converted to string keys when the UI package is built,
        /// because JSON object keys are strings.
        /// </summary>
        private Dictionary<Guid, List<string>> _elementLinks = new Dictionary<Guid, List<string>>();
        private Dictionary<string, List<string>> _subCardLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Attribute Editor — 1s timer polls selection state so Info panel tracks headless selections too
        private System.Timers.Timer _attrTimer;
        /// <summary>
        /// Guards creation and teardown of _attrTimer, which may happen from the solver and from
        /// document removal.
        /// </summary>
        private readonly object _attrTimerLock = new object();
        private volatile bool _attrDirty = true;            // RhinoCommon selection events set this; timer reads it
        private int _attrCleanTicks = 0;                    // counts idle ticks since last change; reset on any change
        private Guid _lastAttrObjectId = Guid.Empty;        // track which object we last pushed (even if deselected)
        private string _lastAttrJson = "";                  // track attribute JSON to avoid redundant pushes
        private bool _autoTickScheduled = false;            // ScheduleSolution storm guard
        /// <summary>
        /// Attribute panel settings for each zone. If both are null after a scan, the selection
        /// timer is not started.
        /// </summary>
        private AttrEditorConfig _attrConfigM = null;
        private AttrEditorConfig _attrConfigI = null;

        // Live transport
        private Engine.WebSocketTransport _transport;
        /// <summary>
        /// Created lazily on first use by either backend's message callback. It sends through
        /// BroadcastToAll, and HandleMessage is subscribed once, at creation.
        /// </summary>
        internal Engine.WebSocketTransport Transport
        {
            get
            {
                if (_transport == null)
                {
                    _transport = new Engine.WebSocketTransport(BroadcastToAll);
                    _transport.OnMessage += HandleMessage;
                }
                return _transport;
            }
        }


        /// <summary>
        /// Only detects the platform. Servers, maps and timers are created later, during solves.
        /// </summary>
        public ObmetraWebRunnerComponent()
          : base("Obmetra Web Runner", "ObmetraWebRun",
              ObmetraVersion.DisplayV,
              "Params", "TelleBex")
        {
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Input order 0–7 must match the DA.GetData indexes in SolveInstance. Every input is
        /// optional, so unconnected ones keep their defaults.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Port", "Port", "Server Port (Default 8181)", GH_ParamAccess.item, 8181);
            pManager.AddIntegerParameter("Auto Update", "Auto", "Auto-update interval in milliseconds (0=off)", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("App Title", "Title", "Project Name (for HTML filename)", GH_ParamAccess.item, "TelleBex Sunfish");
            pManager.AddBooleanParameter("Always On Top", "Top", "Windows stay on top", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Restart Server", "Restart", "Restart websocket server", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Show Window", "Show", "Reopen browser windows", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Show User Attributes", "Attr",
                "Show Rhino object UserStrings in Info panel: 0=Off, 1=First card, 2=Last card, 3=Top of panel, 4=Bottom of panel",
                GH_ParamAccess.item, 1);
            // This input has no default, so styleJson stays null when nothing is connected and the
            // style defaults in ScanAndBroadcast apply.
            pManager.AddTextParameter("Design Options", "Design", "Connect Styler", GH_ParamAccess.item);
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].Optional = true;
            }
        }

        /// <summary>
        /// Status carries the server summary plus any scan warnings. Elements holds one "Type,
        /// Name, Value" string per mapped control.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Connection status", GH_ParamAccess.item);
            pManager.AddTextParameter("Elements", "Elements", "List: Type, Name, Value, Type, Name, Value...", GH_ParamAccess.list);
        }

        /// <summary>
        /// Stops the server and the selection timer, and detaches the SolutionEnd handler before
        /// calling the base, so no callback reaches a removed component through these hooks.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            StopServer();
            StopAttrTimer();
            if (_eventsAttached)
            {
                document.SolutionEnd -= OnSolutionEnd;
                _eventsAttached = false;
            }
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Copies the socket list under the lock and closes the copies outside it, so OnClose
        /// handlers that take the same lock do not wait on this thread. Each teardown step has its
        /// own try, so a failure in one does not skip the others.
        /// </summary>
        private void StopServer()
        {
            try {
                List<IWebSocketConnection> socketsToClose;
                lock (_socketsLock)
                {
                    socketsToClose = _fleckSockets.ToList();
                    _fleckSockets.Clear();
                }
                foreach (var s in socketsToClose) s.Close();
            } catch { }

            try { if (_fleckServer != null) _fleckServer.Dispose(); } catch { }

            try { if (_sharpServer != null) _sharpServer.Stop(); } catch { }

            // Nulling both servers makes the next solve that reaches the start step create fresh
            // instances.
            _fleckServer = null; _sharpServer = null;
            _serverStarted = false;
        }

        // Collected during SolveInstance, flushed to status output at the end
        private List<string> _solveWarnings = new List<string>();
        /// <summary>
        /// _solveWarnings is cleared at the start of each solve. _persistedWarnings is replaced
        /// only after a full scan, so auto-update ticks that skip the scan keep showing the last
        /// scan's alerts.
        /// </summary>
        private List<string> _persistedWarnings = new List<string>();

        /// <summary>
        /// Runs the whole cycle each solve. It reads inputs, resolves folders, restarts the server
        /// on request, checks the HTML file, then either performs a full scan with window launch
        /// or, on a due auto tick, sends only current values. Status and elements are written last.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            _solveWarnings.Clear();
            // These defaults mirror the registered input defaults, because DA.GetData leaves the
            // variable unchanged when an input supplies nothing.
            int port = 8181;
            int autoUpdate = 0;
            string appTitle = "TelleBex Sunfish";
            bool alwaysOnTop = false;
            bool restart = false;
            bool showWindow = false;
            int attrInputValue = 1; // 1=CardTop, 2=CardBottom, 3=PanelTop, 4=PanelBottom
            string styleJson = null;
            DA.GetData(0, ref port);
            DA.GetData(1, ref autoUpdate);
            DA.GetData(2, ref appTitle);
            DA.GetData(3, ref alwaysOnTop);
            DA.GetData(4, ref restart);
            DA.GetData(5, ref showWindow);
            DA.GetData(6, ref attrInputValue);
            DA.GetData(7, ref styleJson);

            // Always compute the I-zone fallback from Runner input (overridden later by [ATTR] card if present)
            AttrEditorConfig attrInputConfigI = null;
            // A value outside 1–4, such as 0, leaves attrInputConfigI null, so no I-zone attribute
            // panel comes from this input. For example, 2 maps to position "last".
            if (attrInputValue >= 1 && attrInputValue <= 4)
            {
                string posId = attrInputValue switch { 1 => "first", 2 => "last", 3 => "top", 4 => "bottom", _ => "first" };
                attrInputConfigI = new AttrEditorConfig { zone = "I", position = posId, enabled = true };
            }

            var doc = this.OnPingDocument();
            if (doc == null) return;

            // Example: a saved file C:\P\Bridge.gh gives appFolder C:\P\TelleBex_Bridge, with
            // assets in Obmetra_Assets and CSVs in Obmetra_Assets\Extras. An unsaved document uses
            // Documents\TelleBex\TelleBex_Untitled.
            string basePath = doc.IsFilePathDefined ? Path.GetDirectoryName(doc.FilePath) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TelleBex");
            string projectName = doc.IsFilePathDefined ? Path.GetFileNameWithoutExtension(doc.FilePath) : "Untitled";
            string appFolder = Path.Combine(basePath, "TelleBex_" + projectName);
            string assetFolder = Path.Combine(appFolder, "Obmetra_Assets");
            string extrasFolder = Path.Combine(assetFolder, "Extras");
            // The path is reassigned every solve, but positions are loaded only once, so after the
            // document moves, later saves go to the new folder without a reload from it.
            _positionsFile = Path.Combine(appFolder, "ui_state.json");

            // Resetting _windowsOpened here makes this same solve rescan and relaunch the windows
            // once the new server is up.
            if (restart || port != _currentPort)
            {
                StopServer();
                _currentPort = port;
                _serverStarted = false;
                _windowsOpened = false;
            }

            // An empty title falls back to index.html. Otherwise the sanitized title names the
            // page, e.g. "TelleBex Sunfish" gives a file named from SanitizeFileName of that text.
            string fileName = string.IsNullOrEmpty(appTitle) ? "index" : TelleBex.Engine.ObmetraPlatform.SanitizeFileName(appTitle);
            string htmlPath = Path.Combine(appFolder, fileName + ".html");

            // The page must already exist in the app folder. Without it the solve stops before any
            // server is started.
            if (!File.Exists(htmlPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fileName + ".html not found in " + appFolder);
                return;
            }

            if (!_positionsLoaded)
            {
                LoadPositions();
                _positionsLoaded = true;
            }
            // Ensures both zone entries exist before launch and before the UI package reads them.
            if (!_positions.ContainsKey("M")) _positions["M"] = new WindowPosition();
            if (!_positions.ContainsKey("I")) _positions["I"] = new WindowPosition();

            JObject styleObj = null;
            // Invalid JSON only adds a warning, and styleObj stays null, so the toolbar and tab
            // defaults apply.
            if (!string.IsNullOrEmpty(styleJson))
            {
                try { styleObj = JObject.Parse(styleJson); } catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Design is not valid JSON: " + ex.Message); }
            }

            // Runs when the server is not yet started: on the first solve, after a restart or port
            // change, or after an earlier bind failure.
            if (!_serverStarted)
            {
                try
                {
                    if (_isWindows)
                    {
                        try
                        {
                            // First try binds 127.0.0.1. Any exception falls to a second server on
                            // "localhost" with the same handler but without
                            // RestartAfterListenError.
                            _fleckServer = new Fleck.WebSocketServer($"ws://127.0.0.1:{port}");
                            _fleckServer.RestartAfterListenError = true;
                            _fleckServer.Start(socket => { ConfigFleckSocket(socket); });
                        }
                        catch
                        {
                            _fleckServer = new Fleck.WebSocketServer($"ws://localhost:{port}");
                            _fleckServer.Start(socket => { ConfigFleckSocket(socket); });
                        }
                    }
                    else
                    {
                        // The factory gives each WebSocketSharp session its own service instance
                        // that points back to this component.
                        _sharpServer = new WebSocketSharp.Server.WebSocketServer(System.Net.IPAddress.Loopback, port);
                        _sharpServer.AddWebSocketService<ObmetraWebSocketService>("/", () => new ObmetraWebSocketService(this));
                        _sharpServer.Start();
                    }
                    _serverStarted = true;
                }
                catch (Exception ex)
                {
                    // The failure text goes to Status and the solve ends before scanning.
                    // _serverStarted stays false, so the next solve tries again.
                    DA.SetData(0, "Port Busy: " + ex.Message);
                    return;
                }
            }

            bool doUpdate = false;
            // Example with Auto = 500: a solve at least 500 ms after the last due tick sets
            // doUpdate. One scheduled solution 500 ms ahead keeps the ticks coming.
            if (autoUpdate > 0)
            {
                TimeSpan elapsed = DateTime.Now - _lastAutoUpdate;
                if (elapsed.TotalMilliseconds >= autoUpdate)
                {
                    doUpdate = true;
                    _lastAutoUpdate = DateTime.Now;
                }
                // Guard against the return-0 loop: only keep one pending tick scheduled at a time.
                if (!_autoTickScheduled)
                {
                    // The callback clears the guard and expires this component without recomputing
                    // at once, because the scheduled solution then runs it.
                    _autoTickScheduled = true;
                    this.OnPingDocument().ScheduleSolution(autoUpdate, _ => { _autoTickScheduled = false; ExpireSolution(false); });
                }
            }

            // The primary screen's working area gives the default window placement when no saved
            // geometry exists.
            var screenRect = Eto.Forms.Screen.PrimaryScreen.WorkingArea;
            int screenX = (int)screenRect.X;
            int screenY = (int)screenRect.Y;
            int screenRight = (int)(screenRect.X + screenRect.Width);

            _fileId = projectName;

            // On Windows this counts accepted sockets. On the other backend it reports whether the
            // server is listening rather than counting sessions.
            bool hasClients;
            lock (_socketsLock)
            {
                hasClients = _isWindows ? _fleckSockets.Count > 0 : (_sharpServer != null && _sharpServer.IsListening);
            }

            // Covers a page that connected before any scan: its open handler expired the solution,
            // and this flag forces the scan that builds the cached UI. Auto ticks do not force it.
            bool needsForceHandshake = string.IsNullOrEmpty(_cachedUiJson) && hasClients && !doUpdate;

            // A full scan runs on the first pass, when Show is true, or for the forced handshake.
            // Otherwise a due auto tick with mapped controls only sends values.
            if (!_windowsOpened || showWindow || needsForceHandshake)
            {
                ScanAndBroadcast(doc, appFolder, assetFolder, extrasFolder, styleObj, attrInputConfigI, appTitle);

                // Cache warnings to persist across auto-update ticks
                _persistedWarnings = new List<string>(_solveWarnings);

                if (!_windowsOpened || showWindow)
                {
                    var allGroups = doc.Objects.OfType<GH_Group>().Where(g => !string.IsNullOrEmpty(g.NickName) && g.NickName.StartsWith("#")).ToList();
                    bool hasM = allGroups.Any(g => !g.NickName.Substring(1).TrimStart().StartsWith("i", StringComparison.OrdinalIgnoreCase));
                    bool hasI = allGroups.Any(g => g.NickName.Substring(1).TrimStart().StartsWith("i", StringComparison.OrdinalIgnoreCase));

                    if (hasM)
                    {
                        // Default M window: 10 px in from the top-left of the working area,
                        // 350×800. Saved geometry replaces it only when both width and height are
                        // positive.
                        int mX = screenX + 10, mY = screenY + 10, mW = 350, mH = 800;
                        if (_positions.TryGetValue("M", out var mPos) && mPos.w > 0 && mPos.h > 0) { mX = mPos.x; mY = mPos.y; mW = mPos.w; mH = mPos.h; }
                        LaunchBrowser(htmlPath, mX, mY, mW, mH, alwaysOnTop, "M", "ObmetraProfile_M");
                        // Writes the geometry actually used back to ui_state.json straight away.
                        SavePosition("M", mX, mY, mW, mH);
                    }
                    if (hasI)
                    {
                        int iW = 350, iH = 800;
                        int iX = screenRight - iW - 10, iY = screenY + 10;
                        if (_positions.TryGetValue("I", out var iPos) && iPos.w > 0 && iPos.h > 0) { iX = iPos.x; iY = iPos.y; iW = iPos.w; iH = iPos.h; }
                        LaunchBrowser(htmlPath, iX, iY, iW, iH, alwaysOnTop, "I", "ObmetraProfile_I");
                        SavePosition("I", iX, iY, iW, iH);
                    }

                    // Set even when neither kind of group exists, so windows are relaunched only
                    // by Show, a restart or a port change.
                    _windowsOpened = true;
                }
            }
            else if (doUpdate && _objectMap.Count > 0)
            {
                // Sends panels and control values without rescanning the document.
                BroadcastValueUpdates(doc);
            }

            int clientCount;
            lock (_socketsLock)
            {
                // Client count for the status line. On the other backend it is WebSocketSharp's
                // session total.
                clientCount = _isWindows ? _fleckSockets.Count : (_sharpServer != null ? _sharpServer.WebSocketServices.SessionCount : 0);
            }
            string autoStatus = autoUpdate > 0 ? $" Auto:{autoUpdate}ms" : "";
            // Example: "Running (8181) - 2 Clients Auto:500ms - Windows", followed by any
            // persisted alerts.
            DA.SetData(0, BuildStatusString($"Running ({port}) - {clientCount} Clients{autoStatus} - {(_isWindows ? "Windows" : "Mac")}", _persistedWarnings));

            var elementsList = new List<string>();
            // One entry per mapped control, in map order, from GetElementInfo.
            foreach (var kvp in _objectMap)
                elementsList.Add(GetElementInfo(kvp.Value));
            DA.SetDataList(1, elementsList);
        }

        /// <summary>
        /// Wraps each warning in its own alert block under the base line. With no warnings, or a
        /// null list, the base status is returned as is.
        /// </summary>
        private string BuildStatusString(string baseStatus, List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return baseStatus;
            var sb = new StringBuilder(baseStatus);
            foreach (var w in warnings)
            {
                sb.Append("\n------ ALERT ------");
                sb.Append($"\n{w}");
                sb.Append("\n--------");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets up the per-connection handlers. Fleck calls them on its own threads, so list access
        /// is locked and solution work is sent to the UI thread.
        /// </summary>
        private void ConfigFleckSocket(IWebSocketConnection socket)
        {
            socket.OnOpen = () =>
            {
                // A connection whose origin IsLocalPageOrigin rejects is closed before it joins
                // the broadcast list.
                if (!Engine.ObmetraPlatform.IsLocalPageOrigin(socket.ConnectionInfo.Origin)) { socket.Close(); return; }
                lock (_socketsLock) { _fleckSockets.Add(socket); }
                // Clearing the last attribute signature and marking it dirty makes the next timer
                // tick resend the current selection to the new page.
                _lastAttrObjectId = Guid.Empty; _lastAttrJson = ""; _attrDirty = true; // a new page holds no selection yet
                // With a cached UI the page gets it at once. Without one, a recompute on the UI
                // thread reaches SolveInstance's forced handshake, which scans and broadcasts.
                if (!string.IsNullOrEmpty(_cachedUiJson)) socket.Send(_cachedUiJson);
                else Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => ExpireSolution(true)));
            };
            socket.OnClose = () => { lock (_socketsLock) { _fleckSockets.Remove(socket); } };
            // Every message goes through the Transport, which raises OnMessage and so reaches
            // HandleMessage.
            socket.OnMessage = msg => { Transport.RaiseMessage(msg); };
        }

        /// <summary>
        /// The Windows branch sends to a snapshot taken under the lock, and each send has its own
        /// catch, so one broken socket does not stop delivery to the others. The other backend
        /// broadcasts to every session of its services.
        /// </summary>
        private void BroadcastToAll(string json)
        {
            if (_isWindows)
            {
                List<IWebSocketConnection> socketsCopy;
                lock (_socketsLock) { socketsCopy = _fleckSockets.ToList(); }
                foreach (var s in socketsCopy) { try { s.Send(json); } catch { } }
            }
            else if (_sharpServer != null)
            {
                _sharpServer.WebSocketServices.Broadcast(json);
            }
        }

        /// <summary>
        /// Used to skip building updates when nobody listens. On the WebSocketSharp side it reports
        /// true if any service host has a session, and true if the check throws.
        /// </summary>
        private bool HasConnectedClients()
        {
            if (_isWindows) { lock (_socketsLock) return _fleckSockets.Count > 0; }
            if (_sharpServer == null) return false;
            try { foreach (var host in _sharpServer.WebSocketServices.Hosts) if (host.Sessions.Count > 0) return true; return false; }
            catch { return true; } // assume connected if check fails, so broadcast still happens
        }

        private void LaunchBrowser(string path, int x, int y, int w, int h, bool alwaysOnTop, string zone, string profileName)
        {
            if (_isWindows)
            {
                string urlWithHash = new Uri(path).AbsoluteUri + "#" + zone;
                string profilePath = Path.Combine(Path.GetTempPath(), "ObmetraProfiles", profileName);
                if (!Directory.Exists(profilePath)) Directory.CreateDirectory(profilePath);

                string args = $"--app=\"{urlWithHash}\" --window-position={x},{y} --window-size={w},{h} --user-data-dir=\"{profilePath}\"";
                if (alwaysOnTop) args += " --always-on-top";

                // Tries Edge first, then google-chrome. If both fail to start, nothing is
                // reported.
                try { Process.Start(new ProcessStartInfo { FileName = "msedge", Arguments = args, UseShellExecute = true }); }
                catch { try { Process.Start(new ProcessStartInfo { FileName = "google-chrome", Arguments = args, UseShellExecute = true }); } catch { } }
            }
            else
            {
                string urlWithHash = new Uri(path).AbsoluteUri + "#" + zone;
                string profilePath = Path.Combine(Path.GetTempPath(), "ObmetraProfiles", profileName);
                string aot = alwaysOnTop ? " --always-on-top" : "";
                // On the other platform the launch is handed to the platform helper. The launcher
                // name it returns is only logged.
                string launcher = Engine.ObmetraPlatform.LaunchMacAppWindow(urlWithHash, x, y, w, h, profilePath, aot);
                Engine.ObmetraPlatform.LogQuiet($"runner launch [{zone}] via {launcher}");
            }
        }

        /// <summary>
        /// Reads ui_state.json once. A file that deserializes to null gives an empty dictionary,
        /// and a read or parse error keeps the current one.
        /// </summary>
        private void LoadPositions()
        {
            if (_positionsLoaded) return;
            _positionsLoaded = true;
            if (File.Exists(_positionsFile))
                try { _positions = JsonConvert.DeserializeObject<Dictionary<string, WindowPosition>>(File.ReadAllText(_positionsFile)) ?? new Dictionary<string, WindowPosition>(); } catch { }
        }

        /// <summary>
        /// Creates the zone entry if needed, overwrites its geometry, and writes the whole
        /// positions file.
        /// </summary>
        private void SavePosition(string zone, int x, int y, int w, int h)
        {
            if (!_positions.TryGetValue(zone, out var pos))
            {
                pos = new WindowPosition();
                _positions[zone] = pos;
            }
            pos.x = x; pos.y = y; pos.w = w; pos.h = h;
            SaveState();
        }

        /// <summary>
        /// Called for save_ui_state. Each null argument leaves its field untouched. Zoom is parsed
        /// with the invariant culture ("1.25" gives 1.25) and copied to the other zone. Theme and
        /// language are stored here, and the file is written once at the end.
        /// </summary>
        public void SaveUIState(string zone, string activeTab, string sectionsJson, string zoomStr, string theme, string language)
        {
            if (!_positions.TryGetValue(zone, out var pos))
            {
                pos = new WindowPosition();
                _positions[zone] = pos;
            }
            if (activeTab != null) pos.activeTab = activeTab;
            // A malformed sections payload is ignored and the previous sections stay.
            if (sectionsJson != null) { try { pos.sections = JsonConvert.DeserializeObject<Dictionary<string, bool>>(sectionsJson); } catch { } }
            if (zoomStr != null && double.TryParse(zoomStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double z)) { pos.zoom = z; SyncZoomToOtherPanel(zone, z); }
            if (language != null) pos.language = language;
            if (theme != null)
            {
                // Theme is a global flag — mirror to both zones in memory + cross-sync to the other window
                if (!_positions.TryGetValue("M", out var mPos)) { mPos = new WindowPosition(); _positions["M"] = mPos; }
                if (!_positions.TryGetValue("I", out var iPos)) { iPos = new WindowPosition(); _positions["I"] = iPos; }
                mPos.theme = theme;
                iPos.theme = theme;
                SyncThemeToOtherPanel(zone, theme);
            }
            SaveState();
        }

        /// <summary>
        /// Sends sync_theme to every connected page, the one that changed it included. The
        /// in-memory copy for both zones is set by SaveUIState.
        /// </summary>
        private void SyncThemeToOtherPanel(string sourceZone, string theme)
        {
            try
            {
                // Theme is app-wide (not per-panel). Send { type: "sync_theme", value } to every
                // connected page.
                var msg = new { type = "sync_theme", value = theme };
                BroadcastToAll(JsonConvert.SerializeObject(msg));
            }
            catch { }
        }

        /// <summary>
        /// Any zone other than "M" maps to "M" as the other zone. The other zone's zoom changes in
        /// memory only, and SaveUIState writes the file afterwards.
        /// </summary>
        private void SyncZoomToOtherPanel(string sourceZone, double zoom)
        {
            try
            {
                // Example: a zoom change in "I" updates the entry for "M", and the reverse.
                string otherZone = sourceZone == "M" ? "I" : "M";
                if (!_positions.TryGetValue(otherZone, out var pos)) { pos = new WindowPosition(); _positions[otherZone] = pos; }
                pos.zoom = zoom;
                var msg = new { type = "sync_zoom", value = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                BroadcastToAll(JsonConvert.SerializeObject(msg));
            }
            catch { }
        }

        /// <summary>
        /// Sets the language on both zone entries, saves, and sends one sync_language message to
        /// all pages.
        /// </summary>
        public void SyncLanguageToOtherPanel(string sourceZone, string language)
        {
            // Language is app-wide — update both zones' saved position and broadcast once.
            if (!_positions.TryGetValue("M", out var mPos)) { mPos = new WindowPosition(); _positions["M"] = mPos; }
            if (!_positions.TryGetValue("I", out var iPos)) { iPos = new WindowPosition(); _positions["I"] = iPos; }
            mPos.language = language;
            iPos.language = language;
            SaveState();
            var msg = new { type = "sync_language", value = language };
            BroadcastToAll(JsonConvert.SerializeObject(msg));
        }

        /// <summary>
        /// Sends activate_link with the target card and deactivate flag to every connected page.
        /// </summary>
        public void SendLinkToInfoPanel(string targetCard, bool deactivate = false)
        {
            var msg = new { type = "activate_link", target = targetCard, deactivate = deactivate };
            BroadcastToAll(JsonConvert.SerializeObject(msg));
        }

        /// <summary>
        /// Write errors, such as a locked file, are swallowed, so a failed save leaves only the
        /// in-memory state.
        /// </summary>
        private void SaveState()
        {
            try { File.WriteAllText(_positionsFile, JsonConvert.SerializeObject(_positions, Newtonsoft.Json.Formatting.Indented)); } catch { }
        }

        /// <summary>
        /// Rebuilds the whole UI description. It refreshes the CSV caches, has the scanner fill the
        /// shared maps, resolves the attribute-panel configs, updates the CSV files, and serializes
        /// one build_ui package. The package is cached for new connections and broadcast only when
        /// its structure signature changes.
        /// </summary>
        private void ScanAndBroadcast(GH_Document doc, string appFolder, string assetFolder, string extrasFolder, JObject styleObj, AttrEditorConfig attrInputConfigI, string title)
        {
            if (doc == null) return;

            // Cleared instead of replaced, because the ScanContext below receives these same
            // instances and the handlers read the fields afterwards.
            _objectMap.Clear(); _liveObjectMap.Clear(); _liveObjectZoneMap.Clear(); _valueListZoneMap.Clear(); _valueListSwitchMap.Clear();
            _subGroupMap.Clear(); _radioGroupMap.Clear(); _objectZoneMap.Clear(); _lastSentValues.Clear();
            _tabLinks.Clear(); _sectionLinks.Clear(); _elementLinks.Clear(); _subCardLinks.Clear();
            _liveTableGuids.Clear(); _webWindows.Clear(); _webContents.Clear(); _webButtonContentKey.Clear();

            if (!Directory.Exists(extrasFolder)) Directory.CreateDirectory(extrasFolder);

            // Work out language.csv path for cache
            string langCsvPathForCache = Path.Combine(extrasFolder, "language.csv");
            if (!File.Exists(langCsvPathForCache)) langCsvPathForCache = Path.Combine(assetFolder, "language.csv");

            // Reloads languages when the file is missing, the chosen path changed, its UTC write
            // time differs from the cached one, or nothing is loaded yet.
            if (!File.Exists(langCsvPathForCache) || langCsvPathForCache != _lastLanguageCsvPath || (File.Exists(langCsvPathForCache) && File.GetLastWriteTimeUtc(langCsvPathForCache) != _lastLanguageCsvMod) || _languageData.Count == 0)
            {
                (_languageData, _availableLanguages) = Engine.ObmetraCsvStore.LoadLanguages(extrasFolder, assetFolder);
                _lastLanguageCsvPath = langCsvPathForCache;
                if (File.Exists(langCsvPathForCache)) _lastLanguageCsvMod = File.GetLastWriteTimeUtc(langCsvPathForCache);
            }

            // Same Extras-first lookup as for languages. Tooltips are loaded after languages
            // because LoadTooltips takes the available language list.
            string tooltipCsvPath = Path.Combine(extrasFolder, "tooltips.csv");
            if (!File.Exists(tooltipCsvPath)) { tooltipCsvPath = Path.Combine(assetFolder, "tooltips.csv"); }

            if (!File.Exists(tooltipCsvPath) || tooltipCsvPath != _lastTooltipCsvPath || (File.Exists(tooltipCsvPath) && File.GetLastWriteTimeUtc(tooltipCsvPath) != _lastTooltipCsvMod) || _tooltipData.Count == 0)
            {
                _tooltipData = Engine.ObmetraCsvStore.LoadTooltips(extrasFolder, assetFolder, _availableLanguages);
                _lastTooltipCsvPath = tooltipCsvPath;
                if (File.Exists(tooltipCsvPath)) _lastTooltipCsvMod = File.GetLastWriteTimeUtc(tooltipCsvPath);
            }

            // Defaults apply unless the Design JSON supplies that key. For example
            // {"toolbarSize":40} changes only the toolbar size.
            int toolbarSize = 32;
            string toolbarLabels = "inside";
            string tabLabelMode = "labels";
            int tabIconSize = 16;
            if (styleObj != null)
            {
                if (styleObj["toolbarSize"] != null) toolbarSize = (int)styleObj["toolbarSize"];
                if (styleObj["toolbarLabels"] != null) toolbarLabels = (string)styleObj["toolbarLabels"];
                if (styleObj["tabLabels"] != null) tabLabelMode = (string)styleObj["tabLabels"];
                if (styleObj["tabIconSize"] != null) tabIconSize = (int)styleObj["tabIconSize"];
            }

            var ctx = new Engine.ScanContext
            {
                ObjectMap = _objectMap,
                LiveObjectMap = _liveObjectMap,
                LiveObjectZoneMap = _liveObjectZoneMap,
                LiveTableGuids = _liveTableGuids,
                ValueListZoneMap = _valueListZoneMap,
                ValueListSwitchMap = _valueListSwitchMap,
                SubGroupMap = _subGroupMap,
                RadioGroupMap = _radioGroupMap,
                WebWindows = _webWindows,
                WebContents = _webContents,
                WebButtonContentKey = _webButtonContentKey,
                SolveWarnings = _solveWarnings,
                TabLinks = _tabLinks,
                SectionLinks = _sectionLinks,
                ElementLinks = _elementLinks,
                SubCardLinks = _subCardLinks,
                ObjectZoneMap = _objectZoneMap
            };
            // The scanner writes into every map in ctx and returns the elements, toolbars, tab and
            // section names, the attribute configs for both zones, and the design settings.
            var scanner = new Engine.TelleBexScanner(ctx);
            var elements = scanner.ScanDocumentForUI(doc, out var toolbars, out var allTabs, out var allSections, out var attrConfigM, out var attrConfigI, out var designConfig, toolbarSize, toolbarLabels);

            // Web button targeting a content name that doesn't exist → warn the designer.
            foreach (string contentName in _webButtonContentKey.Values.Distinct())
                if (!_webContents.ContainsKey(contentName))
                    _solveWarnings.Add($"Button [WEB: {contentName}] has no matching content in [CONFIG][WEB].");

            // An I-zone [ATTR] config without a position takes the Attr input's position, or is
            // dropped when that input is off. With no card at all, the input config is used. For
            // example, Attr = 2 and a card with no position gives "last".
            _attrConfigM = attrConfigM;
            if (attrConfigI != null && string.IsNullOrEmpty(attrConfigI.position))
            {
                if (attrInputConfigI != null) attrConfigI.position = attrInputConfigI.position;
                else attrConfigI = null;
            }
            _attrConfigI = attrConfigI ?? attrInputConfigI;

            // Gathers the text to translate. Element and toolbar names become tooltip keys.
            // Heading and text values, list options, and context labels after a leading "-" become
            // option keys; e.g. context "- Size " yields "Size".
            HashSet<string> allTooltips = new HashSet<string>();
            HashSet<string> allOptions = new HashSet<string>();
            foreach (var el in elements)
            {
                if (!string.IsNullOrEmpty(el.name)) allTooltips.Add(el.name);
                if (el.type == "h1" || el.type == "h2" || el.type == "h3" || el.type == "text" || el.type == "scribble")
                {
                    string sVal = el.val?.ToString();
                    if (!string.IsNullOrEmpty(sVal)) allOptions.Add(sVal);
                }
                if (el.type == "multiselect" || el.type == "dropdown" || el.type == "cycle")
                {
                    if (el.options != null) foreach (var opt in el.options) if (!string.IsNullOrEmpty(opt)) allOptions.Add(opt);
                }
                if (!string.IsNullOrEmpty(el.context) && el.context.StartsWith("-"))
                {
                    string lbl = el.context.Substring(1).Trim();
                    if (!string.IsNullOrEmpty(lbl)) allOptions.Add(lbl);
                }
            }
            foreach (var tb in toolbars)
            {
                foreach (var item in tb.items)
                {
                    if (!string.IsNullOrEmpty(item.name)) allTooltips.Add(item.name);
                    if (item.menu != null) foreach (var sub in item.menu) if (!string.IsNullOrEmpty(sub.name)) allTooltips.Add(sub.name);
                }
            }

            // Writes the collected keys into the CSV files in the Extras folder, which the cache
            // checks above read on a later scan.
            Engine.ObmetraCsvStore.UpdateTooltipsCSV(extrasFolder, allTooltips.ToList(), _availableLanguages);
            Engine.ObmetraCsvStore.UpdateLanguageCSV(extrasFolder, allTooltips.ToList(), allTabs, allSections, allOptions.ToList());
            Engine.ObmetraCsvStore.UpdateIconsCSV(extrasFolder, elements, toolbars);

            // Saved window state travels to the pages as posm and posw. Either may be null if its
            // zone has no entry.
            _positions.TryGetValue("M", out var mPos);
            _positions.TryGetValue("I", out var iPos);

            // Short keys are what the page reads. c holds elements, t toolbars, a window and
            // attribute settings, tt tooltips, and ds the design values, or null when the scanner
            // found no design settings.
            var uiPackage = new
            {
                type = "build_ui",
                id = _fileId,
                c = elements,
                t = toolbars,
                a = new
                {
                    on = true,
                    title = title,
                    defW = 350,
                    defWm = 350,
                    defWw = 800,
                    posm = mPos,
                    posw = iPos,
                    cfgM = _attrConfigM,
                    cfgI = _attrConfigI,
                    tabLabels = tabLabelMode,
                    tabIconSize = tabIconSize
                },
                tt = _tooltipData,
                avLangs = _availableLanguages,
                langData = _languageData,
                links = new
                {
                    tab = _tabLinks,
                    section = _sectionLinks,
                    element = _elementLinks.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value),
                    subcard = _subCardLinks
                },
                ds = designConfig == null ? null : new {
                    sliderFill = designConfig.SliderFill,
                    sliderFillColor = designConfig.SliderFillColor,
                    sliderBlock = designConfig.SliderBlock,
                    sliderVertical = designConfig.SliderVertical,
                    sliderVerticalHeight = designConfig.SliderVerticalHeight,
                    sliderSnap = designConfig.SliderSnap,
                    sliderRulerMinor = designConfig.SliderRulerMinor,
                    sliderRulerMajor = designConfig.SliderRulerMajor,
                    blockSliderHeight = designConfig.BlockSliderHeight,
                    buttonHeight = designConfig.ButtonHeight,
                    switchHeight = designConfig.SwitchHeight,
                    tabHeight = designConfig.TabHeight,
                    subTabHeight = designConfig.SubTabHeight,
                    toggleSize = designConfig.ToggleSize,
                    toggleLabelMode = designConfig.ToggleLabelMode,
                    buttonSize = designConfig.ButtonSize,
                    buttonLabelMode = designConfig.ButtonLabelMode,
                    bigButtonColor = designConfig.BigButtonColor,
                    buttonColor = designConfig.ButtonColor,
                    toolbarButtonSize = designConfig.ToolbarButtonSize,
                    toolbarButtonLabelMode = designConfig.ToolbarButtonLabelMode,
                    toolbarButtonHeight = designConfig.ToolbarButtonHeight,
                    toolbarButtonColor = designConfig.ToolbarButtonColor,
                    sectionInactiveColor = designConfig.SectionInactiveColor,
                    sliderLabelPos = designConfig.SliderLabelPos,
                    sliderValuePos = designConfig.SliderValuePos,
                    dropdownLabelPos = designConfig.DropdownLabelPos,
                    textinputLabelPos = designConfig.TextinputLabelPos,
                    cycleLabelPos = designConfig.CycleLabelPos,
                    multiselectLabelPos = designConfig.MultiselectLabelPos,
                    busyOverlay = designConfig.BusyOverlay,
                    busyDelay = designConfig.BusyDelay,
                    busyLabel = designConfig.BusyLabel,
                    cardToolbarStretch = designConfig.CardToolbarStretch,
                    cardToolbarOverflow = designConfig.CardToolbarOverflow,
                    cardToolbarHorizontalLabelThreshold = designConfig.CardToolbarHorizontalLabelThreshold,
                    cardToolbarLines = designConfig.CardToolbarLines,
                    cardToolbarMinWidth = designConfig.CardToolbarMinWidth,
                    cardToolbarMinWidthAuto = designConfig.CardToolbarMinWidthAuto,
                    cardToolbarMaxWidth = designConfig.CardToolbarMaxWidth,
                    pillWidth = designConfig.PillWidth,
                    pillRadius = designConfig.PillRadius,
                    pillRadiusFull = designConfig.PillRadiusFull,
                    pillAlign = designConfig.PillAlign,
                    compactSliderWidth = designConfig.CompactSliderWidth,
                    compactSliderAlign = designConfig.CompactSliderAlign,
                    dropdownHeight = designConfig.DropdownHeight,
                    sectionGaps = designConfig.SectionGaps,
                    tableDefault = designConfig.TableDefault,
                    tableHeaderDefault = designConfig.TableHeaderDefault,
                    tableWrapDefault = designConfig.TableWrapDefault,
                    tableBorderWidth = designConfig.TableBorderWidth,
                    tableBorderColor = designConfig.TableBorderColor,
                    tableOuterOnly = designConfig.TableOuterOnly,
                    tableInnerOnly = designConfig.TableInnerOnly,
                    tableZebra = designConfig.TableZebra,
                    tableZebraColor = designConfig.TableZebraColor
                }
            };

            // The cache is updated on every scan, even when nothing is broadcast, so a new
            // connection gets the newest values while connected pages receive only structural
            // changes.
            string structJson = JsonConvert.SerializeObject(uiPackage);
            _cachedUiJson = structJson;
            string structSig = Engine.TelleBexScanner.ComputeStructureSignature(structJson);
            bool structChanged = structSig != _lastStructureSig;
            _lastStructureSig = structSig;

            if (structChanged) BroadcastToAll(structJson);
            // Returns early once a timer exists, so repeated scans do not add timers or event
            // hooks.
            StartAttrTimerIfNeeded(); // idempotent: starts once after first build

            // The SolutionEnd handler is attached once and stays attached until removal. A later
            // scan with nothing live makes OnSolutionEnd return early instead.
            bool needsEvent = _liveObjectMap.Count > 0 || _valueListZoneMap.Count > 0 || designConfig?.BusyOverlay == true;
            if (!_eventsAttached && needsEvent)
            {
                doc.SolutionEnd += OnSolutionEnd;
                _eventsAttached = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread and dispatches on "type". Each special type returns after
        /// handling. Anything else is treated as a control value addressed by "id". Any parsing or
        /// cast error, such as a missing int field in save_pos, ends in the outer catch and is
        /// dropped.
        /// </summary>
        public void HandleMessage(string json)
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                try
                {
                    var msg = JObject.Parse(json);
                    string type = (string)msg["type"];
                    // Range fields are read for every message, and only range_update with all four
                    // present uses them.
                    string minId = (string)msg["minId"];
                    string maxId = (string)msg["maxId"];
                    string minVal = (string)msg["minVal"];
                    string maxVal = (string)msg["maxVal"];

                    if (type == "save_pos")
                    {
                        SavePosition((string)msg["zone"], (int)msg["x"], (int)msg["y"], (int)msg["w"], (int)msg["h"]);
                        return;
                    }
                    if (type == "save_ui_state")
                    {
                        string zone = (string)msg["zone"];
                        string activeTab = (string)msg["activeTab"];
                        string sections = msg["sections"]?.ToString();
                        string zoom = (string)msg["zoom"];
                        string theme = (string)msg["theme"];
                        // Either "language" or "lang" is accepted. The same fallback is used for
                        // language_change.
                        string language = (string)msg["language"] ?? (string)msg["lang"];
                        SaveUIState(zone, activeTab, sections, zoom, theme, language);
                        return;
                    }
                    if (type == "language_change")
                    {
                        string language = (string)msg["language"] ?? (string)msg["lang"];
                        // A language change without a zone counts as coming from "M".
                        string zone = (string)msg["zone"] ?? "M";
                        if (language != null) SyncLanguageToOtherPanel(zone, language);
                        return;
                    }
                    if (type == "attr_change")
                    {
                        string objIds = (string)msg["objId"];
                        string key = (string)msg["key"];
                        // The value may arrive as "attrVal" or "value". If neither is present it
                        // becomes an empty string, which is still written.
                        string attrVal = (string)msg["attrVal"] ?? (string)msg["value"] ?? "";
                        if (objIds != null && key != null) HandleAttrMessage(objIds, key, attrVal);
                        return;
                    }
                    if (type == "activate_link")
                    {
                        string target = (string)msg["target"] ?? (string)msg["linkTarget"];
                        // Either flag name switches deactivation on. An absent flag counts as
                        // false.
                        bool deactivate = (msg["deactivate"] != null && (bool)msg["deactivate"])
                                       || (msg["linkDeactivate"] != null && (bool)msg["linkDeactivate"]);
                        if (target != null) SendLinkToInfoPanel(target, deactivate);
                        return;
                    }
                    if (type == "range_update" && minId != null && maxId != null && minVal != null && maxVal != null)
                    {
                        HandleRangeMessage(minId, minVal, maxId, maxVal);
                        return;
                    }

                    // The id must parse as a guid and belong to the last scan's controls.
                    // Otherwise the message is ignored.
                    if (!Guid.TryParse((string)msg["id"], out Guid id)) return;
                    if (!_objectMap.ContainsKey(id)) return;
                    var doc = this.OnPingDocument();
                    if (doc == null) return;

                    // Numbers become decimal, booleans and strings keep their types, and arrays
                    // stay as JArray for multi-select lists. A missing value makes token null; the
                    // resulting exception is caught and the string cast of the absent value yields
                    // null.
                    object val = null;
                    try
                    {
                        JToken token = msg["value"];
                        if (token.Type == JTokenType.Boolean) val = (bool)token;
                        else if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) val = (decimal)token;
                        else if (token.Type == JTokenType.String) val = (string)token;
                        else if (token.Type == JTokenType.Array) val = token;
                    }
                    catch { val = (string)msg["value"]; }

                    // Changes are applied in a callback 5 ms ahead of the next solution instead of
                    // during one. The object is looked up again because it may have been deleted
                    // in between.
                    doc.ScheduleSolution(5, d =>
                    {
                        try
                        {
                            var target = d.FindObject(id, false);
                            if (target == null) return;
                            bool changed = false;

                            if (target is GH_NumberSlider slider)
                            {
                                // The decimal is converted through Convert.ToDecimal, so a numeric
                                // string such as "2.5" also works here.
                                slider.SetSliderValue(Convert.ToDecimal(val));
                                changed = true;
                            }
                            else if (target is GH_BooleanToggle toggle)
                            {
                                bool newValue = Convert.ToBoolean(val);
                                // Only an actual change is applied, so resending the same state
                                // leaves the solution alone.
                                if (toggle.Value != newValue)
                                {
                                    toggle.Value = newValue;
                                    // Radio group: switching one on switches the others off
                                    if (toggle.Value && _radioGroupMap.TryGetValue(id, out string radioGroup))
                                    {
                                        foreach (var other in _radioGroupMap.Where(x => x.Value == radioGroup && x.Key != id))
                                        {
                                            if (_objectMap.ContainsKey(other.Key) && d.FindObject(other.Key, false) is GH_BooleanToggle otherToggle)
                                            {
                                                otherToggle.Value = false;
                                                otherToggle.ExpireSolution(false);
                                            }
                                        }
                                    }
                                    // Exclusive sub-groups (marked with @ or *)
                                    if (toggle.Value && _subGroupMap.TryGetValue(id, out string subGroup))
                                    {
                                        // Shared sub-group membership alone is not exclusive. The
                                        // label must contain "@" or "*".
                                        if (subGroup.Contains("@") || subGroup.Contains("*"))
                                        {
                                            foreach (var other in _subGroupMap.Where(x => x.Value == subGroup && x.Key != id))
                                            {
                                                if (_objectMap.ContainsKey(other.Key) && d.FindObject(other.Key, false) is GH_BooleanToggle otherToggle)
                                                {
                                                    otherToggle.Value = false;
                                                    otherToggle.ExpireSolution(false);
                                                }
                                            }
                                        }
                                    }
                                    changed = true;
                                }
                            }
                            else if (target is GH_ButtonObject button)
                            {
                                button.ButtonDown = Convert.ToBoolean(val);
                                changed = true;
                            }
                            else if (target is GH_ColourSwatch swatch)
                            {
                                // Accepts HTML colour text such as "#FF8800".
                                swatch.SwatchColour = System.Drawing.ColorTranslator.FromHtml(val.ToString());
                                changed = true;
                            }
                            else if (target is GH_Panel panel)
                            {
                                panel.UserText = val.ToString();
                                changed = true;
                            }
                            else if (target is GH_ValueList vList)
                            {
                                // An array clears every item, then selects each item whose name
                                // matches an array entry. Names with no match are skipped.
                                if (val is JArray selection)
                                {
                                    foreach (var item in vList.ListItems) item.Selected = false;
                                    foreach (var token in selection)
                                    {
                                        var match = vList.ListItems.FirstOrDefault(x => x.Name == token.ToString());
                                        if (match != null) match.Selected = true;
                                    }
                                }
                                else
                                {
                                    // A single name calls SelectItem for each item with that name.
                                    string name = val.ToString();
                                    for (int i = 0; i < vList.ListItems.Count; i++)
                                        if (vList.ListItems[i].Name == name) vList.SelectItem(i);
                                }
                                changed = true;
                            }

                            // Only the changed object is expired here. Peers switched off above
                            // were expired one by one.
                            if (changed) target.ExpireSolution(false);
                        }
                        catch { }
                    });
                }
                catch { }
            }));
        }

        /// <summary>
        /// Used by auto-update ticks. Panels are read here through GetPanelValue, and the other
        /// control types come from the scanner's CollectControlValues. Missing zones default to
        /// "M". Nothing is sent when no clients are connected or no update was collected, and
        /// unlike OnSolutionEnd, no deduplication is applied.
        /// </summary>
        private void BroadcastValueUpdates(GH_Document doc)
        {
            if (!HasConnectedClients()) return;

            var updates = new List<object>();
            foreach (var kvp in _objectMap)
            {
                var obj = doc.FindObject(kvp.Key, false);
                if (obj is GH_Panel panel)
                {
                    string val = GetPanelValue(panel);
                    string zone = _objectZoneMap.TryGetValue(kvp.Key, out var z) ? z : "M";
                    updates.Add(new { id = obj.InstanceGuid.ToString(), val, zone });
                }
            }
            updates.AddRange(Engine.TelleBexScanner.CollectControlValues(doc, _objectMap.Keys, k => _objectZoneMap.TryGetValue(k, out var z) ? z : "M"));

            if (updates.Count > 0)
                BroadcastToAll(JsonConvert.SerializeObject(new { type = "value_update", id = _fileId, updates }));
        }

        /// <summary>
        /// Runs after every document solution once attached. It sends only live objects and value
        /// lists whose signature changed since the last send, and it stops early when neither map
        /// has entries or no client is connected.
        /// </summary>
        private void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            if (_liveObjectMap.Count == 0 && _valueListZoneMap.Count == 0) return;
            var doc = sender as GH_Document;
            if (doc == null) return;
            if (!HasConnectedClients()) return;

            var updates = new List<object>();
            foreach (var kvp in _liveObjectMap)
            {
                var obj = doc.FindObject(kvp.Key, false);
                if (obj == null || !_liveObjectZoneMap.ContainsKey(kvp.Key)) continue;

                string id = kvp.Key.ToString();
                // Live tables join with "\n", text-input panels (nickname starting with a double
                // quote) with "\r\n", and everything else with "<br>".
                string separator = _liveTableGuids.Contains(kvp.Key) ? "\n" : obj.NickName.StartsWith("\"") ? "\r\n" : "<br>";
                string val = Engine.TelleBexScanner.GetElementValue(obj, separator);
                // Line breaks are folded into "<br>" for comparison, so "a\r\nb" and "a\nb" both
                // give "a<br>b" and do not count as a change.
                string sig = val.Replace("\r\n", "<br>").Replace("\n", "<br>");
                if (!_lastSentValues.TryGetValue(id, out var last) || last != sig)
                {
                    _lastSentValues[id] = sig;
                    updates.Add(new { id, val, zone = _liveObjectZoneMap[kvp.Key] });
                }
            }

            foreach (var kvp in _valueListZoneMap)
            {
                if (!(doc.FindObject(kvp.Key, false) is GH_ValueList vList)) continue;

                string id = kvp.Key.ToString();
                var options = vList.ListItems.Select(li => li.Name).ToList();
                var selected = vList.ListItems.Where(li => li.Selected).Select(li => li.Name).ToList();
                // Example: options A, B, C with B selected gives "A|B|C||B". A change to either
                // the options or the selection resends the list.
                string sig = string.Join("|", options) + "||" + string.Join("|", selected);
                if (!_lastSentValues.TryGetValue(id, out var last) || last != sig)
                {
                    _lastSentValues[id] = sig;
                    string listType = "dropdown";
                    // A check list, or any list with more than one item selected, is sent as
                    // multiselect. Otherwise cycle mode gives cycle and the rest dropdown.
                    if (vList.ListMode == GH_ValueListMode.CheckList || vList.ListItems.Count(i => i.Selected) > 1) listType = "multiselect";
                    else if (vList.ListMode == GH_ValueListMode.Cycle) listType = "cycle";
                    bool isSwitch = _valueListSwitchMap.ContainsKey(kvp.Key);
                    updates.Add(new { id, zone = kvp.Value, options, selected, type = listType, isSwitch });
                }
            }

            BroadcastToAll(JsonConvert.SerializeObject(new { type = "value_update", id = _fileId, updates }));
        }

        // 1 Hz poll of Rhino selection. Fires whenever attributes changed OR 5s since last tick
        // (cheap idle heartbeat catches scene edits and deselect-all cases without missing updates).
        private void StartAttrTimerIfNeeded()
        {
            // Creates at most one timer, and only when a scan produced a config for at least one
            // zone.
            lock (_attrTimerLock)
            {
                if (_attrTimer != null) return;
                if (_attrConfigM == null && _attrConfigI == null) return;
                _attrDirty = true; // force an initial push so the panel populates on start
                HookAttrDirtyEvents();
                _attrTimer = new System.Timers.Timer(1000);
                _attrTimer.Elapsed += OnAttrTimerElapsed;
                _attrTimer.AutoReset = true;
                _attrTimer.Start();
            }
        }

        /// <summary>
        /// Only sets the flag. Selection work happens later on the UI thread.
        /// </summary>
        private void MarkAttrDirty(object sender, EventArgs e) => _attrDirty = true;

        private void HookAttrDirtyEvents()
        {
            // Cheap events that are reliable only when a human is driving UI. The timer still catches
            // headless changes (e.g. socket selection) via the idle heartbeat.
            Rhino.RhinoDoc.SelectObjects += MarkAttrDirty;
            Rhino.RhinoDoc.DeselectObjects += MarkAttrDirty;
            Rhino.RhinoDoc.DeselectAllObjects += MarkAttrDirty;
            Rhino.RhinoDoc.ModifyObjectAttributes += MarkAttrDirty;
            Rhino.RhinoDoc.DeleteRhinoObject += MarkAttrDirty;
            Rhino.RhinoDoc.UndeleteRhinoObject += MarkAttrDirty;
            Rhino.RhinoDoc.LayerTableEvent += MarkAttrDirty;
        }

        private void UnhookAttrDirtyEvents()
        {
            Rhino.RhinoDoc.SelectObjects -= MarkAttrDirty;
            Rhino.RhinoDoc.DeselectObjects -= MarkAttrDirty;
            Rhino.RhinoDoc.DeselectAllObjects -= MarkAttrDirty;
            Rhino.RhinoDoc.ModifyObjectAttributes -= MarkAttrDirty;
            Rhino.RhinoDoc.DeleteRhinoObject -= MarkAttrDirty;
            Rhino.RhinoDoc.UndeleteRhinoObject -= MarkAttrDirty;
            Rhino.RhinoDoc.LayerTableEvent -= MarkAttrDirty;
        }

        /// <summary>
        /// Takes the timer out under the lock and stops it outside. The Rhino events are unhooked
        /// only if a timer existed, matching where StartAttrTimerIfNeeded hooked them.
        /// </summary>
        private void StopAttrTimer()
        {
            System.Timers.Timer t;
            lock (_attrTimerLock) { t = _attrTimer; _attrTimer = null; }
            if (t != null)
            {
                try { t.Stop(); t.Elapsed -= OnAttrTimerElapsed; t.Dispose(); } catch { }
                UnhookAttrDirtyEvents();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. When nothing is dirty, the counter rises on each tick and
        /// the work runs on the fifth, about every five seconds. A dirty flag runs it at once and
        /// resets the count.
        /// </summary>
        private void OnAttrTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Only run the expensive Invoke when something changed (dirty flag from RhinoCommon event)
            // or on a 5-second idle heartbeat (cheap catch-all for headless changes / deselect-all).
            if (!_attrDirty && ++_attrCleanTicks < 5) return;
            _attrCleanTicks = 0;
            _attrDirty = false;
            // Poll needed even when there are no clients — _lastAttrObjectId/_lastAttrJson must stay up-to-date
            // so the first client connect doesn't see a stale signature and skip the attr_update push.
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(OnAttrTimerElapsedOnUiThread));
        }

        /// <summary>
        /// Builds the attribute panel data for the current Rhino selection and sends it only when
        /// the ids, attributes or layer differ from the last push.
        /// </summary>
        private void OnAttrTimerElapsedOnUiThread()
        {
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc == null) return;

                var selectedObjs = doc.Objects.GetSelectedObjects(false, false).ToList();
                // An empty selection sends a single clearing update. Later empty ticks send
                // nothing until something is selected again.
                if (selectedObjs.Count == 0)
                {
                    if (_lastAttrObjectId != Guid.Empty)
                    {
                        _lastAttrObjectId = Guid.Empty;
                        _lastAttrJson = "";
                        SendAttrUpdate(null, null, null, null, null, 0); // clear the panel
                    }
                    return;
                }

                var objIds = selectedObjs.Select(o => o.Id.ToString()).ToList();
                int selCount = selectedObjs.Count;

                string selectedName;
                // One object shows its name, or its short description when unnamed. Several show
                // counts per object type, e.g. "2 Curve, 1 Brep".
                if (selCount == 1)
                {
                    var so = selectedObjs[0];
                    selectedName = !string.IsNullOrEmpty(so.Name) ? so.Name : so.ShortDescription(false);
                }
                else
                {
                    var groups = selectedObjs.GroupBy(o => o.ObjectType)
                        .Select(g => $"{g.Count()} {g.Key}");
                    selectedName = string.Join(", ", groups);
                }

                var firstObj = selectedObjs[0];
                // The first object's layer path, replaced by "(mixed)" when any selected object
                // sits on another layer.
                string layerName = doc.Layers[firstObj.Attributes.LayerIndex]?.FullPath ?? "Default";
                if (!selectedObjs.All(o => o.Attributes.LayerIndex == firstObj.Attributes.LayerIndex))
                    layerName = "(mixed)";

                // The list of available layers is the same for every object, so send it regardless.
                var availableLayers = doc.Layers
                    .Where(l => !l.IsDeleted && l.IsVisible)
                    .Select(l => l.FullPath)
                    .OrderBy(l => l)
                    .ToList();

                // UserStrings — keys of the first object, kept only when every selected object has them
                var attrList = new List<object>();
                var userStrings = firstObj.Attributes.GetUserStrings();
                // Only keys of the first object are considered. A key missing on any other
                // selected object is dropped, and differing values show as "(mixed)".
                if (userStrings != null && userStrings.Count > 0)
                {
                    foreach (string key in userStrings.AllKeys)
                    {
                        string val = userStrings[key];
                        bool allHaveKey = true;
                        bool allSameVal = true;
                        if (selCount > 1)
                        {
                            foreach (var o in selectedObjs.Skip(1))
                            {
                                var s = o.Attributes.GetUserStrings();
                                if (s == null || s[key] == null) { allHaveKey = false; break; }
                                if (s[key] != val) allSameVal = false;
                            }
                        }
                        if (!allHaveKey) continue; // skip attributes not shared by all selected

                        // "True" or "false" in any case gives bool, anything decimal.TryParse
                        // accepts with the invariant culture (e.g. "3.5") gives number, and
                        // everything else gives text.
                        string type = "text";
                        if (val.ToLower() == "true" || val.ToLower() == "false") type = "bool";
                        else if (decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal _)) type = "number";

                        string displayVal = allSameVal ? val : "(mixed)";
                        attrList.Add(new { key, val = displayVal, type, mixed = !allSameVal });
                    }
                }

                // The signature leaves out the available layers, so layer table changes alone do
                // not trigger a push unless the selection data changes.
                var signature = JsonConvert.SerializeObject(new { ids = objIds, attrs = attrList, layerName = layerName });
                if (firstObj.Id != _lastAttrObjectId || signature != _lastAttrJson)
                {
                    _lastAttrObjectId = firstObj.Id;
                    _lastAttrJson = signature;
                    SendAttrUpdate(string.Join(",", objIds), selectedName, attrList, layerName, availableLayers, selCount);
                }
            }
            catch { }
        }

        /// <summary>
        /// A null name becomes "Object". The clearing call passes nulls with a count of 0.
        /// </summary>
        private void SendAttrUpdate(string objectIds, string objectName, List<object> attrs, string layerName, List<string> availableLayers, int selectionCount)
        {
            var msg = new
            {
                type = "attr_update",
                objectIds = objectIds,
                objectName = objectName ?? "Object",
                attrs = attrs,
                layerName = layerName,
                availableLayers = availableLayers,
                selectionCount = selectionCount
            };
            BroadcastToAll(JsonConvert.SerializeObject(msg));
        }

        /// <summary>
        /// Applies an attr_change to every listed object. Ids are comma-separated, and entries that
        /// fail to parse or are not found are skipped. The key "__layer__" moves objects to the
        /// layer with that full path, and an unknown path leaves them where they are. Any other key
        /// sets that user string on a copy of the attributes, and the view is redrawn once at the
        /// end.
        /// </summary>
        public void HandleAttrMessage(string objectIds, string key, string value)
        {
            if (string.IsNullOrEmpty(objectIds)) return;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var ids = new List<Guid>();
            foreach (var idStr in objectIds.Split(','))
                if (Guid.TryParse(idStr.Trim(), out Guid g)) ids.Add(g);

            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;

                if (key == "__layer__")
                {
                    int idx = doc.Layers.FindByFullPath(value, -1);
                    if (idx >= 0)
                    {
                        var atts = obj.Attributes.Duplicate();
                        atts.LayerIndex = idx;
                        doc.Objects.ModifyAttributes(obj, atts, true);
                    }
                    continue;
                }
                var attrsNew = obj.Attributes.Duplicate();
                attrsNew.SetUserString(key, value);
                doc.Objects.ModifyAttributes(obj, attrsNew, true);
            }
            doc.Views.Redraw();
        }

        private string GetPanelValue(GH_Panel p)
        {
            string val = p.UserText;
            // A panel with inputs and data shows all non-null items joined by "<br>", e.g. items 1
            // and 2 give "1<br>2". Otherwise its typed text is used.
            if (p.SourceCount > 0 && p.VolatileData.DataCount > 0)
            {
                var list = new List<string>();
                foreach (var goo in p.VolatileData.AllData(true)) if (goo != null) list.Add(goo.ToString());
                val = string.Join("<br>", list);
            }
            return val;
        }
        /// <summary>
        /// Formats one Elements entry, e.g. "Slider, Width, 2.50". The "###" check comes before
        /// "##" and "#" because those prefixes also match a "###" nickname.
        /// </summary>
        private string GetElementInfo(IGH_DocumentObject obj)
        {
            string type = "Unknown"; string val = ""; string name = obj.NickName ?? "Unnamed";

            if (obj is GH_NumberSlider slider) { type = "Slider"; val = slider.Slider.Value.ToString("0.00"); }
            else if (obj is GH_BooleanToggle toggle) { type = "Toggle"; val = toggle.Value.ToString(); }
            else if (obj is GH_ButtonObject button) { type = "Button"; val = button.ButtonDown.ToString(); }
            else if (obj is GH_ColourSwatch swatch) { type = "Color"; val = System.Drawing.ColorTranslator.ToHtml(swatch.SwatchColour); }
            else if (obj is GH_Panel panel)
            {
                if (panel.NickName != null && panel.NickName.StartsWith("\"")) type = "Text Input";
                else if (panel.NickName != null && panel.NickName.StartsWith("###")) type = "H3";
                else if (panel.NickName != null && panel.NickName.StartsWith("##")) type = "H2";
                else if (panel.NickName != null && panel.NickName.StartsWith("#")) type = "H1";
                else type = "Text Panel";
                val = GetPanelValue(panel);
            }
            else if (obj is GH_ValueList vList)
            {
                if (vList.ListMode == GH_ValueListMode.Cycle) type = "Cycle List";
                else if (vList.ListMode == GH_ValueListMode.CheckList) type = "Multi-Select List";
                else type = "Dropdown";

                var firstSel = vList.FirstSelectedItem;
                // Only the first selected item is reported, even for a multi-select list.
                val = firstSel != null ? firstSel.Name : "";
            }

            return $"{type}, {name}, {val}";
        }

        /// <summary>
        /// Sets a min/max slider pair from range_update. Both ids must belong to the last scan.
        /// Values are parsed as invariant doubles and converted to decimal ("2.5" gives 2.5), and
        /// an unparsable value aborts without any change. Both sliders are set in one scheduled
        /// callback, min first.
        /// </summary>
        public void HandleRangeMessage(string minIdStr, string minValStr, string maxIdStr, string maxValStr)
        {
            if (!Guid.TryParse(minIdStr, out Guid minGuid) || !Guid.TryParse(maxIdStr, out Guid maxGuid)) return;
            if (!_objectMap.ContainsKey(minGuid) || !_objectMap.ContainsKey(maxGuid)) return;
            var doc = this.OnPingDocument();
            if (doc == null) return;

            decimal dMin;
            try { dMin = Convert.ToDecimal(double.Parse(minValStr, System.Globalization.CultureInfo.InvariantCulture)); } catch { return; }
            decimal dMax;
            try { dMax = Convert.ToDecimal(double.Parse(maxValStr, System.Globalization.CultureInfo.InvariantCulture)); } catch { return; }

            doc.ScheduleSolution(5, d => {
                try
                {
                    if (d.FindObject(minGuid, false) is GH_NumberSlider sMin) { sMin.SetSliderValue(dMin); sMin.ExpireSolution(false); }
                    if (d.FindObject(maxGuid, false) is GH_NumberSlider sMax) { sMax.SetSliderValue(dMax); sMax.ExpireSolution(false); }
                }
                catch { }
            });
        }

        protected override System.Drawing.Bitmap Icon => TelleBex.Properties.Resources.RunnerIcon;
        public override Guid ComponentGuid => new Guid("33333333-1234-1234-1234-123456799580");

        /// <summary>
        /// WebSocketSharp behaviour, one per session through the factory in SolveInstance.
        /// Connections whose origin IsLocalPageOrigin rejects are refused by the server's origin
        /// validator.
        /// </summary>
        public class ObmetraWebSocketService : WebSocketBehavior
        {
            private ObmetraWebRunnerComponent _component;
            public ObmetraWebSocketService(ObmetraWebRunnerComponent component) { _component = component; OriginValidator = Engine.ObmetraPlatform.IsLocalPageOrigin; }
            protected override void OnOpen()
            {
                // Same reset as the Fleck open handler, so the next timer tick resends the
                // selection to the new page.
                _component._lastAttrObjectId = Guid.Empty; _component._lastAttrJson = ""; _component._attrDirty = true;
                if (!string.IsNullOrEmpty(_component._cachedUiJson)) Send(_component._cachedUiJson);
                else Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => _component.ExpireSolution(true)));
            }
            /// <summary>
            /// Forwards the text to the Transport, where HandleMessage moves the work onto the UI
            /// thread.
            /// </summary>
            protected override void OnMessage(WebSocketSharp.MessageEventArgs e) { _component.Transport.RaiseMessage(e.Data); }
        }
    }
}
