using Eto.Drawing;
using Eto.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using TelleBex.Engine;

namespace TelleBex
{
    /// <summary>
    /// Its fields fall into four groups: per-build maps that are cleared and refilled on every
    /// rebuild, UI state persisted to ui_state.json, file-watch stamps for the CSV tables, and
    /// attribute-editor state shared between the timer and the UI thread.
    /// </summary>
    public class ObmetraEtoBuilderComponent : GH_Component
    {
        // Bridge id to this component
        internal string OwnerToken => _ownerToken;

        /// <summary>
        /// Returns the last serialized build_ui package, or an empty string before the first
        /// rebuild has run.
        /// </summary>
        internal string GetCachedUiJson() => _cachedUiJson;
        /// <summary>
        /// Floating form for zone "M"; its Closed handler resets this field to null, so IsPanelOpen
        /// and the re-open check both treat a closed form as gone.
        /// </summary>
        private ObmetraWebForm _mainForm;
        /// <summary>
        /// Floating form for zone "I", created with the title plus " Info" and cleared the same way
        /// by its Closed handler.
        /// </summary>
        private ObmetraWebForm _infoForm;
        /// <summary>
        /// Copied from input 12 on every solve; it decides whether push, navigate, script and open
        /// checks go to the docked panel singletons or to the two forms.
        /// </summary>
        private bool _isDocked = false;  // gh panel
        /// <summary>
        /// Stored by each solve so the canvas document-switch handler can reclaim docked panels
        /// with the same HTML paths that the last solve used.
        /// </summary>
        private string _htmlPathMain = "";
        private string _htmlPathInfo = "";
        /// <summary>
        /// Random for each instance and sent as "owner" in every build_ui and value_update package;
        /// ResolveByToken matches that value back to this instance.
        /// </summary>
        private readonly string _ownerToken = Guid.NewGuid().ToString();
        /// <summary>
        /// Every control found by the last scan, keyed by instance GUID; bridge writes are refused
        /// for any GUID not in it, and CanDriveControl relies on it for routing.
        /// </summary>
        private Dictionary<Guid, IGH_DocumentObject> _objectMap = new Dictionary<Guid, IGH_DocumentObject>();
        /// <summary>
        /// Objects whose text OnSolutionEnd re-sends after each solution; an entry is sent only if
        /// _liveObjectZoneMap also holds its GUID, and that map supplies the target zone.
        /// </summary>
        internal Dictionary<Guid, IGH_DocumentObject> _liveObjectMap = new Dictionary<Guid, IGH_DocumentObject>();
        internal Dictionary<Guid, string> _liveObjectZoneMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Live entries read with a plain "\n" separator, so table text keeps line breaks rather
        /// than getting "&lt;br&gt;".
        /// </summary>
        internal HashSet<Guid> _liveTableGuids = new HashSet<Guid>();
        /// <summary>
        /// Value lists whose options and selection are re-sent after each solution; the string
        /// stored for each GUID goes out as the "label" field.
        /// </summary>
        private Dictionary<Guid, string> _valueListZoneMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Only key presence is read: a value list listed here is sent with switch set to true.
        /// </summary>
        private Dictionary<Guid, bool> _valueListSwitchMap = new Dictionary<Guid, bool>();
        /// <summary>
        /// Filled by the scanner through the scan context; this class only clears it before each
        /// scan.
        /// </summary>
        private Dictionary<Guid, string> _subGroupMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Toggle GUID to radio group name; switching one toggle on switches off the other scanned
        /// toggles that share the same group name.
        /// </summary>
        private Dictionary<Guid, string> _radioGroupMap = new Dictionary<Guid, string>();
        /// <summary>
        /// Popup windows by name, matched case-insensitively; a press resolves button GUID to
        /// content key, content key to content, then the content's WindowName to a window, and all
        /// three lookups must succeed.
        /// </summary>
        internal Dictionary<string, WebWindowDecl> _webWindows = new Dictionary<string, WebWindowDecl>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, WebContentDecl> _webContents = new Dictionary<string, WebContentDecl>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Button or toggle GUID to the content key named in its WEB tag; after a scan, every
        /// distinct key missing from _webContents becomes a solve warning.
        /// </summary>
        internal Dictionary<Guid, string> _webButtonContentKey = new Dictionary<Guid, string>();
        /// <summary>
        /// Last value or value-list signature pushed for each id string; OnSolutionEnd skips ids
        /// whose value is unchanged, and clearing it on rebuild makes the new page get every value
        /// once.
        /// </summary>
        private Dictionary<string, string> _lastSentValues = new Dictionary<string, string>();
        /// <summary>
        /// Tooltip table keyed case-insensitively by element name, sent as-is in the build_ui
        /// package.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _tooltipData = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, string>> _languageData = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Language list from the language CSV; it is loaded before the tooltips because the
        /// tooltip loader takes this list.
        /// </summary>
        private List<string> _availableLanguages = new List<string>();
        /// <summary>
        /// An empty value forces a rebuild on the next solve even without Update, and it also stops
        /// EnsureDockedOwnership from claiming panels.
        /// </summary>
        private string _cachedUiJson = "";
        private System.Timers.Timer _attrTimer;               // Timer for selection-change detection (fallback)
        /// <summary>
        /// Reset to 0 whenever the timer handler goes on to do a scan, whether from a dirty flag or
        /// from the fifth clean tick.
        /// </summary>
        private int _attrCleanTicks = 0;                       // Counter for periodic re-emit when nothing dirty
        private AttrEditorConfig _attrConfigM;                 // Attribute editor config for Main panel (null if disabled)
        private AttrEditorConfig _attrConfigI;                 // Attribute editor config for Info panel (null if disabled)
        /// <summary>
        /// Per-zone window bounds and UI state, loaded once from ui_state.json; SolveInstance makes
        /// sure keys "M" and "I" exist, and SavePosition or SaveUIState add any other zone key they
        /// receive.
        /// </summary>
        private Dictionary<string, WindowPosition> _positions = new Dictionary<string, WindowPosition>();
        /// <summary>
        /// Empty until the first solve sets it, and moved whenever the resolved folder changes.
        /// </summary>
        private string _positionsFile = "";
        private string _lastStyleJson = "";
        /// <summary>
        /// Last HTML written for zone "M"; the file is rewritten only when the text differs or the
        /// file is missing, and a rewrite counts as a structure change.
        /// </summary>
        private string _lastHtmlMain = "";
        private string _lastHtmlInfo = "";
        /// <summary>
        /// Cleared at the start of each solve and filled by CSS resolution, the scanner and the
        /// web-button check.
        /// </summary>
        private readonly List<string> _solveWarnings = new List<string>();
        /// <summary>
        /// Copy of the last rebuild's warnings, shown again in the status on solves that do not
        /// rebuild.
        /// </summary>
        private List<string> _persistedWarnings = new List<string>();

        // File-watching state
        private DateTime _lastTooltipCsvMod = DateTime.MinValue;
        /// <summary>
        /// Path of the tooltip CSV read last; together with its UTC write time, a change of either
        /// triggers a reload during the next rebuild.
        /// </summary>
        private string _lastTooltipCsvPath = "";
        private DateTime _lastLanguageCsvMod = DateTime.MinValue;
        /// <summary>
        /// Same path-and-time pair for the language CSV, checked the same way.
        /// </summary>
        private string _lastLanguageCsvPath = "";

        // Attribute editor: dirty flag for lazy update
        private volatile bool _attrDirty = true;                 // true = need to re-scan and re-emit full UI JSON
        /// <summary>
        /// GUID of the first selected Rhino object in the last attribute push; Guid.Empty means an
        /// empty selection was sent last or nothing was sent yet.
        /// </summary>
        private Guid _lastAttrObjectId = Guid.Empty;
        /// <summary>
        /// Serialized ids, attributes, layer and count from the last push, compared with the new
        /// payload to skip unchanged updates.
        /// </summary>
        private string _lastAttrJson = "";

        // Interactive links (card-to-card navigation)
        private Dictionary<string, List<string>> _tabLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Section name to link targets, matched case-insensitively and sent under links.sections.
        /// </summary>
        private Dictionary<string, List<string>> _sectionLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Element GUID to link targets; the keys are turned into strings when the package is
        /// built, because JSON object keys are strings.
        /// </summary>
        private Dictionary<Guid, List<string>> _elementLinks = new Dictionary<Guid, List<string>>();
        // SubCard name (LINK key) -> list of link targets; keys are case-insensitive.
        private Dictionary<string, List<string>> _subCardLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Passes name, nickname, the version string as description, category "Params" and
        /// subcategory "TelleBex" to the Grasshopper base component.
        /// </summary>
        public ObmetraEtoBuilderComponent() : base("TelleBex Builder (ETO)", "Obmetra ETO", ObmetraVersion.DisplayV, "Params", "TelleBex") { }

