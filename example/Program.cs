// Example host: does Rhino's and Grasshopper's part on the stand-ins in stubs/ — loads the
// plug-in, builds a small definition, places one builder, solves it and serves the UI queue
// until Enter. Usage: dotnet run --project example -- eto|web|runner [folder]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace TelleBex.Example
{
    static class Program
    {
        const string Title = "Demo";

        // Component ids, as a saved definition names the components it places.
        static readonly Guid StylerId = new Guid("22222222-1234-1234-1234-123456799621");
        static readonly Guid EtoBuilderId = new Guid("55555555-1234-1234-1234-123456799621");
        static readonly Guid WebBuilderId = new Guid("11111111-1234-1234-1234-123456799580");
        static readonly Guid RunnerId = new Guid("33333333-1234-1234-1234-123456799580");

        static int Main(string[] args)
        {
            // The mode check is case-sensitive, so "Eto" or "WEB" prints the usage and Main
            // returns 2; a normal run returns 0 once the UI queue stops.
            string mode = args.Length > 0 ? args[0] : "";
            if (mode != "eto" && mode != "web" && mode != "runner")
            {
                Console.WriteLine("usage: dotnet run --project example -- eto|web|runner [folder]");
                return 2;
            }
            // With no folder argument, a new temporary subdirectory whose name starts with
            // "tellebex-demo" is used. A given folder is resolved against the current directory,
            // and the next line creates it if it is missing.
            string folder = args.Length > 1 ? Path.GetFullPath(args[1]) : Directory.CreateTempSubdirectory("tellebex-demo").FullName;
            Directory.CreateDirectory(folder);

            // 1. Rhino loads the plug-in, Grasshopper loads the assembly, a canvas opens.
            var app = new Eto.Forms.Application();
            PlugIn.LoadPlugIn(typeof(ObmetraPlugin).Assembly.Location, out _);
            // The stub server runs the assembly's priority classes first. If one returns Abort, no
            // library info is added and Libraries.First() on the next line throws
            // InvalidOperationException.
            Instances.ComponentServer.LoadAssembly(typeof(TelleBexInfo).Assembly);
            var info = Instances.ComponentServer.Libraries.First();
            Console.WriteLine($"{info.Name} {info.Version} loaded. Panels: " + string.Join(", ",
                new[] { ObmetraDockablePanel_M.PanelId, ObmetraDockablePanel_I.PanelId, ObmetraWebGenericPanel.PanelId }.Select(Panels.GetPanelCaption)));
            // The canvas is created only after the assembly has loaded, because its constructor
            // raises Instances.CanvasCreated and WidgetListCreated. A handler subscribed during
            // loading sees this canvas; one subscribed later would miss it.
            var canvas = new GH_Canvas();

            // A Rhino document: two objects with user strings on a layer, one selected.
            var rhino = RhinoDoc.CreateHeadless(null);
            // Code that reads RhinoDoc.ActiveDoc rather than taking a document finds this headless
            // one.
            RhinoDoc.ActiveDoc = rhino;
            int layer = rhino.Layers.Add(new Layer { Name = "Parcels" });
            foreach (var (name, use) in new[] { ("Lot A", "Housing"), ("Lot B", "Retail") })
            {
                var attributes = new ObjectAttributes { Name = name, LayerIndex = layer };
                attributes.SetUserString("Use", use);
                // Both points sit at the origin, so the two objects differ only by name and by
                // their "Use" user string.
                rhino.Objects.AddPoint(new Point3d(0, 0, 0), attributes);
            }
            rhino.Objects.First().Select(true);

            // 2. The definition, saved as Demo.gh in the folder.
            var doc = new GH_Document { FilePath = Path.Combine(folder, "Demo.gh") };
            canvas.Document = doc;
            float y = 0;
            // Place raises y by 20 before setting each pivot, so objects stack in call order: Size
            // at (0,20), Show Grid at (0,40), and so on. It returns the object with its own type,
            // so calls can nest as arguments.
            T Place<T>(T obj, string nick) where T : IGH_DocumentObject
            {
                obj.NickName = nick;
                obj.Attributes.Pivot = new System.Drawing.PointF(0, y += 20);
                doc.AddObject(obj, false);
                return obj;
            }
            var slider = new GH_NumberSlider();
            slider.Slider.Minimum = 0; slider.Slider.Maximum = 10; slider.Slider.Value = 4;
            var list = new GH_ValueList();
            // Each item's expression is its name wrapped in double quotes, for example Grid
            // becomes "\"Grid\"", so selecting it gives the text itself.
            foreach (var item in new[] { "Grid", "Radial", "Free" }) list.ListItems.Add(new GH_ValueListItem(item, "\"" + item + "\""));
            list.SelectItem(0);
            var main = new IGH_DocumentObject[]
            {
                Place(slider, "Size"),
                Place(new GH_BooleanToggle(), "Show Grid"),
                Place(new GH_ButtonObject(), "Apply"),
                Place(list, "Layout"),
                Place(new GH_ColourSwatch { SwatchColour = System.Drawing.Color.FromArgb(70, 130, 180) }, "Tint"),
                Place(new GH_Panel { UserText = "" }, "[\"] Notes"),
            };
            // The live panel is placed outside the main array and receives the slider's value
            // through AddSource, so the two groups below list disjoint objects.
            var live = Place(new GH_Panel(), "[LIVE] Size now");
            live.AddSource(slider);
            // Groups record members by InstanceGuid, so they are filled only after every member
            // has been placed.
            Place(new GH_Group { }, "#Main").ObjectIDs.AddRange(main.Select(o => o.InstanceGuid));
            Place(new GH_Group { }, "#i Info").ObjectIDs.Add(live.InstanceGuid);
            // EmitObject returns null for an id the loaded assembly did not register; the cast
            // then gives null and Place throws NullReferenceException at obj.NickName.
            var styler = Place((GH_Component)Instances.ComponentServer.EmitObject(StylerId), "Styler");

            // 3. The chosen builder, wired and solved.
            var builder = (GH_Component)Instances.ComponentServer.EmitObject(mode == "eto" ? EtoBuilderId : mode == "web" ? WebBuilderId : RunnerId);
            Place(builder, builder.NickName);
            // First throws InvalidOperationException when the builder has no input with that
            // nickname, which is why Update and Launch Main are wired only under their mode checks
            // below.
            void Wire(string input, IGH_Param source) => builder.Params.Input.First(p => p.NickName == input).AddSource(source);
            Wire("Title", Place(new GH_Panel { UserText = Title }, "Title"));
            Wire("Design", styler.Params.Output[0]);
            if (mode != "runner") Wire("Update", Place(new GH_BooleanToggle { Value = true }, "Update"));
            if (mode == "eto") Wire("Launch Main", Place(new GH_BooleanToggle { Value = true }, "Launch Main"));
            // One solution runs here. The outputs and runtime messages printed below are read from
            // its result, so they must come after this call.
            doc.NewSolution(false);

            // Output 0 is printed as the status, using its first item or nothing if it is empty.
            // Every item of output 1 is then printed indented.
            Console.WriteLine("Status: " + builder.Params.Output[0].VolatileData.AllData(true).FirstOrDefault());
            foreach (var e in builder.Params.Output[1].VolatileData.AllData(true)) Console.WriteLine("  " + e);
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in builder.RuntimeMessages(level)) Console.WriteLine($"{level}: {m}");
            foreach (var w in app.Windows.OfType<ObmetraWebForm>()) Console.WriteLine($"Window '{w.Title}' shows {w.CurrentUrl}");
            if (mode != "eto") Console.WriteLine("App folder: " + Path.Combine(folder, "TelleBex_Demo"));

            // 4. Serve the UI queue until Enter (or end of input), then delete the builder.
            Console.WriteLine("Running; press Enter to stop.");
            // ReadLine returns on Enter or at end of input, then calls Quit, which sets the
            // volatile flag Run checks between iterations. As a background thread, it does not
            // keep the process alive on its own.
            new Thread(() => { Console.ReadLine(); app.Quit(); }) { IsBackground = true }.Start();
            app.Run();
            // The builder is removed only after Run has returned. Anything its removal queues with
            // AsyncInvoke is therefore never run.
            doc.RemoveObject(builder, false);
            return 0;
        }
    }
}
