// Stand-in for RhinoCommon (RhinoCommon.dll): the document with its object and layer tables.
// Its static events are raised by the operations that cause them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>A new document without a window.</summary>
        public static RhinoDoc CreateHeadless(string modelTemplateFileName) => new RhinoDoc();

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public ViewTable Views { get; } = new ViewTable();

        public static event EventHandler SelectObjects;
        public static event EventHandler DeselectObjects;
        public static event EventHandler DeselectAllObjects;
        public static event EventHandler ModifyObjectAttributes;
        // Objects are never deleted here, so these two are never raised.
        public static event EventHandler DeleteRhinoObject { add { } remove { } }
        public static event EventHandler UndeleteRhinoObject { add { } remove { } }
        public static event EventHandler LayerTableEvent;

        internal void OnSelect(bool on) { (on ? SelectObjects : DeselectObjects)?.Invoke(this, EventArgs.Empty); }
        internal void OnDeselectAll() { DeselectAllObjects?.Invoke(this, EventArgs.Empty); }
        internal void OnModifyAttributes() { ModifyObjectAttributes?.Invoke(this, EventArgs.Empty); }
        internal static void OnLayerTable(object sender) { LayerTableEvent?.Invoke(sender, EventArgs.Empty); }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectType { Point = 1 }

    public class ObjectAttributes
    {
        NameValueCollection _user = new NameValueCollection();
        public string Name { get; set; }
        public int LayerIndex { get; set; }

        /// <summary>A copy of the user strings.</summary>
        public NameValueCollection GetUserStrings() => new NameValueCollection(_user);

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _user.Remove(key); else _user[key] = value;
            return true;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._user = new NameValueCollection(_user);
            return copy;
        }
    }

    public class RhinoObject
    {
        readonly RhinoDoc _doc;
        internal RhinoObject(RhinoDoc doc, ObjectType type, ObjectAttributes attributes)
        {
            _doc = doc;
            ObjectType = type;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectType ObjectType { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public string Name => Attributes.Name;
        internal bool Selected => _selected;
        bool _selected;

        public string ShortDescription(bool plural) => ObjectType.ToString().ToLowerInvariant() + (plural ? "s" : "");

        /// <summary>Selects or deselects the object; raises SelectObjects / DeselectObjects.</summary>
        public int Select(bool on)
        {
            if (_selected == on) return 0;
            _selected = on;
            _doc.OnSelect(on);
            return 1;
        }
    }

    public class Layer
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public string FullPath { get; internal set; }
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>
        /// The point argument is ignored here and no geometry is stored, so the added object keeps
        /// only its type, a fresh Id and a copy of the attributes; in RhinoCommon the object holds
        /// point geometry at that location.
        /// </summary>
        public Guid AddPoint(Point3d point, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(_doc, ObjectType.Point, attributes?.Duplicate());
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        /// <summary>
        /// Both flags are ignored in this stub, which returns every selected object; in RhinoCommon
        /// they decide whether selected lights and grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => _objects.Where(o => o.Selected).ToList();

        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in _objects) if (o.Selected) { o.Select(false); n++; }
            _doc.OnDeselectAll();
            return n;
        }

        /// <summary>Replaces the object's attributes; raises ModifyObjectAttributes.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || !_objects.Contains(obj)) return false;
            obj.Attributes = newAttributes.Duplicate();
            _doc.OnModifyAttributes();
            return true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer>();

        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

        /// <summary>Adds a layer (a child when ParentLayerId names another layer); raises LayerTableEvent.</summary>
        public int Add(Layer layer)
        {
            var parent = _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            layer.FullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
            _layers.Add(layer);
            RhinoDoc.OnLayerTable(this);
            return _layers.Count - 1;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : notFoundReturnValue;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable
    {
        /// <summary>No views here: nothing to redraw.</summary>
        public void Redraw() { }
    }
}
