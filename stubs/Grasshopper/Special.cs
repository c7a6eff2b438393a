// Stand-in for Grasshopper (Grasshopper.dll): the special objects a user places on the canvas.
// Each keeps its own state; what it outputs is read from that state.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>A parameter whose output is its own state.</summary>
    public abstract class GH_ValueParam : GH_Param
    {
        protected GH_ValueParam(string name, string nickname) : base(name, nickname, name) { }
        protected abstract IEnumerable<object> Values { get; }
        public override GH_Structure<IGH_Goo> VolatileData
        {
            get
            {
                var s = new GH_Structure<IGH_Goo>();
                foreach (var v in Values) s.Append(GH_ObjectWrapper.Wrap(v));
                return s;
            }
        }
    }

    public class GH_NumberSlider : GH_ValueParam
    {
        public GH_NumberSlider() : base("Number Slider", "Slider") { }
        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        /// <summary>Sets the value, limited to the slider's range and precision.</summary>
        public void SetSliderValue(decimal value)
        {
            value = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, value));
            Slider.Value = Math.Round(value, Slider.Type == GH_SliderAccuracy.Integer ? 0 : Slider.DecimalPlaces);
        }

        protected override IEnumerable<object> Values { get { yield return (double)Slider.Value; } }
    }

    public class GH_BooleanToggle : GH_ValueParam
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle") { }
        public bool Value { get; set; }
        protected override IEnumerable<object> Values { get { yield return Value; } }
    }

    public class GH_ButtonObject : GH_ValueParam
    {
        public GH_ButtonObject() : base("Button", "Button") { }
        public bool ButtonDown { get; set; }
        protected override IEnumerable<object> Values { get { yield return ButtonDown; } }
    }

    public class GH_ColourSwatch : GH_ValueParam
    {
        public GH_ColourSwatch() : base("Colour Swatch", "Swatch") { }
        public Color SwatchColour { get; set; } = Color.Black;
        protected override IEnumerable<object> Values { get { yield return SwatchColour; } }
    }

    /// <summary>A text panel: shows its sources' data when wired, else its own text.</summary>
    public class GH_Panel : GH_Param
    {
        public GH_Panel() : base("Panel", "Panel", "Panel") { }
        public string UserText { get; set; } = "";

        public override GH_Structure<IGH_Goo> VolatileData
        {
            get
            {
                if (SourceCount > 0) return base.VolatileData;
                var s = new GH_Structure<IGH_Goo>();
                if (!string.IsNullOrEmpty(UserText)) s.Append(new GH_ObjectWrapper(UserText));
                return s;
            }
        }
    }

    public enum GH_ValueListMode { DropDown, CheckList, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The item's expression: a number, or text (quotes removed).</summary>
        public IGH_Goo Value
        {
            get
            {
                // Only a plain number or quoted text is read in this stub, unlike Grasshopper,
                // which evaluates Expression with its expression parser.
                string e = (Expression ?? "").Trim();
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_ObjectWrapper(d);
                return new GH_ObjectWrapper(e.Trim('"'));
            }
        }
    }

    public class GH_ValueList : GH_ValueParam
    {
        public GH_ValueList() : base("Value List", "List") { }
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; }
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

        /// <summary>Selects one item and deselects the others.</summary>
        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }

        protected override IEnumerable<object> Values => ListItems.Where(i => i.Selected).Select(i => (object)i.Value);
    }

    public class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "Scribble", "Params", "Util") { }
        public string Text { get; set; } = "";
    }

    public class GH_GradientControl : GH_DocumentObject
    {
        public GH_GradientControl() : base("Gradient", "Gradient", "Gradient", "Params", "Input") { }
        public GH_Gradient Gradient { get; } = new GH_Gradient();
    }

    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "Group", "Params", "Util") { }
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
    }
}

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer }

    public class GH_SliderBase
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
        public decimal Value { get; set; }
        public int DecimalPlaces { get; set; } = 3;
        public GH_SliderAccuracy Type { get; set; }
    }
}

namespace Grasshopper.GUI.Gradient
{
    public class GH_Grip
    {
        public double Parameter { get; set; }
        public Color ColourLeft { get; set; }
    }

    public class GH_Gradient
    {
        readonly List<GH_Grip> _grips = new List<GH_Grip>();
        public int GripCount => _grips.Count;
        public GH_Grip get_Grip(int index) => _grips[index];

        /// <summary>Adds a grip at t; grips stay sorted by parameter.</summary>
        public void AddGrip(double t, Color colour)
        {
            _grips.Add(new GH_Grip { Parameter = t, ColourLeft = colour });
            _grips.Sort((a, b) => a.Parameter.CompareTo(b.Parameter));
        }
    }
}
