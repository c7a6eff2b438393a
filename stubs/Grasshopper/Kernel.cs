// Stand-in for Grasshopper (Grasshopper.dll): a plain replacement of Grasshopper's document and
// solver. Objects sit in canvas order; a solution solves every expired object (its sources first)
// and then raises SolutionEnd. Data flows from sources to inputs and is converted as Grasshopper
// converts it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }
    public enum GH_Exposure { primary = 2, secondary = 4 }
    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }
    public enum GH_Conversion { Both }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_LibraryLicense { unset, commerical }

    public class GH_SolutionEventArgs : EventArgs { }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; }
        string NickName { get; set; }
        IGH_Attributes Attributes { get; }
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        bool Optional { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        GH_Structure<IGH_Goo> VolatileData { get; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        class Attributes_ : IGH_Attributes { public PointF Pivot { get; set; } }

        internal readonly List<GH_DocumentObject> Recipients = new List<GH_DocumentObject>();
        internal bool Expired = true;
        internal GH_Document Document;

        /// <summary>
        /// The category and subCategory arguments are dropped in this stub, unlike Grasshopper,
        /// where the object keeps them as its Category and SubCategory.
        /// </summary>
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
        }

        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public string Name { get; }
        public string NickName { get; set; }
        public string Description { get; }
        public IGH_Attributes Attributes { get; } = new Attributes_();

        public virtual GH_Document OnPingDocument() => Document;

        /// <summary>Gives the object another id (as a pasted or reopened copy keeps its saved one).</summary>
        public void NewInstanceGuid(Guid id) { InstanceGuid = id; }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }

        /// <summary>Expires this object and everything it feeds; with recompute, solves the document.</summary>
        public void ExpireSolution(bool recompute)
        {
            Expire(new HashSet<GH_DocumentObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        void Expire(HashSet<GH_DocumentObject> seen)
        {
            if (!seen.Add(this)) return;
            Expired = true;
            foreach (var r in Recipients.ToList()) r.Expire(seen);
        }

        /// <summary>The objects whose data this object reads.</summary>
        internal virtual IEnumerable<GH_DocumentObject> Upstream => Enumerable.Empty<GH_DocumentObject>();

        internal virtual void ComputeData() { }
    }

    /// <summary>A parameter: a top-level object (slider, panel…) or a component's input/output.</summary>
    public abstract class GH_Param : GH_DocumentObject, IGH_Param
    {
        internal GH_Component Owner;
        internal object PersistentData;
        readonly GH_Structure<IGH_Goo> _data = new GH_Structure<IGH_Goo>();

        protected GH_Param(string name, string nickname, string description)
            : base(name, nickname, description, "Params", "Input") { }

        public bool Optional { get; set; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public int SourceCount => Sources.Count;

        /// <summary>The data the object holds now: collected from its sources, else its own value.</summary>
        public virtual GH_Structure<IGH_Goo> VolatileData => _data;

        internal GH_DocumentObject TopLevel => (GH_DocumentObject)Owner ?? this;

        public override GH_Document OnPingDocument() => Owner != null ? Owner.OnPingDocument() : base.OnPingDocument();

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            ((GH_Param)source).TopLevel.Recipients.Add(TopLevel);
            TopLevel.ExpireSolution(false);
        }

        internal override IEnumerable<GH_DocumentObject> Upstream => Sources.Select(s => ((GH_Param)s).TopLevel);

        internal override void ComputeData() { CollectData(); }

        /// <summary>Items from every source, else the persistent (default) value.</summary>
        internal void CollectData()
        {
            _data.Clear();
            if (Sources.Count > 0)
                foreach (var s in Sources) foreach (var g in s.VolatileData.AllData(true)) _data.Append(g);
            else if (PersistentData != null)
                _data.Append(GH_ObjectWrapper.Wrap(PersistentData));
        }

        internal void SetItems(IEnumerable<object> items)
        {
            _data.Clear();
            foreach (var i in items) if (i != null) _data.Append(GH_ObjectWrapper.Wrap(i));
        }
    }

    /// <summary>An input or output of a component.</summary>
    internal sealed class GH_ComponentParam : GH_Param
    {
        internal GH_ComponentParam(GH_Component owner, string name, string nickname, string description, object defaultValue)
            : base(name, nickname, description)
        {
            Owner = owner;
            PersistentData = defaultValue;
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
        bool SetDataList(int index, System.Collections.IEnumerable data);
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        readonly List<(GH_RuntimeMessageLevel level, string text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) { _messages.Add((level, text)); }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.Where(m => m.level == level).Select(m => m.text).ToList();

        internal override IEnumerable<GH_DocumentObject> Upstream => Params.Input.SelectMany(p => ((GH_Param)p).Upstream);

        /// <summary>Collects the inputs and solves; a throwing solve becomes an Error message.</summary>
        internal override void ComputeData()
        {
            _messages.Clear();
            foreach (GH_Param p in Params.Output) p.SetItems(Enumerable.Empty<object>());
            foreach (GH_Param p in Params.Input) p.CollectData();
            foreach (var p in Params.Input.Where(p => !p.Optional && p.VolatileData.IsEmpty))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter " + p.NickName + " failed to collect data");
                return;
            }
            // SolveInstance runs once per solution in this stub, whatever the inputs hold.
            // Grasshopper instead calls it once for each item combination when inputs have item
            // access.
            try { SolveInstance(new DataAccess(this)); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
        }

        class DataAccess : IGH_DataAccess
        {
            readonly GH_Component _c;
            public DataAccess(GH_Component c) { _c = c; }

            public bool GetData<T>(int index, ref T destination)
            {
                // Only the first item of the input is read here. In Grasshopper each SolveInstance
                // call receives the item for its own iteration.
                var goo = _c.Params.Input[index].VolatileData.AllData(true).FirstOrDefault();
                if (goo == null) return false;
                if (GH_Convert.TryConvert(goo, out T value)) { destination = value; return true; }
                _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + goo.ScriptVariable()?.GetType().Name + " to " + typeof(T).Name);
                return false;
            }

            public bool SetData(int index, object data)
            {
                ((GH_Param)_c.Params.Output[index]).SetItems(new[] { data });
                return true;
            }

            public bool SetDataList(int index, System.Collections.IEnumerable data)
            {
                ((GH_Param)_c.Params.Output[index]).SetItems(data.Cast<object>());
                return true;
            }
        }

        public class GH_InputParamManager
        {
            readonly GH_Component _c;
            internal GH_InputParamManager(GH_Component c) { _c = c; }

            public int ParamCount => _c.Params.Input.Count;
            public IGH_Param this[int index] => _c.Params.Input[index];

            int Add(string name, string nickname, string description, object defaultValue)
            {
                _c.Params.Input.Add(new GH_ComponentParam(_c, name, nickname, description, defaultValue));
                return _c.Params.Input.Count - 1;
            }

            /// <summary>
            /// The access argument is ignored, and every input is one untyped parameter in this
            /// stub, with conversion left to GetData. Grasshopper instead creates a typed parameter
            /// (Param_Boolean, Param_Integer and so on) whose access decides how SolveInstance is
            /// called.
            /// </summary>
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add(name, nickname, description, defaultValue);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add(name, nickname, description, defaultValue);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string defaultValue) => Add(name, nickname, description, defaultValue);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, description, null);
        }

        public class GH_OutputParamManager
        {
            readonly GH_Component _c;
            internal GH_OutputParamManager(GH_Component c) { _c = c; }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            {
                _c.Params.Output.Add(new GH_ComponentParam(_c, name, nickname, description, null));
                return _c.Params.Output.Count - 1;
            }
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public int IndexOfInputParam(string name) => Input.FindIndex(p => p.Name == name);
    }

    public class GH_Document
    {
        readonly List<GH_DocumentObject> _objects = new List<GH_DocumentObject>();
        readonly object _solveLock = new object();
        bool _solving;

        public delegate void GH_ScheduleDelegate(GH_Document doc);

        public string FilePath { get; set; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(FilePath);

        /// <summary>Top-level objects in canvas order.</summary>
        public IList<IGH_DocumentObject> Objects => _objects.Cast<IGH_DocumentObject>().ToList().AsReadOnly();

        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            var o = (GH_DocumentObject)obj;
            if (o.Document != null) return false;
            _objects.Add(o);
            o.Document = this;
            o.Expired = true;
            o.AddedToDocument(this);
            return true;
        }

        /// <summary>Removes the object as deleting it on the canvas does: its wires go with it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            var o = (GH_DocumentObject)obj;
            if (!_objects.Contains(o)) return false;
            o.RemovedFromDocument(this);
            _objects.Remove(o);
            o.Document = null;
            foreach (var other in _objects)
            {
                other.Recipients.Remove(o);
                var inputs = other is GH_Component c ? c.Params.Input.Cast<GH_Param>() : other is GH_Param p ? new[] { p } : Enumerable.Empty<GH_Param>();
                foreach (var input in inputs)
                    if (input.Sources.Any(s => ((GH_Param)s).TopLevel == o))
                    {
                        foreach (var s in input.Sources.Where(s => ((GH_Param)s).TopLevel == o).ToList()) input.Sources.Remove(s);
                        other.ExpireSolution(false);
                    }
            }
            return true;
        }

        /// <summary>A top-level object or a component's parameter, by instance id.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var o in _objects)
            {
                if (o.InstanceGuid == id) return o;
                if (!topLevelOnly && o is GH_Component c)
                    foreach (var p in c.Params.Input.Concat(c.Params.Output))
                        if (p.InstanceGuid == id) return p;
            }
            return null;
        }

        /// <summary>Solves every expired object in canvas order (sources first), then raises SolutionEnd.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            lock (_solveLock)
            {
                if (_solving) return;
                _solving = true;
                try
                {
                    if (expireAllObjects) foreach (var o in _objects) o.Expired = true;
                    foreach (var o in _objects.ToList()) Solve(o);
                }
                finally { _solving = false; }
            }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
        }

        void Solve(GH_DocumentObject o)
        {
            if (!o.Expired || o.Document != this) return;
            o.Expired = false;
            foreach (var up in o.Upstream.ToList()) Solve(up);
            o.ComputeData();
        }

        /// <summary>After delay ms, on the host's UI queue: the callback, then a solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            var app = Eto.Forms.Application.Instance;
            System.Threading.Tasks.Task.Delay(Math.Max(0, delay)).ContinueWith(_ => app.AsyncInvoke(() =>
            {
                callback?.Invoke(this);
                NewSolution(false);
            }));
        }
    }

    public static class GH_Convert
    {
        public static bool ToInt32(object data, out int destination, GH_Conversion conversion_level) => TryConvert(data, out destination);
        public static bool ToString(object data, out string destination, GH_Conversion conversion_level) => TryConvert(data, out destination);

        /// <summary>Converts an item (or its goo's value) to T the way Grasshopper's casts do.</summary>
        internal static bool TryConvert<T>(object data, out T destination)
        {
            destination = default(T);
            if (data is T same && !(data is IGH_Goo && typeof(T) == typeof(object))) { destination = same; return true; }
            object v = data is IGH_Goo goo ? goo.ScriptVariable() : data;
            if (v == null) return false;
            if (v is T t) { destination = t; return true; }
            object r = null;
            var inv = CultureInfo.InvariantCulture;
            double d;
            if (typeof(T) == typeof(string))
                r = v is IFormattable f ? f.ToString(null, inv) : v.ToString();
            else if (typeof(T) == typeof(bool))
            {
                if (v is string s) { if (bool.TryParse(s.Trim(), out var b)) r = b; else if (double.TryParse(s, NumberStyles.Float, inv, out d)) r = d != 0; }
                else if (IsNumber(v)) r = Convert.ToDouble(v) != 0;
            }
            else if (typeof(T) == typeof(int) || typeof(T) == typeof(double) || typeof(T) == typeof(decimal))
            {
                if (v is string s) { if (double.TryParse(s.Trim(), NumberStyles.Float, inv, out d)) r = d; }
                else if (IsNumber(v)) r = Convert.ToDouble(v);
                else if (v is bool b) r = b ? 1.0 : 0.0;
                if (r != null) r = typeof(T) == typeof(int) ? (object)(int)Math.Round((double)r) : Convert.ChangeType(r, typeof(T), inv);
            }
            else if (typeof(T) == typeof(Color))
            {
                if (v is string s)
                {
                    var parts = s.Split(',');
                    try { r = parts.Length == 3 ? Color.FromArgb(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])) : ColorTranslator.FromHtml(s.Trim()); }
                    catch { }
                }
                else if (v is int argb) r = Color.FromArgb(argb);
            }
            if (r == null) return false;
            destination = (T)r;
            return true;
        }

        static bool IsNumber(object v) => v is int || v is double || v is decimal || v is float || v is long;
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => null;
        public virtual string AssemblyVersion => null;
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    /// <summary>Wraps any item flowing between objects.</summary>
    public class GH_ObjectWrapper : IGH_Goo
    {
        public GH_ObjectWrapper(object value) { Value = value; }
        public object Value { get; }
        public object ScriptVariable() => Value;
        public override string ToString() => Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value?.ToString();
        internal static IGH_Goo Wrap(object value) => value as IGH_Goo ?? new GH_ObjectWrapper(value);
    }
}

namespace Grasshopper.Kernel.Data
{
    /// <summary>
    /// This stub holds one flat list, unlike Grasshopper, whose GH_Structure is a tree of branches
    /// keyed by paths.
    /// </summary>
    public class GH_Structure<T> where T : IGH_Goo
    {
        readonly List<T> _items = new List<T>();
        public bool IsEmpty => _items.Count == 0;
        public int DataCount => _items.Count;
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _items.Where(i => !skipNulls || i != null).Cast<IGH_Goo>().ToList();
        internal void Append(T item) { _items.Add(item); }
        internal void Clear() { _items.Clear(); }
    }
}

// Namespaces the plug-in names in using lines only.
namespace Grasshopper.Kernel.Parameters { internal static class Namespace { } }
namespace Grasshopper.Kernel.Parameters.Hints { internal static class Namespace { } }
namespace Grasshopper.Plugin { internal static class Namespace { } }
