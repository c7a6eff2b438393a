using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Plugin;
using Grasshopper.GUI.Canvas;
using Rhino;
using Rhino.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Reflection;
using Fleck;
using WebSocketSharp; // Explicit import for Mac
using WebSocketSharp.Server;
using TelleBex.Engine;

namespace TelleBex
{
    /// <summary>
    /// Grasshopper component that scans the canvas, writes index_main.html and index_info.html
    /// (zones M and I), and runs a loopback WebSocket server. It pushes build_ui, value_update and
    /// attr_update JSON, and applies incoming edits to Grasshopper and Rhino objects.
    /// </summary>
    public class ObmetraWebComponent : GH_Component
    {
        private Fleck.WebSocketServer _fleckServer;
        private WebSocketSharp.Server.WebSocketServer _sharpServer;
        /// <summary>
        /// Port baked into the last generated pages; 0 before the first build. A different
        /// _activePort forces a rebuild so the pages reconnect to the right port.
        /// </summary>
        private int _lastScriptPort = 0;
        /// <summary>
        /// Structure signature of the last build_ui. An equal signature skips the broadcast.
        /// </summary>
        private string _lastStructureSig = "";
        private bool _serverStarted = false;
        /// <summary>
        /// Chooses the backend for the whole instance: Fleck on Windows, WebSocketSharp elsewhere.
        /// Every socket list and check follows this flag.
        /// </summary>
        private readonly bool _isWindows;
        private bool _eventsAttached = false;
        private bool _positionsLoaded = false;
        /// <summary>
        /// Static, so shared by every instance. Loaded on the first GetHtml and never reloaded
        /// while the process runs.
        /// </summary>
        private static string _cachedTemplate = null;
        private static string _cachedEmbeddedJs = null;

        private System.Timers.Timer _attrTimer = null;
        /// <summary>
        /// Timer ticks since the last forced attribute refresh. At 5 it forces one even without
        /// Rhino events.
        /// </summary>
        private int _attrCleanTicks = 0;
        private AttrEditorConfig _attrConfigM = null;
        private AttrEditorConfig _attrConfigI = null;
        private WebSocketTransport _transport = null;

