/*
 * A floating Eto window for editing TelleBex design tokens such as colours, font, sizes, dark
 * mode, logo and toolbar/tab options. The tokens start from field defaults, are overwritten by the
 * global settings file, and are then pushed into the controls while `_loading` suppresses their
 * change handlers. After that, each user edit updates one field, passes the full token set to
 * `ObmetraDesign.BuildJson`, writes the result back to the file and calls
 * `ObmetraApi.RefreshPanels`. Theme and sizing edits also drop the preset to Custom. Choosing a
 * named preset overwrites a group of fields and re-syncs the controls before saving.
 */
using System;
using Color = System.Drawing.Color;
using ColorTranslator = System.Drawing.ColorTranslator;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino;

namespace TelleBex
{
    /// <summary>
    /// The floating, non-modal TelleBex settings form (Eto). Persists the chosen design
    /// tokens to the global settings file (built by the shared <see cref="ObmetraDesign"/>
    /// JSON builder) and asks every open TelleBex panel to rebuild so changes preview live.
    /// The logo is stored by name only.
    /// </summary>
    class ObmetraSettingsForm : Form
    {
        /// <summary>
        /// The single open form, or null. The Closed handler in ShowSettings clears it, so the next
        /// call builds a fresh form that rereads the file.
        /// </summary>
        static ObmetraSettingsForm _instance;

        // Live-synced tokens (per-instance).
        string _accent = "#C9B38F", _page = "#f4f4f4", _card = "#ffffff", _header = "#e8e8e8";
        /// <summary>
        /// `_darkAccent` has no default and stays null until the file or the colour dialog sets it.
        /// It is shown as "#000000", but that value is not stored until the user picks a colour.
        /// </summary>
        string _text = "#222222", _font = "'Lato', 'Segoe UI', sans-serif", _darkAccent;
        /// <summary>
        /// `_spacingMode` is an index into the Compact/Normal/Relaxed dropdown, so 1 means Normal.
        /// `_shadow` ranges from 0 to 5, matching its stepper.
        /// </summary>
        int _headingSize = 18, _bodyFontSize = 13, _radius = 4, _spacingMode = 1, _shadow = 2;
        bool _darkMode;
        string _logoName;
        /// <summary>
        /// Index into the Small/Medium/Large dropdown, so 1 means Medium.
        /// </summary>
        int _logoSize = 1;
        /// <summary>
        /// Index into the preset dropdown. 0 means Custom and 1 to 7 are the named presets handled
        /// in ApplyPresetPalette.
        /// </summary>
        int _preset;
        /// <summary>
        /// The two label modes are dropdown indices, 0 to 2 each. The toolbar options are
        /// Inside/Below/None and the tab options are Icon + Text/Labels/Icons.
        /// </summary>
        int _toolbarSize = 32, _toolbarLabelsMode = 0, _tabLabelsMode = 1, _tabIconSize = 16;
        /// <summary>
        /// While true, every control handler and ApplyAndPersist return at once, so setting control
        /// values from code neither saves nor refreshes panels.
        /// </summary>
        bool _loading;

        // Controls that shouldn't fire while loading state into them.
        DropDown _presetDD, _spacingDD, _toolbarLabelsDD, _tabLabelsDD, _logoSizeDD;
        Button _accentBtn, _pageBtn, _cardBtn, _headerBtn, _textBtn, _darkAccentBtn;
        TextBox _fontTB, _logoTB;
        NumericStepper _headingSizeNS, _bodySizeNS, _radiusNS, _shadowNS, _toolbarSizeNS, _tabIconSizeNS;
        CheckBox _darkCB;

