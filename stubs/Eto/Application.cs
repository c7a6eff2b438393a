// Stand-in for Eto.Forms (Eto.dll): a plain, non-rendering replacement of the UI toolkit that
// Rhino hands the plug-in. It keeps the state of widgets and raises their events; the host's UI
// queue lives here (Application.AsyncInvoke), shared with RhinoApp.InvokeOnUiThread and
// Grasshopper's ScheduleSolution.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eto
{
    /// <summary>The running platform backend (Eto.Platform).</summary>
    public class Platform
    {
        public string ID => "StandIn";
    }

    /// <summary>Base of every Eto object.</summary>
    public abstract class Widget : IDisposable
    {
        /// <summary>Native handler object; this stand-in has none.</summary>
        public object Handler => null;
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }
}

namespace Eto.Forms
{
    /// <summary>The application: owner of the UI queue and the list of open windows.</summary>
    public class Application
    {
        public static Application Instance { get; private set; }

        readonly Queue<Action> _queue = new Queue<Action>();
        internal readonly List<Window> OpenWindows = new List<Window>();

        public Application() { Instance = this; }

        public Platform Platform { get; } = new Platform();

        public IEnumerable<Window> Windows => OpenWindows.ToArray();

        /// <summary>Queues an action onto the UI queue; it runs on a later RunIteration.</summary>
        public void AsyncInvoke(Action action)
        {
            lock (_queue) _queue.Enqueue(action);
        }

        /// <summary>Runs what is queued now. An exception is reported and does not stop the host.</summary>
        public void RunIteration()
        {
            int n;
            lock (_queue) n = _queue.Count;
            while (n-- > 0)
            {
                Action a;
                lock (_queue) a = _queue.Dequeue();
                try { a(); }
                catch (Exception ex)
                {
                    var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Console.WriteLine("UI queue: " + inner.GetType().Name + ": " + inner.Message);
                }
            }
        }

        /// <summary>Serves the UI queue until Quit is called.</summary>
        public void Run()
        {
            _quit = false;
            while (!_quit) { RunIteration(); Thread.Sleep(10); }
        }

        volatile bool _quit;
        public void Quit() { _quit = true; }
    }
}