        /// <summary>
        /// Created on first access, with HandleMessage subscribed exactly once.
        /// </summary>
        internal WebSocketTransport Transport
        {
            get
            {
                if (_transport == null)
                {
                    _transport = new WebSocketTransport(BroadcastToSockets);
                    _transport.OnMessage += HandleMessage;
                }
                return _transport;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        private List<IWebSocketConnection> _fleckSockets = new List<IWebSocketConnection>();
        private List<ObmetraWebSocketService> _sharpSockets = new List<ObmetraWebSocketService>();
        /// <summary>
        /// Guards both socket lists. Callers copy under the lock and send or close outside it.
        /// </summary>
        private readonly object _socketsLock = new object();

        /// <summary>
        /// Port asked for by the input.
        /// </summary>
        private int _currentPort = 8181;
        /// <summary>
        /// Port actually bound. The probe can move it up to 9 past _currentPort.
        /// </summary>
        private int _activePort = 8181;
        /// <summary>
        /// Every object the scanner exposed as a control. Incoming updates for a GUID not in here
        /// are ignored.
        /// </summary>
        private Dictionary<Guid, IGH_DocumentObject> _objectMap = new Dictionary<Guid, IGH_DocumentObject>();
        internal Dictionary<Guid, IGH_DocumentObject> _liveObjectMap = new Dictionary<Guid, IGH_DocumentObject>();
        /// <summary>
        /// Only live objects with a zone entry are pushed at solution end. Those without one are
        /// pull-only.
        /// </summary>
        internal Dictionary<Guid, string> _liveObjectZoneMap = new Dictionary<Guid, string>();
        private Dictionary<Guid, string> _valueListZoneMap = new Dictionary<Guid, string>();
        private Dictionary<Guid, bool> _valueListSwitchMap = new Dictionary<Guid, bool>();
        private Dictionary<Guid, string> _subGroupMap = new Dictionary<Guid, string>();
        private Dictionary<Guid, string> _radioGroupMap = new Dictionary<Guid, string>();
        internal HashSet<Guid> _liveTableGuids = new HashSet<Guid>();
        internal Dictionary<string, WebWindowDecl> _webWindows = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, WebContentDecl> _webContents = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<Guid, string> _webButtonContentKey = new();
        /// <summary>
        /// Last value string pushed per GUID. Emptied on every build so the next solution end
        /// resends all values.
        /// </summary>
        private Dictionary<string, string> _lastSentValues = new Dictionary<string, string>();
        /// <summary>
        /// Outer keys are matched ignoring case; the language table's keys are not.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _tooltipData = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, string>> _languageData = new Dictionary<string, Dictionary<string, string>>();
        private List<string> _availableLanguages = new List<string>();
        /// <summary>
        /// "" means no UI has been built yet. A client joining then triggers ExpireSolution so a
        /// build produces one.
        /// </summary>
        private string _cachedUiJson = "";
        private Dictionary<string, WindowPosition> _positions = new Dictionary<string, WindowPosition>();
        private string _positionsFile = "";
        private string _lastStyleJson = "";
        private string _lastHtmlMain = "";
        private string _lastHtmlInfo = "";
        private DateTime _lastTooltipCsvMod = DateTime.MinValue;
        private string _lastTooltipCsvPath = "";
        private DateTime _lastLanguageCsvMod = DateTime.MinValue;
        private string _lastLanguageCsvPath = "";
        private readonly object _attrTimerLock = new object();
        /// <summary>
        /// Volatile because Rhino event handlers set it and the timer thread reads it.
        /// </summary>
        private volatile bool _attrDirty = true;
        private Guid _lastAttrObjectId = Guid.Empty;
        private string _lastAttrJson = "";

        // Scan diagnostics — emptied at the start of each SolveInstance and
        // filled by the canvas-scan + layout passes (missing refs, orphan
        // [MODIFIER] blocks, containers with no visible children, style/content
        // file misses…). It must outlive the solve that found problems so it is
        // re-appended to the Status output every later solve: otherwise a
        // component with no pending inputs that solves again shows a clean
        // "Ready" and the warning state vanishes while the pane still holds a
        // stale error.
        private readonly List<string> _solveWarnings = new List<string>();
        /// <summary>
        /// Snapshot taken only on a build. Non-build solves re-append it to Status.
        /// </summary>
        private List<string> _persistedWarnings = new List<string>();

        // Cross-reference maps (filled by the scanner, sent with the UI build).
        // Populated from [TAB] / [SECTION] / [ID:] / [LINK:] / [SUB:] descriptors
        // so the UI can highlight and scroll to linked elements on hover.
        private Dictionary<string, List<string>> _tabLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<string>> _sectionLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<Guid, List<string>> _elementLinks = new Dictionary<Guid, List<string>>();
        private Dictionary<string, List<string>> _subCardLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Document file name without extension, or "Untitled". Pages accept only messages whose
        /// fileId matches theirs or that have none.
        /// </summary>
        private string _lastFileId = "";

        public ObmetraWebComponent()
          : base("TelleBex Builder (Web)", "Obmetra Web", ObmetraVersion.DisplayV, "Params", "TelleBex")
        {
            _isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public void OnSharpSocketOpen(ObmetraWebSocketService socket)
        {
            lock (_socketsLock)
            {
                if (!_sharpSockets.Contains(socket)) _sharpSockets.Add(socket);
            }
            OnClientJoined();
            // A new client gets the cached UI at once. Without one, a solve is expired on the UI
            // thread, and the forceResend path builds it.
            if (!string.IsNullOrEmpty(_cachedUiJson)) { socket.SendMessage(_cachedUiJson); }
            else { RhinoApp.InvokeOnUiThread(new System.Action(() => ExpireSolution(true))); }
        }
        public void OnSharpSocketClose(ObmetraWebSocketService socket)
        {
            lock (_socketsLock)
            {
                _sharpSockets.Remove(socket);
            }
            // The attribute timer stops only when no client of either backend remains.
            StopAttrTimerIfNeeded();
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Build/Update", "Update", "Re-scan GH and update UI", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Launch main panel", "Launch Main", "Open Input Pane", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Launch info panel", "Launch Info", "Open Metrics Pane", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Pane Height", "Height", "Height", GH_ParamAccess.item, 800);
            pManager.AddIntegerParameter("Main width", "Width Main", "Main Width", GH_ParamAccess.item, 350);
            pManager.AddIntegerParameter("Info width", "Width Info", "Info Width", GH_ParamAccess.item, 350);
            pManager.AddBooleanParameter("Top/Side Tab", "Layout", "False=Top, True=Side", GH_ParamAccess.item, false);
            pManager.AddTextParameter("App Title", "Title", "Project Name", GH_ParamAccess.item, "TelleBex Sunfish");
            pManager.AddIntegerParameter("Show User Attributes", "Attr", "Show Rhino object UserStrings in Info panel: 0=Off, 1=First card, 2=Last card, 3=Top of panel, 4=Bottom of panel", GH_ParamAccess.item, 1);
            pManager.AddTextParameter("Design Options", "Design", "Connect Styler", GH_ParamAccess.item);
            pManager.AddGenericParameter("Custom CSS", "CSS", "0=Generated, 1+=File in Assets, Text=Raw CSS Code", GH_ParamAccess.item);
            pManager[10].Optional = true; // CSS: Optional
            pManager.AddTextParameter("Folder Path", "Folder", "TelleBex app folder. Full path -> use directly. Name only -> folder near GH file. Empty -> default.", GH_ParamAccess.item);
            pManager[11].Optional = true; // Folder Path: Optional
            // Added last. SolveInstance finds it by name; when it is absent, 8181 is used.
            pManager.AddIntegerParameter("Port", "Port", "WebSocket server port (default 8181). If busy, the next free port is probed automatically and reported.", GH_ParamAccess.item, 8181);

            // Every input except Build/Update (index 0) becomes optional. The defaults above
            // supply values when unwired.
            for (int i = 1; i < pManager.ParamCount; i++) { pManager[i].Optional = true; }
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Out", "Server Status", GH_ParamAccess.item);
            pManager.AddTextParameter("Elements", "Elements", "List of all elements", GH_ParamAccess.list);
        }

        /// <summary>
        /// Tears down only the backend in use. Sockets are copied and cleared under the lock, then
        /// closed outside it, so a close handler taking the same lock does not wait on this thread.
        /// </summary>
        private void StopServer()
        {
            try
            {
                if (_isWindows)
                {
                    List<IWebSocketConnection> socketsCopy;
                    lock (_socketsLock)
                    {
                        socketsCopy = _fleckSockets.ToList();
                        _fleckSockets.Clear();
                    }
                    foreach (var s in socketsCopy)
                    {
                        try
                        {
                            s.Close();
                        }
                        catch
                        {
                        }
                    }
                    if (_fleckServer != null)
                    {
                        try
                        {
                            _fleckServer.Dispose();
                        }
                        catch
                        {
                        }
                        _fleckServer = null;
                    }
                }
                else
                {
                    lock (_socketsLock)
                    {
                        // sockets dropped with the server; clear the registry
                        _sharpSockets.Clear();
                    }
                    if (_sharpServer != null)
                    {
                        try
                        {
                            _sharpServer.Stop();
                        }
                        catch
                        {
                        }
                        _sharpServer = null;
                    }
                }
            }
            catch
            {
            }
            // Reset even when disposal threw, so the next solve binds a server again.
            _serverStarted = false;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Stops the server and timer, and unhooks SolutionEnd, so a removed component no
            // longer reacts to solves or Rhino events.
            StopServer();
            StopAttrTimer();
            if (_eventsAttached)
            {
                document.SolutionEnd -= OnSolutionEnd;
                _eventsAttached = false;
            }
            _serverStarted = false;
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Fires once per GH solution (after all components finished solving, including late-start [LIVE:*] holders)
        /// Only notifies JS when a push-zone live value actually changed (string signature)
        /// </summary>
        private void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            // Nothing to push without live objects or value lists.
            if ((_liveObjectMap.Count == 0 && _valueListZoneMap.Count == 0)) return;

            var doc = sender as GH_Document;
            if (doc == null) return;

            // With no clients, _lastSentValues stays as it was. Values changed meanwhile are sent
            // at the first solution end after a client joins.
            if (!HasConnectedClients()) return;

            var updates = new List<object>();

            foreach (var kv in _liveObjectMap)
            {
                var obj = doc.FindObject(kv.Key, false);
                if (obj == null) continue;
                if (!_liveObjectZoneMap.ContainsKey(kv.Key)) continue; // pull-only prior, skip

                var guid = kv.Key.ToString();
                // Tables use "\n", nicknames starting with a quote use "\r\n", everything else
                // "<br>". The comparison below uses a form with every line break turned into
                // "<br>", so "a\r\nb" and "a<br>b" count as unchanged.
                var separator = _liveTableGuids.Contains(kv.Key) ? "\n" : (obj.NickName.StartsWith("\"") ? "\r\n" : "<br>");
                var val = TelleBexScanner.GetElementValue(obj, separator);
                var normalized = val.Replace("\r\n", "<br>").Replace("\n", "<br>");

                if (!_lastSentValues.TryGetValue(guid, out var last) || last != normalized)
                {
                    _lastSentValues[guid] = normalized;
                    // The raw value is sent; only the comparison uses the normalized form.
                    updates.Add(new { id = guid, val = val, zone = _liveObjectZoneMap[kv.Key] });
                }
            }

            // Keep dropdowns, multiselects, cycles on sidepanel in sync with Grasshopper doc
            // when value set expression changes after initial build
            foreach (var kv in _valueListZoneMap)
            {
                var obj = doc.FindObject(kv.Key, false);
                if (!(obj is GH_ValueList vl)) continue;

                var guid = kv.Key.ToString();

                var allItems = vl.ListItems.Select(li => li.Name).ToList();
                var selectedItems = vl.ListItems.Where(li => li.Selected).Select(li => li.Name).ToList();
                // Items A, B, C with B selected give "A|B|C||B". A change to either the items or
                // the selection triggers a push.
                var cacheVal = string.Join("|", allItems) + "||" + string.Join("|", selectedItems);

                if (!_lastSentValues.TryGetValue(guid, out var last) || last != cacheVal)
                {
                    _lastSentValues[guid] = cacheVal;

                    var uiType = "dropdown";
                    // Check lists and lists with more than one selected item render as
                    // multiselect. Cycle applies only otherwise.
                    if (vl.ListMode == GH_ValueListMode.CheckList || vl.ListItems.Count(i => i.Selected) > 1)
                        uiType = "multiselect";
                    else if (vl.ListMode == GH_ValueListMode.Cycle)
                        uiType = "cycle";

                    var isSwitch = _valueListSwitchMap.ContainsKey(kv.Key);

                    updates.Add(new
                    {
                        id = guid,
                        zone = kv.Value,
                        all = allItems,
                        selected = selectedItems,
                        type = uiType,
                        isSwitch = isSwitch
                    });
                }
            }

            var msg = JsonConvert.SerializeObject(new { type = "value_update", fileId = _lastFileId, data = updates });
            BroadcastToSockets(msg);
        }

        /// <summary>
        /// Order per solve: read inputs, restart the server if the port changed, resolve and create
        /// folders, load positions, start the server, launch the panels, and on a build regenerate
        /// CSS, the scan, the CSVs, the HTML and the UI JSON.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            _solveWarnings.Clear();

            bool build = false, showMain = false, showInfo = false;
            int h = 800, wM = 350, wI = 350; bool side = false;
            string title = "TelleBex Sunfish";
            int attrMode = 1;
            string designJson = null;
            IGH_Goo cssInput = null;
            string folderPath = null;

            DA.GetData(0, ref build); DA.GetData(1, ref showMain); DA.GetData(2, ref showInfo);
            DA.GetData(3, ref h); DA.GetData(4, ref wM); DA.GetData(5, ref wI); DA.GetData(6, ref side);
            DA.GetData(7, ref title); DA.GetData(8, ref attrMode); DA.GetData(9, ref designJson);
            DA.GetData(10, ref cssInput);
            DA.GetData(11, ref folderPath);  // Optional — null if not connected
            int port = 8181;
            int portIdx = Params.IndexOfInputParam("Port");
            // Looked up by name, so an instance without the Port input keeps 8181.
            if (portIdx >= 0) DA.GetData(portIdx, ref port);
            // Out-of-range ports fall back to 8181 instead of failing.
            if (port < 1 || port > 65535) port = 8181;

            if (_serverStarted && port != _currentPort)
            {
                // Stopping clears _serverStarted, so the probe below binds the new port in this
                // same solve.
                StopServer();
            }
            _currentPort = port;

            AttrEditorConfig attrConfigFromDropdown = null;
            if (attrMode >= 1 && attrMode <= 4)
            {
                // Attr 1 to 4 map to first, last, top, bottom in the Info zone. 0 or any other
                // value leaves no dropdown config.
                var pos = attrMode switch
                {
                    1 => "first",
                    2 => "last",
                    3 => "top",
                    4 => "bottom",
                    _ => "first"
                };
                attrConfigFromDropdown = new AttrEditorConfig { zone = "I", position = pos, enabled = true };
            }
            JObject styleObj = null;
            if (!string.IsNullOrEmpty(designJson))
            {
                try
                {
                    styleObj = JObject.Parse(designJson);
                }
                catch (Exception ex)
                {
                    // Invalid JSON leaves styleObj null, so every design setting uses its default.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Design is not valid JSON: " + ex.Message);
                }
            }

            GH_Document doc = OnPingDocument();
            // An unsaved document resolves against Documents/TelleBex and is named "Untitled".
            string gh_dir = doc.IsFilePathDefined ? Path.GetDirectoryName(doc.FilePath) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TelleBex");
            string gh_name = doc.IsFilePathDefined ? Path.GetFileNameWithoutExtension(doc.FilePath) : "Untitled";

            // Resolve the TelleBex app folder. Resolver returns the chosen path plus
            // a non-null Notice when the folder had to be created (new folder);
            // we surface it as a yellow Grasshopper warning and log it to disk.
            string basePath = ObmetraFolderResolver.Resolve(folderPath, gh_dir, "TelleBex_" + gh_name,
                                                         ObmetraPlatform.IsWindows,
                                                         Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                         out var resolveNotice);
            if (resolveNotice != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, resolveNotice);
                ObmetraPlatform.LogQuiet("folder: " + resolveNotice);
            }

            string assetPath = Path.Combine(basePath, "Obmetra_Assets");
            string iconsFolder = Path.Combine(assetPath, "icons");
            string galleryPath = Path.Combine(assetPath, "css_gallery");
            string extrasPath = Path.Combine(assetPath, "Extras");

            // Verify + create the write folders up front, so a denied location
            // surfaces as an error here instead of failing later on file writes.
            string[] writeTargets = { basePath, assetPath, iconsFolder, galleryPath, extrasPath };
            string dirErr = null;
            string denied = null;
            // Checked in order, stopping at the first failure. basePath comes first because the
            // others are nested in it.
            foreach (var target in writeTargets)
            {
                if (!ObmetraPlatform.TryEnsureDirectory(target, out dirErr)) { denied = target; break; }
            }
            if (denied != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ObmetraPlatform.WriteDeniedMessage(denied, dirErr));
                ObmetraPlatform.Log("folder not writable: " + denied + " — " + dirErr);
                // Nothing else runs on an unwritable folder, so no later write fails halfway
                // through a build.
                return;
            }

            string indexFile = Path.Combine(basePath, "index_main.html");
            string indexFileInfo = Path.Combine(basePath, "index_info.html");
            string cssFile = Path.Combine(basePath, "style.css");
            // Set every solve before LoadPositions or SaveState can use it.
            _positionsFile = Path.Combine(basePath, "ui_state.json");
            
            // Generate unique file ID for multi-instance isolation
            string fileId = doc.IsFilePathDefined ? Path.GetFileNameWithoutExtension(doc.FilePath) : "Untitled";
            _lastFileId = fileId;

            // Read once per component instance. A later change of folder does not reload
            // positions.
            if (!_positionsLoaded)
            {
                LoadPositions();
                _positionsLoaded = true;
            }
            // Both zones always exist, so zone_M and zone_I in the build payload are never
            // missing.
            if (!_positions.ContainsKey("M")) _positions["M"] = new WindowPosition();
            if (!_positions.ContainsKey("I")) _positions["I"] = new WindowPosition();