        /// <summary>
        /// Show the singleton settings form (bring-to-front if already open). Exceptions
        /// are caught and written to the command line so this can never crash Grasshopper.
        /// </summary>
        internal static void ShowSettings()
        {
            try
            {
                // Repeated calls never create a second form while one is open.
                if (_instance == null)
                {
                    _instance = new ObmetraSettingsForm();
                    _instance.Closed += (s, e) => _instance = null;
                    _instance.Show(); // non-modal — design in the form, see changes live
                }
                else
                {
                    _instance.BringToFront();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("TelleBex settings error: " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters. Fields must be loaded before BuildLayout because ColorButton paints
        /// each swatch from its field. The controls must exist before SyncControlsFromState
        /// dereferences them.
        /// </summary>
        public ObmetraSettingsForm()
        {
            Title = "TelleBex Settings";
            Resizable = true;
            Minimizable = false;
            Maximizable = false;

            LoadFromDisk();
            BuildLayout();
            // Setting SelectedIndex, Value or Checked below raises change events. Without this
            // flag, opening the form would immediately rewrite the file and mark the preset
            // Custom.
            _loading = true;
            SyncControlsFromState();
            _loading = false;
        }

        // Load from disk into fields.

        void LoadFromDisk()
        {
            try
            {
                string path = ObmetraEtoBuilderComponent.ResolveGlobalSettingsPath();
                // With no file, every field keeps its declared default.
                if (!System.IO.File.Exists(path)) return;
                var file = JObject.Parse(System.IO.File.ReadAllText(path));
                // A missing key yields null, and `??` keeps the current default. If a value of the
                // wrong type makes a cast throw, loading stops there. Fields read before that
                // point keep their loaded values and later ones keep their defaults.
                _accent = (string)file["accent"] ?? _accent;
                _page = (string)file["page"] ?? _page;
                _card = (string)file["card"] ?? _card;
                _header = (string)file["header"] ?? _header;
                _text = (string)file["text"] ?? _text;
                _font = (string)file["font"] ?? _font;
                _headingSize = (int?)file["headingSize"] ?? _headingSize;
                _bodyFontSize = (int?)file["bodyFontSize"] ?? _bodyFontSize;
                _radius = (int?)file["radius"] ?? _radius;
                if (file["spacing"] != null) _spacingMode = ObmetraDesign.SpacingMode((string)file["spacing"]);
                _shadow = (int?)file["shadow"] ?? _shadow;
                _darkMode = (bool?)file["darkMode"] ?? _darkMode;
                // These two assignments have no fallback, so an absent key leaves them null rather
                // than keeping a default.
                _darkAccent = (string)file["darkAccent"];
                _logoName = (string)file["logoName"];
                _logoSize = (int?)file["logoSize"] ?? _logoSize;
                _preset = (int?)file["preset"] ?? _preset;
                _toolbarSize = (int?)file["toolbarSize"] ?? _toolbarSize;
                if (file["toolbarLabels"] != null) _toolbarLabelsMode = ObmetraDesign.ToolbarLabelsMode((string)file["toolbarLabels"]);
                if (file["tabLabels"] != null) _tabLabelsMode = ObmetraDesign.TabLabelsMode((string)file["tabLabels"]);
                _tabIconSize = (int?)file["tabIconSize"] ?? _tabIconSize;
            }
            catch { /* first run / corrupt file — defaults from field decls */ }
        }

        // Persist + broadcast.

        void ApplyAndPersist()
        {
            // This guard stops saves while OnPresetChanged, MarkCustom or the constructor are
            // writing into controls.
            if (_loading) return;
            try
            {
                string json = ObmetraDesign.BuildJson(_accent, _page, _card, _header, _text, _font,
                    _headingSize, _bodyFontSize, _radius, _spacingMode, _shadow,
                    _darkMode, _darkAccent, _logoName, _logoSize, _preset,
                    _toolbarSize, _toolbarLabelsMode, _tabLabelsMode, _tabIconSize);
                System.IO.File.WriteAllText(ObmetraEtoBuilderComponent.ResolveGlobalSettingsPath(), json);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("TelleBex settings save error: " + ex.Message);
            }
            // This sits outside the try, so panels are still refreshed when the write fails and
            // the settings are not saved.
            ObmetraApi.RefreshPanels(); // Live preview: every open panel rebuilds.
        }

        /// <summary>
        /// Called by the theme and sizing handlers but not by the dark-mode, logo or toolbar/tab
        /// handlers. Those settings can change without leaving a named preset.
        /// </summary>
        void MarkCustom()
        {
            _preset = 0; // any manual tweak = Custom
            // `_loading` is saved and restored rather than forced back to false, because this can
            // run inside a sequence that is already guarded. Without the guard, resetting the
            // index would call OnPresetChanged(0), re-sync every control and save a second time.
            if (_presetDD != null && _presetDD.SelectedIndex != 0)
            {
                bool old = _loading;
                _loading = true;
                _presetDD.SelectedIndex = 0;
                _loading = old;
            }
        }

        // -------- UI ---------------------------------------------------------

        void BuildLayout()
        {
            _presetDD = Dd("Custom", "Analytics", "Coral", "Mint", "Honey", "Soft", "Brutalist", "Bauhaus");
            // Runs only for user selections. Programmatic changes from SyncControlsFromState and
            // MarkCustom are filtered by `_loading`.
            _presetDD.SelectedIndexChanged += (s, e) => { if (_loading) return; OnPresetChanged(_presetDD.SelectedIndex); };

            _accentBtn = ColorButton(() => _accent, v => _accent = v, "Accent");
            _pageBtn = ColorButton(() => _page, v => _page = v, "Page");
            _cardBtn = ColorButton(() => _card, v => _card = v, "Card");
            _headerBtn = ColorButton(() => _header, v => _header = v, "Header");
            _textBtn = ColorButton(() => _text, v => _text = v, "Text");
            // The getter falls back to "#000000" so the swatch and the dialog have a colour while
            // `_darkAccent` is still null.
            _darkAccentBtn = ColorButton(() => _darkAccent ?? "#000000", v => _darkAccent = v, "Dark Accent");

            _fontTB = new TextBox();
            // The value is committed on focus loss, not on each keystroke. Leaving the box
            // unchanged does not mark the preset Custom or save.
            _fontTB.LostFocus += (s, e) => { if (_loading || _fontTB.Text == _font) return; _font = _fontTB.Text; MarkCustom(); ApplyAndPersist(); };

            _headingSizeNS = Ns(14, 28);
            // The stepper bounds (14 to 28 here) limit user input, and the value is truncated to
            // int because DecimalPlaces is 0.
            _headingSizeNS.ValueChanged += (s, e) => { if (_loading) return; _headingSize = (int)_headingSizeNS.Value; MarkCustom(); ApplyAndPersist(); };
            _bodySizeNS = Ns(11, 16);
            _bodySizeNS.ValueChanged += (s, e) => { if (_loading) return; _bodyFontSize = (int)_bodySizeNS.Value; MarkCustom(); ApplyAndPersist(); };
            _radiusNS = Ns(0, 20);
            _radiusNS.ValueChanged += (s, e) => { if (_loading) return; _radius = (int)_radiusNS.Value; MarkCustom(); ApplyAndPersist(); };
            _shadowNS = Ns(0, 5);
            _shadowNS.ValueChanged += (s, e) => { if (_loading) return; _shadow = (int)_shadowNS.Value; MarkCustom(); ApplyAndPersist(); };

            _spacingDD = Dd("Compact", "Normal", "Relaxed");
            _spacingDD.SelectedIndexChanged += (s, e) => { if (_loading) return; _spacingMode = _spacingDD.SelectedIndex; MarkCustom(); ApplyAndPersist(); };

            _darkCB = new CheckBox();
            // `Checked` is a nullable bool, so comparing it to true maps an indeterminate state to
            // false.
            _darkCB.CheckedChanged += (s, e) => { if (_loading) return; _darkMode = _darkCB.Checked == true; ApplyAndPersist(); };

            _logoTB = new TextBox();
            // Blank or whitespace-only text is stored as null, so the saved logo name is either a
            // non-blank string or null.
            _logoTB.LostFocus += (s, e) => { if (_loading) return; _logoName = string.IsNullOrWhiteSpace(_logoTB.Text) ? null : _logoTB.Text; ApplyAndPersist(); };

            _logoSizeDD = Dd("Small", "Medium", "Large");
            _logoSizeDD.SelectedIndexChanged += (s, e) => { if (_loading) return; _logoSize = _logoSizeDD.SelectedIndex; ApplyAndPersist(); };

            _toolbarSizeNS = Ns(24, 60);
            _toolbarSizeNS.ValueChanged += (s, e) => { if (_loading) return; _toolbarSize = (int)_toolbarSizeNS.Value; ApplyAndPersist(); };
            _toolbarLabelsDD = Dd("Inside", "Below", "None");
            _toolbarLabelsDD.SelectedIndexChanged += (s, e) => { if (_loading) return; _toolbarLabelsMode = _toolbarLabelsDD.SelectedIndex; ApplyAndPersist(); };
            _tabLabelsDD = Dd("Icon + Text", "Labels", "Icons");
            _tabLabelsDD.SelectedIndexChanged += (s, e) => { if (_loading) return; _tabLabelsMode = _tabLabelsDD.SelectedIndex; ApplyAndPersist(); };
            _tabIconSizeNS = Ns(12, 32);
            _tabIconSizeNS.ValueChanged += (s, e) => { if (_loading) return; _tabIconSize = (int)_tabIconSizeNS.Value; ApplyAndPersist(); };

            var layout = new DynamicLayout { Padding = new Padding(12), DefaultSpacing = new Size(8, 6) };

            layout.AddRow(Section("Theme"));
            layout.AddRow(new Label { Text = "Preset" }, _presetDD);
            layout.AddRow(new Label { Text = "Accent" }, _accentBtn);
            layout.AddRow(new Label { Text = "Page" }, _pageBtn);
            layout.AddRow(new Label { Text = "Card" }, _cardBtn);
            layout.AddRow(new Label { Text = "Header" }, _headerBtn);
            layout.AddRow(new Label { Text = "Text" }, _textBtn);
            layout.AddRow(new Label { Text = "Font" }, _fontTB);

            layout.AddRow(Section("Sizing"));
            layout.AddRow(new Label { Text = "Heading Size" }, _headingSizeNS);
            layout.AddRow(new Label { Text = "Body Size" }, _bodySizeNS);
            layout.AddRow(new Label { Text = "Radius" }, _radiusNS);
            layout.AddRow(new Label { Text = "Spacing" }, _spacingDD);
            layout.AddRow(new Label { Text = "Shadow" }, _shadowNS);

            layout.AddRow(Section("Dark mode"));
            layout.AddRow(new Label { Text = "Dark Mode" }, _darkCB);
            layout.AddRow(new Label { Text = "Dark Accent" }, _darkAccentBtn);

            layout.AddRow(Section("Logo"));
            layout.AddRow(new Label { Text = "Logo Name" }, _logoTB);
            layout.AddRow(new Label { Text = "Logo Size" }, _logoSizeDD);

            layout.AddRow(Section("Toolbar & Tabs"));
            layout.AddRow(new Label { Text = "Toolbar Size" }, _toolbarSizeNS);
            layout.AddRow(new Label { Text = "Toolbar Labels" }, _toolbarLabelsDD);
            layout.AddRow(new Label { Text = "Tab Labels" }, _tabLabelsDD);
            layout.AddRow(new Label { Text = "Tab Icon Size" }, _tabIconSizeNS);

            // The null entry fills the remaining height so the rows stay at the top.
            layout.Add(null); // expand

            // Wrapping the layout in a Scrollable keeps all sections reachable at the fixed
            // 360×640 client size.
            Content = new Scrollable { Content = layout, Border = BorderType.None };
            ClientSize = new Size(360, 640);
        }

        // idx comes from the preset DropDown; 0 = Custom.
        void OnPresetChanged(int idx)
        {
            // Index 0 (Custom) leaves every token as it is and only records the preset.
            _preset = idx;
            // A preset replaces only the fields set in ApplyPresetPalette. Body size, dark mode,
            // dark accent, logo and toolbar/tab settings carry over unchanged.
            if (idx > 0) ApplyPresetPalette(idx);
            // Control sync — without this the window keeps stale font /
            // stepper values after picking a preset manually.
            _loading = true;
            // This also sets the preset dropdown to `idx` again, which is harmless because
            // `_loading` is set.
            SyncControlsFromState();
            _loading = false;
            ApplyAndPersist();
        }

        // Each preset sets its palette plus font, heading size, radius, spacing and shadow.
        void ApplyPresetPalette(int preset)
        {
            // Each case sets the same ten fields. For example, preset 6 gives radius 0, spacing 0
            // (Compact) and shadow 0. An index outside 1 to 7 changes nothing.
            switch (preset)
            {
                case 1: _accent = "#0066FF"; _page = "#F5F5F5"; _card = "#FFFFFF"; _header = "#E8E8E8"; _text = "#1A1A1A";
                    _font = "'Inter', sans-serif"; _headingSize = 20; _radius = 10; _spacingMode = 2; _shadow = 2; break;
                case 2: _accent = "#E8725E"; _page = "#F8F8F8"; _card = "#FFFFFF"; _header = "#F0F0F0"; _text = "#2D2D2D";
                    _font = "'-apple-system', sans-serif"; _headingSize = 22; _radius = 18; _spacingMode = 2; _shadow = 1; break;
                case 3: _accent = "#5CD5CB"; _page = "#F5F5F5"; _card = "#FFFFFF"; _header = "#E8F5F4"; _text = "#2A2A2A";
                    _font = "'Inter', sans-serif"; _headingSize = 20; _radius = 16; _spacingMode = 1; _shadow = 1; break;
                case 4: _accent = "#F5C842"; _page = "#F0EBE3"; _card = "#F5F1E8"; _header = "#E8DCC8"; _text = "#3D3D3D";
                    _font = "'Inter', sans-serif"; _headingSize = 22; _radius = 20; _spacingMode = 2; _shadow = 2; break;
                case 5: _accent = "#5B9FED"; _page = "#E0E5EC"; _card = "#E0E5EC"; _header = "#D1D8E0"; _text = "#2D3748";
                    _font = "'Inter', sans-serif"; _headingSize = 20; _radius = 16; _spacingMode = 1; _shadow = 2; break;
                case 6: _accent = "#000000"; _page = "#FFFFFF"; _card = "#FFFFFF"; _header = "#E5E5E5"; _text = "#000000";
                    _font = "'Courier New', monospace"; _headingSize = 18; _radius = 0; _spacingMode = 0; _shadow = 0; break;
                case 7: _accent = "#E1000F"; _page = "#F0F0F0"; _card = "#FFFFFF"; _header = "#E8E8E8"; _text = "#000000";
                    _font = "'Century Gothic', sans-serif"; _headingSize = 24; _radius = 2; _spacingMode = 0; _shadow = 0; break;
            }
        }

        /// <summary>
        /// Must run with `_loading` true, since every assignment here can raise a control's change
        /// event.
        /// </summary>
        void SyncControlsFromState()
        {
            // Dropdown indices from the file are clamped to the item range. For example, a stored
            // preset of 9 selects index 7 and a stored -1 selects Custom.
            _presetDD.SelectedIndex = Clamp(_preset, 0, 7);
            ApplySwatch(_accentBtn, _accent);
            ApplySwatch(_pageBtn, _page);
            ApplySwatch(_cardBtn, _card);
            ApplySwatch(_headerBtn, _header);
            ApplySwatch(_textBtn, _text);
            // Uses the same "#000000" fallback as the dark accent button getter, so a null dark
            // accent still shows a swatch.
            ApplySwatch(_darkAccentBtn, _darkAccent ?? "#000000");
            _fontTB.Text = _font;
            _headingSizeNS.Value = _headingSize;
            _bodySizeNS.Value = _bodyFontSize;
            _radiusNS.Value = _radius;
            _shadowNS.Value = _shadow;
            _spacingDD.SelectedIndex = Clamp(_spacingMode, 0, 2);
            _darkCB.Checked = _darkMode;
            // A null logo name shows as an empty box, which the logo handler maps back to null.
            _logoTB.Text = _logoName ?? "";
            _logoSizeDD.SelectedIndex = Clamp(_logoSize, 0, 2);
            _toolbarSizeNS.Value = _toolbarSize;
            _toolbarLabelsDD.SelectedIndex = Clamp(_toolbarLabelsMode, 0, 2);
            _tabLabelsDD.SelectedIndex = Clamp(_tabLabelsMode, 0, 2);
            _tabIconSizeNS.Value = _tabIconSize;
        }

        // -------- helpers ----------------------------------------------------

        static Control Section(string text) => new Label { Text = text, Font = SystemFonts.Bold() };

        /// <summary>
        /// Builds a dropdown whose item order defines the stored index. Reordering the strings
        /// would change what saved indices mean.
        /// </summary>
        static DropDown Dd(params string[] items)
        {
            var dd = new DropDown();
            foreach (var it in items) dd.Items.Add(new ListItem { Text = it });
            return dd;
        }

        /// <summary>
        /// Creates a whole-number stepper limited to [min, max] with a step of 1.
        /// </summary>
        static NumericStepper Ns(int min, int max)
        {
            return new NumericStepper { MinValue = min, MaxValue = max, DecimalPlaces = 0, Increment = 1, Width = 90 };
        }

        /// <summary>
        /// The getter and setter are closures over one token field, so a single helper serves all
        /// six colour buttons.
        /// </summary>
        Button ColorButton(Func<string> get, Action<string> set, string title)
        {
            var btn = new Button { Width = 90 };
            ApplySwatch(btn, get());
            btn.Click += (s, e) =>
            {
                // The dialog opens on the current colour. An unparsable or empty value opens it on
                // gray.
                Color c = SafeFromHtml(get());
                try
                {
                    // Fields and the file change only when the dialog returns true, so cancelling
                    // leaves everything unchanged.
                    if (Rhino.UI.Dialogs.ShowColorDialog(ref c, true, "TelleBex " + title))
                    {
                        set(ColorTranslator.ToHtml(c));
                        // The swatch is repainted from `get()`, so it shows the exact string just
                        // stored.
                        ApplySwatch(btn, get());
                        MarkCustom();
                        ApplyAndPersist();
                    }
                }
                catch { }
            };
            return btn;
        }

        /// <summary>
        /// The alpha is forced to 255 so the swatch is always opaque. The button text shows the raw
        /// string, so an invalid value appears as text on a gray background.
        /// </summary>
        static void ApplySwatch(Button b, string hex)
        {
            Color c = SafeFromHtml(hex);
            try { b.BackgroundColor = Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, 255); } catch { }
            b.Text = hex;
        }

        /// <summary>
        /// Returns gray for null, empty or unparsable input instead of throwing, so swatches and
        /// dialogs always receive a colour.
        /// </summary>
        static Color SafeFromHtml(string hex)
        {
            try { return string.IsNullOrEmpty(hex) ? Color.Gray : ColorTranslator.FromHtml(hex); }
            catch { return Color.Gray; }
        }

        /// <summary>
        /// Limits `v` to [lo, hi]. For example, Clamp(5, 0, 2) returns 2 and Clamp(-3, 0, 2)
        /// returns 0.
        /// </summary>
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
