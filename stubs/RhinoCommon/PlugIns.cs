// Stand-in for RhinoCommon (RhinoCommon.dll): plug-in loading and the panel system.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1 }

    public enum LoadPlugInResult { Success, SuccessAlreadyLoaded, ErrorUnknown }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> _loaded = new List<PlugIn>();

        /// <summary>The plug-in's id: its class's Guid attribute.</summary>
        public Guid Id => GetType().GUID;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>A loaded plug-in, or null.</summary>
        public static PlugIn Find(Guid pluginId) => _loaded.FirstOrDefault(p => p.Id == pluginId);

        /// <summary>Loads the plug-in in the assembly at path, as Rhino does: its PlugIn class is
        /// created once and OnLoad is called.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }   // types that can't load here are skipped
            var type = types.FirstOrDefault(t => t != null && typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return LoadPlugInResult.ErrorUnknown;
            plugInId = type.GUID;
            if (Find(plugInId) != null) return LoadPlugInResult.SuccessAlreadyLoaded;
            var plugin = (PlugIn)Activator.CreateInstance(type);
            string error = null;
            if (plugin.OnLoad(ref error) != LoadReturnCode.Success) return LoadPlugInResult.ErrorUnknown;
            _loaded.Add(plugin);
            return LoadPlugInResult.Success;
        }
    }
}

namespace Rhino.UI
{
    public enum PanelType { System = 1 }

    /// <summary>Rhino's dockable panels: a registered panel class is created once, on its first
    /// opening, and hosted in a window of its own.</summary>
    public static class Panels
    {
        class Entry { public Type Type; public string Caption; public Eto.Forms.Panel Instance; public Eto.Forms.Form Host; }
        static readonly Dictionary<Guid, Entry> _panels = new Dictionary<Guid, Entry>();

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type type, string caption, System.Drawing.Icon icon, PanelType panelType)
        {
            if (plugin == null || type == null) throw new ArgumentNullException(plugin == null ? nameof(plugin) : nameof(type));
            if (!_panels.ContainsKey(type.GUID)) _panels[type.GUID] = new Entry { Type = type, Caption = caption };
        }

        /// <summary>Registers with an icon read from an embedded resource of the given assembly.</summary>
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType)
        {
            using (var icon = iconAssembly?.GetManifestResourceStream(iconResourceId))
                if (icon == null) throw new ArgumentException("icon resource not found: " + iconResourceId);
            RegisterPanel(plugin, type, caption, (System.Drawing.Icon)null, panelType);
        }

        /// <summary>The caption a panel was registered with, or null.</summary>
        public static string GetPanelCaption(Guid panelId) => _panels.TryGetValue(panelId, out var e) ? e.Caption : null;

        public static void OpenPanel(Guid panelId)
        {
            if (!_panels.TryGetValue(panelId, out var e)) return;
            if (e.Host != null && !e.Host.IsDisposed) return;
            if (e.Instance == null) e.Instance = (Eto.Forms.Panel)Activator.CreateInstance(e.Type);
            e.Host = new Eto.Forms.Form { Title = e.Caption, Content = e.Instance };
            e.Host.Show();
        }

        public static void ClosePanel(Guid panelId)
        {
            if (!_panels.TryGetValue(panelId, out var e) || e.Host == null) return;
            var host = e.Host;
            e.Host = null;
            host.Content = null;
            host.Close();
        }

        public static Guid[] GetOpenPanelIds() => _panels.Where(kv => kv.Value.Host != null).Select(kv => kv.Key).ToArray();
    }

    public static class Dialogs
    {
        static readonly Queue<System.Drawing.Color> _answers = new Queue<System.Drawing.Color>();

        /// <summary>Queues the colour the user will pick in the next colour dialog.</summary>
        public static void QueueColorAnswer(System.Drawing.Color color) { _answers.Enqueue(color); }

        /// <summary>Answers with a queued colour; with none queued the user cancels.</summary>
        public static bool ShowColorDialog(ref System.Drawing.Color color, bool includeButtonColors, string title)
        {
            if (_answers.Count == 0) return false;
            color = _answers.Dequeue();
            return true;
        }
    }
}

// Namespaces the plug-in names in using lines only.
namespace Rhino.Display { internal static class Namespace { } }
namespace Rhino.FileIO { internal static class Namespace { } }
namespace Rhino.ApplicationSettings { internal static class Namespace { } }
namespace Rhino.UI.Controls { internal static class Namespace { } }