            if (!_serverStarted)
            {
                // Try the requested port; if it's busy (or otherwise fails), probe the
                // next few upward so multiple Rhino/Grasshopper instances each get
                // their own port instead of fighting over one. We report the actual
                // bound port in Status and re-render the UI on first client connect
                // with the new port baked in.
                Exception startError = null;
                const int MaxProbeAttempts = 10;
                // A request for 8181 tries 8181 to 8190. The upper bound 65535 shortens the range
                // near the top, so 65530 tries only 6 ports.
                for (int probe = _currentPort; probe < _currentPort + MaxProbeAttempts && probe <= 65535; probe++)
                {
                    try
                    {
                        if (_isWindows)
                        {
                            // A server left from a failed probe is disposed before another is
                            // created.
                            if (_fleckServer != null)
                            {
                                try { _fleckServer.Dispose(); } catch { }
                                _fleckServer = null;
                            }
                            _fleckServer = new Fleck.WebSocketServer("ws://127.0.0.1:" + probe);
                            _fleckServer.RestartAfterListenError = true;
                            _fleckServer.Start(socket =>
                            {
                                socket.OnOpen = () =>
                                {
                                    // Rejected origins are closed before registration, so they
                                    // never receive broadcasts.
                                    if (!ObmetraPlatform.IsLocalPageOrigin(socket.ConnectionInfo.Origin)) { socket.Close(); return; }
                                    lock (_socketsLock)
                                    {
                                        _fleckSockets.Add(socket);
                                    }
                                    OnClientJoined();
                                    if (!string.IsNullOrEmpty(_cachedUiJson)) socket.Send(_cachedUiJson);
                                    else { RhinoApp.InvokeOnUiThread(new System.Action(() => ExpireSolution(true))); }
                                };
                                socket.OnClose = () =>
                                {
                                    lock (_socketsLock)
                                    {
                                        _fleckSockets.Remove(socket);
                                    }
                                    StopAttrTimerIfNeeded();
                                };
                                socket.OnMessage = msg => Transport.RaiseMessage(msg);
                            });
                        }
                        else
                        {
                            if (_sharpServer != null)
                            {
                                try { _sharpServer.Stop(); } catch { }
                                _sharpServer = null;
                            }
                            _sharpServer = new WebSocketSharp.Server.WebSocketServer(System.Net.IPAddress.Loopback, probe);
                            _sharpServer.AddWebSocketService<ObmetraWebSocketService>("/", () => new ObmetraWebSocketService(this));
                            _sharpServer.Start();
                        }
                        // Reached only when Start did not throw, so _activePort always names a
                        // bound port.
                        _activePort = probe;
                        _serverStarted = true;
                        startError = null;
                    }
                    catch (Exception ex)
                    {
                        // Keeps the last failure for the error message. The half-started server is
                        // released before the next port is tried.
                        startError = ex;
                        if (_isWindows)
                        {
                            try { _fleckServer?.Dispose(); } catch { }
                            _fleckServer = null;
                        }
                        else
                        {
                            try { _sharpServer?.Stop(); } catch { }
                            _sharpServer = null;
                        }
                        continue;
                    }
                    break;
                }

                if (!_serverStarted)
                {
                    string backendName = _isWindows ? "Windows/Fleck" : "Mac/WebSocketSharp";
                    // Reports the whole probed range, e.g. "8181–8190".
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{backendName} error: no free port in {_currentPort}–{_currentPort + MaxProbeAttempts - 1}: {startError?.Message ?? "unknown"}");
                    if (startError?.InnerException != null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Inner: " + startError.InnerException.Message);
                    return;
                }
                string backendLabel = _isWindows ? "Windows: Fleck" : "Mac: WebSocketSharp";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{backendLabel} started on {_activePort}");
                if (_activePort != _currentPort)
                {
                    // portMismatch below triggers the page regeneration this message promises.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Port {_currentPort} was busy — server bound to {_activePort} instead. UI pages regenerate to match.");
                }
            }

            Rectangle wa = GetPrimaryWorkingArea();

            if (showMain)
            {
                // Defaults: Main at the top left, 10 px in. Saved x and y win only when a saved
                // width and height exist. Size always comes from the inputs.
                int x = wa.Left + 10;
                int y = wa.Top + 10;
                if (_positions.TryGetValue("M", out var posM) && posM.w > 0 && posM.h > 0)
                {
                    x = posM.x;
                    y = posM.y;
                }
                Launch(indexFile, x, y, wM, h, "M", "ObmetraProfile_M");
            }
            if (showInfo)
            {
                // Info defaults to the top right: its left edge is the width plus 10 px in from
                // the right border.
                int x = wa.Right - wI - 10;
                int y = wa.Top + 10;
                if (_positions.TryGetValue("I", out var posI) && posI.w > 0 && posI.h > 0)
                {
                    x = posI.x;
                    y = posI.y;
                }
                Launch(indexFileInfo, x, y, wI, h, "I", "ObmetraProfile_I");
            }

            bool wsConnected = HasConnectedClients();
            // A client is connected but no UI was built yet, e.g. it joined before the first
            // build.
            bool forceResend = string.IsNullOrEmpty(_cachedUiJson) && wsConnected;
            // The port changed since the pages were last written, so their baked URL is stale.
            bool portMismatch = _lastScriptPort != 0 && _lastScriptPort != _activePort;

            // Only this branch rescans and rewrites files. Otherwise only Status is set.
            if (build || forceResend || portMismatch)
            {
                string logo = FindLogo(assetPath, iconsFolder, styleObj);

                try
                {
                    bool styleApplied = false;
                    if (cssInput != null)
                    {
                        // An integer selects a gallery style. For 3 the patterns tried in order
                        // are style03_*.css, style3_*.css and style3.css, first in css_gallery,
                        // then in Obmetra_Assets; the first match is copied. 0 or less falls
                        // through to the embedded sheet.
                        if (GH_Convert.ToInt32(cssInput, out int styleNum, GH_Conversion.Both))
                        {
                            if (styleNum > 0)
                            {
                                var files = ObmetraPlatform.ListFiles(galleryPath, $"style{styleNum:D2}_*.css")
                                    .Concat(ObmetraPlatform.ListFiles(galleryPath, $"style{styleNum}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(galleryPath, $"style{styleNum}.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetPath, $"style{styleNum:D2}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetPath, $"style{styleNum}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetPath, $"style{styleNum}.css"))
                                    .ToArray();
                                if (files.Length > 0) File.Copy(files[0], cssFile, true);
                                else
                                {
                                    // A missing style still overwrites style.css with the embedded
                                    // sheet, so an older style does not linger.
                                    _solveWarnings.Add($"Style {styleNum} not found.");
                                    var embeddedCss = LoadEmbeddedResource("style.css");
                                    File.WriteAllText(cssFile, embeddedCss ?? string.Empty);
                                }
                                // Set in the not-found case too, so the embedded sheet is not
                                // written a second time below.
                                styleApplied = true;
                            }
                        }
                        else
                        {
                            // Non-integer input is written verbatim as the stylesheet.
                            if (GH_Convert.ToString(cssInput, out string cssText, GH_Conversion.Both))
                            {
                                File.WriteAllText(cssFile, cssText);
                                _lastStyleJson = "raw";
                                styleApplied = true;
                            }
                        }
                    }

                    if (!styleApplied)
                    {
                        var embeddedCss = LoadEmbeddedResource("style.css");
                        File.WriteAllText(cssFile, embeddedCss ?? string.Empty);
                        _lastStyleJson = designJson; // Update if it was generated from JSON as fallback
                    }
                }
                catch (Exception ex)
                {
                    _solveWarnings.Add("Stylesheet not written: " + ex.Message);
                }

                // The scanner fills these maps, so they are emptied first. Otherwise objects
                // removed from the canvas would still be live or addressable.
                _objectMap.Clear();
                _liveObjectMap.Clear();
                _liveObjectZoneMap.Clear();
                _valueListZoneMap.Clear();
                _valueListSwitchMap.Clear();
                _subGroupMap.Clear();
                _radioGroupMap.Clear();
                // Forces the next solution end to resend every live value against the new UI.
                _lastSentValues.Clear();
                _liveTableGuids.Clear();
                _webWindows.Clear();
                _webContents.Clear();
                _webButtonContentKey.Clear();
                // Tab/element links and sub-card links are rebuilt from the canvas
                // every solve. Clear them here so removing [LINK:]/[TAB]/[SUB:]
                // annotations actually removes the cross-reference next solve.
                _tabLinks.Clear();
                _sectionLinks.Clear();
                _elementLinks.Clear();
                _subCardLinks.Clear();

                // Load language data from language.csv. Search order: user override
                // in Extras/ first, then the loose CSV dropped in the base folder.
                string languageCsvPath = Path.Combine(extrasPath, "language.csv");
                // Extras overrides the asset folder.
                if (!File.Exists(languageCsvPath)) languageCsvPath = Path.Combine(assetPath, "language.csv");

                // Reloads when the file is absent, the path or write time changed, or nothing is
                // loaded yet. An unchanged file is not parsed again on each build.
                if (!File.Exists(languageCsvPath) || languageCsvPath != _lastLanguageCsvPath || (File.Exists(languageCsvPath) && File.GetLastWriteTimeUtc(languageCsvPath) != _lastLanguageCsvMod) || _languageData.Count == 0)
                {
                    (_languageData, _availableLanguages) = ObmetraCsvStore.LoadLanguages(extrasPath, assetPath);
                    _lastLanguageCsvPath = languageCsvPath;
                    if (File.Exists(languageCsvPath)) _lastLanguageCsvMod = File.GetLastWriteTimeUtc(languageCsvPath);
                }

                // Load tooltip data from tooltips.csv (try Extras first, then base folder)
                string tooltipsCsvPath = Path.Combine(extrasPath, "tooltips.csv");
                if (!File.Exists(tooltipsCsvPath)) tooltipsCsvPath = Path.Combine(assetPath, "tooltips.csv");

                if (!File.Exists(tooltipsCsvPath) || tooltipsCsvPath != _lastTooltipCsvPath || (File.Exists(tooltipsCsvPath) && File.GetLastWriteTimeUtc(tooltipsCsvPath) != _lastTooltipCsvMod) || _tooltipData.Count == 0)
                {
                    _tooltipData = ObmetraCsvStore.LoadTooltips(extrasPath, assetPath, _availableLanguages);
                    _lastTooltipCsvPath = tooltipsCsvPath;
                    if (File.Exists(tooltipsCsvPath)) _lastTooltipCsvMod = File.GetLastWriteTimeUtc(tooltipsCsvPath);
                }

                // Extract toolbar settings from design options
                int toolbarSize = 32;
                string toolbarLabels = "inside";
                string tabLabels = "labels";
                int tabIconSize = 16;
                if (styleObj != null)
                {
                    if (styleObj["toolbarSize"] != null) toolbarSize = (int)styleObj["toolbarSize"];
                    if (styleObj["toolbarLabels"] != null) toolbarLabels = (string)styleObj["toolbarLabels"];
                    if (styleObj["tabLabels"] != null) tabLabels = (string)styleObj["tabLabels"];
                    if (styleObj["tabIconSize"] != null) tabIconSize = (int)styleObj["tabIconSize"];
                }

                var scanner = new TelleBexScanner(new ScanContext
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
                    SubCardLinks = _subCardLinks
                });

                // Fills every map passed in ScanContext and adds its problems to _solveWarnings.
                var elements = scanner.ScanDocumentForUI(doc, out var toolbars, out var allTabs, out var allSections, out var attrConfigScannedM, out var attrConfigScannedI, out var designConfigScanned, toolbarSize, toolbarLabels);

                // One warning per content key, whatever the number of buttons that use it.
                foreach (var contentKey in _webButtonContentKey.Values.Distinct())
                {
                    if (!_webContents.ContainsKey(contentKey))
                        _solveWarnings.Add($"Button [WEB: {contentKey}] has no matching content in [CONFIG][WEB].");
                }

                _attrConfigM = attrConfigScannedM;
                // A scanned Info config without a position takes the dropdown's. With the dropdown
                // off (0 or out of range), the scanned config is dropped.
                if (attrConfigScannedI != null && string.IsNullOrEmpty(attrConfigScannedI.position))
                {
                    if (attrConfigFromDropdown != null)
                    {
                        attrConfigScannedI.position = attrConfigFromDropdown.position;
                    }
                    else
                    {
                        attrConfigScannedI = null;
                    }
                }
                // With nothing scanned, the dropdown config alone enables the Info attribute card.
                _attrConfigI = attrConfigScannedI ?? attrConfigFromDropdown;

                // Names and visible texts collected here seed the tooltip, language and icon CSVs.
                var uniqueControlNames = new HashSet<string>();
                var uniqueTextLabels = new HashSet<string>();
                var elementsList = new List<string>(elements.Count);

                foreach (var el in elements)
                {
                    if (!string.IsNullOrEmpty(el.name)) uniqueControlNames.Add(el.name);
                    if (el.type == "h1" || el.type == "h2" || el.type == "h3" || el.type == "text" || el.type == "scribble")
                    {
                        string txtVal = el.val?.ToString();
                        if (!string.IsNullOrEmpty(txtVal)) uniqueTextLabels.Add(txtVal);
                    }
                    if (el.type == "multiselect" || el.type == "dropdown" || el.type == "cycle")
                    {
                        if (el.options != null)
                        {
                            foreach (string opt in el.options)
                            {
                                if (!string.IsNullOrEmpty(opt)) uniqueTextLabels.Add(opt);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(el.context) && el.context.StartsWith("-"))
                    {
                        // A context of "- Units" adds the label "Units".
                        string cleanCtx = el.context.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(cleanCtx)) uniqueTextLabels.Add(cleanCtx);
                    }
                    if (el.type.StartsWith("slider"))
                    {
                        // Elements output line, e.g. "slider, Width, 5, 0-10".
                        elementsList.Add($"{el.type}, {el.name}, {el.val}, {el.min}-{el.max}");
                    }
                    else
                    {
                        elementsList.Add($"{el.type}, {el.name}, {el.val}");
                    }
                }

                foreach (var tb in toolbars)
                {
                    foreach (var item in tb.items)
                    {
                        if (!string.IsNullOrEmpty(item.name)) uniqueControlNames.Add(item.name);
                        if (item.menu != null)
                        {
                            foreach (var sub in item.menu)
                            {
                                if (!string.IsNullOrEmpty(sub.name)) uniqueControlNames.Add(sub.name);
                            }
                        }
                    }
                }

                // Update CSVs based on detected labels and controls
                ObmetraCsvStore.UpdateTooltipsCSV(extrasPath, uniqueControlNames.ToList(), _availableLanguages);
                ObmetraCsvStore.UpdateLanguageCSV(extrasPath, uniqueControlNames.ToList(), allTabs, allSections, uniqueTextLabels.ToList());
                ObmetraCsvStore.UpdateIconsCSV(extrasPath, elements, toolbars);

                _positions.TryGetValue("M", out var posMVal);
                _positions.TryGetValue("I", out var posIVal);

                // Null when the scan found no design config, so the page keeps its own defaults.
                var designStyles = designConfigScanned == null ? null : new
                {
                    fill = designConfigScanned.SliderFill,
                    fillColor = designConfigScanned.SliderFillColor,
                    block = designConfigScanned.SliderBlock,
                    vertical = designConfigScanned.SliderVertical,
                    verticalHeight = designConfigScanned.SliderVerticalHeight,
                    snap = designConfigScanned.SliderSnap,
                    rulerMinor = designConfigScanned.SliderRulerMinor,
                    rulerMajor = designConfigScanned.SliderRulerMajor,
                    blockHeight = designConfigScanned.BlockSliderHeight,
                    buttonHeight = designConfigScanned.ButtonHeight,
                    switchHeight = designConfigScanned.SwitchHeight,
                    tabHeight = designConfigScanned.TabHeight,
                    subTabHeight = designConfigScanned.SubTabHeight,
                    toggleSize = designConfigScanned.ToggleSize,
                    toggleLabelMode = designConfigScanned.ToggleLabelMode,
                    buttonSize = designConfigScanned.ButtonSize,
                    buttonLabelMode = designConfigScanned.ButtonLabelMode,
                    bigButtonColor = designConfigScanned.BigButtonColor,
                    buttonColor = designConfigScanned.ButtonColor,
                    toolbarButtonSize = designConfigScanned.ToolbarButtonSize,
                    toolbarButtonLabelMode = designConfigScanned.ToolbarButtonLabelMode,
                    toolbarButtonHeight = designConfigScanned.ToolbarButtonHeight,
                    toolbarButtonColor = designConfigScanned.ToolbarButtonColor,
                    sectionInactiveColor = designConfigScanned.SectionInactiveColor,
                    // Input value alignment (left / center / right)
                    sliderLabelPos = designConfigScanned.SliderLabelPos,
                    sliderValuePos = designConfigScanned.SliderValuePos,
                    dropdownLabelPos = designConfigScanned.DropdownLabelPos,
                    textinputLabelPos = designConfigScanned.TextinputLabelPos,
                    cycleLabelPos = designConfigScanned.CycleLabelPos,
                    multiselectLabelPos = designConfigScanned.MultiselectLabelPos,
                    busyOverlay = designConfigScanned.BusyOverlay,
                    busyDelay = designConfigScanned.BusyDelay,
                    busyLabel = designConfigScanned.BusyLabel,
                    // Layout — toolbar/footer
                    cardToolbarStretch = designConfigScanned.CardToolbarStretch,
                    cardToolbarOverflow = designConfigScanned.CardToolbarOverflow,
                    cardToolbarHorizontalLabelThreshold = designConfigScanned.CardToolbarHorizontalLabelThreshold,
                    cardToolbarLines = designConfigScanned.CardToolbarLines,
                    cardToolbarMinWidth = designConfigScanned.CardToolbarMinWidth,
                    cardToolbarMinWidthAuto = designConfigScanned.CardToolbarMinWidthAuto,
                    cardToolbarMaxWidth = designConfigScanned.CardToolbarMaxWidth,
                    pillWidth = designConfigScanned.PillWidth,
                    pillRadius = designConfigScanned.PillRadius,
                    pillRadiusFull = designConfigScanned.PillRadiusFull,
                    pillAlign = designConfigScanned.PillAlign,
                    compactSliderWidth = designConfigScanned.CompactSliderWidth,
                    compactSliderAlign = designConfigScanned.CompactSliderAlign,
                    dropdownHeight = designConfigScanned.DropdownHeight,
                    sectionGaps = designConfigScanned.SectionGaps,
                    tableDefault = designConfigScanned.TableDefault,
                    tableHeaderDefault = designConfigScanned.TableHeaderDefault,
                    tableWrapDefault = designConfigScanned.TableWrapDefault,
                    tableBorderWidth = designConfigScanned.TableBorderWidth,
                    tableBorderColor = designConfigScanned.TableBorderColor,
                    tableOuterOnly = designConfigScanned.TableOuterOnly,
                    tableInnerOnly = designConfigScanned.TableInnerOnly,
                    tableZebra = designConfigScanned.TableZebra,
                    tableZebraColor = designConfigScanned.TableZebraColor
                };

                // Kept as _cachedUiJson and sent to every client that joins later without waiting
                // for a build.
                _cachedUiJson = JsonConvert.SerializeObject(new
                {
                    type = "build_ui",
                    fileId = fileId,
                    elements = elements,
                    toolbars = toolbars,
                    config = new
                    {
                        sideTabs = side,
                        title = title,
                        widthMain = wM,
                        widthInfo = wI,
                        height = h,
                        zone_M = posMVal,
                        zone_I = posIVal,
                        attrConfig = _attrConfigM,
                        attrConfigI = _attrConfigI,
                        tabLabels = tabLabels,
                        tabIconSize = tabIconSize
                    },
                    tooltipData = _tooltipData,
                    availableLanguages = _availableLanguages,
                    languageData = _languageData,
                    links = new
                    {
                        tabs = _tabLinks,
                        sections = _sectionLinks,
                        elements = _elementLinks.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value),
                        subcards = _subCardLinks
                    },
                    styles = designStyles
                });

                // Smart broadcast: skip when the UI structure (minus live values) didn't change
                string newSig = TelleBexScanner.ComputeStructureSignature(_cachedUiJson);
                // The signature excludes live values, so a build that only changed values does not
                // resend the whole UI.
                bool structChanged = newSig != _lastStructureSig;
                _lastStructureSig = newSig;

                string finalHtmlMain = GetHtml(title, logo, "M", styleObj, fileId);
                string finalHtmlInfo = GetHtml(title, logo, "I", styleObj, fileId);

                // Rewritten only when the HTML changed or the file is missing. A rewrite counts as
                // structural, so connected pages also get build_ui.
                if (finalHtmlMain != _lastHtmlMain || !File.Exists(indexFile))
                {
                    File.WriteAllText(indexFile, finalHtmlMain);
                    _lastHtmlMain = finalHtmlMain;
                    structChanged = true;
                }

                if (finalHtmlInfo != _lastHtmlInfo || !File.Exists(indexFileInfo))
                {
                    File.WriteAllText(indexFileInfo, finalHtmlInfo);
                    _lastHtmlInfo = finalHtmlInfo;
                    structChanged = true;
                }

                // Recorded after the pages are written, so portMismatch clears.
                _lastScriptPort = _activePort;

                if (structChanged)
                {
                    BroadcastToSockets(_cachedUiJson);
                }

                // Tick 2+ : re-broadcast dynamic values for any non-LIVE widget if something is connected
                if (build && HasConnectedClients())
                {
                    // Values of plain widgets are resent after a build; live objects and value
                    // lists are already covered by OnSolutionEnd. Objects without a zone go to M.
                    var nonLiveWidgetKeys = _objectMap.Keys.Where(k => !_liveObjectMap.ContainsKey(k) && !_valueListZoneMap.ContainsKey(k));
                    var getZone = new Func<Guid, string>(k => _liveObjectZoneMap.TryGetValue(k, out var z) ? z : "M");
                    var freshValues = TelleBexScanner.CollectControlValues(doc, nonLiveWidgetKeys, getZone);
                    if (freshValues.Count > 0)
                    {
                        BroadcastToSockets(JsonConvert.SerializeObject(new { type = "value_update", fileId = _lastFileId, data = freshValues }));
                    }
                }

                StartAttrTimerIfNeeded();
                // Attached once and only after a scan found controls. It is detached only in
                // RemovedFromDocument.
                if (!_eventsAttached && _objectMap.Count > 0)
                {
                    doc.SolutionEnd += OnSolutionEnd;
                    _eventsAttached = true;
                }

                // Copied, so the next solve clearing _solveWarnings does not empty what non-build
                // solves report.
                _persistedWarnings = new List<string>(_solveWarnings);
                DA.SetData(0, BuildStatusString($"Active ({_activePort}): {elements.Count} items.", _persistedWarnings));
                DA.SetDataList(1, elementsList);
            }
            else
            {
                if (_liveObjectMap.Count > 0)
                {
                    // No build: the status text repeats the last warnings so they stay visible.
                    DA.SetData(0, BuildStatusString($"Ready: {_liveObjectMap.Count} [LIVE] panels", _persistedWarnings));
                }
                else
                {
                    DA.SetData(0, BuildStatusString("Ready", _persistedWarnings));
                }
            }
        }

