// Stand-in for Grasshopper (Grasshopper.dll): the application-level objects — Instances, the
// component server that loads a plug-in assembly, and a plain canvas (no drawing, no editor).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static readonly Guid GrasshopperPluginId = new Guid("B45A29B1-4343-4035-989E-044E8580D9CF");

        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

        /// <summary>The editor window; this host has none.</summary>
        public static GH_DocumentEditor DocumentEditor => null;

        public static event GH_Canvas.CanvasCreatedEventHandler CanvasCreated;
        /// <summary>Each handler runs on its own; a failing one is reported and the others still run.</summary>
        internal static void OnCanvasCreated(GH_Canvas canvas)
        {
            foreach (GH_Canvas.CanvasCreatedEventHandler h in CanvasCreated?.GetInvocationList() ?? new Delegate[0])
            {
                try { h(canvas); }
                catch (Exception ex) { Console.WriteLine("CanvasCreated handler failed: " + ex.Message); }
            }
        }
    }

    public class GH_ComponentServer
    {
        readonly Dictionary<Guid, Type> _components = new Dictionary<Guid, Type>();
        readonly Dictionary<string, Bitmap> _categoryIcons = new Dictionary<string, Bitmap>();
        readonly Dictionary<string, char> _categorySymbols = new Dictionary<string, char>();

        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();

        public void AddCategoryIcon(string category, Bitmap icon) { _categoryIcons[category] = icon; }
        public void AddCategorySymbolName(string category, char symbol) { _categorySymbols[category] = symbol; }

        /// <summary>Loads a plug-in assembly as Grasshopper does: its priority classes run first,
        /// then its library info and its components are registered.</summary>
        public GH_LoadingInstruction LoadAssembly(Assembly assembly)
        {
            Type[] all;
            try { all = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { all = ex.Types; }   // types that can't load here are skipped
            var types = all.Where(t => t != null && t.IsPublic && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort)
                    return GH_LoadingInstruction.Abort;
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
                Libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(t));
            foreach (var t in types.Where(t => typeof(GH_Component).IsAssignableFrom(t)))
                _components[((GH_Component)Activator.CreateInstance(t)).ComponentGuid] = t;
            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>A new instance of a registered component, by its component id (as a definition names it).</summary>
        public IGH_DocumentObject EmitObject(Guid id) => _components.TryGetValue(id, out var t) ? (IGH_DocumentObject)Activator.CreateInstance(t) : null;
    }
}

namespace Grasshopper.GUI
{
    /// <summary>Grasshopper's editor window; never created by this host.</summary>
    public class GH_DocumentEditor { }

    public class GH_CanvasMouseEvent
    {
        public System.Windows.Forms.MouseButtons Button { get; }
        public Point ControlLocation { get; }
    }

    public class GH_TooltipDisplayEventArgs : EventArgs { }

    public interface IGH_TooltipAwareObject
    {
        bool TooltipEnabled { get; }
        bool IsTooltipRegion(PointF canvasPoint);
        void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e);
    }
}

namespace Grasshopper.GUI.Widgets
{
    public interface IGH_Widget
    {
        bool Visible { get; set; }
        GH_Canvas Owner { get; set; }
        string Name { get; }
        Bitmap Icon_24x24 { get; }
        bool Contains(Point pt_control, PointF pt_canvas);
        void Render(GH_Canvas canvas);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, System.Windows.Forms.KeyEventArgs e);
        GH_ObjectResponse RespondToKeyUp(GH_Canvas sender, System.Windows.Forms.KeyEventArgs e);
        void AppendToMenu(System.Windows.Forms.ToolStripDropDownMenu menu);
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Handled }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        public GH_CanvasDocumentChangedEventArgs(GH_Document newDocument) { NewDocument = newDocument; }
        public GH_Document NewDocument { get; }
    }

    public class GH_CanvasWidgetListEventArgs : EventArgs
    {
        public GH_CanvasWidgetListEventArgs(List<IGH_Widget> widgets) { Widgets = widgets; }
        public List<IGH_Widget> Widgets { get; }
    }

    /// <summary>A canvas without drawing. A new canvas becomes the active one, raises
    /// Instances.CanvasCreated and creates its widget list.</summary>
    public class GH_Canvas
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);
        public delegate void DocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);

        GH_Document _document;

        public GH_Canvas()
        {
            Instances.ActiveCanvas = this;
            Instances.OnCanvasCreated(this);
            WidgetListCreated?.Invoke(this, new GH_CanvasWidgetListEventArgs(Widgets));
        }

        public static event EventHandler<GH_CanvasWidgetListEventArgs> WidgetListCreated;
        public event DocumentChangedEventHandler DocumentChanged;

        public List<IGH_Widget> Widgets { get; } = new List<IGH_Widget>();

        /// <summary>No drawing surface here.</summary>
        public Graphics Graphics => null;

        /// <summary>The document shown on the canvas; a change raises DocumentChanged.</summary>
        public GH_Document Document
        {
            get => _document;
            set
            {
                if (ReferenceEquals(_document, value)) return;
                _document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(value));
            }
        }
    }
}