        /// <summary>
        /// True only when the last scan of this instance found the GUID and the instance still sits
        /// in a document; any exception while pinging counts as false.
        /// </summary>
        internal bool CanDriveControl(Guid id)
        {
            // Owner needs a non-null doc to ping: a detached instance after RemovedFromDocument has no doc.
            try { return _objectMap.ContainsKey(id) && OnPingDocument() != null; }
            catch { return false; }
        }
        /// <summary>
        /// Returns the first registered instance that can drive the GUID, or null; the static lock
        /// keeps the scan consistent with instances being added or removed.
        /// </summary>
        internal static ObmetraEtoBuilderComponent ResolveForGuid(Guid id)
        {
            lock (_liveComponentsLock)
                foreach (var c in _liveComponents)
                    if (c != null && c.CanDriveControl(id)) return c;
            return null;
        }
        /// <summary>
        /// Finds the instance whose random token matches and that is still in a document; a null or
        /// empty token returns null without taking the lock.
        /// </summary>
        internal static ObmetraEtoBuilderComponent ResolveByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (_liveComponentsLock)
                foreach (var c in _liveComponents)
                    if (c != null && c._ownerToken == token && c.OnPingDocument() != null) return c;
            return null;
        }
        /// <summary>
        /// Counts the instances that could drive the GUID; a result above 1 means several live
        /// instances scanned a control with the same GUID.
        /// </summary>
        internal static int LiveComponentsWithGuid(Guid id)
        {
            int n = 0;
            lock (_liveComponentsLock)
                foreach (var c in _liveComponents)
                    if (c != null && c.CanDriveControl(id)) n++;
            return n;
        }
        // Prefer an instance in the active canvas document, else any instance still in a document
        internal static ObmetraEtoBuilderComponent ResolveActiveOwner()
        {
            // Any failure reading the active canvas leaves this null, and then only the second
            // pass below runs.
            GH_Document active = null;
            try { active = Grasshopper.Instances.ActiveCanvas?.Document; } catch { }
            lock (_liveComponentsLock)
            {
                // First pass: an instance whose own document is the one shown on the active
                // canvas.
                if (active != null)
                    foreach (var c in _liveComponents)
                        if (c != null && ReferenceEquals(c.OnPingDocument(), active)) return c;
                // Second pass: the first registered instance that still has a document, whichever
                // document that is.
                foreach (var c in _liveComponents)
                    if (c != null && c.OnPingDocument() != null) return c;
            }
            return null;
        }
        // Append a timestamped line to %TEMP%/TelleBex/bridge.log
        internal static void LogBridge(string msg)
        {
            // Every failure, including a locked or unwritable log file, is swallowed so logging
            // never interrupts the caller.
            try
            {
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TelleBex");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "bridge.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
            catch { }
        }
        /// <summary>
        /// Returns the path even when the folder could not be created; the caller in SolveInstance
        /// checks File.Exists before reading it.
        /// </summary>
        internal static string ResolveGlobalSettingsPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelleBex");
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "obmetra_design.json");
        }

        /// <summary>
        /// ExpireSolution(true) expires this component and asks Grasshopper for a new solution;
        /// errors are ignored.
        /// </summary>
        internal void RequestRebuild()
        {
            try { ExpireSolution(true); } catch { }
        }
        /// <summary>
        /// Sets a one-shot flag that the next SolveInstance turns into update = true and clears,
        /// then triggers that solve.
        /// </summary>
        internal void RequestRefresh() { _toolbarUpdate = true; RequestRebuild(); }
        /// <summary>
        /// One-shot flag read as tbLaunch on the next solve, where it opens every zone that is not
        /// open yet.
        /// </summary>
        internal void ShowPanels() { _toolbarLaunch = true; RequestRebuild(); }

        /// <summary>
        /// SolveInstance reads inputs 0 to 12 by index, so the order here must stay in step with
        /// its DA.GetData calls.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Build/Update", "Update", "Re-scan GH and update UI", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Launch main panel", "Launch Main", "Open Input Pane", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Launch info panel", "Launch Info", "Open Metrics Pane", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Pane Height", "Height", "Height", GH_ParamAccess.item, 800);
            pManager.AddIntegerParameter("Main width", "Width Main", "Main Width", GH_ParamAccess.item, 350);
            pManager.AddIntegerParameter("Info width", "Width Info", "Info Width", GH_ParamAccess.item, 350);
            pManager.AddBooleanParameter("Top/Side Tab", "Layout", "False=Top, True=Side", GH_ParamAccess.item, false);
            pManager.AddTextParameter("App Title", "Title", "Project Name", GH_ParamAccess.item, "TelleBex Sunfish");
            // Modes map to attribute editor positions in the Info zone: 1 first, 2 last, 3 top, 4
            // bottom; 0 or any other number turns the input-driven editor off.
            pManager.AddIntegerParameter("Show User Attributes", "Attr", "Show Rhino object UserStrings in Info panel: 0=Off, 1=First card, 2=Last card, 3=Top of panel, 4=Bottom of panel", GH_ParamAccess.item, 1);
            pManager.AddTextParameter("Design Options", "Design", "Connect Styler", GH_ParamAccess.item);
            pManager.AddGenericParameter("Custom CSS", "CSS", "0=Generated, 1+=File in Assets, Text=Raw CSS Code", GH_ParamAccess.item);
            // CSS has no default value; when left empty, cssInput stays null and the embedded
            // stylesheet is written.
            pManager[10].Optional = true;
            pManager.AddTextParameter("Folder Path", "Folder", "TelleBex app folder. Full path → use directly. Name only → folder near GH file. Empty → default.", GH_ParamAccess.item);
            pManager[11].Optional = true;
            pManager.AddBooleanParameter("Float/Dock", "Float/Dock", "False = floating window (default), True = docked panel in Rhino", GH_ParamAccess.item, false);
            pManager[12].Optional = true;
            // The loop starts at index 1, so only Update stays required; the rest fall back to the
            // defaults registered above or to the initial values in SolveInstance.
            for (int i = 1; i < pManager.ParamCount; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// Output 0 carries the status text with warning blocks; output 1 lists one line per
        /// scanned element and is set only on rebuild solves.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Out", "Status", GH_ParamAccess.item);
            pManager.AddTextParameter("Elements", "Elements", "List of all elements", GH_ParamAccess.list);
        }

        // --- SOLVE ---
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Starts each solve with no warnings, so a status shows only what this solve or the
            // last rebuild reported.
            _solveWarnings.Clear();

            // Defaults match the registered ones; GetData leaves a variable unchanged when its
            // input has no data.
            bool update = false, launchMain = false, launchInfo = false;
            int h = 800, wM = 350, wI = 350;
            bool tabPosition = false;
            string title = "TelleBex Sunfish";
            int attrMode = 1;
            string design = null;
            IGH_Goo cssInput = null;
            string folderPath = null;
            bool useDockablePanel = false;

            DA.GetData(0, ref update);
            DA.GetData(1, ref launchMain);
            DA.GetData(2, ref launchInfo);
            DA.GetData(3, ref h);
            DA.GetData(4, ref wM);
            DA.GetData(5, ref wI);
            DA.GetData(6, ref tabPosition);
            DA.GetData(7, ref title);
            DA.GetData(8, ref attrMode);

            string rawSubtitle = "";
            // A title containing a line break is split once: the trimmed first line becomes the
            // title and the trimmed rest the subtitle, e.g. "Tower\nPhase 2" gives title "Tower"
            // and subtitle "Phase 2".
            if (title.Contains("\n"))
            {
                var parts = title.Split(new[] { '\n' }, 2);
                title = parts[0].Trim();
                rawSubtitle = parts[1].Trim();
            }

            DA.GetData(9, ref design);
            DA.GetData(10, ref cssInput);
            DA.GetData(11, ref folderPath);
            DA.GetData(12, ref useDockablePanel);
            // Read on every solve, so toggling this input switches later pushes between the docked
            // panels and the forms.
            _isDocked = useDockablePanel;

            // Toolbar flags are consumed here and reset at once, so each toolbar click acts on
            // exactly one solve.
            if (_toolbarUpdate) { update = true; _toolbarUpdate = false; }
            bool tbLaunch = _toolbarLaunch;
            _toolbarLaunch = false;

            AttrEditorConfig attrConfig = null;
            // Builds the input-driven Info editor config, e.g. mode 3 gives zone "I" and position
            // "top"; any mode outside 1 to 4 leaves it null.
            if (attrMode >= 1 && attrMode <= 4)
            {
                string pos = attrMode == 1 ? "first"
                    : attrMode == 2 ? "last"
                    : attrMode == 3 ? "top"
                    : "bottom";
                attrConfig = new AttrEditorConfig { zone = "I", position = pos, enabled = true };
            }

            // Unsaved documents use Documents/TelleBex as base folder and "Untitled" as name, so
            // the default folder name passed to the resolver becomes "TelleBex_Untitled".
            GH_Document doc = OnPingDocument();
            string docDir = doc.IsFilePathDefined ? Path.GetDirectoryName(doc.FilePath) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TelleBex");
            string docName = doc.IsFilePathDefined ? Path.GetFileNameWithoutExtension(doc.FilePath) : "Untitled";

            // A warning from the resolver does not stop the solve; it is shown on the component
            // and logged.
            string mainFolder = ObmetraFolderResolver.Resolve(folderPath, docDir, "TelleBex_" + docName, ObmetraPlatform.IsWindows, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), out var folderWarning);
            if (folderWarning != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, folderWarning);
                ObmetraPlatform.LogQuiet("folder: " + folderWarning);
            }
            // Fixed layout under the main folder: Obmetra_Assets with icons, css_gallery and
            // Extras inside it.
            string assetFolder = Path.Combine(mainFolder, "Obmetra_Assets");
            string iconsFolder = Path.Combine(assetFolder, "icons");
            string cssGalleryFolder = Path.Combine(assetFolder, "css_gallery");
            string extrasFolder = Path.Combine(assetFolder, "Extras");
            {
                string createErr = null, denied = null;
                // Stops at the first folder that cannot be created; the solve then ends with an
                // error before any file is written or any output is set.
                foreach (var d in new[] { mainFolder, assetFolder, iconsFolder, cssGalleryFolder, extrasFolder })
                    if (!ObmetraPlatform.TryEnsureDirectory(d, out createErr)) { denied = d; break; }
                if (denied != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ObmetraPlatform.WriteDeniedMessage(denied, createErr));
                    ObmetraPlatform.Log("folder not writable: " + denied + " — " + createErr);
                    return;
                }
            }
            // Copies the bundled preset styles into css_gallery before the CSS input is resolved,
            // so preset numbers can find them.
            DeployPresetCss(cssGalleryFolder);

            string htmlPathMain = Path.Combine(mainFolder, "index_main.html");
            string htmlPathInfo = Path.Combine(mainFolder, "index_info.html");
            // Kept on the instance for the document-switch handler, which has no solve context of
            // its own.
            _htmlPathMain = htmlPathMain;
            _htmlPathInfo = htmlPathInfo;
            _positionsFile = Path.Combine(mainFolder, "ui_state.json");
            // Positions are read from disk once per instance; later solves keep the in-memory
            // dictionary even when the folder, and so _positionsFile, changes.
            if (!_positionsLoaded) { LoadPositions(); _positionsLoaded = true; }

            // Guarantees both zone entries exist before posM and posI are read for the package.
            if (!_positions.ContainsKey("M")) _positions["M"] = new WindowPosition();
            if (!_positions.ContainsKey("I")) _positions["I"] = new WindowPosition();

            // Auto-open flags from Design panel
            bool autoOpenMain = false, autoOpenInfo = false;
            // Only the first solve of this instance looks for the design panel, so auto-open acts
            // once; the first panel whose nickname matches DesignConfigRegex supplies both flags.
            if (!_autoOpenChecked)
            {
                _autoOpenChecked = true;
                foreach (var docObj in doc.Objects)
                {
                    if (docObj is GH_Panel p && TelleBexScanner.DesignConfigRegex.IsMatch(p.NickName ?? ""))
                    {
                        var cfg = ObmetraConfigParser.ParseDesignConfig(p.UserText);
                        autoOpenMain = cfg.AutoOpenMain; autoOpenInfo = cfg.AutoOpenInfo;
                        break;
                    }
                }
            }

            // Open a panel only when it is not open yet; a held launch button on an open panel brings it to front once
            bool toolbarOpenMain = (launchMain || autoOpenMain || tbLaunch) && !IsPanelOpen("M");
            // A zone is opened only when it is closed now and some trigger asks for it: the launch
            // input, auto-open or the toolbar.
            bool toolbarOpenInfo = (launchInfo || autoOpenInfo || tbLaunch) && !IsPanelOpen("I");
            // Rising-edge check: with Launch Main held true and the form already open, the first
            // solve gives openMain true and brings it to front, later solves see _prevLM true and
            // do nothing until the input is released and pressed again.
            bool openMain = launchMain && !_prevLM && !toolbarOpenMain;
            bool openInfo = launchInfo && !_prevLI && !toolbarOpenInfo;
            _prevLM = launchMain;
            _prevLI = launchInfo;

            if (_isDocked)
            {
                // PANEL mode
                if (toolbarOpenMain)
                {
                    // The preferred size is stored on the static type before OpenPanel; an
                    // instance that exists after the call is also claimed and resized to match.
                    ObmetraDockablePanel_M.StaticPreferredSize = new Size(wM, h);
                    Rhino.UI.Panels.OpenPanel(ObmetraDockablePanel_M.PanelId);
                    if (ObmetraDockablePanel_M.Instance != null) { ObmetraDockablePanel_M.Instance.Owner = this; ObmetraDockablePanel_M.Instance.TryResizeContainer(wM, h); }
                    // Opening a zone forces a rebuild so the new page receives a full build_ui
                    // package and current values.
                    update = true;
                }
                if (toolbarOpenInfo)
                {
                    ObmetraDockablePanel_I.StaticPreferredSize = new Size(wI, h);
                    Rhino.UI.Panels.OpenPanel(ObmetraDockablePanel_I.PanelId);
                    if (ObmetraDockablePanel_I.Instance != null) { ObmetraDockablePanel_I.Instance.Owner = this; ObmetraDockablePanel_I.Instance.TryResizeContainer(wI, h); }
                    update = true;
                }
            }
            else
            {
                // FORM mode
                if (toolbarOpenMain)
                {
                    // A form is created only when none exists or the old one is disposed; its
                    // Closed handler clears the field and stops the attribute timer once both
                    // zones are closed.
                    if (_mainForm == null || _mainForm.IsDisposed)
                    {
                        _mainForm = new ObmetraWebForm(this, title, wM, h, "M");
                        _mainForm.Closed += (s, e) => { _mainForm = null; StopAttrTimerIfNeeded(); };
                        // Saved bounds are applied before Show, so the form appears at its stored
                        // place and size.
                        ApplyPosition(_mainForm, "M"); _mainForm.Show(); update = true;
                    }
                }
                else if (openMain && _mainForm != null && !_mainForm.IsDisposed) _mainForm.BringToFront();

                if (toolbarOpenInfo)
                {
                    if (_infoForm == null || _infoForm.IsDisposed)
                    {
                        // The Info form shares the title, with " Info" appended, and uses the Info
                        // width.
                        _infoForm = new ObmetraWebForm(this, title + " Info", wI, h, "I");
                        _infoForm.Closed += (s, e) => { _infoForm = null; StopAttrTimerIfNeeded(); };
                        ApplyPosition(_infoForm, "I"); _infoForm.Show(); update = true;
                    }
                }
                else if (openInfo && _infoForm != null && !_infoForm.IsDisposed) _infoForm.BringToFront();
            }

            // UPDATE
            if (update || string.IsNullOrEmpty(_cachedUiJson))
            {
                // Parse Styler JSON
                JObject styleObj = null;
                // Wired Design text wins, and invalid JSON only warns and leaves styleObj null so
                // defaults apply; without Design, Obmetra_Assets/obmetra_design.json is tried
                // first, then the global settings file, with read or parse errors ignored.
                if (!string.IsNullOrEmpty(design)) { try { styleObj = JObject.Parse(design); } catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Design is not valid JSON: " + ex.Message); } }
                else { try { string local = Path.Combine(assetFolder, "obmetra_design.json"); string gs = ResolveGlobalSettingsPath(); string p = File.Exists(local) ? local : (File.Exists(gs) ? gs : null); if (p != null) styleObj = JObject.Parse(File.ReadAllText(p)); } catch { } }

                // The logo path is found before the HTML is built, since GetHtml inserts it into
                // both pages.
                string logoFile = FindLogo(assetFolder, iconsFolder, styleObj);

                // Write style.css
                string outputCssPath = Path.Combine(mainFolder, "style.css");
                // CSS input rules: a value that converts to a positive integer picks a gallery
                // style, other text is written as raw CSS, and no input or an integer of 0 or less
                // writes the embedded stylesheet.
                try
                {
                    bool cssResolved = false;
                    if (cssInput != null)
                    {
                        // GH_Conversion.Both lets text such as "3" convert to an integer, so
                        // numeric text picks a preset instead of being written as raw CSS.
                        if (GH_Convert.ToInt32(cssInput, out int cssId, GH_Conversion.Both))
                        {
                            if (cssId > 0)
                            {
                                // For style 3 the candidates are, in order,
                                // css_gallery/style03_*.css, style3_*.css and style3.css, then the
                                // same three patterns in Obmetra_Assets; the first match is copied
                                // over style.css.
                                string[] matches = ObmetraPlatform.ListFiles(cssGalleryFolder, $"style{cssId:D2}_*.css")
                                    .Concat(ObmetraPlatform.ListFiles(cssGalleryFolder, $"style{cssId}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(cssGalleryFolder, $"style{cssId}.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetFolder, $"style{cssId:D2}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetFolder, $"style{cssId}_*.css"))
                                    .Concat(ObmetraPlatform.ListFiles(assetFolder, $"style{cssId}.css")).ToArray();

                                if (matches.Length > 0) File.Copy(matches[0], outputCssPath, true);
                                else
                                {
                                    // A missing style only warns: the embedded stylesheet is
                                    // written so the page still has styles, and the lazily loaded
                                    // text is cached for GetHtml as well.
                                    _solveWarnings.Add($"Style {cssId} not found.");
                                    if (_cachedEmbeddedCss == null) _cachedEmbeddedCss = LoadEmbeddedResource("style.css") ?? string.Empty;
                                    File.WriteAllText(outputCssPath, _cachedEmbeddedCss);
                                }
                                cssResolved = true;
                            }
                        }
                        else if (GH_Convert.ToString(cssInput, out string rawCss, GH_Conversion.Both))
                        {
                            File.WriteAllText(outputCssPath, rawCss);
                            _lastStyleJson = "raw";
                            cssResolved = true;
                        }
                    }
                    if (!cssResolved)
                    {
                        if (_cachedEmbeddedCss == null) _cachedEmbeddedCss = LoadEmbeddedResource("style.css") ?? string.Empty;
                        File.WriteAllText(outputCssPath, _cachedEmbeddedCss);
                        _lastStyleJson = design;
                    }
                }
                catch (Exception ex) { _solveWarnings.Add("Stylesheet not written: " + ex.Message); }

                // --- GET CONTROLS ---
                _objectMap.Clear(); _liveObjectMap.Clear(); _liveObjectZoneMap.Clear(); _liveTableGuids.Clear();
                // All per-build maps are emptied before the scan refills them, so controls removed
                // from the canvas drop out, and clearing _lastSentValues makes OnSolutionEnd
                // resend every live value once.
                _valueListZoneMap.Clear(); _valueListSwitchMap.Clear();
                _subGroupMap.Clear(); _radioGroupMap.Clear(); _lastSentValues.Clear();
                _webWindows.Clear(); _webContents.Clear(); _webButtonContentKey.Clear();
                _tabLinks.Clear(); _sectionLinks.Clear(); _elementLinks.Clear(); _subCardLinks.Clear();

                // --- LOAD LANGUAGES ---
                string langCsvPath = Path.Combine(extrasFolder, "language.csv");
                // Extras/language.csv is preferred, with the file directly in Obmetra_Assets as
                // fallback.
                if (!File.Exists(langCsvPath)) langCsvPath = Path.Combine(assetFolder, "language.csv");
                // Reload when the file is missing, the chosen path or its UTC write time changed,
                // or nothing is loaded yet; otherwise the cached tables are reused.
                if (!File.Exists(langCsvPath) || langCsvPath != _lastLanguageCsvPath
                    || (File.Exists(langCsvPath) && File.GetLastWriteTimeUtc(langCsvPath) != _lastLanguageCsvMod)
                    || _languageData.Count == 0)
                {
                    (_languageData, _availableLanguages)
                        = ObmetraCsvStore.LoadLanguages(extrasFolder, assetFolder);
                    _lastLanguageCsvPath = langCsvPath;
                    // The write time is stored only when the file exists, so a missing file
                    // triggers a reload on every rebuild.
                    if (File.Exists(langCsvPath)) _lastLanguageCsvMod = File.GetLastWriteTimeUtc(langCsvPath);
                }

                // --- LOAD TOOLTIPS (hot-reload on mtime change) ---
                string tooltipsCsvPath = Path.Combine(extrasFolder, "tooltips.csv");
                if (!File.Exists(tooltipsCsvPath)) tooltipsCsvPath = Path.Combine(assetFolder, "tooltips.csv");
                if (!File.Exists(tooltipsCsvPath) || tooltipsCsvPath != _lastTooltipCsvPath
                    || (File.Exists(tooltipsCsvPath) && File.GetLastWriteTimeUtc(tooltipsCsvPath) != _lastTooltipCsvMod)
                    || _tooltipData.Count == 0)
                {
                    // Tooltips load after languages because the loader takes the current language
                    // list, and they follow the same Extras-then-assets fallback and reload rule.
                    _tooltipData = ObmetraCsvStore.LoadTooltips(extrasFolder, assetFolder, _availableLanguages);
                    _lastTooltipCsvPath = tooltipsCsvPath;
                    if (File.Exists(tooltipsCsvPath)) _lastTooltipCsvMod = File.GetLastWriteTimeUtc(tooltipsCsvPath);
                }

                // --- SCAN GH ---
                int toolbarSize = 32; string toolbarLabels = "inside"; string tabLabels = "labels"; int tabIconSize = 16;
                // Keys missing from the design JSON keep the defaults: toolbar size 32, toolbar
                // labels "inside", tab labels "labels" and tab icon size 16.
                if (styleObj != null)
                {
                    if (styleObj["toolbarSize"] != null) toolbarSize = (int)styleObj["toolbarSize"];
                    if (styleObj["toolbarLabels"] != null) toolbarLabels = (string)styleObj["toolbarLabels"];
                    if (styleObj["tabLabels"] != null) tabLabels = (string)styleObj["tabLabels"];
                    if (styleObj["tabIconSize"] != null) tabIconSize = (int)styleObj["tabIconSize"];
                }

                // The context hands this instance's maps and warning list to the scanner, and the
                // code after the scan reads the same maps as the new build.
                var scanner = new TelleBexScanner(new ScanContext
                {
                    ObjectMap = _objectMap, LiveObjectMap = _liveObjectMap,
                    LiveObjectZoneMap = _liveObjectZoneMap, LiveTableGuids = _liveTableGuids,
                    ValueListZoneMap = _valueListZoneMap, ValueListSwitchMap = _valueListSwitchMap,
                    SubGroupMap = _subGroupMap, RadioGroupMap = _radioGroupMap,
                    WebWindows = _webWindows, WebContents = _webContents,
                    WebButtonContentKey = _webButtonContentKey, SolveWarnings = _solveWarnings,
                    TabLinks = _tabLinks, SectionLinks = _sectionLinks,
                    ElementLinks = _elementLinks, SubCardLinks = _subCardLinks
                });
                // Returns the element list plus toolbars, tab and section names, attribute configs
                // from the document and the design settings from its design panel.
                var elements = scanner.ScanDocumentForUI(doc, out var toolbars, out var allTabs, out var allSections,
                                                                 out var attrConfigM, out var attrConfigI, out DesignConfig designConfig,
                                                                 toolbarSize, toolbarLabels);

                // Each distinct content key is checked once; buttons pointing at content absent
                // from the WEB config add one warning per key.
                foreach (var contentKey in _webButtonContentKey.Values.Distinct())
                {
                    if (!_webContents.ContainsKey(contentKey))
                        _solveWarnings.Add($"Button [WEB: {contentKey}] has no matching content in [CONFIG][WEB].");
                }

                // Main-zone editor config comes only from the scan; the input never enables it.
                _attrConfigM = attrConfigM;
                // Info panel row without a position: take the input's position, or drop it when the input is off.
                if (attrConfigI != null && string.IsNullOrEmpty(attrConfigI.position))
                {
                    // A scanned Info row without a position borrows the input's position, e.g.
                    // mode 2 gives "last"; with the input off the row is dropped.
                    if (attrConfig != null) attrConfigI.position = attrConfig.position;
                    else attrConfigI = null;
                }
                // The scanned Info config wins over the input one; with mode 0 and a scanned row
                // lacking a position, both are null and the Info editor is off.
                _attrConfigI = attrConfigI ?? attrConfig;

                // Populate available elements list, available subtitles and printout values
                var availableNames = new HashSet<string>();
                // Collects the texts that go into the language CSV besides element names: heading
                // and text values, choice options and row titles.
                var availableSubtitles = new HashSet<string>();
                var printList = new List<string>(elements.Count);

                foreach (var el in elements)
                {
                    if (!string.IsNullOrEmpty(el.name)) availableNames.Add(el.name);
                    // Headings, text and scribbles add their displayed value, so their text can be
                    // translated.
                    if (el.type == "h1" || el.type == "h2" || el.type == "h3" || el.type == "text" || el.type == "scribble")
                    {
                        string valStr = el.val?.ToString();
                        if (!string.IsNullOrEmpty(valStr)) availableSubtitles.Add(valStr);
                    }
                    if (el.type == "multiselect" || el.type == "dropdown" || el.type == "cycle")
                    {
                        if (el.options != null)
                            foreach (var opt in el.options)
                                if (!string.IsNullOrEmpty(opt)) availableSubtitles.Add(opt);
                    }
                    // Contexts starting with "-" name a row; the rest is trimmed and added, e.g.
                    // "- Facade" adds "Facade".
                    if (!string.IsNullOrEmpty(el.context) && el.context.StartsWith("-"))
                    {
                        string rowTitle = el.context.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(rowTitle)) availableSubtitles.Add(rowTitle);
                    }

                    // Sliders print "type, name, val, min-max", e.g. "slider, Height, 12, 0-50";
                    // every other element prints just type, name and value.
                    if (el.type.StartsWith("slider"))
                        printList.Add($"{el.type}, {el.name}, {el.val}, {el.min}-{el.max}");
                    else
                        printList.Add($"{el.type}, {el.name}, {el.val}");
                }

                // Toolbar buttons and their menu children also need tooltip and language rows, so
                // their names join the same set.
                foreach (var tb in toolbars)
                    foreach (var btn in tb.items)
                    {
                        if (!string.IsNullOrEmpty(btn.name)) availableNames.Add(btn.name);
                        if (btn.menu != null)
                            foreach (var child in btn.menu)
                                if (!string.IsNullOrEmpty(child.name)) availableNames.Add(child.name);
                    }

                // The CSV files in Extras are updated from this build's names, tabs, sections and
                // subtitles.
                ObmetraCsvStore.UpdateTooltipsCSV(extrasFolder, availableNames.ToList(), _availableLanguages);
                ObmetraCsvStore.UpdateLanguageCSV(extrasFolder, availableNames.ToList(), allTabs, allSections, availableSubtitles.ToList());

                ObmetraCsvStore.UpdateIconsCSV(extrasFolder, elements, toolbars);

                // --- BUILD UI DATA ---
                WindowPosition posM = null, posI = null;
                // A missing zone leaves the variable null, which serializes as null in the window
                // block.
                _positions.TryGetValue("M", out posM); _positions.TryGetValue("I", out posI);

                // Anonymous object serialized as the build_ui message; its property names are the
                // JSON keys sent to the page, and design is null when the scan found no design
                // config.
                var dataPackage = new
                {
                    cmd = "build_ui",
                    owner = _ownerToken,
                    ui = elements,
                    toolbars = toolbars,
                    window = new
                    {
                        sideTabs = tabPosition,
                        title = title,
                        subtitle = rawSubtitle,
                        width = wM,
                        widthInfo = wI,
                        height = h,
                        posM = posM,
                        posI = posI,
                        attrConfigM = _attrConfigM,
                        attrConfigI = _attrConfigI,
                        tabLabels = tabLabels,
                        tabIconSize = tabIconSize
                    },
                    tooltips = _tooltipData,
                    languages = _availableLanguages,
                    languageData = _languageData,
                    links = new { tabs = _tabLinks, sections = _sectionLinks, elements = _elementLinks.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value), subcards = _subCardLinks },
                    design = designConfig == null ? null : new
                    {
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
                        pillLeverMode = designConfig.PillLeverMode,
                        pillLeverWidth = designConfig.PillLeverWidth,
                        pillHeight = designConfig.PillHeight,
                        compactSliderWidth = designConfig.CompactSliderWidth,
                        compactSliderAlign = designConfig.CompactSliderAlign,
                        dropdownHeight = designConfig.DropdownHeight,
                        sectionGaps = designConfig.SectionGaps,
                        // Table widgets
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

                // CACHE AND DIFF: serialize once, compare structure signature with the last build
                _cachedUiJson = JsonConvert.SerializeObject(dataPackage);
                // The signature of the serialized package is compared with the previous build; a
                // change, or a rewritten HTML file below, makes already-loaded pages get a full
                // push.
                string jsonStructSig = TelleBexScanner.ComputeStructureSignature(_cachedUiJson);
                bool structChanged = jsonStructSig != _lastStructureSig;
                _lastStructureSig = jsonStructSig;

                // SYNC HTML UPDATES (FAST)
                string mHtml = GetHtml(title, rawSubtitle, logoFile, "M", styleObj);
                // Both zones get their own page from the same template, differing only in the zone
                // placeholder.
                string iHtml = GetHtml(title, rawSubtitle, logoFile, "I", styleObj);
                // HTML is written only when its text changed or the file is gone, which keeps file
                // writes down on repeated rebuilds.
                if (mHtml != _lastHtmlMain || !File.Exists(htmlPathMain)) { File.WriteAllText(htmlPathMain, mHtml); _lastHtmlMain = mHtml; structChanged = true; }
                if (iHtml != _lastHtmlInfo || !File.Exists(htmlPathInfo)) { File.WriteAllText(htmlPathInfo, iHtml); _lastHtmlInfo = iHtml; structChanged = true; }

                // If panel exists but still has OLD HTML, we MUST navigate
                if (IsPanelOpen("M"))
                {
                    // A panel on any other URL, including none, is navigated to this zone's page
                    // with the JSON; a panel already on it receives the JSON only when the
                    // structure changed.
                    var current = GetPanelCurrentUrl("M");
                    if (current != htmlPathMain) NavigatePanel("M", htmlPathMain, _cachedUiJson);
                    else if (structChanged) PushToPanel("M", _cachedUiJson);
                }
                if (IsPanelOpen("I"))
                {
                    var current = GetPanelCurrentUrl("I");
                    if (current != htmlPathInfo) NavigatePanel("I", htmlPathInfo, _cachedUiJson);
                    else if (structChanged) PushToPanel("I", _cachedUiJson);
                }

                // On explicit update, push the current control values to open panels
                if (update)
                {
                    // Values are collected only for scanned controls that are neither live text
                    // objects nor value lists, since OnSolutionEnd sends those two kinds itself.
                    if (IsPanelOpen("M") || IsPanelOpen("I"))
                    {
                        var runtimeOnly = _objectMap.Keys.Where(k => !_liveObjectMap.ContainsKey(k) && !_valueListZoneMap.ContainsKey(k));
                        // Zones come from the live zone map, falling back to "M", but the packed
                        // message goes to both open zones anyway.
                        var valueUpdates = TelleBexScanner.CollectControlValues(doc, runtimeOnly, k => _liveObjectZoneMap.TryGetValue(k, out var z) ? z : "M");
                        if (valueUpdates.Count > 0)
                        {
                            string packedVals = JsonConvert.SerializeObject(new { cmd = "value_update", owner = _ownerToken, updates = valueUpdates });
                            if (IsPanelOpen("M")) PushToPanel("M", packedVals);
                            if (IsPanelOpen("I")) PushToPanel("I", packedVals);
                        }
                    }
                }

                // Called on every rebuild, so the attribute state is reset even when the timer
                // already runs.
                StartAttrTimerIfNeeded();

                // SolutionEnd is hooked only once and only after a scan finds controls; it stays
                // attached until RemovedFromDocument.
                if (!_eventsAttached && _objectMap.Count > 0) { doc.SolutionEnd += OnSolutionEnd; _eventsAttached = true; }

                // Saved so solves that skip the rebuild can still show these warnings.
                _persistedWarnings = new List<string>(_solveWarnings);
                DA.SetData(0, BuildStatusString($"Built: {elements.Count} items.", _persistedWarnings));
                DA.SetDataList(1, printList);
            }
            else
            {
                // Non-rebuild solves still reclaim docked panels that another instance took over.
                EnsureDockedOwnership(htmlPathMain, htmlPathInfo);
                // Reports the count of live text objects from the last build, or just "Ready".
                string runningStatus = _liveObjectMap.Count > 0 ? $"Ready: {_liveObjectMap.Count} [LIVE] panels" : "Ready";
                DA.SetData(0, BuildStatusString(runningStatus, _persistedWarnings));
            }
        }

        /// <summary>
        /// Appends one framed block per warning, e.g. "Built: 4 items." with "Style 7 not found."
        /// adds an ALERT line, the warning and a dashed line.
        /// </summary>
        private string BuildStatusString(string baseStatus, List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return baseStatus;
            var sb = new System.Text.StringBuilder(baseStatus);
            foreach (var warn in warnings)
            {
                sb.Append("\n------ ALERT ------");
                sb.Append($"\n{warn}");
                sb.Append("\n--------");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Registers this instance for bridge routing and hooks the active canvas's document switch,
        /// so an instance can reclaim the docked panels when its document becomes active.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // The Contains check keeps one entry per instance if the same object is added again.
            lock (_liveComponentsLock) { if (!_liveComponents.Contains(this)) _liveComponents.Add(this); }
            // The handler goes on the canvas active now; if there is none, nothing is hooked and a
            // later add of this instance tries again.
            if (!_docEventsAttached)
            {
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    canvas.DocumentChanged += OnActiveCanvasDocumentChanged;
                    _docEventsAttached = true;
                }
            }
        }

        /// <summary>
        /// Every instance receives every document switch; only the one whose own document became
        /// active reclaims the docked panels.
        /// </summary>
        private void OnActiveCanvasDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            try
            {
                if (e?.NewDocument == null) return;
                GH_Document d = OnPingDocument();
                if (d == null || !ReferenceEquals(d, e.NewDocument)) return;
                EnsureDockedOwnership(_htmlPathMain, _htmlPathInfo);
            }
            catch { }
        }

        /// <summary>
        /// One panel per Rhino, kept bound to this instance. Re-claim silently when a panel is
        /// owned by someone else and push the cached UI JSON back in so sliders/toggles work.
        /// </summary>
        private void EnsureDockedOwnership(string htmlPathMain, string htmlPathInfo)
        {
            if (!_isDocked || string.IsNullOrEmpty(_cachedUiJson)) return;   // null-guard: don't claim with a null cache

            // Claim only when the panel instance exists and is owned by another component.
            if (IsPanelOpen("M") && ObmetraDockablePanel_M.Instance != null
                && !ReferenceEquals(ObmetraDockablePanel_M.Instance.Owner, this))
            {
                // Reclaiming navigates to this instance's page, or just pushes JSON when the page
                // is already the same file; both calls set Owner to this in docked mode.
                var current = GetPanelCurrentUrl("M");
                if (current != htmlPathMain) NavigatePanel("M", htmlPathMain, _cachedUiJson);
                else PushToPanel("M", _cachedUiJson);
            }
            if (IsPanelOpen("I") && ObmetraDockablePanel_I.Instance != null
                && !ReferenceEquals(ObmetraDockablePanel_I.Instance.Owner, this))
            {
                var current = GetPanelCurrentUrl("I");
                if (current != htmlPathInfo) NavigatePanel("I", htmlPathInfo, _cachedUiJson);
                else PushToPanel("I", _cachedUiJson);
            }
        }

        /// <summary>
        /// Teardown stops the timer and Rhino hooks, detaches document and canvas handlers, leaves
        /// the static registry, then passes on docked panels and closes forms and popups.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            // The timer is disposed here even while panels are open, because the instance is
            // leaving its document.
            if (_attrTimer != null) { _attrTimer.Stop(); _attrTimer.Dispose(); _attrTimer = null; }
            UnhookAttrDirtyEvents();
            // SolutionEnd is unhooked from the document passed in, which is the one it was hooked
            // on in SolveInstance.
            if (_eventsAttached) { document.SolutionEnd -= OnSolutionEnd; _eventsAttached = false; }
            if (_docEventsAttached)
            {
                try
                {
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    // Errors from reaching the canvas are ignored and the flag is reset
                    // regardless.
                    if (canvas != null) canvas.DocumentChanged -= OnActiveCanvasDocumentChanged;
                }
                catch { }
                _docEventsAttached = false;
            }
            // Leaving the registry before the handover means ResolveActiveOwner cannot pick this
            // instance as heir.
            lock (_liveComponentsLock) { _liveComponents.Remove(this); }

            // Hand docked panels to another live instance, or leave them idle
            if (_isDocked)
            {
                if (ReferenceEquals(ObmetraDockablePanel_M.Instance?.Owner, this))
                {
                    // Heir choice prefers an instance in the active canvas document, else any
                    // instance still in a document.
                    var heir = ResolveActiveOwner();
                    if (heir != null && !ReferenceEquals(heir, this))
                    {
                        LogBridge($"RemovedFromDocument: handing M panel from {InstanceGuid} to heir {heir.InstanceGuid}");
                        ObmetraDockablePanel_M.Instance.Owner = heir;
                    }
                    else
                    {
                        LogBridge($"RemovedFromDocument: M panel -> idle watermark (Owner was {InstanceGuid}, no heir)");
                        ObmetraDockablePanel_M.Instance.Owner = null;
                        // With no heir, the panel is left ownerless and shows its idle watermark.
                        ObmetraDockablePanel_M.Instance.ShowIdleWatermark();
                    }
                }
                if (ReferenceEquals(ObmetraDockablePanel_I.Instance?.Owner, this))
                {
                    var heir = ResolveActiveOwner();
                    if (heir != null && !ReferenceEquals(heir, this))
                    {
                        LogBridge($"RemovedFromDocument: handing I panel from {InstanceGuid} to heir {heir.InstanceGuid}");
                        ObmetraDockablePanel_I.Instance.Owner = heir;
                    }
                    else
                    {
                        LogBridge($"RemovedFromDocument: I panel -> idle watermark (Owner was {InstanceGuid}, no heir)");
                        ObmetraDockablePanel_I.Instance.Owner = null;
                        ObmetraDockablePanel_I.Instance.ShowIdleWatermark();
                    }
                }
            }

            // Closing the forms also runs their Closed handlers, which reset the fields and stop
            // the attribute timer.
            if (_mainForm != null && !_mainForm.IsDisposed) { _mainForm.Close(); _mainForm = null; }
            if (_infoForm != null && !_infoForm.IsDisposed) { _infoForm.Close(); _infoForm = null; }
            // Popups are closed through the shared static manager, which takes no instance
            // argument.
            try { ObmetraWebPopupManager.CloseAll(); } catch { }

            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Signature of the last rebuild's package, compared with each new one to decide whether
        /// loaded pages get a full push.
        /// </summary>
        private string _lastStructureSig = "";
        private bool _eventsAttached;                  // SolutionEnd hooked
        /// <summary>
        /// Set after the first LoadPositions so the file is read only once per instance.
        /// </summary>
        private bool _positionsLoaded = false;
        private bool _toolbarLaunch;                   // transient: toolbar Launch Panels click
        private bool _toolbarUpdate;                   // transient: toolbar Reload click
        private bool _prevLM, _prevLI;                 // edge-detect for hold-button inputs
        private bool _autoOpenChecked;                 // Design panel scan runs once
        private bool _docEventsAttached;               // ActiveCanvas.DocumentChanged hooked once

        /// <summary>
        /// Existing gallery files are never overwritten, so edited presets survive; a preset
        /// missing from the embedded resources is skipped without a message.
        /// </summary>
        private void DeployPresetCss(string cssGalleryFolder)
        {
            // Copy the bundled preset styles into the gallery folder once
            string[] cssFiles = { "style01_sunset.css", "style02_brutalist.css", "style03_bauhaus.css", "style04_neumorphic.css", "style05_cyberdark.css" };
            foreach (var cssName in cssFiles)
            {
                string dest = Path.Combine(cssGalleryFolder, cssName);
                if (!File.Exists(dest))
                {
                    string content = LoadEmbeddedResource("CSSpresets." + cssName);
                    if (content != null) File.WriteAllText(dest, content);
                }
            }
        }

        // Write ui_state.json; called from zone save-state bridge
        public void SavePosition(string zone, int x, int y, int w, int h)
        {
            // Creates the zone entry if needed, overwrites its bounds and writes the whole
            // dictionary to disk on every call.
            if (!_positions.TryGetValue(zone, out var p)) { p = new WindowPosition(); _positions[zone] = p; }
            p.x = x; p.y = y; p.w = w; p.h = h;
            SaveState();
        }

        /// <summary>
        /// A null argument means the page did not send that field, so the stored value is kept.
        /// </summary>
        public void SaveUIState(string zone, string activeTab, string sectionsJson, string zoomStr, string theme, string language)
        {
            if (!_positions.TryGetValue(zone, out var p)) { p = new WindowPosition(); _positions[zone] = p; }

            if (activeTab != null) p.activeTab = activeTab;
            if (sectionsJson != null)
            {
                // Invalid sections JSON keeps the previous open and closed states.
                try { p.sections = JsonConvert.DeserializeObject<Dictionary<string, bool>>(sectionsJson); } catch { }
            }
            // Zoom is parsed with the invariant culture, so "1.25" reads the same on any system
            // locale; a parsed zoom is copied to the other zone straight away.
            if (zoomStr != null && double.TryParse(zoomStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double z))
            {
                p.zoom = z;
                SyncZoomToOtherPanel(zone, z);
            }
            if (language != null) p.language = language;
            // Theme is stored on both zones so a panel opened later starts in the same theme.
            if (theme != null)
            {
                // Mirror theme to M and I so new popouts/panels pick it up consistently
                if (!_positions.TryGetValue("M", out var mPos)) { mPos = new WindowPosition(); _positions["M"] = mPos; }
                if (!_positions.TryGetValue("I", out var iPos)) { iPos = new WindowPosition(); _positions["I"] = iPos; }
                mPos.theme = theme;
                iPos.theme = theme;
                SyncThemeToOtherPanel(zone, theme);
            }

            SaveState();
        }

        public void SyncThemeToOtherPanel(string sourceZone, string theme)
        {
            try
            {
                // The guard skips pages without a themes array; a theme not in the list falls back
                // to index 1 for the toggle icon.
                string themeJs = $"if(typeof themes !== 'undefined') {{ document.documentElement.setAttribute('data-theme', '{theme}'); let tIdx = themes.indexOf('{theme}'); if(tIdx===-1) tIdx=1; thIdx=tIdx; if(document.getElementById('theme-toggle')) document.getElementById('theme-toggle').innerHTML=icons[thIdx]; }}";
                // Zone "M" targets "I", and every other zone targets "M".
                string targetZone = sourceZone == "M" ? "I" : "M";
                ExecuteOnPanel(targetZone, themeJs);
            }
            catch { }
        }

        private void SyncZoomToOtherPanel(string sourceZone, double zoom)
        {
            try
            {
                string targetZone = sourceZone == "M" ? "I" : "M";
                // The other zone's stored zoom is updated too, so the value survives a reopen even
                // if its page is closed.
                if (!_positions.TryGetValue(targetZone, out var p)) { p = new WindowPosition(); _positions[targetZone] = p; }
                p.zoom = zoom;
                string zStr = zoom.ToString(CultureInfo.InvariantCulture);
                // Sets CSS zoom on the page body, e.g. 1.25 gives "document.body.style.zoom =
                // '1.25';".
                string zoomJs = "document.body.style.zoom = '" + zStr + "';";
                ExecuteOnPanel(targetZone, zoomJs);
            }
            catch { }
        }

        public void SyncLanguageToOtherPanel(string sourceZone, string language)
        {
            // Keep both positions in sync so panels opened after this switch read the same language
            if (!_positions.TryGetValue("M", out var mPos)) { mPos = new WindowPosition(); _positions["M"] = mPos; }
            if (!_positions.TryGetValue("I", out var iPos)) { iPos = new WindowPosition(); _positions["I"] = iPos; }
            mPos.language = language;
            iPos.language = language;
            SaveState();

            // The guard skips pages without setLanguage; the script then sets the language,
            // applies RTL mode, translates and redraws the selector.
            string langJs = "if(typeof setLanguage === 'function') { currentLang = '" + language + "'; applyRtlMode(); applyLanguage(); renderLangSelector(); }";
            string targetZone = sourceZone == "M" ? "I" : "M";
            ExecuteOnPanel(targetZone, langJs);
        }

        /// <summary>
        /// Links always go to zone "I", whichever zone sent them; a closed Info panel drops and
        /// logs the request.
        /// </summary>
        public void SendLinkToInfoPanel(string targetCard, bool deactivate = false)
        {
            // Validate against Info panel dictionaries; Info panel decides active/inactive.
            if (!IsPanelOpen("I")) { LogBridge($"SendLinkToInfoPanel: DROPPED (Info panel closed) target='{targetCard}' deactivate={deactivate}"); return; }
            LogBridge($"SendLinkToInfoPanel: push target='{targetCard}' deactivate={deactivate}");
            var payload = JsonConvert.SerializeObject(new { cmd = "activate_link", target = targetCard, deactivate = deactivate });
            PushToPanel("I", payload);
        }

        /// <summary>
        /// Writes all zones as indented JSON; any failure, such as an empty path before the first
        /// solve, is ignored.
        /// </summary>
        private void SaveState() { try { File.WriteAllText(_positionsFile, JsonConvert.SerializeObject(_positions, Formatting.Indented)); } catch { } }

        /// <summary>
        /// A file that fails to parse leaves the current dictionary; a file containing JSON null
        /// gives an empty one.
        /// </summary>
        private void LoadPositions()
        {
            if (File.Exists(_positionsFile))
            {
                try { _positions = JsonConvert.DeserializeObject<Dictionary<string, WindowPosition>>(File.ReadAllText(_positionsFile)) ?? new Dictionary<string, WindowPosition>(); } catch { }
            }
        }

        // Send JSON to a panel; docked panels are claimed by this instance
        private void PushToPanel(string zone, string json)
        {
            // In docked mode every push also sets Owner to this, so the last instance that pushed
            // owns the panel; in form mode a closed form drops the message.
            if (_isDocked)
            {
                if (zone == "M") { if (ObmetraDockablePanel_M.Instance != null) { ObmetraDockablePanel_M.Instance.Owner = this; ObmetraDockablePanel_M.Instance.PushData(json); } }
                else { if (ObmetraDockablePanel_I.Instance != null) { ObmetraDockablePanel_I.Instance.Owner = this; ObmetraDockablePanel_I.Instance.PushData(json); } }
            }
            else
            {
                if (zone == "M") { if (_mainForm != null && !_mainForm.IsDisposed) _mainForm.PushData(json); }
                else { if (_infoForm != null && !_infoForm.IsDisposed) _infoForm.PushData(json); }
            }
        }

        /// <summary>
        /// The JSON is handed over with the URL, so the newly loaded page can receive its package.
        /// </summary>
        private void NavigatePanel(string zone, string url, string json = null)
        {
            if (_isDocked)
            {
                if (zone == "M") { if (ObmetraDockablePanel_M.Instance != null) { ObmetraDockablePanel_M.Instance.Owner = this; ObmetraDockablePanel_M.Instance.Navigate(url, json); } }
                else { if (ObmetraDockablePanel_I.Instance != null) { ObmetraDockablePanel_I.Instance.Owner = this; ObmetraDockablePanel_I.Instance.Navigate(url, json); } }
            }
            else
            {
                if (zone == "M") { if (_mainForm != null && !_mainForm.IsDisposed) _mainForm.Navigate(url, json); }
                else { if (_infoForm != null && !_infoForm.IsDisposed) _infoForm.Navigate(url, json); }
            }
        }

        /// <summary>
        /// Unlike push and navigate, running a script does not claim a docked panel.
        /// </summary>
        private void ExecuteOnPanel(string zone, string script)
        {
            if (_isDocked)
            {
                if (zone == "M") ObmetraDockablePanel_M.Instance?.ExecuteScript(script); else ObmetraDockablePanel_I.Instance?.ExecuteScript(script);
            }
            else
            {
                if (zone == "M") { if (_mainForm != null && !_mainForm.IsDisposed) _mainForm.ExecuteScript(script); }
                else { if (_infoForm != null && !_infoForm.IsDisposed) _infoForm.ExecuteScript(script); }
            }
        }

        /// <summary>
        /// Returns null for a closed form or missing panel instance; callers comparing against a
        /// path then choose navigation.
        /// </summary>
        private string GetPanelCurrentUrl(string zone)
        {
            if (_isDocked) return zone == "M" ? ObmetraDockablePanel_M.Instance?.CurrentUrl : ObmetraDockablePanel_I.Instance?.CurrentUrl;
            return zone == "M" ? ((_mainForm != null && !_mainForm.IsDisposed) ? _mainForm.CurrentUrl : null) : ((_infoForm != null && !_infoForm.IsDisposed) ? _infoForm.CurrentUrl : null);
        }

        private bool IsPanelOpen(string zone)
        {
            // Docked zones count as open when Rhino lists their panel id as open.
            if (_isDocked)
            {
                Guid guid = zone == "M" ? ObmetraDockablePanel_M.PanelId : ObmetraDockablePanel_I.PanelId;
                // Fall back to the panel instance when Rhino can't list open panels.
                try { return Rhino.UI.Panels.GetOpenPanelIds().Contains(guid); }
                catch { return zone == "M" ? (ObmetraDockablePanel_M.Instance != null) : (ObmetraDockablePanel_I.Instance != null); }
            }
            return zone == "M" ? (_mainForm != null && !_mainForm.IsDisposed) : (_infoForm != null && !_infoForm.IsDisposed);
        }

        // --- Canvas & sync ---

        private void ApplyPosition(ObmetraWebForm form, string zone)
        {
            // Saved bounds apply only if Screen.FromPoint returns a screen for the stored corner;
            // width and height apply only when both are positive, so a stored 0 keeps the
            // constructor size.
            if (_positions.TryGetValue(zone, out var p))
            {
                if (Screen.FromPoint(new Point(p.x, p.y)) != null)
                {
                    form.Location = new Point(p.x, p.y);
                    if (p.w > 0 && p.h > 0) form.ClientSize = new Size(p.w, p.h);
                }
            }
        }

        /// <summary>
        /// Runs after each document solution; it returns early when nothing is live, the sender is
        /// not a document, or no zone is open, and sends one value_update to both zones.
        /// </summary>
        private void OnSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            if (_liveObjectMap.Count == 0 && _valueListZoneMap.Count == 0) return;
            var doc = sender as GH_Document; if (doc == null) return;
            if (!IsPanelOpen("M") && !IsPanelOpen("I")) return;

            var updates = new List<object>();

            foreach (var kvp in _liveObjectMap)
            {
                var obj = doc.FindObject(kvp.Key, false);
                if (obj != null)
                {
                    if (!_liveObjectZoneMap.ContainsKey(kvp.Key)) continue;

                    string id = kvp.Key.ToString();
                    // Tables use "\n", nicknames starting with a double quote use "\r\n", and
                    // everything else uses "<br>".
                    string sep = _liveTableGuids.Contains(kvp.Key) ? "\n" : (obj.NickName.StartsWith("\"") ? "\r\n" : "<br>");
                    string text = TelleBexScanner.GetElementValue(obj, sep);

                    // Dedup: pushing the same value each beat causes spurious JS change events
                    string normalized = text.Replace("\r\n", "<br>").Replace("\n", "<br>");
                    // Values are normalized before comparing, so "a\r\nb" and "a<br>b" both store
                    // as "a<br>b" and count as unchanged.
                    if (_lastSentValues.TryGetValue(id, out var prev) && prev == normalized) continue;
                    _lastSentValues[id] = normalized;

                    // The zone from the map travels with each update, since the same message goes
                    // to both panels.
                    updates.Add(new { id = id, val = text, zone = _liveObjectZoneMap[kvp.Key] });
                }
            }

            // ValueList metadata push
            foreach (var kvp in _valueListZoneMap)
            {
                var obj = doc.FindObject(kvp.Key, false);
                if (obj is Grasshopper.Kernel.Special.GH_ValueList vl)
                {
                    string id = kvp.Key.ToString();
                    var options = vl.ListItems.Select(li => li.Name).ToList();
                    var selectedItems = vl.ListItems.Where(li => li.Selected).Select(li => li.Name).ToList();
                    // Signature joins options and selection, e.g. options A, B, C with B selected
                    // give "A|B|C||B"; a change in either part resends the list.
                    string sig = string.Join("|", options) + "||" + string.Join("|", selectedItems);
                    if (_lastSentValues.TryGetValue(id, out var prevSig) && prevSig == sig) continue;
                    _lastSentValues[id] = sig;

                    string type = "dropdown";
                    // Check-list mode or more than one selected item gives multiselect, cycle mode
                    // gives cycle, and anything else is a dropdown.
                    if (vl.ListMode == Grasshopper.Kernel.Special.GH_ValueListMode.CheckList || vl.ListItems.Count(i => i.Selected) > 1) type = "multiselect";
                    else if (vl.ListMode == Grasshopper.Kernel.Special.GH_ValueListMode.Cycle) type = "cycle";
                    bool asSwitch = _valueListSwitchMap.ContainsKey(kvp.Key);

                    // The C# keyword switch needs the @ prefix; it still serializes as the key
                    // "switch".
                    updates.Add(new { id = id, label = kvp.Value, options = options, selectedItems = selectedItems, type = type, @switch = asSwitch });
                }
            }

            string json = JsonConvert.SerializeObject(new { cmd = "value_update", owner = _ownerToken, updates = updates });
            PushToPanel("M", json);
            PushToPanel("I", json);
        }

        // Route a message coming from a panel's script bridge
        internal void DispatchBridgeMessage(ObmetraBridgeMessage m, string zone)
        {
            // Message types are tested in order and the first match returns; a message of any
            // other type that carries Id and Val falls through to a control write.
            if (m.Type == "save_ui_state") { SaveUIState(zone, m.ActiveTab, m.Sections, m.Zoom, m.Theme, m.Language); return; }
            if (m.Type == "language_change" && m.Language != null) { SyncLanguageToOtherPanel(zone, m.Language); return; }
            if (m.Type == "attr_change" && m.AttrObjId != null && m.AttrKey != null) { HandleAttrMessage(m.AttrObjId, m.AttrKey, m.AttrVal ?? ""); return; }
            if (m.Type == "activate_link" && m.LinkTarget != null) { SendLinkToInfoPanel(m.LinkTarget, m.LinkDeactivate); return; }
            if (m.Type == "diag") { LogBridge("diag: " + m.Msg); return; }
            // A range update needs all four ids and values; a partial one falls through to the Id
            // and Val check.
            if (m.Type == "range_update" && m.MinId != null && m.MaxId != null && m.MinVal != null && m.MaxVal != null)
            {
                HandleRangeMessage(m.MinId, m.MinVal, m.MaxId, m.MaxVal);
                return;
            }
            if (m.Id != null && m.Val != null) HandleBridgeMessage(m.Id, m.Val);
        }

        public void HandleBridgeMessage(string idStr, string valueStr)
        {
            // A GUID that was not in the last scan is ignored, so pages cannot write to unscanned
            // objects.
            if (string.IsNullOrEmpty(idStr) || !Guid.TryParse(idStr, out Guid id) || !_objectMap.ContainsKey(id)) return;
            GH_Document doc = OnPingDocument();
            if (doc == null) return;
            var target = doc.FindObject(id, false);
            if (target == null) return;

            // Web buttons/toggles open or close their popup content
            bool? pressed = null;
            // A JSON boolean sets pressed; any other value or unparseable text leaves it null, and
            // then no popup opens or closes.
            try
            {
                var tok = JToken.Parse(valueStr);
                if (tok.Type == JTokenType.Boolean) pressed = (bool)tok;
            }
            catch { }
            if (_webButtonContentKey.TryGetValue(id, out var contentKey) && _webContents.TryGetValue(contentKey, out var content)
                && _webWindows.TryGetValue(content.WindowName ?? "", out var webWindow))
            {
                // Buttons only open their content on press; toggles open on true and close on
                // false.
                if (target is GH_ButtonObject)
                {
                    if (pressed == true) { try { ObmetraWebPopupManager.OpenContent(content, webWindow); } catch { } }
                }
                else if (target is GH_BooleanToggle)
                {
                    if (pressed == true) { try { ObmetraWebPopupManager.OpenContent(content, webWindow); } catch { } }
                    else if (pressed == false) { try { ObmetraWebPopupManager.CloseContent(content, webWindow); } catch { } }
                }
            }

            // Booleans become bool, numbers decimal, strings string and arrays stay JArray; other
            // tokens leave val null, and text that is not JSON is used as is, e.g. "12.5" gives
            // 12.5m and abc gives "abc".
            object val = null;
            try
            {
                var tok = JToken.Parse(valueStr);
                if (tok.Type == JTokenType.Boolean) val = (bool)tok;
                else if (tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer) val = (decimal)tok;
                else if (tok.Type == JTokenType.String) val = (string)tok;
                else if (tok.Type == JTokenType.Array) val = tok;
            }
            catch { val = valueStr; }

            // The write runs in a solution scheduled 5 ms later; the object is looked up again
            // inside the callback, and any exception there, such as a failed conversion, is
            // swallowed.
            doc.ScheduleSolution(5, d =>
            {
                try
                {
                    var obj = d.FindObject(id, false);
                    if (obj == null) return;
                    bool changed = false;

                    if (obj is GH_NumberSlider slider)
                    {
                        slider.SetSliderValue(Convert.ToDecimal(val));
                        changed = true;
                    }
                    else if (obj is GH_BooleanToggle toggle)
                    {
                        bool newValue = Convert.ToBoolean(val);
                        // A toggle only expires when its value actually changes, which avoids a
                        // resolve for a repeated click.
                        if (toggle.Value != newValue)
                        {
                            toggle.Value = newValue;
                            // Radio groups: switching one on turns the others off
                            if (toggle.Value && _radioGroupMap.TryGetValue(id, out string radioGroup))
                            {
                                // Radio example: toggles A, B and C in group "view", switching B
                                // on sets A and C to false; toggles missing from the last scan are
                                // left alone.
                                foreach (var other in _radioGroupMap.Where(x => x.Value == radioGroup && x.Key != id))
                                {
                                    if (!_objectMap.ContainsKey(other.Key)) continue;
                                    if (d.FindObject(other.Key, false) is GH_BooleanToggle otherToggle)
                                    {
                                        otherToggle.Value = false;
                                        // ExpireSolution(false) only marks the other toggles
                                        // expired, so the pending scheduled solution recomputes
                                        // them with the changed one.
                                        otherToggle.ExpireSolution(false);
                                    }
                                }
                            }
                            changed = true;
                        }
                    }
                    else if (obj is GH_ButtonObject button)
                    {
                        button.ButtonDown = Convert.ToBoolean(val);
                        changed = true;
                    }
                    else if (obj is GH_ColourSwatch swatch)
                    {
                        // Accepts HTML color text such as "#FF8800" or a named color.
                        swatch.SwatchColour = System.Drawing.ColorTranslator.FromHtml(val.ToString());
                        changed = true;
                    }
                    else if (obj is GH_Panel panel)
                    {
                        panel.UserText = val.ToString();
                        changed = true;
                    }
                    else if (obj is GH_ValueList list)
                    {
                        // An array replaces the whole selection: every item is cleared, then each
                        // item whose name matches an entry is selected; names with no match are
                        // ignored.
                        if (val is JArray selection)
                        {
                            foreach (var item in list.ListItems) item.Selected = false;
                            foreach (var token in selection)
                            {
                                var match = list.ListItems.FirstOrDefault(x => x.Name == token.ToString());
                                if (match != null) match.Selected = true;
                            }
                        }
                        else
                        {
                            // A single name calls SelectItem for every item with that name.
                            string name = val.ToString();
                            for (int i = 0; i < list.ListItems.Count; i++)
                                if (list.ListItems[i].Name == name) list.SelectItem(i);
                        }
                        changed = true;
                    }

                    // Expiring only the changed object lets the scheduled solution recompute its
                    // downstream components.
                    if (changed) obj.ExpireSolution(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Sets a pair of sliders in one scheduled solution; both GUIDs must be in the last scan,
        /// and an unparseable value aborts the whole update.
        /// </summary>
        public void HandleRangeMessage(string minIdStr, string minValStr, string maxIdStr, string maxValStr)
        {
            if (!Guid.TryParse(minIdStr, out Guid minGuid) || !Guid.TryParse(maxIdStr, out Guid maxGuid)) return;
            if (!_objectMap.ContainsKey(minGuid) || !_objectMap.ContainsKey(maxGuid)) return;
            GH_Document doc = OnPingDocument();
            if (doc == null) return;

            decimal dMin, dMax;
            // Values are parsed as invariant doubles and turned into decimal, e.g. "2.5" gives
            // 2.5m for either slider.
            try { dMin = Convert.ToDecimal(double.Parse(minValStr, CultureInfo.InvariantCulture)); } catch { return; }
            try { dMax = Convert.ToDecimal(double.Parse(maxValStr, CultureInfo.InvariantCulture)); } catch { return; }

            doc.ScheduleSolution(5, d =>
            {
                try
                {
                    if (d.FindObject(minGuid, false) is GH_NumberSlider minSlider) { minSlider.SetSliderValue(dMin); minSlider.ExpireSolution(false); }
                    if (d.FindObject(maxGuid, false) is GH_NumberSlider maxSlider) { maxSlider.SetSliderValue(dMax); maxSlider.ExpireSolution(false); }
                }
                catch { }
            });
        }

        private void StartAttrTimerIfNeeded()
        {
            // A (re)built page holds no selection yet: forget the last push so the next tick sends it
            _lastAttrObjectId = Guid.Empty; _lastAttrJson = ""; _attrDirty = true;
            // Only one timer exists per instance; later calls just reset the state above.
            if (_attrTimer != null) return;
            // No timer runs unless either zone has an attribute editor config.
            if (_attrConfigM == null && _attrConfigI == null) return;
            // Rhino events are hooked before the timer starts, so the first tick already sees
            // their dirty flags.
            HookAttrDirtyEvents();
            _attrTimer = new System.Timers.Timer(1000);       // 1 s fallback: re-emit if nothing dirty (~5 s)
            _attrTimer.Elapsed += OnAttrTimerElapsed;
            _attrTimer.AutoReset = true;
            _attrTimer.Start();
        }

        private void StopAttrTimerIfNeeded()
        {
            // The timer keeps running while either zone is still open.
            if (!IsPanelOpen("M") && !IsPanelOpen("I"))
            {
                if (_attrTimer != null) { _attrTimer.Stop(); _attrTimer.Dispose(); _attrTimer = null; }
                UnhookAttrDirtyEvents();
            }
        }

        /// <summary>
        /// Only raises the flag; the timer does the scan on its next tick, so a burst of selection
        /// events in one second costs one scan.
        /// </summary>
        private void MarkAttrDirty(object sender, EventArgs e)
        {
            _attrDirty = true;
        }

        private void HookAttrDirtyEvents()
        {
            // Fire immediately from any Rhino-side selection / modification change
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

        private void OnAttrTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Re-emit also every 5 ticks (~5 s) to cover missed events between event-driven updates
            if (!_attrDirty && ++_attrCleanTicks < 5) return;
            _attrCleanTicks = 0;
            // The flag is cleared before the UI-thread hop, so events during the scan mark it
            // again for the next tick.
            _attrDirty = false;

            // The timer fires off the UI thread, so the Rhino document is read on the UI thread
            // instead.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(OnAttrTimerElapsedOnUiThread));
        }

        private void OnAttrTimerElapsedOnUiThread()
        {
            try
            {
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc == null) return;

                // Lights and grips are left out of the selection.
                var selected = doc.Objects.GetSelectedObjects(false, false).ToList();

                // An empty selection is sent once, then further empty ticks send nothing until
                // something is selected.
                if (selected.Count == 0)
                {
                    if (_lastAttrObjectId != Guid.Empty)
                    {
                        _lastAttrObjectId = Guid.Empty;
                        _lastAttrJson = "";
                        SendAttrUpdate(null, null, null, null, null, 0);
                    }
                    return;
                }

                // Selected object IDs
                var allIds = selected.Select(o => o.Id.ToString()).ToList();

                // Build display name: single -> name or type; multi -> summary
                int selCount = selected.Count;
                string displayName;
                // One object shows its name, or its short description when unnamed; several show
                // counts per object type, e.g. "3 Curve, 1 Brep".
                if (selCount == 1)
                {
                    var obj = selected[0];
                    displayName = !string.IsNullOrEmpty(obj.Name) ? obj.Name : obj.ShortDescription(false);
                }
                else
                {
                    var groups = selected.GroupBy(o => o.ObjectType);
                    var parts = groups.Select(g => $"{g.Count()} {g.Key}").ToList();
                    displayName = string.Join(", ", parts);
                }

                // Layer of the first object (or "mixed" if not all the same)
                var firstObj = selected[0];
                // Layer of the first object, replaced by "(mixed)" when any selected object sits
                // on another layer.
                string layerName = doc.Layers[firstObj.Attributes.LayerIndex]?.FullPath ?? "Default";
                if (!selected.All(o => o.Attributes.LayerIndex == firstObj.Attributes.LayerIndex))
                    layerName = "(mixed)";

                // Available layers
                var availableLayers = doc.Layers
                    .Where(l => !l.IsDeleted && l.IsVisible)
                    .Select(l => l.FullPath)
                    .OrderBy(l => l)
                    .ToList();

                // Collect attributes
                var attrs = new List<object>();

                // Keys come from the first object; a key is shown only if every selected object has it.
                var firstUserStrings = firstObj.Attributes.GetUserStrings();
                // Example: the first object has Floor=3 and Use=Office, the second only Floor=4;
                // Floor is sent as "(mixed)" with type number and mixed true, Use is left out.
                if (firstUserStrings != null && firstUserStrings.Count > 0)
                {
                    foreach (string key in firstUserStrings.AllKeys)
                    {
                        string val = firstUserStrings[key];

                        bool existsOnAll = true;
                        bool sameOnAll = true;
                        if (selCount > 1)
                        {
                            for (int i = 1; i < selCount; i++)
                            {
                                var us = selected[i].Attributes.GetUserStrings();
                                if (us == null || us[key] == null) { existsOnAll = false; break; }
                                if (us[key] != val) sameOnAll = false;
                            }
                        }

                        if (existsOnAll)
                        {
                            string type = "text";
                            // "true" or "false" in any case is a bool, text that parses as an
                            // invariant decimal is a number, anything else is text.
                            if (val.ToLower() == "true" || val.ToLower() == "false")
                                type = "bool";
                            else if (decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                                type = "number";

                            string displayVal = sameOnAll ? val : "(mixed)";

                            attrs.Add(new { key = key, val = displayVal, type = type, mixed = !sameOnAll });
                        }
                    }
                }

                var packed = JsonConvert.SerializeObject(new
                {
                    ids = allIds,
                    attrs = attrs,
                    layer = layerName,
                    count = selCount
                });

                // Only push to JS if something actually changed
                if (firstObj.Id != _lastAttrObjectId || packed != _lastAttrJson)
                {
                    // The comparison uses a payload without the display name and layer list, so a
                    // change in those alone does not trigger a push.
                    _lastAttrObjectId = firstObj.Id;
                    _lastAttrJson = packed;
                    SendAttrUpdate(string.Join(",", allIds), displayName, attrs, layerName, availableLayers, selCount);
                }
            }
            catch { }
        }

        /// <summary>
        /// An update goes only to zones that have an attribute editor config and are open; a null
        /// name is sent as "Object".
        /// </summary>
        private void SendAttrUpdate(string objectIds, string objectName, List<object> attrs, string layerName, List<string> availableLayers, int selectionCount)
        {
            var packed = JsonConvert.SerializeObject(new
            {
                cmd = "attr_update",
                objectIds = objectIds,
                objectName = objectName ?? "Object",
                attrs = attrs,
                layerName = layerName,
                availableLayers = availableLayers,
                selectionCount = selectionCount
            });
            if (_attrConfigM != null && IsPanelOpen("M")) PushToPanel("M", packed);
            if (_attrConfigI != null && IsPanelOpen("I")) PushToPanel("I", packed);
        }

        /// <summary>
        /// Ids arrive comma-separated and invalid or unknown ones are skipped; each object gets a
        /// duplicated attribute set that is changed and written back quietly, with one redraw at
        /// the end.
        /// </summary>
        public void HandleAttrMessage(string objectIds, string key, string value)
        {
            if (string.IsNullOrEmpty(objectIds)) return;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var guidStrings = objectIds.Split(',');
            var guids = new List<Guid>();
            foreach (var s in guidStrings)
            {
                if (Guid.TryParse(s.Trim(), out var g)) guids.Add(g);
            }

            foreach (var guid in guids)
            {
                var robj = doc.Objects.FindId(guid);
                if (robj == null) continue;

                // The key "__layer__" moves objects to a layer by full path; an unknown path
                // changes nothing.
                if (key == "__layer__")
                {
                    // Layer change: value is the full layer path (e.g. "Parent::Child")
                    int layerIndex = doc.Layers.FindByFullPath(value, -1);
                    if (layerIndex >= 0)
                    {
                        var attrs = robj.Attributes.Duplicate();
                        attrs.LayerIndex = layerIndex;
                        doc.Objects.ModifyAttributes(robj, attrs, true);
                    }
                }
                else
                {
                    // User text change
                    var attrs = robj.Attributes.Duplicate();
                    // Any other key sets that user string on every listed object, creating the key
                    // where it is missing.
                    attrs.SetUserString(key, value);
                    doc.Objects.ModifyAttributes(robj, attrs, true);
                }
            }
            doc.Views.Redraw();
        }

        // --- Props ---
        private string FindLogo(string assetFolder, string iconsFolder, JObject styleObj)
        {
            // Lookup order: logoName from the design via ResolveAssetCase, then the first file in
            // icons whose name contains "logo", then the same in Obmetra_Assets; any error or no
            // match gives null.
            try
            {
                if (styleObj != null && styleObj["logoName"] != null && !string.IsNullOrEmpty((string)styleObj["logoName"]))
                    return ObmetraPlatform.ResolveAssetCase(assetFolder, (string)styleObj["logoName"]);
                if (Directory.Exists(iconsFolder))
                {
                    var iconLogo = ObmetraPlatform.ListFiles(iconsFolder, null).FirstOrDefault(fi => Path.GetFileName(fi).ToLowerInvariant().Contains("logo"));
                    // Icon logos are returned with the "icons/" prefix, since paths are relative
                    // to Obmetra_Assets.
                    if (iconLogo != null) { return "icons/" + Path.GetFileName(iconLogo); }
                }
                var foundLogo = ObmetraPlatform.ListFiles(assetFolder, null).FirstOrDefault(fi => Path.GetFileName(fi).ToLowerInvariant().Contains("logo"));
                if (foundLogo != null) return Path.GetFileName(foundLogo);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads a text resource named "TelleBex.Resources." plus the given name, or returns null
        /// when the assembly has none.
        /// </summary>
        private string LoadEmbeddedResource(string resourceName)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string fullResourceName = "TelleBex.Resources." + resourceName;

            using (Stream stream = assembly.GetManifestResourceStream(fullResourceName))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        // Cache template + css + js after first load
        private static string _cachedTemplate, _cachedEmbeddedCss, _cachedEmbeddedJs;

        /// <summary>
        /// Template, CSS and script are static caches shared by all instances and loaded once per
        /// session; a missing resource is cached as an empty string.
        /// </summary>
        private string GetHtml(string title, string subtitle, string logo, string zone, JObject styleObj)
        {
            // One-time populate, then serve from memory across rebuilds
            if (_cachedTemplate == null) _cachedTemplate = LoadEmbeddedResource("template.html") ?? string.Empty;
            if (_cachedEmbeddedCss == null) _cachedEmbeddedCss = LoadEmbeddedResource("style.css") ?? string.Empty;
            if (_cachedEmbeddedJs == null) _cachedEmbeddedJs = LoadEmbeddedResource("script.js") ?? string.Empty;

            string tmpl = _cachedTemplate;

            // Without a template, a minimal page shows the title and a missing-resource message.
            if (string.IsNullOrEmpty(tmpl))
                return "<!DOCTYPE html><html><head><title>" + title + "</title></head><body><p>Error: template.html resource not found</p></body></html>";

            string logoHtml = string.IsNullOrEmpty(logo)
                ? "<div class='app-icon-placeholder'></div>"
                : "<img class='app-logo' src='" + ObmetraPlatform.LogoSrc(null, logo) + "'>";

            // Each placeholder is replaced everywhere it occurs, and the script tag must match
            // exactly for the embedded script to be inlined.
            var sb = new StringBuilder(tmpl)
                .Replace("{{TITLE}}", title)
                .Replace("{{SUBTITLE}}", subtitle)
                .Replace("{{LOGO_ELEMENT}}", logoHtml)
                .Replace("{{ZONE}}", zone)
                .Replace("{{CSS_VARIABLES}}", GetCssVariables(styleObj))
                .Replace("<script src=\"script.js\"></script>", "<script>" + (_cachedEmbeddedJs) + "</script>");

            return sb.ToString();
        }

        /// <summary>
        /// Defaults cover every key missing from the design JSON, and a null design gives the
        /// default light theme.
        /// </summary>
        private string GetCssVariables(JObject styleObj)
        {
            string accent = "#C9B38F", pageBg = "#f4f4f4", cardBg = "#ffffff", text = "#222", radius = "4px";
            string darkAccent = null, fontName = "'Assistant', 'Segoe UI', sans-serif", headerOverride = null;
            int headingSize = 18, bodyFontSize = 13, shadow = 2, logoSizeIdx = 1;

            if (styleObj != null)
            {
                if (styleObj["accent"] != null) accent = (string)styleObj["accent"];
                if (styleObj["page"] != null) pageBg = (string)styleObj["page"];
                if (styleObj["card"] != null) cardBg = (string)styleObj["card"];
                // A numeric radius gets "px", e.g. 6 gives "6px".
                if (styleObj["radius"] != null) radius = styleObj["radius"]?.ToString() + "px";
                if (styleObj["text"] != null) text = (string)styleObj["text"];
                if (styleObj["darkAccent"] != null) darkAccent = (string)styleObj["darkAccent"];
                if (styleObj["font"] != null) fontName = (string)styleObj["font"];
                if (styleObj["header"] != null) headerOverride = (string)styleObj["header"];
                if (styleObj["headingSize"] != null) headingSize = (int)styleObj["headingSize"];
                if (styleObj["bodyFontSize"] != null) bodyFontSize = (int)styleObj["bodyFontSize"];
                if (styleObj["shadow"] != null) shadow = (int)styleObj["shadow"];
                if (styleObj["logoSize"] != null) logoSizeIdx = (int)styleObj["logoSize"];
                if (styleObj["spacing"] != null) { _ = (string)styleObj["spacing"]; }  // spacing ignored
            }

            string[] shadowSmArr = {
                "none",
                "0 1px 2px rgba(0,0,0,0.04)",
                "0 1px 3px rgba(0,0,0,0.06)",
                "0 2px 6px rgba(0,0,0,0.10)",
                "0 3px 10px rgba(0,0,0,0.14)",
                "0 5px 16px rgba(0,0,0,0.22)"
            };
            string[] shadowMdArr = {
                "none",
                "0 1px 3px rgba(0,0,0,0.06)",
                "0 2px 8px rgba(0,0,0,0.10)",
                "0 4px 12px rgba(0,0,0,0.15)",
                "0 6px 20px rgba(0,0,0,0.20)",
                "0 10px 30px rgba(0,0,0,0.30)"
            };
            // Shadow level is clamped to 0 to 5, e.g. 9 gives 5 and -1 gives 0 ("none").
            int shadowIdx = Math.Max(0, Math.Min(5, shadow));
            string shadowSm = shadowSmArr[shadowIdx];
            string shadowMd = shadowMdArr[shadowIdx];

            string[] logoSizes = { "32px", "40px", "56px" };
            // Logo size index is clamped to 0 to 2, giving 32, 40 or 56 px.
            string logoPx = logoSizes[Math.Max(0, Math.Min(2, logoSizeIdx))];

            // h1 uses headingSize; h2/h3 are scaled down from it
            string h1 = headingSize.ToString() + "px";
            // h2 and h3 scale from the heading size, e.g. 18 gives 14px and 13px after rounding
            // 14.04 and 12.96.
            string h2 = Math.Round(headingSize * 0.78).ToString() + "px";
            string h3 = Math.Round(headingSize * 0.72).ToString() + "px";

            // Header background uses the header override, else the card color.
            string headerBg = headerOverride ?? cardBg;

            // Label size is body size plus one; the dark theme keeps a header override and uses
            // darkAccent when given, else the light accent.
            return $@":root {{
    --bg: {pageBg};
    --panel: {cardBg};
    --header: {headerBg};
    --text: {text};
    --accent: {accent};
    --radius: {radius};
    --input-bg: #fff;
    --btn-bg: #f9f9f9;
    --menu-btn-bg: rgba(0,0,0,0.03);
    --menu-hvr: rgba(0,0,0,0.05);
    --icon-filter: none;
    --font-main: {fontName};
    --font-heading: {fontName};
    --label-size: {bodyFontSize + 1}px;
    --input-size: {bodyFontSize}px;
    --heading-h1: {h1};
    --heading-h2: {h2};
    --heading-h3: {h3};
    --body-size: {bodyFontSize}px;
    --shadow-sm: {shadowSm};
    --shadow-md: {shadowMd};
    --logo-size: {logoPx};
    --bg-light: {pageBg};
}}

[data-theme='dark'] {{
    --bg: #111;
    --panel: #1e1e1e;
    --header: {(headerOverride ?? "#1e1e1e")};
    --text: #eee;
    --accent: {(darkAccent ?? accent)};
    --input-bg: #2d2d2d;
    --btn-bg: #2a2a2a;
    --menu-btn-bg: rgba(255,255,255,0.08);
    --menu-hvr: rgba(255,255,255,0.12);
    --icon-filter: invert(1);
}}";
        }

        /// <summary>
        /// Grasshopper matches saved components to this class by this id, so it must stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("55555555-1234-1234-1234-123456799621");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => TelleBex.Properties.Resources.ObmetraETOIcon;

        // Live instances, for routing bridge messages
        private static readonly List<ObmetraEtoBuilderComponent> _liveComponents = new List<ObmetraEtoBuilderComponent>();
        /// <summary>
        /// Guards every read and write of the live instance list.
        /// </summary>
        private static readonly object _liveComponentsLock = new object();
    }
}