        /// <summary>
        /// With warnings ["A"], "Ready" becomes "Ready\n------ ALERT ------\nA\n--------". One
        /// framed block per warning.
        /// </summary>
        private string BuildStatusString(string baseStatus, List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return baseStatus;
            var sb = new System.Text.StringBuilder(baseStatus);
            foreach (var w in warnings)
            {
                sb.Append("\n------ ALERT ------");
                sb.Append($"\n{w}");
                sb.Append("\n--------");
            }
            return sb.ToString();
        }

        // ----- Transport / inspector wrappers --------------------------------
        // HandleMessage resolves live Grasshopper objects and must stay here;
        // the pure socket + JSON bridge lives in Engine/WebSocketTransport.cs.
        private void BroadcastToSockets(string json)
        {
            // Sockets are copied under the lock and sent to outside it. A failing socket is
            // skipped without affecting the others.
            if (_isWindows)
            {
                List<IWebSocketConnection> socketsCopy;
                lock (_socketsLock)
                {
                    socketsCopy = _fleckSockets.ToList();
                }
                foreach (var s in socketsCopy)
                {
                    try
                    {
                        s.Send(json);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                List<ObmetraWebSocketService> sharpSocketsCopy;
                lock (_socketsLock)
                {
                    sharpSocketsCopy = _sharpSockets.ToList();
                }
                foreach (var s in sharpSocketsCopy)
                {
                    try
                    {
                        s.SendMessage(json);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Windows runs Fleck, Mac runs WebSocketSharp (the functional pair: Fleck
        // is flaky on Mac, WebSocketSharp is not used on Windows). Client-presence
        // checks must route through the same predicate as BroadcastToSockets.
        private bool HasConnectedClients()
        {
            lock (_socketsLock)
            {
                // Must use the same flag as BroadcastToSockets, or clients of the idle backend
                // would count.
                return _isWindows ? _fleckSockets.Count > 0 : _sharpSockets.Count > 0;
            }
        }

        /// <summary>
        /// Null arguments leave the stored field as it was. Zoom and theme also apply to the other
        /// zone. Every call ends in a write of ui_state.json.
        /// </summary>
        public void SaveUIState(string zone, string activeTab, string sectionsJson, string zoomStr, string theme, string language)
        {
            if (!_positions.TryGetValue(zone, out var pos))
            {
                pos = new WindowPosition();
                _positions[zone] = pos;
            }

            if (activeTab != null) pos.activeTab = activeTab;
            if (sectionsJson != null)
            {
                try
                {
                    pos.sections = JsonConvert.DeserializeObject<Dictionary<string, bool>>(sectionsJson);
                }
                catch
                {
                }
            }
            // Parsed with the invariant culture, so "1.25" reads the same in every locale.
            // Unparsable zoom is ignored.
            if (zoomStr != null && double.TryParse(zoomStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double z))
            {
                pos.zoom = z;
                SyncZoomToOtherPanel(zone, z);
            }
            if (language != null) pos.language = language;

            if (theme != null)
            {
                // Theme is stored on both zones, creating them if needed.
                if (!_positions.TryGetValue("M", out var posM)) { posM = new WindowPosition(); _positions["M"] = posM; }
                if (!_positions.TryGetValue("I", out var posI)) { posI = new WindowPosition(); _positions["I"] = posI; }

                posM.theme = theme;
                posI.theme = theme;

                SyncThemeToOtherPanel(zone, theme);
            }

            SaveState();
        }

        public void SyncThemeToOtherPanel(string sourceZone, string theme)
        {
            // Themes are currently CSS-driven in style.css, so physical state sync is handled by reading persistence
        }

        private void SyncZoomToOtherPanel(string sourceZone, double zoom)
        {
            // Only the stored zoom changes. No message is sent to the other panel.
            try
            {
                string otherZone = sourceZone == "M" ? "I" : "M";
                if (!_positions.TryGetValue(otherZone, out var otherPos))
                {
                    otherPos = new WindowPosition();
                    _positions[otherZone] = otherPos;
                }
                otherPos.zoom = zoom;
            }
            catch
            {
            }
        }

        public void SyncLanguageToOtherPanel(string sourceZone, string language)
        {
            // Both zones get the language and the file is saved at once.
            if (!_positions.TryGetValue("M", out var posM)) { posM = new WindowPosition(); _positions["M"] = posM; }
            if (!_positions.TryGetValue("I", out var posI)) { posI = new WindowPosition(); _positions["I"] = posI; }

            posM.language = language;
            posI.language = language;

            SaveState();
        }

        /// <summary>
        /// Broadcast to every client, so both panels receive the link target and each page decides
        /// what to do.
        /// </summary>
        public void SendLinkToInfoPanel(string targetCard, bool deactivate = false)
        {
            var msgObj = new { type = "activate_link", target = targetCard, deactivate = deactivate };
            string msg = JsonConvert.SerializeObject(msgObj);
            BroadcastToSockets(msg);
        }

        /// <summary>
        /// Only position and size are overwritten. Tab, sections, zoom, theme and language keep
        /// their stored values.
        /// </summary>
        private void SavePosition(string zone, int x, int y, int w, int h)
        {
            if (!_positions.TryGetValue(zone, out var pos))
            {
                pos = new WindowPosition();
                _positions[zone] = pos;
            }
            pos.x = x;
            pos.y = y;
            pos.w = w;
            pos.h = h;
            SaveState();
        }

        private void SaveState()
        {
            try
            {
                // Before the first solve _positionsFile is "", so the write fails and the failure
                // is ignored.
                File.WriteAllText(_positionsFile, JsonConvert.SerializeObject(_positions, Formatting.Indented));
            }
            catch
            {
            }
        }

        // A new page holds no selection yet: restart the attribute timer (stopped when the last
        // client left) and forget the last push so the next tick sends the selection.
        private void OnClientJoined()
        {
            // Socket callbacks arrive on server threads. Marshalling to the UI thread keeps these
            // fields on the thread the attribute updates run on.
            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                _lastAttrObjectId = Guid.Empty; _lastAttrJson = ""; _attrDirty = true;
                StartAttrTimerIfNeeded();
            }));
        }

        // Attr editor timer: only runs when [ATTR:] is scanned
        private void StartAttrTimerIfNeeded()
        {
            lock (_attrTimerLock)
            {
                // Idempotent: a running timer is left alone, so its Rhino events are hooked only
                // once.
                if (_attrTimer != null) return; // already running
                if (_attrConfigM == null && _attrConfigI == null) return; // no [ATTR:] scanned

                _attrDirty = true; // push one initial snapshot when timer starts
                HookAttrDirtyEvents();
                _attrTimer = new System.Timers.Timer(1000); // 1 second interval
                _attrTimer.Elapsed += OnAttrTimerElapsed;
                _attrTimer.AutoReset = true;
                _attrTimer.Start();
            }
        }

        // Event handler marks the timer as "needs an immediate recheck". We still debounce
        // on 1s because Rhino fires many events per selection action.
        private void MarkAttrDirty(object sender, EventArgs e)
        {
            _attrDirty = true;
        }

        private void HookAttrDirtyEvents()
        {
            // Static Rhino events. Every hook needs exactly one matching unhook, which
            // StopAttrTimer performs only when a timer existed.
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

        private void StopAttrTimerIfNeeded()
        {
            // Stop timer if no clients are connected
            if (HasConnectedClients()) return;
            StopAttrTimer();
        }

        private void StopAttrTimer()
        {
            // The timer is taken and nulled under the lock, then stopped outside it, so an Elapsed
            // callback never waits on the lock.
            System.Timers.Timer toStop;
            lock (_attrTimerLock)
            {
                toStop = _attrTimer;
                _attrTimer = null;
            }
            if (toStop != null)
            {
                try
                {
                    toStop.Stop();
                    toStop.Elapsed -= OnAttrTimerElapsed;
                    toStop.Dispose();
                }
                catch
                {
                }
                UnhookAttrDirtyEvents();
            }
        }

        private void OnAttrTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs every 1 s.
            //   - If something was dirty (Rhino event fired) → rebuild now.
            //   - Otherwise only rebuild every 5 s as a safety net (catches anything missed).
            if (!_attrDirty)
            {
                // Clean ticks 1 to 4 return; the 5th falls through, giving a refresh at least
                // every 5 s.
                if (++_attrCleanTicks < 5) return;
            }
            _attrCleanTicks = 0;
            // Cleared before dispatch, so Rhino events during the UI-thread work mark it dirty
            // again for the next tick.
            _attrDirty = false;
            // All Rhino APIs must run on UI thread
            RhinoApp.InvokeOnUiThread(new System.Action(OnAttrTimerElapsedOnUiThread));
        }

        private void OnAttrTimerElapsedOnUiThread()
        {
            try
            {
                var rhinoDoc = RhinoDoc.ActiveDoc;
                if (rhinoDoc == null) return;

                var selectedObjects = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();
                if (selectedObjects.Count == 0)
                {
                    // Clear info panel if nothing selected
                    if (_lastAttrObjectId != Guid.Empty)
                    {
                        _lastAttrObjectId = Guid.Empty;
                        _lastAttrJson = "";
                        SendAttrUpdate(null, null, null, null, null, 0);
                    }
                    return;
                }

                // Collect all selected object IDs
                var ids = selectedObjects.Select(o => o.Id.ToString()).ToList();
                int selCount = selectedObjects.Count;

                string objectName;
                // One object shows its name or Rhino description. Several show counts per type,
                // e.g. "3 Curve, 1 Brep".
                if (selCount == 1)
                {
                    var firstObj = selectedObjects[0];
                    objectName = !string.IsNullOrEmpty(firstObj.Name) ? firstObj.Name : firstObj.ShortDescription(false);
                }
                else
                {
                    var summaryParts = selectedObjects
                        .GroupBy(o => o.ObjectType)
                        .Select(g => $"{g.Count()} {g.Key}")
                        .ToList();
                    objectName = string.Join(", ", summaryParts);
                }

                var firstSelected = selectedObjects[0];
                // Layer of the first object. A selection spanning layers shows "(mixed)".
                string layerName = rhinoDoc.Layers[firstSelected.Attributes.LayerIndex]?.FullPath ?? "Default";

                bool allSameLayer = selectedObjects.All(o => o.Attributes.LayerIndex == firstSelected.Attributes.LayerIndex);
                if (!allSameLayer) layerName = "(mixed)";

                // Collect available layers for the dropdown
                var availableLayers = rhinoDoc.Layers
                    .Where(l => !l.IsDeleted && l.IsVisible)
                    .Select(l => l.FullPath)
                    .OrderBy(l => l)
                    .ToList();

                // Collect UserStrings from all selected objects
                var attrs = new List<object>();
                if (selCount >= 1)
                {
                    // Only keys on the first object are considered. A key missing on any other
                    // object is left out; differing values show "(mixed)".
                    var firstAttrs = selectedObjects[0].Attributes.GetUserStrings();
                    if (firstAttrs != null && firstAttrs.Count > 0)
                    {
                        foreach (string key in firstAttrs.AllKeys)
                        {
                            string val = firstAttrs[key];
                            bool inAll = true;
                            bool sameVal = true;

                            if (selCount > 1)
                            {
                                foreach (var obj in selectedObjects.Skip(1))
                                {
                                    var otherAttrs = obj.Attributes.GetUserStrings();
                                    if (otherAttrs == null || otherAttrs[key] == null)
                                    {
                                        inAll = false;
                                        break;
                                    }
                                    if (otherAttrs[key] != val) sameVal = false;
                                }
                            }

                            if (inAll)
                            {
                                string type = "text";
                                // "True" or "false" in any case is bool. Text such as "2.5" that
                                // parses with the invariant culture is a number. Anything else is
                                // text.
                                if (val.ToLower() == "true" || val.ToLower() == "false") type = "bool";
                                else if (decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _)) type = "number";

                                string displayVal = sameVal ? val : "(mixed)";
                                attrs.Add(new { key = key, val = displayVal, type = type, mixed = !sameVal });
                            }
                        }
                    }
                }

                var jsonData = JsonConvert.SerializeObject(new { objectIds = ids, attributes = attrs, layer = layerName });

                // Only send if data changed (avoid spamming every second)
                if (firstSelected.Id != _lastAttrObjectId || jsonData != _lastAttrJson)
                {
                    _lastAttrObjectId = firstSelected.Id;
                    _lastAttrJson = jsonData;
                    SendAttrUpdate(string.Join(",", ids), objectName, attrs, layerName, availableLayers, selCount);
                }
            }
            catch
            {
            }
        }

        private void SendAttrUpdate(string objectIds, string objectName, List<object> attrs, string layerName, List<string> availableLayers, int selectionCount)
        {
            var msgObj = new
            {
                type = "attr_update",
                objectIds = objectIds,
                objectName = objectName ?? "Object",
                attributes = attrs,
                layer = layerName,
                availableLayers = availableLayers,
                selectionCount = selectionCount
            };
            string msg = JsonConvert.SerializeObject(msgObj);
            BroadcastToSockets(msg);
        }

        /// <summary>
        /// objectIds is a comma-separated GUID list; unparsable or unknown IDs are skipped. The key
        /// "__layer__" moves objects to the layer whose full path is the value; an unknown path
        /// changes nothing. Any other key sets that user string. One redraw at the end.
        /// </summary>
        public void HandleAttrMessage(string objectIds, string key, string value)
        {
            if (string.IsNullOrEmpty(objectIds)) return;
            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            // Parse comma-separated GUIDs (supports single or multi-object editing)
            var guidStrings = objectIds.Split(',');
            var guids = new List<Guid>();
            foreach (var s in guidStrings)
            {
                if (Guid.TryParse(s.Trim(), out var guid))
                    guids.Add(guid);
            }

            foreach (var guid in guids)
            {
                var rhinoObj = rhinoDoc.Objects.FindId(guid);
                if (rhinoObj != null)
                {
                    if (key == "__layer__")
                    {
                        int layerIndex = rhinoDoc.Layers.FindByFullPath(value, -1);
                        if (layerIndex >= 0)
                        {
                            var attrs = rhinoObj.Attributes.Duplicate();
                            attrs.LayerIndex = layerIndex;
                            rhinoDoc.Objects.ModifyAttributes(rhinoObj, attrs, true);
                        }
                    }
                    else
                    {
                        var attrs = rhinoObj.Attributes.Duplicate();
                        attrs.SetUserString(key, value);
                        rhinoDoc.Objects.ModifyAttributes(rhinoObj, attrs, true);
                    }
                }
            }
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Resolve the design-options logo to its on-disk path. The asset lives in
        /// Assets/icons/ and is served from the local folder.
        /// </summary>
        private string FindLogo(string assetFolder, string iconsFolder, JObject styleObj)
        {
            try
            {
                if (styleObj != null && styleObj["logoName"] != null
                    && !string.IsNullOrEmpty((string)styleObj["logoName"]))
                {
                    // Resolve the file name case-insensitively against the asset folder.
                    return ObmetraPlatform.ResolveAssetCase(assetFolder, (string)styleObj["logoName"]);
                }

                if (Directory.Exists(iconsFolder))
                {
                    var icon = ObmetraPlatform.ListFiles(iconsFolder, null)
                        .FirstOrDefault(fi => Path.GetFileName(fi).ToLowerInvariant().Contains("logo"));
                    if (icon != null) return "icons/" + Path.GetFileName(icon);
                }

                var legacy = ObmetraPlatform.ListFiles(assetFolder, null)
                    .FirstOrDefault(fi => Path.GetFileName(fi).ToLowerInvariant().Contains("logo"));
                if (legacy != null) return Path.GetFileName(legacy);
            }
            catch
            {
            }
            return null;
        }

        // Range update handler (initial design will be slider or input fields + slider)
        public void HandleRangeMessage(string minIdStr, string minValStr, string maxIdStr, string maxValStr)
        {
            if (!Guid.TryParse(minIdStr, out var minGuid) || !Guid.TryParse(maxIdStr, out var maxGuid))
                return;

            if (!_objectMap.ContainsKey(minGuid) || !_objectMap.ContainsKey(maxGuid))
                return;

            GH_Document doc = OnPingDocument();
            if (doc == null) return;

            decimal dMin;
            try
            {
                dMin = Convert.ToDecimal(double.Parse(minValStr, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { return; }

            decimal dMax;
            try
            {
                dMax = Convert.ToDecimal(double.Parse(maxValStr, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { return; }

            // Both sliders change in one scheduled solution 5 ms later, not from the socket
            // thread.
            doc.ScheduleSolution(5, d =>
            {
                try
                {
                    var minObj = d.FindObject(minGuid, false) as GH_NumberSlider;
                    if (minObj != null)
                    {
                        minObj.SetSliderValue(dMin);
                        minObj.ExpireSolution(false);
                    }

                    var maxObj = d.FindObject(maxGuid, false) as GH_NumberSlider;
                    if (maxObj != null)
                    {
                        maxObj.SetSliderValue(dMax);
                        maxObj.ExpireSolution(false);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Dispatches on "type". Unmatched types are handled as a widget update by "id". Malformed
        /// JSON or missing fields are dropped by the outer catch.
        /// </summary>
        public void HandleMessage(string json)
        {
            // All Grasshopper API calls MUST run on the Rhino UI thread
            RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                try
                {
                    var data = JObject.Parse(json);
                    string type = (string)data["type"];

                    // Dual-slider range update path
                    string minIdD = (string)data["minId"];
                    string maxIdD = (string)data["maxId"];
                    string minValD = (string)data["minVal"];
                    string maxValD = (string)data["maxVal"];

                    if (type == "save_pos")
                    {
                        string zone = (string)data["zone"];
                        // The casts throw on missing or non-numeric fields, so the outer catch
                        // drops the whole message.
                        int x = (int)data["x"];
                        int y = (int)data["y"];
                        int w = (int)data["w"];
                        int h = (int)data["h"];
                        SavePosition(zone, x, y, w, h);
                    }
                    else if (type == "save_ui_state")
                    {
                        string zone = (string)data["zone"] ?? "M";
                        string activeTab = (string)data["activeTab"];
                        string sectionsJson = (string)data["sections"];
                        string zoomStr = (string)data["zoom"];
                        string theme = (string)data["theme"];
                        // Accepts "language" or "lang". The bridge script sends "language".
                        string lang = (string)data["language"] ?? (string)data["lang"];
                        SaveUIState(zone, activeTab, sectionsJson, zoomStr, theme, lang);
                    }
                    else if (type == "language_change")
                    {
                        string lang = (string)data["language"] ?? (string)data["lang"];
                        string zone = (string)data["zone"] ?? "M";
                        if (lang != null) SyncLanguageToOtherPanel(zone, lang);
                    }
                    else if (type == "attr_change")
                    {
                        // Software UPDATE recieved from Info panel for Rhino object attributes
                        string objIds = (string)data["objId"];
                        string key = (string)data["key"];
                        // Missing attrVal and value become "", which sets an empty user string.
                        string attrVal = (string)data["attrVal"] ?? (string)data["value"] ?? "";
                        if (objIds != null && key != null)
                        {
                            HandleAttrMessage(objIds, key, attrVal);
                        }
                    }
                    else if (type == "activate_link")
                    {
                        // Accepts both naming forms. The generated bridge script sends linkTarget
                        // and linkDeactivate.
                        string target = (string)data["target"] ?? (string)data["linkTarget"];
                        bool deactivate = (data["deactivate"] != null && (bool)data["deactivate"]) ||
                                          (data["linkDeactivate"] != null && (bool)data["linkDeactivate"]);
                        if (target != null)
                        {
                            SendLinkToInfoPanel(target, deactivate);
                        }
                    }
                    else if (type == "range_update" && minIdD != null && maxIdD != null && minValD != null && maxValD != null)
                    {
                        HandleRangeMessage(minIdD, minValD, maxIdD, maxValD);
                    }
                    else
                    {
                        string idStr = (string)data["id"];
                        if (!Guid.TryParse(idStr, out var id))
                            return;
                        if (!_objectMap.ContainsKey(id))
                            return;

                        object val = null;
                        try
                        {
                            JToken rawVal = data["value"];
                            // Booleans, numbers (as decimal), strings and arrays are taken. Any
                            // other token type leaves val null.
                            if (rawVal.Type == JTokenType.Boolean) val = (bool)rawVal;
                            else if (rawVal.Type == JTokenType.Float || rawVal.Type == JTokenType.Integer) val = (decimal)rawVal;
                            else if (rawVal.Type == JTokenType.String) val = (string)rawVal;
                            else if (rawVal.Type == JTokenType.Array) val = rawVal; // JArray for multiselect
                        }
                        catch
                        {
                            // A token that fails conversion is retried as a string.
                            val = (string)data["value"];
                        }

                        var doc = OnPingDocument();
                        if (doc == null) return;

                        // MUST use ScheduleSolution from an async thread
                        // Manipulating the doc directly from the websocket thread causes a GH access violation
                        doc.ScheduleSolution(5, d =>
                        {
                            try
                            {
                                var obj = d.FindObject(id, false);
                                if (obj == null) return;

                                bool changed = false;

                                if (obj is GH_NumberSlider nSlider) 
                                { 
                                    // Convert.ToDecimal accepts the decimal or a numeric string
                                    // from above.
                                    nSlider.SetSliderValue(Convert.ToDecimal(val)); 
                                    changed = true; 
                                }
                                else if (obj is GH_BooleanToggle boolToggle)
                                {
                                    bool valBool = Convert.ToBoolean(val);
                                    // An unchanged toggle does not expire the solution.
                                    if (boolToggle.Value != valBool)
                                    {
                                        boolToggle.Value = valBool;
                                        
                                        // Radio Group reset logic (modular clear)
                                        if (boolToggle.Value && _radioGroupMap.TryGetValue(id, out string radioGroup))
                                        {
                                            foreach (var kvp in _radioGroupMap.Where(x => x.Value == radioGroup && x.Key != id))
                                            {
                                                if (_objectMap.ContainsKey(kvp.Key))
                                                {
                                                    var sibling = d.FindObject(kvp.Key, false) as GH_BooleanToggle;
                                                    if (sibling != null)
                                                    {
                                                        sibling.Value = false;
                                                        sibling.ExpireSolution(false);
                                                    }
                                                }
                                            }
                                        }
                                        changed = true;
                                    }
                                }
                                else if (obj is GH_ButtonObject btn)
                                {
                                    btn.ButtonDown = Convert.ToBoolean(val);
                                    changed = true;
                                }
                                else if (obj is GH_ColourSwatch swatch)
                                { 
                                    // Takes HTML colour text such as "#FF0000".
                                    swatch.SwatchColour = System.Drawing.ColorTranslator.FromHtml(val.ToString()); 
                                    changed = true; 
                                }
                                else if (obj is GH_Panel gp)
                                { 
                                    gp.UserText = val.ToString(); 
                                    changed = true; 
                                }
                                else if (obj is GH_ValueList vl)
                                {
                                    // ValueList logic (modular selection)
                                    if (val is JArray items)
                                    {
                                        // An array replaces the whole selection. Names not in the
                                        // list are ignored, and an empty array leaves nothing
                                        // selected.
                                        foreach (var li in vl.ListItems) li.Selected = false;
                                        foreach (var item in items)
                                        {
                                            var itemObj = vl.ListItems.FirstOrDefault(x => x.Name == item.ToString());
                                            if (itemObj != null) itemObj.Selected = true;
                                        }
                                    }
                                    else
                                    {
                                        string targetName = val.ToString();
                                        for (int i = 0; i < vl.ListItems.Count; i++)
                                        {
                                            // A single value selects every index whose name
                                            // matches.
                                            if (vl.ListItems[i].Name == targetName) vl.SelectItem(i);
                                        }
                                    }
                                    changed = true;
                                }

                                // Only the changed object is expired. The scheduled solution then
                                // recomputes downstream.
                                if (changed) obj.ExpireSolution(false);
                            }
                            catch
                            {
                            }
                        });
                    }
                }
                catch
                {
                }
            }));
        }

        private void LoadPositions()
        {
            if (File.Exists(_positionsFile))
            {
                try
                {
                    // A missing file or a null result leaves or gives an empty dictionary;
                    // unreadable JSON keeps whatever was loaded.
                    _positions = JsonConvert.DeserializeObject<Dictionary<string, WindowPosition>>(File.ReadAllText(_positionsFile)) ?? new Dictionary<string, WindowPosition>();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Used for default window placement. Windows tries WinForms first, then Eto. If both fail
        /// it returns 0,0 1440 × 900.
        /// </summary>
        private static System.Drawing.Rectangle GetPrimaryWorkingArea()
        {
            // Windows: WinForms is already loaded in the Rhino process.
            if (ObmetraPlatform.IsWindows)
            {
                try { return WinFormsWorkingArea(); } catch { }
            }
            try
            {
                var wa = Eto.Forms.Screen.PrimaryScreen.WorkingArea;
                return new System.Drawing.Rectangle((int)wa.X, (int)wa.Y, (int)wa.Width, (int)wa.Height);
            }
            catch { return new System.Drawing.Rectangle(0, 0, 1440, 900); }
        }

        // NoInlining: the JIT loads WinForms — and its static find chain
        // references System.Private.Windows.Core — lazily at this method's first call, not when
        // the caller merely enters, so Mac/Linux avoid the assembly load.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static System.Drawing.Rectangle WinFormsWorkingArea()
        {
            var s = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            return new System.Drawing.Rectangle(s.X, s.Y, s.Width, s.Height);
        }

        /// <summary>
        /// Opens the HTML file as a chromeless browser window at the given position and size. Each
        /// zone has its own profile folder, e.g. ObmetraProfile_M, so the two panel windows run as
        /// separate instances.
        /// </summary>
        private void Launch(string path, int x, int y, int w, int h, string zone, string profileName)
        {
            string cmd;
            string args;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // --app with --user-data-dir gives a chromeless window with its own size and position.
                string appUrl = new Uri(path).AbsoluteUri;
                string profilePath = Path.Combine(Path.GetTempPath(), "ObmetraProfiles", profileName);
                if (!Directory.Exists(profilePath)) Directory.CreateDirectory(profilePath);
                cmd = "msedge";
                args = $"--app=\"{appUrl}\" --window-position={x},{y} --window-size={w},{h} --user-data-dir=\"{profilePath}\"";
                try
                {
                    // Edge is tried first and Chrome only when starting Edge throws.
                    Process.Start(new ProcessStartInfo { FileName = cmd, Arguments = args, UseShellExecute = true });
                }
                catch
                {
                    cmd = "google-chrome";
                    Process.Start(new ProcessStartInfo { FileName = cmd, Arguments = args, UseShellExecute = true });
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // --app / --user-data-dir don't exist on the macOS `open` CLI, so the
                // panel window is opened through the platform helper instead.
                string appUrl = new Uri(path).AbsoluteUri;
                string profilePath = Path.Combine(Path.GetTempPath(), "ObmetraProfiles", profileName);
                // The helper reports what it opened. Only a Chromium browser applies the size and
                // position.
                string opened = ObmetraPlatform.LaunchMacAppWindow(appUrl, x, y, w, h, profilePath, "");
                if (opened == "Safari" || opened == "default browser")
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "No Chromium browser found — opened in " + opened +
                        " (window size/position not applied). Install Google Chrome or Microsoft Edge for app-style windows.");
                }
                return;
            }
            else
            {
                string appUrl = new Uri(path).AbsoluteUri;
                string profilePath = Path.Combine(Path.GetTempPath(), "ObmetraProfiles", profileName);
                if (!Directory.Exists(profilePath)) Directory.CreateDirectory(profilePath);
                cmd = "google-chrome";
                args = $"--app=\"{appUrl}\" --window-position={x},{y} --window-size={w},{h} --user-data-dir=\"{profilePath}\"";
                Process.Start(new ProcessStartInfo { FileName = cmd, Arguments = args, UseShellExecute = true });
            }
        }

        private string LoadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Resources are named with the "TelleBex.Resources." prefix, e.g.
            // "TelleBex.Resources.style.css". Null when the resource is absent.
            string fullResourceName = "TelleBex.Resources." + resourceName;

            using (Stream stream = assembly.GetManifestResourceStream(fullResourceName))
            {
                if (stream == null)
                    return null;

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Fills the embedded template's placeholders and inlines script.js together with a bridge
        /// script that holds the current port and fileId.
        /// </summary>
        private string GetHtml(string title, string logo, string zone, JObject styleObj, string fileId)
        {
            if (_cachedTemplate == null)
            {
                _cachedTemplate = LoadEmbeddedResource("template.html") ?? string.Empty;
            }
            if (_cachedEmbeddedJs == null)
            {
                _cachedEmbeddedJs = LoadEmbeddedResource("script.js") ?? string.Empty;
            }

            if (string.IsNullOrEmpty(_cachedTemplate))
            {
                // Without the template the page only shows an error, with no script and no socket.
                return "<!DOCTYPE html><html><head><title>" + title + "</title></head><body><p>Error: template.html resource not found</p></body></html>";
            }

            string jsContent = _cachedEmbeddedJs;
            string logoElement = string.IsNullOrEmpty(logo) ? "<div class='app-icon-placeholder'></div>" : "<img class='app-logo' src='" + ObmetraPlatform.LogoSrc(null, logo) + "'>";
            string cssVariables = GetCssVariables(styleObj);

            System.Text.StringBuilder html = new System.Text.StringBuilder(_cachedTemplate);
            html.Replace("{{TITLE}}", title ?? string.Empty);
            html.Replace("{{SUBTITLE}}", string.Empty);
            html.Replace("{{LOGO_ELEMENT}}", logoElement);
            html.Replace("{{ZONE}}", zone ?? "M");
            html.Replace("{{CSS_VARIABLES}}", cssVariables);

            // Embed script.js directly into HTML if available
            if (!string.IsNullOrEmpty(jsContent))
            {
                // Inject the GH bridge socket script after it
                string bridgeScript = GetWebSocketBridgeScript(fileId);
                // Matches this exact tag text. A template with another tag keeps its external
                // script and gets no bridge.
                html.Replace("<script src=\"script.js\"></script>", $"<script>{jsContent}</script><script>{bridgeScript}</script>");
            }

            return html.ToString();
        }

        private string GetWebSocketBridgeScript(string fileId)
        {
            // Backslashes are escaped before quotes; otherwise the backslash added for a quote
            // would be doubled. a'b becomes a\'b.
            string fId = (fileId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            System.Text.StringBuilder js = new System.Text.StringBuilder();
            js.Append("(function(){");
            js.Append("let socket;");
            js.Append($"const expectedFileId='{fId}';");
            js.Append("function encodeBase64(str){return btoa(unescape(encodeURIComponent(str)));}");
            // The port is baked into the page, which is why a port change regenerates the HTML.
            js.Append($"function connect(){{socket=new WebSocket('ws://127.0.0.1:{_activePort}');");
            js.Append("socket.onopen=()=>{var status=document.getElementById('status-msg'); if(status) status.style.display='none';};");
            // Messages without a fileId reach every page. The payload goes to updateFromGH as
            // base64 of the UTF-8 JSON.
            js.Append("socket.onmessage=e=>{try{var msg=JSON.parse(e.data); if(!msg.fileId || msg.fileId===expectedFileId){ if(window.updateFromGH){window.updateFromGH(encodeBase64(JSON.stringify(msg)));}}}catch(err){}};");
            // A closed socket retries every 2 s, so pages reconnect after a server restart.
            js.Append("socket.onclose=()=>setTimeout(connect,2000);};");
            js.Append("connect();");
            // Sends only while the socket is open (readyState 1); calls at other times are
            // dropped.
            js.Append("window.send=function(id,v){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'update',id:id,value:v}));}};"); 
            js.Append("window.sendUIState=function(zone,activeTab,sections,zoom,theme,lang){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'save_ui_state',zone:zone,activeTab:activeTab,sections:sections,zoom:zoom,theme:theme,language:lang}));}};");
            js.Append("window.sendAttrChange=function(objId,key,attrVal){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'attr_change',objId:objId,key:key,attrVal:attrVal}));}};");
            js.Append("window.sendLanguageChange=function(zone,lang){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'language_change',zone:zone,language:lang}));}};");
            js.Append("window.sendActivateLink=function(target,deactivate){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'activate_link',linkTarget:target,linkDeactivate:deactivate}));}};");
            js.Append("window.sendRangeUpdate=function(minId,minVal,maxId,maxVal){if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'range_update',minId:minId,minVal:minVal,maxId:maxId,maxVal:maxVal}));}};");
            js.Append("window.addEventListener('beforeunload',()=>{if(socket&&socket.readyState===1){socket.send(JSON.stringify({type:'save_pos',zone:zone,x:window.screenX,y:window.screenY,w:window.outerWidth,h:window.outerHeight}));}});");
            js.Append("})();");
            return js.ToString();
        }

        /// <summary>
        /// Turns design options into CSS custom properties for light and dark themes. Shadow is
        /// clamped to 0–5 and logoSize to 0–2 (1 gives 40px). Heading 18 gives h1 18px, h2 14px (18
        /// × 0.78 = 14.04) and h3 13px (18 × 0.72 = 12.96). Label size is body size minus 1, so 13
        /// gives 12px.
        /// </summary>
        private string GetCssVariables(JObject styleObj)
        {
            string accent = "#C9B38F";
            string bgLight = "#f4f4f4";
            string panel = "#ffffff";
            string text = "#222";
            string radius = "4px";
            string darkAccent = null;
            string font = "'Assistant', 'Segoe UI', sans-serif";
            string header = null;
            int headingSize = 18;
            int bodyFontSize = 13;
            int shadow = 2;
            int logoSize = 1;

            if (styleObj != null)
            {
                if (styleObj["accent"] != null) accent = (string)styleObj["accent"];
                if (styleObj["page"] != null) bgLight = (string)styleObj["page"];
                if (styleObj["card"] != null) panel = (string)styleObj["card"];
                // The value is given in pixels without a unit: 6 becomes "6px".
                if (styleObj["radius"] != null) radius = styleObj["radius"]?.ToString() + "px";
                if (styleObj["text"] != null) text = (string)styleObj["text"];
                if (styleObj["darkAccent"] != null) darkAccent = (string)styleObj["darkAccent"];
                if (styleObj["font"] != null) font = (string)styleObj["font"];
                if (styleObj["header"] != null) header = (string)styleObj["header"];
                if (styleObj["headingSize"] != null) headingSize = (int)styleObj["headingSize"];
                if (styleObj["bodyFontSize"] != null) bodyFontSize = (int)styleObj["bodyFontSize"];
                if (styleObj["shadow"] != null) shadow = (int)styleObj["shadow"];
                if (styleObj["logoSize"] != null) logoSize = (int)styleObj["logoSize"];
                if (styleObj["spacing"] != null) _ = (string)styleObj["spacing"];
            }

            string[] shadowSmArr = new[] {
                "none",
                "0 1px 2px rgba(0,0,0,0.04)",
                "0 1px 3px rgba(0,0,0,0.06)",
                "0 2px 6px rgba(0,0,0,0.10)",
                "0 3px 10px rgba(0,0,0,0.14)",
                "0 5px 16px rgba(0,0,0,0.22)"
            };
            string[] shadowMdArr = new[] {
                "none",
                "0 1px 3px rgba(0,0,0,0.06)",
                "0 2px 8px rgba(0,0,0,0.10)",
                "0 4px 12px rgba(0,0,0,0.15)",
                "0 6px 20px rgba(0,0,0,0.20)",
                "0 10px 30px rgba(0,0,0,0.30)"
            };
            int shadowIdx = Math.Max(0, Math.Min(5, shadow));
            string shadowSm = shadowSmArr[shadowIdx];
            string shadowMd = shadowMdArr[shadowIdx];

            string[] logoSizes = new[] { "32px", "40px", "56px" };
            string logoSizeVal = logoSizes[Math.Max(0, Math.Min(2, logoSize))];

            string hSize1 = headingSize.ToString() + "px";
            string hSize2 = (Math.Round(headingSize * 0.78)).ToString() + "px";
            string hSize3 = (Math.Round(headingSize * 0.72)).ToString() + "px";

            // The header colour defaults to the card colour in light mode and to #1e1e1e in dark
            // mode.
            string actualHeader = header ?? panel;

            return $@":root {{
    --bg: {bgLight};
    --panel: {panel};
    --header: {actualHeader};
    --text: {text};
    --accent: {accent};
    --radius: {radius};
    --input-bg: #fff;
    --btn-bg: #f9f9f9;
    --menu-btn-bg: rgba(0,0,0,0.03);
    --menu-hvr: rgba(0,0,0,0.05);
    --icon-filter: none;
    --font-main: {font};
    --font-heading: {font};
    --label-size: {bodyFontSize - 1}px;
    --input-size: {bodyFontSize}px;
    --heading-h1: {hSize1};
    --heading-h2: {hSize2};
    --heading-h3: {hSize3};
    --body-size: {bodyFontSize}px;
    --shadow-sm: {shadowSm};
    --shadow-md: {shadowMd};
    --logo-size: {logoSizeVal};
    --bg-light: {bgLight};
}}

[data-theme='dark'] {{
    --bg: #111;
    --panel: #1e1e1e;
    --header: {(header ?? "#1e1e1e")};
    --text: #eee;
    --accent: {(darkAccent ?? accent)};
    --input-bg: #2d2d2d;
    --btn-bg: #2a2a2a;
    --menu-btn-bg: rgba(255,255,255,0.08);
    --menu-hvr: rgba(255,255,255,0.12);
    --icon-filter: invert(1);
}}";
        }

        protected override Bitmap Icon => Properties.Resources.ObmetraMainIcon;
        /// <summary>
        /// Grasshopper identifies saved instances by this GUID. Changing it stops existing
        /// definitions from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("11111111-1234-1234-1234-123456799580");
    }
}
