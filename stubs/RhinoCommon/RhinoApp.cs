// Stand-in for RhinoCommon (RhinoCommon.dll): a plain replacement of the CAD host's API that
// the plug-in calls. The command line is the console; the UI thread is Eto's UI queue.
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Writes a line to the command line.</summary>
        public static void WriteLine(string message) { Console.WriteLine(message); }

        public static void OutputDebugString(string str) { System.Diagnostics.Debug.Write(str); }

        /// <summary>Queues the call onto the UI thread (Eto's UI queue).</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() => method.DynamicInvoke(args));
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
