/*
 * Turns line-oriented configuration text into configuration objects, using three independent
 * static parsers. Each parser splits its text on '\n', trims every line and keeps the current
 * section in a local variable. Settings on a line apply only to the section opened last, and lines
 * before any section marker are skipped. ParseDesignConfig builds and returns one DesignConfig.
 * ParseWebConfig fills two dictionaries and a warning list that the caller passes in.
 * ParseTabsConfig returns ordered entries plus two out collections of inline sections. The only
 * state kept between calls is the static regex fields, which are only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelleBex.Engine
{
    // Parsea DesignConfig / WebConfig / TabsConfig.
    // Pure parsing — sin IO ni estado.
    internal static class ObmetraConfigParser
    {
        /// <summary>
        /// Lines are processed in order. Each line has its aliases resolved, is checked for a
        /// section header, yields a shared block-height value and gap tags, and then goes to the
        /// branch of its section. Because cfg persists across lines, a later line that sets the
        /// same field usually replaces the earlier value, while flags such as the auto-open ones
        /// only accumulate.
        /// </summary>
        internal static DesignConfig ParseDesignConfig(string text)
        {
            var cfg = new DesignConfig();
            // Null, empty or whitespace-only input returns the default object unchanged, never
            // null.
            if (string.IsNullOrWhiteSpace(text)) return cfg;

            // Stays null until the first header line. Once set, it holds the header text
            // uppercased, which is why every comparison below uses uppercase literals.
            string currentSection = null;

            // Splitting only on '\n' still handles CRLF text, because Trim on the next line
            // removes the trailing '\r'.
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                // Expandir aliases de tags a notacion canonica antes de parsear
                line = ObmetraTagRegistry.ResolveAliases(line);

                // A header line only switches the section and carries no tags, because of the
                // continue. A header whose name matches no branch below is still accepted, and
                // lines under it then only feed the gap handling.
                var headerMatch = TelleBexScanner.DesignSectionDashRegex.Match(line);
                if (headerMatch.Success) { currentSection = headerMatch.Groups[1].Value.ToUpperInvariant(); continue; }

                if (currentSection == null) continue;

                // Altura de bloque, valida en cualquier seccion (cada seccion la copia
                // a su campo): grupo 1 -> 26, grupo 2 -> 36, resto -> 50.
                int? blockHeightPx = null;
                // The height is worked out once per line, but only SLIDERS, DROPDOWNS, BIG
                // BUTTONS, TOOLBAR BUTTONS, SWITCHES/SW, SUBTABS and TABS read it. In PILLS,
                // BUTTONS, TOGGLES, TABLES and the other sections the height tag has no effect.
                var heightMatch = TelleBexScanner.HeightTagRegex.Match(line);
                if (heightMatch.Success)
                {
                    blockHeightPx = heightMatch.Groups[1].Success ? 26
                                  : heightMatch.Groups[2].Success ? 36
                                  : 50;
                }

                // ─── Section gaps (global, aplica a todas las secciones del -DESIGN-) ─────
                // Gap superior / inferior de la seccion.
                // Se acumula en cfg.SectionGaps[<seccion>] para que el renderer lo aplique.
                var gapTopMatch = TelleBexScanner.GapTopRegex.Match(line);
                // Gap tags are handled before the section branches and for every section name,
                // including names that no branch below recognises.
                var gapBotMatch = TelleBexScanner.GapBottomRegex.Match(line);
                if (gapTopMatch.Success || gapBotMatch.Success)
                {
                    // The dictionary is created lazily, so SectionGaps stays null when the text
                    // has no gap tags at all.
                    if (cfg.SectionGaps == null) cfg.SectionGaps = new Dictionary<string, SectionGap>();
                    // There is one SectionGap per section name. A later line for the same section
                    // updates only the side it names, so top and bottom can come from separate
                    // lines.
                    if (!cfg.SectionGaps.TryGetValue(currentSection, out var g))
                    {
                        g = new SectionGap();
                        cfg.SectionGaps[currentSection] = g;
                    }
                    if (gapTopMatch.Success)
                    {
                        var px = TelleBexScanner.ResolveGapPx(gapTopMatch.Groups[1].Value);
                        // When ResolveGapPx returns null, any earlier value for this side is kept.
                        if (px.HasValue) g.top = px;
                    }
                    if (gapBotMatch.Success)
                    {
                        var px = TelleBexScanner.ResolveGapPx(gapBotMatch.Groups[1].Value);
                        if (px.HasValue) g.bottom = px;
                    }
                }

                // ─── Seccion SLIDERS ──────────────────────────────────────────────────────
                if (currentSection == "SLIDERS")
                {
                    // [FILL] o [FILL #HEX] -> slider fill con color opcional
                    var fillColorMatch = FillTagRegex.Match(line);
                    // Both forms are matched, but the hex form is tested first, so on a line with
                    // both only the hex colour is used. A bare [FILL] turns fill on and keeps any
                    // colour set by an earlier line.
                    var fillRgbMatch   = FillRgbTagRegex.Match(line);
                    if (fillColorMatch.Success)
                    {
                        cfg.SliderFill = true;
                        if (fillColorMatch.Groups[1].Success)
                            cfg.SliderFillColor = "#" + fillColorMatch.Groups[1].Value;
                    }
                    else if (fillRgbMatch.Success)
                    {
                        cfg.SliderFill = true;
                        // The three digit groups are copied as written into a CSS-style string, so
                        // "[FILL 255,0,128]" gives "rgb(255,0,128)". FillTagRegex cannot match
                        // this form, because it needs '#' after the spaces.
                        cfg.SliderFillColor = $"rgb({fillRgbMatch.Groups[1].Value},{fillRgbMatch.Groups[2].Value},{fillRgbMatch.Groups[3].Value})";
                    }
                    // [BLOCK] -> sliders estilo block-tabs en 1 solo bloque compacto
                    if (BlockTagRegex.IsMatch(line)) cfg.SliderBlock = true;
                    // [VERTICAL] o [VERTICAL 200] -> slider vertical (block o standalone)
                    var vertMatch = VerticalTagRegex.Match(line);
                    if (vertMatch.Success)
                    {
                        cfg.SliderVertical = true;
                        // [VERTICAL] without a number turns vertical on and leaves any earlier
                        // height. A given height is stored as written, with no range check.
                        if (vertMatch.Groups[1].Success)
                            cfg.SliderVerticalHeight = int.Parse(vertMatch.Groups[1].Value);
                    }
                    // [SNAP 0.5] -> force step snap en sliders (number = step size)
                    var snapMatch = SnapTagRegex.Match(line);
                    if (snapMatch.Success)
                    {
                        // InvariantCulture makes '.' the decimal separator whatever the machine
                        // locale is. The tag accepts any run of digits and dots, so a token such
                        // as "1.2.3" matches but makes decimal.Parse throw, which ends the whole
                        // parse.
                        cfg.SliderSnap = decimal.Parse(snapMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // [RULER 0.1/1] -> ruler ticks (minor/major step pair)
                    var rulerMatch = RulerTagRegex.Match(line);
                    if (rulerMatch.Success)
                    {
                        // With a pair, "[RULER 0.1/1]" gives minor 0.1 and major 1.
                        cfg.SliderRulerMinor = decimal.Parse(rulerMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        // Without the "/major" part, major falls back to minor, so "[RULER 0.5]"
                        // gives 0.5 for both.
                        cfg.SliderRulerMajor = rulerMatch.Groups[2].Success
                            ? decimal.Parse(rulerMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
                            : cfg.SliderRulerMinor;
                    }
                    // Altura del slider block
                    if (blockHeightPx.HasValue) cfg.BlockSliderHeight = blockHeightPx;
                    // Posicion de los labels
                    var sldLabelPos = TelleBexScanner.ParseLabelPosTag(line);
                    // A null result from the tag helpers means no tag on the line, so an earlier
                    // position is kept. The same holds for the value position below.
                    if (sldLabelPos != null) cfg.SliderLabelPos = sldLabelPos;
                    // Posicion del value display
                    var sldValuePos = TelleBexScanner.ParseValuePosTag(line);
                    if (sldValuePos != null) cfg.SliderValuePos = sldValuePos;
                }

                // ─── Seccion PILLS / PILL --------------------------------------------------
                else if (currentSection == "PILLS" || currentSection == "PILL")
                {
                    // [WIDTH N] -> ancho TOTAL del pill (label + lever).
                    // Formas: [WIDTH 20]-[WIDTH 240] (px) o [WIDTH 5%]-[WIDTH 90%] (% del cell).
                    var wMatch = WidthTagRegex.Match(line);
                    // The captured group keeps an optional "%" or "px" suffix and any inner
                    // spaces. ParseWidthValue gets the pixel bounds 20–240 and the percent bounds
                    // 5–90.
                    if (wMatch.Success)
                    {
                        // El valor de salida es string con sufijo: "12px" o "60%".
                        var w = TelleBexScanner.ParseWidthValue(wMatch.Groups[1].Value, 20, 240, 5, 90);
                        // A null result leaves the pill width from an earlier line in place.
                        if (w != null) cfg.PillWidth = w;
                    }
                    // [LEVER AUTO|O|N]: tamaño del boton.
                    //   AUTO → modo auto.
                    //   O → boton circular.
                    //   N → ancho fijo en px (8-200).
                    var leverMatch = LeverTagRegex.Match(line);
                    if (leverMatch.Success)
                    {
                        // LeverTagRegex only lets AUTO, O, 0 or digits through. Because of
                        // IgnoreCase, "auto" and "o" also arrive here, which is why the
                        // comparisons ignore case.
                        var leverToken = leverMatch.Groups[1].Value;
                        if (leverToken.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
                        {
                            cfg.PillLeverMode = "auto";
                            cfg.PillLeverWidth = null;
                        }
                        else if (leverToken.Equals("O", StringComparison.OrdinalIgnoreCase) || leverToken == "0")
                        {
                            cfg.PillLeverMode = "circle";
                            cfg.PillLeverWidth = null;
                        }
                        else
                        {
                            // The token is all digits at this point. For example, [LEVER 4]
                            // becomes 8 and [LEVER 500] becomes 200. A digit run too large for int
                            // makes int.Parse throw.
                            int lv = int.Parse(leverToken);
                            if (lv < 8)   lv = 8;
                            if (lv > 200) lv = 200;
                            cfg.PillLeverMode = "fixed";
                            cfg.PillLeverWidth = lv;
                        }
                    }
                    // [RADIUS FULL|N] -> control del border-radius de la PILL (puramente visual).
                    //   FULL = totalmente redondeada.
                    //   N    = N px de radio. 0 = cuadrada. Valores 0-120.
                    if (RadiusFullTagRegex.IsMatch(line)) cfg.PillRadiusFull = true;
                    else
                    {
                        // The numeric radius is read only when FULL is absent from the line.
                        // PillRadiusFull and PillRadius are separate fields, and neither branch
                        // clears the other, so both can end up set across lines.
                        var rMatch = RadiusTagRegex.Match(line);
                        if (rMatch.Success)
                        {
                            int r = int.Parse(rMatch.Groups[1].Value);
                            if (r < 0) r = 0;
                            // For example, [RADIUS 200] is clamped to 120.
                            if (r > 120) r = 120;
                            cfg.PillRadius = r;
                        }
                    }
                    // [ALIGN RIGHT] / [ALIGN LEFT] -> posicion del pill dentro de la celda.
                    if (AlignRightTagRegex.IsMatch(line)) cfg.PillAlign = "right";
                    else if (AlignLeftTagRegex.IsMatch(line)) cfg.PillAlign = "left";
                    // Sufijos de altura: "H" (high=28), "L" (low=16), "N" (normal explicito=20).
                    if (HighTagRegex.IsMatch(line)) cfg.PillHeight = 28;
                    else if (LowTagRegex.IsMatch(line)) cfg.PillHeight = 16;
                    else if (NormalTagRegex.IsMatch(line)) cfg.PillHeight = 20;
                }

                // ─── Seccion COMPACT SLIDERS -----------------------------------------------
                else if (currentSection == "COMPACT SLIDERS" || currentSection == "COMPACT SLIDER" || currentSection == "COMPACT")
                {
                    // [WIDTH N] -> ancho total del compact slider.
                    // Formas: [WIDTH 40]-[WIDTH 240] (px) o [WIDTH 5%]-[WIDTH 90%] (% del cell).
                    var wMatch = WidthTagRegex.Match(line);
                    if (wMatch.Success)
                    {
                        // Same width handling as PILLS, except that the lower pixel bound is 40
                        // instead of 20.
                        var w = TelleBexScanner.ParseWidthValue(wMatch.Groups[1].Value, 40, 240, 5, 90);
                        if (w != null) cfg.CompactSliderWidth = w;
                    }
                    // [ALIGN RIGHT] / [ALIGN LEFT] -> posicion dentro de la celda
                    if (AlignRightTagRegex.IsMatch(line)) cfg.CompactSliderAlign = "right";
                    else if (AlignLeftTagRegex.IsMatch(line)) cfg.CompactSliderAlign = "left";
                }

                // ─── Secciones DROPDOWNS, TEXTINPUTS, CYCLES, MULTISELECTS ─────────────────
                else if (currentSection == "DROPDOWNS" || currentSection == "TEXTINPUTS" || currentSection == "CYCLES" || currentSection == "MULTISELECTS")
                {
                    // Posicion del label relativa al control.
                    // INSIDE es alias de INLINE. Mapeamos internally para que el
                    // switch del renderer (case "inline") funcione.
                    var fLabelPos = TelleBexScanner.ParseLabelPosTag(line);
                    // The alias is mapped before the null check, so any of the four fields below
                    // can only receive "inline", never "inside".
                    if (fLabelPos == "inside") fLabelPos = "inline";
                    if (fLabelPos != null)
                    {
                        // The tag is shared by the four sections, but it is written only to the
                        // field of the section currently open.
                        if (currentSection == "DROPDOWNS") cfg.DropdownLabelPos = fLabelPos;
                        else if (currentSection == "TEXTINPUTS") cfg.TextinputLabelPos = fLabelPos;
                        else if (currentSection == "CYCLES") cfg.CycleLabelPos = fLabelPos;
                        else if (currentSection == "MULTISELECTS") cfg.MultiselectLabelPos = fLabelPos;
                    }
                    // Altura del dropdown (solo para DROPDOWNS, no afecta a los demas)
                    if (currentSection == "DROPDOWNS" && blockHeightPx.HasValue) cfg.DropdownHeight = blockHeightPx;
                }

                // ─── Secciones BUTTONS y BIG BUTTONS ──────────────────────────────────────
                else if (currentSection == "BUTTONS" || currentSection == "BIG BUTTONS" ||
                         currentSection == "TOOLBAR BUTTONS" ||
                         currentSection == "TOGGLES" || currentSection == "SWITCHES" || currentSection == "SW")
                {
                    // Tamaño del boton: numero explicito o palabra clave
                    int? size = null;
                    // Group 1 holds an explicit number; otherwise group 2 is a keyword mapped by
                    // the switch. A keyword outside the five cases leaves size null, so no size
                    // field is written. For example, LARGE gives 36.
                    var sizeMatch = TelleBexScanner.SizeTagRegex.Match(line);
                    if (sizeMatch.Success)
                    {
                        if (sizeMatch.Groups[1].Success)
                            size = int.Parse(sizeMatch.Groups[1].Value);
                        else
                        {
                            var keyword = sizeMatch.Groups[2].Value.ToUpperInvariant();
                            switch (keyword)
                            {
                                case "TINY":   size = 24; break;
                                case "SMALL":  size = 28; break;
                                case "MEDIUM": size = 32; break;
                                case "LARGE":  size = 36; break;
                                case "XLARGE": size = 40; break;
                            }
                        }
                    }

                    // Label position tag
                    string labelPos = null;
                    // The order of these checks matters. "[LABELS]" and "-LABELS-" both also
                    // contain LABELS as a whole word, since '[' and '-' are word boundaries, so
                    // the word regex must come last or every form would read as "below".
                    if (line.IndexOf("[LABELS]", StringComparison.OrdinalIgnoreCase) >= 0) labelPos = "inside";
                    else if (line.IndexOf("-LABELS-", StringComparison.OrdinalIgnoreCase) >= 0) labelPos = "none";
                    else if (LabelsWordRegex.IsMatch(line)) labelPos = "below";

                    // Spacing tag
                    string spacing = null;
                    // Size, label mode and spacing are computed for all six sections, but not all
                    // of them use these. Spacing is read only by TOGGLES and SWITCHES/SW, and BIG
                    // BUTTONS ignores size, label mode and spacing.
                    if (line.IndexOf("[COMPACT]", StringComparison.OrdinalIgnoreCase) >= 0) spacing = "compact";
                    else if (line.IndexOf("[RELAXED]", StringComparison.OrdinalIgnoreCase) >= 0) spacing = "relaxed";
                    // Normal spacing = no tag needed (default)

                    if (currentSection == "BIG BUTTONS")
                    {
                        // The shared block height of BIG BUTTONS is stored in ButtonHeight, which
                        // the BUTTONS branch itself never writes.
                        if (blockHeightPx.HasValue) cfg.ButtonHeight = blockHeightPx.Value;
                        // Color tag para BIG BUTTONS
                        var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                        var rgbMatch   = TelleBexScanner.RgbColorTagRegex.Match(line);
                        // A hex colour is copied after '#' exactly as typed and wins over an rgb
                        // tag on the same line. An rgb tag is clamped to 0–255 per channel and
                        // written as two uppercase hex digits each, so 300,16,5 becomes "#FF1005".
                        if (colorMatch.Success) cfg.BigButtonColor = "#" + colorMatch.Groups[1].Value;
                        else if (rgbMatch.Success)
                        {
                            int r = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                            int gr = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                            int b = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                            cfg.BigButtonColor = $"#{r:X2}{gr:X2}{b:X2}";
                        }
                    }
                    else if (currentSection == "BUTTONS")
                    {
                        if (size.HasValue) cfg.ButtonSize = size;
                        if (labelPos != null) cfg.ButtonLabelMode = labelPos;
                        // Color tag para BUTTONS
                        var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                        var rgbMatch   = TelleBexScanner.RgbColorTagRegex.Match(line);
                        // Same hex-first and clamped-rgb conversion as BIG BUTTONS, stored in
                        // ButtonColor. Unlike BIG BUTTONS, the block height is not read here.
                        if (colorMatch.Success) cfg.ButtonColor = "#" + colorMatch.Groups[1].Value;
                        else if (rgbMatch.Success)
                        {
                            int r = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                            int gr = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                            int b = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                            cfg.ButtonColor = $"#{r:X2}{gr:X2}{b:X2}";
                        }
                    }
                    else if (currentSection == "TOOLBAR BUTTONS")
                    {
                        // Mismo set de tags que BUTTONS pero escribe a Toolbar* fields
                        if (size.HasValue) cfg.ToolbarButtonSize = size;
                        // TOOLBAR BUTTONS is the only button section that uses size, label mode,
                        // height and colour together.
                        if (labelPos != null) cfg.ToolbarButtonLabelMode = labelPos;
                        if (blockHeightPx.HasValue) cfg.ToolbarButtonHeight = blockHeightPx;
                        var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                        var rgbMatch   = TelleBexScanner.RgbColorTagRegex.Match(line);
                        // Colour is handled as in the other button sections, hex first and rgb
                        // clamped.
                        if (colorMatch.Success) cfg.ToolbarButtonColor = "#" + colorMatch.Groups[1].Value;
                        else if (rgbMatch.Success)
                        {
                            int r = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                            int gr = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                            int b = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                            cfg.ToolbarButtonColor = $"#{r:X2}{gr:X2}{b:X2}";
                        }
                    }
                    else if (currentSection == "TOGGLES")
                    {
                        // TOGGLES reads neither a colour nor the block height, only size, label
                        // mode and spacing.
                        if (size.HasValue) cfg.ToggleSize = size;
                        if (labelPos != null) cfg.ToggleLabelMode = labelPos;
                        if (spacing != null) cfg.ToggleSpacing = spacing;
                    }
                    else // SWITCHES, SW
                    {
                        // Only SWITCHES and SW can reach this else, because the enclosing
                        // condition lists exactly six section names.
                        if (size.HasValue) cfg.SwitchSize = size;
                        if (blockHeightPx.HasValue) cfg.SwitchHeight = blockHeightPx;
                        if (labelPos != null) cfg.SwitchLabelMode = labelPos;
                        if (spacing != null) cfg.SwitchSpacing = spacing;
                        // Color tag para SWITCHES
                        var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                        var rgbMatch   = TelleBexScanner.RgbColorTagRegex.Match(line);
                        // The colour uses the same hex-first, clamped-rgb conversion and is stored
                        // in SwitchAccentColor.
                        if (colorMatch.Success) cfg.SwitchAccentColor = "#" + colorMatch.Groups[1].Value;
                        else if (rgbMatch.Success)
                        {
                            int r = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                            int gr = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                            int b = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                            cfg.SwitchAccentColor = $"#{r:X2}{gr:X2}{b:X2}";
                        }
                    }
                }

                // ─── Secciones SUBTABS y TABS ─────────────────────────────────────────────
                else if (currentSection == "SUBTABS")
                {
                    // SUBTABS and TABS only take the shared block height, each into its own field.
                    if (blockHeightPx.HasValue) cfg.SubTabHeight = blockHeightPx;
                }
                else if (currentSection == "TABS")
                {
                    if (blockHeightPx.HasValue) cfg.TabHeight = blockHeightPx;
                }

                // ─── Seccion SECTIONS (auto-spacer separators) ───────────────────────────
                else if (currentSection == "SECTIONS")
                {
                    var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                    var rgbMatch   = TelleBexScanner.RgbColorTagRegex.Match(line);
                    // The same hex-first, clamped-rgb conversion sets the inactive colour of
                    // section separators.
                    if (colorMatch.Success) cfg.SectionInactiveColor = "#" + colorMatch.Groups[1].Value;
                    else if (rgbMatch.Success)
                    {
                        int r = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[1].Value), 0), 255);
                        int gr = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[2].Value), 0), 255);
                        int b = Math.Min(Math.Max(int.Parse(rgbMatch.Groups[3].Value), 0), 255);
                        cfg.SectionInactiveColor = $"#{r:X2}{gr:X2}{b:X2}";
                    }
                }

                // ─── Seccion CARD TOOLBAR (layout de buttons en card header) ─────────────
                else if (currentSection == "CARD TOOLBAR")
                {
                    // Stretch: [NO-STRETCH] / [STRETCH OFF] lo apaga, [STRETCH] / [STRETCH ON] lo enciende.
                    if (NoStretchTagRegex.IsMatch(line) || StretchOffTagRegex.IsMatch(line)) cfg.CardToolbarStretch = false;
                    else if (StretchTagRegex.IsMatch(line)) cfg.CardToolbarStretch = true;

                    // Overflow: [NO-WRAP] / [WRAP OFF] / explicit.
                    if (NoWrapTagRegex.IsMatch(line) || WrapOffTagRegex.IsMatch(line)) cfg.CardToolbarOverflow = "none";
                    else
                    {
                        // Only reached when no no-wrap or wrap-off tag is on the line. "[WRAP]"
                        // and "[OVERFLOW WRAP]" match alike.
                        var ovMatch = OverflowTagRegex.Match(line);
                        if (ovMatch.Success)
                        {
                            // The underscore spelling is mapped to the dash spelling before
                            // comparing, so "[OVERFLOW wrap_capped]" becomes "WRAP-CAPPED" and
                            // then "wrap-capped". The final fallback can only be reached by WRAP.
                            var ovKw = ovMatch.Groups[1].Value.ToUpperInvariant().Replace("_", "-");
                            cfg.CardToolbarOverflow = ovKw == "WRAP-CAPPED" ? "wrap-capped"
                                                    : ovKw == "SCROLL"      ? "scroll"
                                                    : "wrap";
                        }
                    }

                    // Threshold: [THRESHOLD 4]
                    var thrMatch = ThresholdTagRegex.Match(line);
                    // The threshold is stored as written, with no clamping.
                    if (thrMatch.Success)
                        cfg.CardToolbarHorizontalLabelThreshold = int.Parse(thrMatch.Groups[1].Value);

                    // Lines: [LINES 2] / [LINE 3] — máximo de filas que toman los wraps (1-3)
                    var linesMatch = LinesTagRegex.Match(line);
                    if (linesMatch.Success)
                    {
                        int v = int.Parse(linesMatch.Groups[1].Value);
                        if (v < 1) v = 1; else if (v > 3) v = 3;
                        cfg.CardToolbarLines = v;
                    }

                    // Min width: [MIN-WIDTH AUTO] o [MIN-WIDTH 30..400] (override)
                    if (MinWidthAutoTagRegex.Match(line).Success) cfg.CardToolbarMinWidthAuto = true;
                    else
                    {
                        // An explicit MIN-WIDTH is clamped to 30–400 and clears the auto flag. The
                        // AUTO form sets the flag but leaves any earlier numeric minimum
                        // untouched.
                        var mwMatch = MinWidthTagRegex.Match(line);
                        if (mwMatch.Success)
                        {
                            int v = int.Parse(mwMatch.Groups[1].Value);
                            if (v < 30)  v = 30;
                            if (v > 400) v = 400;
                            cfg.CardToolbarMinWidth = v;
                            cfg.CardToolbarMinWidthAuto = false;
                        }
                    }
                    // Max width: [MAX-WIDTH 50..800]
                    var maxMatch = MaxWidthTagRegex.Match(line);
                    if (maxMatch.Success)
                    {
                        int v = int.Parse(maxMatch.Groups[1].Value);
                        if (v < 50)  v = 50;
                        if (v > 800) v = 800;
                        cfg.CardToolbarMaxWidth = v;
                    }

                    // [WIDTH N] — ancho minimo 30-400px del botón, solo si no hay MIN-WIDTH ni AUTO.
                    var wMatch = WidthPxTagRegex.Match(line);
                    // WidthPxTagRegex takes digits only, so "[WIDTH 50%]" is ignored here. The
                    // guard also looks at earlier lines, because cfg persists. The first plain
                    // WIDTH wins over later ones, and a later MIN-WIDTH still overwrites it. For
                    // example, [WIDTH 20] stores 30.
                    if (wMatch.Success && cfg.CardToolbarMinWidth == null && cfg.CardToolbarMinWidthAuto != true)
                    {
                        int v = int.Parse(wMatch.Groups[1].Value);
                        if (v < 30)  v = 30;
                        if (v > 400) v = 400;
                        cfg.CardToolbarMinWidth = v;
                    }
                }

                // ─── Seccion TABLES (celdas con borders) ─────────────────────────────────
                else if (currentSection == "TABLES")
                {
                    // [ON] / [OFF] -> tablas marcadas por defecto o no
                    if (OnTagRegex.IsMatch(line))  cfg.TableDefault = true;
                    // When ON and OFF are both on one line, OFF wins because it is tested second.
                    if (OffTagRegex.IsMatch(line)) cfg.TableDefault = false;
                    // [BORDER N] -> grosor en px (1-6)
                    var borderMatch = BorderTagRegex.Match(line);
                    if (borderMatch.Success)
                    {
                        // The width is clamped to 1–6 px, so [BORDER 9] gives 6.
                        int v = int.Parse(borderMatch.Groups[1].Value);
                        if (v < 1) v = 1;
                        if (v > 6) v = 6;
                        cfg.TableBorderWidth = v;
                    }
                    // Color del border
                    var colorMatch = TelleBexScanner.HexColorTagRegex.Match(line);
                    if (colorMatch.Success)
                        cfg.TableBorderColor = "#" + colorMatch.Groups[1].Value;
                    else
                    {
                        var rgbMatch = TelleBexScanner.RgbColorTagRegex.Match(line);
                        if (rgbMatch.Success)
                        {
                            // Unlike the other sections, the rgb channels are not clamped here. If
                            // any channel exceeds 255, the whole tag is ignored and the earlier
                            // colour stays, so 256,0,0 changes nothing.
                            int r = int.Parse(rgbMatch.Groups[1].Value);
                            int gr = int.Parse(rgbMatch.Groups[2].Value);
                            int b = int.Parse(rgbMatch.Groups[3].Value);
                            if (r <= 255 && gr <= 255 && b <= 255)
                                cfg.TableBorderColor = $"#{r:X2}{gr:X2}{b:X2}";
                        }
                    }
                    // [OUTER] o [INNER] / [GRID] — formatos mutuamente excluyentes
                    if (OuterTagRegex.IsMatch(line))
                    {
                        // Each flag clears the other. If OUTER and INNER/GRID share a line, INNER
                        // wins because it is checked last.
                        cfg.TableOuterOnly = true;
                        cfg.TableInnerOnly = false;
                    }
                    if (InnerTagRegex.IsMatch(line))
                    {
                        cfg.TableInnerOnly = true;
                        cfg.TableOuterOnly = false;
                    }
                    // Header row
                    if (TelleBexScanner.HeaderTagRegex.IsMatch(line))   cfg.TableHeaderDefault = true;
                    // Los flags WRAP y ZEBRA pertenecen SOLO a TABLES.
                    if (TelleBexScanner.NoWrapTagRegex.IsMatch(line))   cfg.TableWrapDefault = false;
                    else if (TelleBexScanner.WrapTagRegex.IsMatch(line)) cfg.TableWrapDefault = true;
                    // [ZEBRA] o [ZEBRA #HEX] — alternating row backgrounds.
                    var zebraMatch = ZebraColorTagRegex.Match(line);
                    // The colour form is tested first. A bare [ZEBRA] turns zebra on and keeps any
                    // colour from an earlier line.
                    if (zebraMatch.Success)
                    {
                        cfg.TableZebra = true;
                        cfg.TableZebraColor = "#" + zebraMatch.Groups[1].Value;
                    }
                    else if (ZebraTagRegex.IsMatch(line)) cfg.TableZebra = true;
                }

                // ─── Seccion OPTIONS (general options para toda la UI WPF) ──────────────
                else if (currentSection == "OPTIONS" || currentSection == "GENERAL OPTIONS")
                {
                    // [BUSY] / [BUSY 100] / [BUSY 200: Processing...] / [BUSY OVERLAY 200:Custom msg]
                    // Activa el overlay global con spinner + label.
                    var busyMatch = BusyTagRegex.Match(line);
                    // For example, "[BUSY 200: Processing...]" gives delay 200 and label
                    // "Processing...". A bare [BUSY] only turns the overlay on and keeps an
                    // earlier delay and label.
                    if (busyMatch.Success)
                    {
                        cfg.BusyOverlay = true;
                        // TryParse skips a delay too large for int instead of throwing, so the
                        // overlay still turns on.
                        if (busyMatch.Groups[1].Success && int.TryParse(busyMatch.Groups[1].Value, out int d))
                            cfg.BusyDelay = d;
                        // Texto custom tras ':' (soporta espacios; corta antes de ] por regex)
                        if (busyMatch.Groups[2].Success)
                        {
                            var customLabel = busyMatch.Groups[2].Value.Trim();
                            // A label that is empty after trimming leaves any earlier label in
                            // place.
                            if (customLabel.Length > 0) cfg.BusyLabel = customLabel;
                        }
                    }
                    // [AUTO-OPEN:M] / [AUTO-OPEN:I] / [AUTO-OPEN::MI] / [AUTO-OPEN] (= ambos)
                    // Panel(es) de la ventana que abren al cargar.
                    var aoMatch = AutoOpenTagRegex.Match(line);
                    if (aoMatch.Success)
                    {
                        var panelLetters = aoMatch.Groups[1].Value.ToUpperInvariant();
                        bool openMain = panelLetters.Contains("M");
                        bool openInfo = panelLetters.Contains("I");
                        // No letters means both panels open.
                        if (!openMain && !openInfo) { openMain = true; openInfo = true; }
                        // The panel flags are OR-ed, so once set they never turn off.
                        // "[AUTO-OPEN:I]" followed later by "[AUTO-OPEN:M]" ends with both open.
                        cfg.AutoOpenMain = cfg.AutoOpenMain || openMain;
                        cfg.AutoOpenInfo = cfg.AutoOpenInfo || openInfo;
                    }
                }
            }

            return cfg;
        }

        // ─── WebConfig (ventanas web + contenido) ────
        // Formato:
        //   -WINDOWS-
        //   [DOCK|FLOAT] [TOP] [1200x800] WindowName   (flags opcionales)
        //   -CONTENT-
        //   clave > WindowName URL [Titulo]
        internal static void ParseWebConfig(string text,
            Dictionary<string, WebWindowDecl> windows,
            Dictionary<string, WebContentDecl> contents,
            List<string> warnings)
        {
            // Writes into collections the caller owns. windows and contents are used without null
            // checks, while warnings may be null because every Add goes through '?.'. How keys
            // compare depends on the comparers of the caller's dictionaries.
            if (string.IsNullOrWhiteSpace(text)) return;
            string currentSection = null;
            // The dock slot is tracked per call, so each call may accept one docked window.
            bool dockTaken = false; // solo se permite UN [DOCK] en todo el fichero
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim();
                // Unlike the design parser, lines starting with "//" are skipped as comments.
                if (string.IsNullOrEmpty(line) || line.StartsWith("//")) continue;

                var headerMatch = TelleBexScanner.WebSectionDashRegex.Match(line);
                if (headerMatch.Success) { currentSection = headerMatch.Groups[1].Value.ToUpperInvariant(); continue; }
                if (currentSection == null) continue;

                if (currentSection == "WINDOWS")
                {
                    var wd = new WebWindowDecl();
                    bool modeTagged = false;
                    var rest = line;
                    var sizeMatch = TelleBexScanner.WebSizeTagRegex.Match(rest);
                    if (sizeMatch.Success)
                    {
                        if (int.TryParse(sizeMatch.Groups[1].Value, out var w)) wd.W = w;
                        if (int.TryParse(sizeMatch.Groups[2].Value, out var h)) wd.H = h;
                        // The size tag is cut out of rest so that its text cannot be taken as the
                        // window name. A failed TryParse leaves W or H at their defaults.
                        rest = rest.Remove(sizeMatch.Index, sizeMatch.Length);
                    }
                    if (DockTagRegex.IsMatch(rest))
                    {
                        // [DOCK] — solo permitido 1. Duplicados dan WARNING (NO error).
                        wd.Dock = true; modeTagged = true;
                        rest = DockTagRegex.Replace(rest, "");
                    }
                    // FLOAT sets Dock to false only when DOCK was not on the same line, so a line
                    // with both ends docked. Each matched tag is removed so that only the name
                    // text remains.
                    if (FloatTagRegex.IsMatch(rest)) { if (!modeTagged) wd.Dock = false; rest = FloatTagRegex.Replace(rest, ""); }
                    if (TopTagRegex.IsMatch(rest)) { wd.Top = true; rest = TopTagRegex.Replace(rest, ""); }
                    // Primera palabra del resto = el nombre de la ventana (lo demás se ignora).
                    var name = rest.Trim();
                    var nameEnd = name.IndexOfAny(new[] { ' ', '\t' });
                    // After Trim, the first character cannot be whitespace, so nameEnd > 0 simply
                    // means a separator was found. For example, "[FLOAT] [TOP] Main extra" gives
                    // the name "Main".
                    if (nameEnd > 0) name = name.Substring(0, nameEnd).Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    wd.Name = name;
                    if (wd.Dock)
                    {
                        // A second docked window is dropped entirely, not kept as a floating
                        // window, and the first docked declaration keeps the slot.
                        if (dockTaken)
                        {
                            warnings?.Add($"[CONFIG][WEB] Multiple [DOCK] windows declared — '{name}' ignored, first wins.");
                            continue;
                        }
                        dockTaken = true;
                    }
                    // For a repeated name, the first declaration is kept and later ones only add a
                    // warning.
                    if (windows.ContainsKey(name))
                        warnings?.Add($"[CONFIG][WEB] Duplicate window '{name}' — first wins.");
                    else
                        windows[name] = wd;
                }
                else if (currentSection == "CONTENT")
                {
                    // Línea: Key > Window URL [Título opcional]
                    // La ventana va ENTRE '>' y la URL.
                    // '>' no aparece en ninguna URL ⇒ separador seguro.
                    int gt = line.IndexOf('>');
                    // gt being -1 (no '>') or 0 ('>' first, so no key) both reject the line with a
                    // warning.
                    if (gt <= 0)
                    {
                        warnings?.Add($"[CONFIG][WEB] -CONTENT- line missing '>': {line}");
                        continue;
                    }
                    string leftPart = line.Substring(0, gt).Trim();
                    string rightPart = line.Substring(gt + 1).Trim();
                    if (string.IsNullOrEmpty(leftPart) || string.IsNullOrEmpty(rightPart))
                    {
                        warnings?.Add($"[CONFIG][WEB] -CONTENT- malformed line: {line}");
                        continue;
                    }

                    // A la izquierda: la clave es el primer token
                    var leftTags = leftPart.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first token on the left is the key; any further tokens are not
                    // read.
                    string key = leftTags.FirstOrDefault();
                    if (string.IsNullOrEmpty(key)) continue;

                    // A la derecha: ventana, URL y título opcional entre []
                    int urlEnd = rightPart.IndexOfAny(new[] { ' ', '\t' });
                    // urlEnd marks the end of the window token. When the right side is a single
                    // token, nothing is left for the URL and the line is rejected.
                    if (urlEnd <= 0)
                    {
                        warnings?.Add($"[CONFIG][WEB] -CONTENT- line missing URL: {line}");
                        continue;
                    }
                    // For example, "help > Side page.html [Help]" gives window "Side", then title
                    // "Help" and URL "page.html" below.
                    string windowName = rightPart.Substring(0, urlEnd).Trim();
                    string tail = rightPart.Substring(urlEnd + 1).Trim();

                    string title = null;
                    var titleMatch = TelleBexScanner.WebTitleTagRegex.Match(tail);
                    if (titleMatch.Success)
                    {
                        title = titleMatch.Groups[1].Value.Trim();
                        // The title tag is cut out wherever it appears in the tail. Whatever
                        // remains, which may include spaces, is taken as the URL.
                        tail = tail.Remove(titleMatch.Index, titleMatch.Length).Trim();
                    }
                    string url = tail.Trim();
                    if (string.IsNullOrEmpty(url))
                    {
                        warnings?.Add($"[CONFIG][WEB] -CONTENT- empty URL for '{key}'.");
                        continue;
                    }
                    // The window name is stored without checking that the windows dictionary
                    // contains it.
                    if (contents.ContainsKey(key))
                    {
                        warnings?.Add($"[CONFIG][WEB] Duplicate content key '{key}' — first wins.");
                        continue;
                    }
                    contents[key] = new WebContentDecl { Key = key, WindowName = windowName, Url = url, Title = title };
                }
            }
        }

        /// <summary>
        /// Returns entries in file order. Order numbers grow only when an entry is added, and are
        /// shared between virtual-tab entries and card entries. Both out collections are always
        /// created and compare names ignoring case, even for blank input.
        /// </summary>
        internal static List<TabsConfigEntry> ParseTabsConfig(string text,
            out Dictionary<string, List<string>> inlineSections,
            out HashSet<string> inlineSwSections)
        {
            var configEntries  = new List<TabsConfigEntry>();
            inlineSections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            inlineSwSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return configEntries;

            string currentTab         = null;
            string currentRootCard    = null;
            string currentBlockSection = null; // [Section] actual dentro del config
            int    configOrder        = 0;

            foreach (var rawLine in text.Split('\n'))
            {
                // Zero-width characters are removed before trimming, so invisible characters
                // cannot hide a prefix or marker. Lines starting with "//" or "#" are comments.
                var line = TelleBexScanner.ZeroWidthRegex.Replace(rawLine, "").Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("//") || line.StartsWith("#")) continue;

                // Section block marker: {NombreSection} o {NombreSection}[SW]
                if (line.StartsWith("{") && line.Contains("}"))
                {
                    // closeBracket is at least 1, because the line starts with '{' and contains
                    // '}'. For example, "{Tools}[SW]" gives section "Tools", which is also added
                    // to inlineSwSections.
                    int closeBracket = line.IndexOf('}');
                    string sectionName = line.Substring(1, closeBracket - 1).Trim();
                    string suffix = line.Substring(closeBracket + 1).Trim();
                    // "{}" names nothing and keeps the current block section. A repeated block
                    // name keeps its existing list and becomes current again.
                    if (!string.IsNullOrEmpty(sectionName))
                    {
                        currentBlockSection = sectionName;
                        if (!inlineSections.ContainsKey(sectionName))
                            inlineSections[sectionName] = new List<string>();
                        if (suffix.IndexOf("[SW]", StringComparison.OrdinalIgnoreCase) >= 0)
                            inlineSwSections.Add(sectionName);
                    }
                    continue;
                }

                // Virtual Tab: [TabName] + links opcionales (section / tab / sub-card)
                var virtualTabMatch = VirtualTabRegex.Match(line);
                // VirtualTabRegex is anchored at the start and matches a bracketed name containing
                // neither ']' nor '|'.
                if (virtualTabMatch.Success && !line.StartsWith("|") && !line.StartsWith("-"))
                {
                    string tabName = TelleBexScanner.NormalizeName(virtualTabMatch.Groups[1].Value);
                    string afterTab = line.Substring(virtualTabMatch.Length).Trim();

                    // The three link kinds are pulled out in a fixed order, and each is removed
                    // before the next regex runs, so text matched as one kind cannot match again
                    // as another. Matches of SectionLinkRegex go to TabLinkTargets and matches of
                    // TabLinkRegex go to CardLinkTargets, the same mapping the card lines use.
                    var vTabLinks = TelleBexScanner.SectionLinkRegex.Matches(afterTab).Cast<Match>()
                        .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                        .Where(s => s.Length > 0).ToList();
                    if (vTabLinks.Count > 0) afterTab = TelleBexScanner.SectionLinkRegex.Replace(afterTab, "").Trim();

                    var cardLinks = TelleBexScanner.TabLinkRegex.Matches(afterTab).Cast<Match>()
                        .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                        .Where(s => s.Length > 0).ToList();
                    if (cardLinks.Count > 0) afterTab = TelleBexScanner.TabLinkRegex.Replace(afterTab, "").Trim();

                    var vSubLinks = TelleBexScanner.SubCardLinkRegex.Matches(afterTab).Cast<Match>()
                        .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                        .Where(s => s.Length > 0).ToList();
                    if (vSubLinks.Count > 0) afterTab = TelleBexScanner.SubCardLinkRegex.Replace(afterTab, "").Trim();

                    // Opening a tab clears the root card, so "||" lines that come before a root
                    // line in this tab get a null ParentCard.
                    currentTab = tabName;
                    currentRootCard = null;

                    // Si hay seccion activa, registrar este tab en su tabOrder
                    if (currentBlockSection != null && inlineSections.ContainsKey(currentBlockSection))
                    {
                        // The block section stays current across tab lines, so each following tab
                        // joins its list once, in the order it first appears, compared ignoring
                        // case.
                        if (!inlineSections[currentBlockSection].Contains(currentTab, StringComparer.OrdinalIgnoreCase))
                            inlineSections[currentBlockSection].Add(currentTab);
                    }

                    // A bare [Tab] only switches the current tab. It adds an entry and uses an
                    // order number only when it has at least one link.
                    if (vTabLinks.Count > 0 || cardLinks.Count > 0 || vSubLinks.Count > 0)
                    {
                        configEntries.Add(new TabsConfigEntry
                        {
                            TabName  = currentTab,
                            CardName = null,
                            IsSubCard = false,
                            IsVirtual = true,
                            Order    = configOrder++,
                            CardLinkTargets = cardLinks,
                            TabLinkTargets = vTabLinks,
                            SubCardLinkTargets = vSubLinks
                        });
                    }
                    continue;
                }

                // Card lines before the first tab have nothing to attach to and are dropped.
                if (currentTab == null) continue;

                bool isSub = false;
                string rawName;

                // The two-character prefixes must be tested first, because "||" and "--" also
                // start with "|" and "-". Lines with neither prefix are ignored.
                if (line.StartsWith("||") || line.StartsWith("--"))   { isSub = true;  rawName = line.Substring(2).Trim(); }
                else if (line.StartsWith("|") || line.StartsWith("-")) { isSub = false; rawName = line.Substring(1).Trim(); }
                else                                                   continue;

                // Prefijo entre parentesis: se desenvuelve y marca la entrada como virtual
                bool parsedInfoOnly = false;
                if (rawName.StartsWith("(") && rawName.Contains(")"))
                {
                    int parenEnd = rawName.IndexOf(')');
                    string innerName = rawName.Substring(1, parenEnd - 1).Trim();
                    string restAfter = rawName.Substring(parenEnd + 1).Trim();
                    // For example, "(Totals) [+]" becomes "Totals [+]", and the entry is flagged
                    // virtual.
                    rawName = innerName + (restAfter.Length > 0 ? " " + restAfter : "");
                    parsedInfoOnly = true;
                }

                // "::" como marcador de card link sin [brackets]
                int doubleColonIdx = rawName.IndexOf("::");
                if (doubleColonIdx >= 0)
                {
                    string beforeDc = rawName.Substring(0, doubleColonIdx).Trim();
                    string afterDc  = rawName.Substring(doubleColonIdx + 2).Trim();
                    // The "::" is dropped and both sides are joined with one space, so
                    // "Orders::Detail" becomes "Orders Detail".
                    rawName = beforeDc + " " + afterDc;
                }

                // Section links
                var sectionLinks = TelleBexScanner.SectionLinkRegex.Matches(rawName).Cast<Match>()
                    .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                    .Where(s => s.Length > 0).ToList();
                if (sectionLinks.Count > 0)
                    rawName = TelleBexScanner.SectionLinkRegex.Replace(rawName, "").Trim();

                // Tab links
                var tabLinks = TelleBexScanner.TabLinkRegex.Matches(rawName).Cast<Match>()
                    .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                    .Where(s => s.Length > 0)
                    .ToList();
                if (tabLinks.Count > 0)
                    rawName = TelleBexScanner.TabLinkRegex.Replace(rawName, "").Trim();

                // Sub-card links
                var subLinks = TelleBexScanner.SubCardLinkRegex.Matches(rawName).Cast<Match>()
                    .Select(m => TelleBexScanner.NormalizeName(m.Groups[1].Value))
                    .Where(s => s.Length > 0).ToList();
                if (subLinks.Count > 0)
                    rawName = TelleBexScanner.SubCardLinkRegex.Replace(rawName, "").Trim();

                // Flags [+] open, [.] dot
                bool parsedOpen = false;
                bool parsedDot = false;

                // Detectar [+] en cualquier posición (al inicio, medio o final)
                // Hay que sacarlo PRIMERO antes de evaluar +al-frente y +al-final
                if (rawName.Contains("[+]"))
                {
                    parsedOpen = true;
                    rawName = rawName.Replace("[+]", "").Trim();
                }
                // + al inicio: "+ Inbox"
                if (rawName.StartsWith("+"))
                {
                    parsedOpen = true;
                    rawName = rawName.Substring(1).Trim();
                }
                // + al final: "Inbox +"
                if (rawName.EndsWith("+"))
                {
                    parsedOpen = true;
                    rawName = rawName.Substring(0, rawName.Length - 1).Trim();
                }
                // [.] en cualquier posición
                if (rawName.Contains("[.]"))
                {
                    parsedDot = true;
                    rawName = rawName.Replace("[.]", "").Trim();
                }
                // . al inicio
                if (rawName.StartsWith("."))
                {
                    parsedDot = true;
                    rawName = rawName.Substring(1).Trim();
                }
                // . al final
                if (rawName.EndsWith("."))
                {
                    parsedDot = true;
                    rawName = rawName.Substring(0, rawName.Length - 1).Trim();
                }

                // Tab group tag.
                //   Forms: [T] / [TAB] / [T:TabName] / [TAB::TabName] / [T1] / [TAB2]
                string parsedTabGroup = null;
                // Only the first group tag is removed. IgnoreCase lets "[t]" match as well.
                var tabGroupMatch = TabGroupTagRegex.Match(rawName);
                if (tabGroupMatch.Success)
                {
                    // For example, "[T:Main]" gives "Main", "[TAB2]" gives "2", and "[T]" or
                    // "[TAB]" gives "T".
                    if (tabGroupMatch.Groups[1].Success)
                        parsedTabGroup = tabGroupMatch.Groups[1].Value;          // [T:Target]
                    else if (tabGroupMatch.Groups[2].Success)
                        parsedTabGroup = tabGroupMatch.Groups[2].Value;          // [TAB1]
                    else
                        parsedTabGroup = "T";                                     // [T] / [TAB]
                    rawName = rawName.Remove(tabGroupMatch.Index, tabGroupMatch.Length).Trim();
                }

                // Prefijo numerico: "1 lots" -> Number=1, CleanName="lots"
                int? parsedNumber = null;
                // This runs after the flags and group tag are removed, so "+ 1 lots" still yields
                // Number 1. Because \s* is optional, "12abc" gives 12 and "abc". A digit run too
                // large for int makes int.Parse throw.
                var prefixMatch = NumberPrefixRegex.Match(rawName);
                if (prefixMatch.Success)
                {
                    parsedNumber = int.Parse(prefixMatch.Groups[1].Value);
                    rawName = rawName.Substring(prefixMatch.Length).Trim();
                }

                string cleanName = TelleBexScanner.NormalizeName(rawName);

                var entry = new TabsConfigEntry
                {
                    TabName          = currentTab,
                    CardName         = cleanName,
                    CardNumber       = parsedNumber,
                    IsSubCard        = isSub,
                    ParentCard       = isSub ? currentRootCard : null,
                    IsVirtual        = parsedInfoOnly,
                    IsOpen           = parsedOpen,
                    IsDot            = parsedDot,
                    TabGroup         = parsedTabGroup,
                    Order            = configOrder++,
                    CardLinkTargets  = tabLinks,
                    TabLinkTargets   = sectionLinks,
                    SubCardLinkTargets = subLinks
                };
                configEntries.Add(entry);
                // Only single-prefix entries, including virtual "(...)" ones, become the parent of
                // the sub-cards that follow.
                if (!isSub) currentRootCard = cleanName;
            }

            return configEntries;
        }

        /// <summary>
        /// The optional hex colour has 3–8 digits. The rgb form is matched separately by the next
        /// regex, which requires commas without spaces.
        /// </summary>
        private static readonly Regex FillTagRegex = new Regex(@"\[FILL(?:\s+#([0-9A-Fa-f]{3,8}))?\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FillRgbTagRegex = new Regex(@"\[FILL\s+(\d{1,3}),(\d{1,3}),(\d{1,3})\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BlockTagRegex = new Regex(@"\[BLOCK\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex VerticalTagRegex = new Regex(@"\[VERTICAL(?:\s+(\d+))?\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SnapTagRegex = new Regex(@"\[SNAP\s+([\d.]+)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RulerTagRegex = new Regex(@"\[RULER\s+([\d.]+)(?:/([\d.]+))?\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the number with an optional "%" or "px" suffix and inner spaces, for example
        /// "60 %". WidthPxTagRegex further below accepts digits only.
        /// </summary>
        private static readonly Regex WidthTagRegex = new Regex(@"\[\s*WIDTH\s+(\d+\s*(?:%|px)?)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// O and 0 are listed before \d+, and the code checks them before parsing digits.
        /// </summary>
        private static readonly Regex LeverTagRegex = new Regex(@"\[\s*LEVER\s+(AUTO|O|0|\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RadiusFullTagRegex = new Regex(@"\[\s*RADIUS\s+FULL\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RadiusTagRegex = new Regex(@"\[\s*RADIUS\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AlignRightTagRegex = new Regex(@"\[\s*ALIGN\s+RIGHT\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AlignLeftTagRegex = new Regex(@"\[\s*ALIGN\s+LEFT\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The single-letter height tags match "[ h ]" as well, because of IgnoreCase and the
        /// optional spaces.
        /// </summary>
        private static readonly Regex HighTagRegex = new Regex(@"\[\s*H\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LowTagRegex = new Regex(@"\[\s*L\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NormalTagRegex = new Regex(@"\[\s*N\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches LABELS as a whole word anywhere on the line, including inside other tags.
        /// </summary>
        private static readonly Regex LabelsWordRegex = new Regex(@"\bLABELS\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Accepts "NO STRETCH", "NOSTRETCH" and "NO-STRETCH". NoWrapTagRegex below follows the
        /// same pattern for WRAP.
        /// </summary>
        private static readonly Regex NoStretchTagRegex = new Regex(@"\[\s*NO\s*[- ]?STRETCH\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex StretchOffTagRegex = new Regex(@"\[\s*STRETCH\s+OFF\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches "[STRETCH]" and "[STRETCH ON]" but not "[STRETCH OFF]".
        /// </summary>
        private static readonly Regex StretchTagRegex = new Regex(@"\[\s*STRETCH(?:\s+ON)?\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NoWrapTagRegex = new Regex(@"\[\s*NO\s*[- ]?WRAP\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex WrapOffTagRegex = new Regex(@"\[\s*WRAP\s+OFF\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The longer alternatives come before WRAP, so "WRAP-CAPPED" is not cut short.
        /// </summary>
        private static readonly Regex OverflowTagRegex = new Regex(@"\[\s*(?:OVERFLOW\s+)?(WRAP-CAPPED|WRAP_CAPPED|WRAP|SCROLL)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ThresholdTagRegex = new Regex(@"\[\s*THRESHOLD\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The optional S accepts both "[LINE n]" and "[LINES n]".
        /// </summary>
        private static readonly Regex LinesTagRegex = new Regex(@"\[\s*LINES?\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MinWidthAutoTagRegex = new Regex(@"\[\s*MIN\s*[- ]?WIDTH\s+AUTO\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MinWidthTagRegex = new Regex(@"\[\s*MIN\s*[- ]?WIDTH\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MaxWidthTagRegex = new Regex(@"\[\s*MAX\s*[- ]?WIDTH\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex WidthPxTagRegex = new Regex(@"\[\s*WIDTH\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OnTagRegex = new Regex(@"\[\s*ON\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OffTagRegex = new Regex(@"\[\s*OFF\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BorderTagRegex = new Regex(@"\[\s*BORDER\s+(\d+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OuterTagRegex = new Regex(@"\[\s*OUTER\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// GRID is a second spelling of INNER.
        /// </summary>
        private static readonly Regex InnerTagRegex = new Regex(@"\[\s*INNER\s*\]|\[\s*GRID\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ZebraColorTagRegex = new Regex(@"\[\s*ZEBRA\s+#([0-9A-Fa-f]{3,8})\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ZebraTagRegex = new Regex(@"\[\s*ZEBRA\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// OVERLAY may follow BUSY directly, after a space or after a dash. The lazy label stops
        /// before trailing spaces and the closing bracket, so a label cannot contain ']'.
        /// </summary>
        private static readonly Regex BusyTagRegex = new Regex(@"\[\s*BUSY(?:\s*[- ]?OVERLAY)?(?:\s+(\d+))?(?:\s*:\s*([^\]]+?))?\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AutoOpenTagRegex = new Regex(@"\[\s*AUTO\s*-?\s*OPEN\s*(?::{1,2})?\s*([MI\s]*)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DockTagRegex = new Regex(@"\[\s*DOCK\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FloatTagRegex = new Regex(@"\[\s*FLOAT\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TopTagRegex = new Regex(@"\[\s*TOP\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive, with no IgnoreCase needed. The captured name cannot contain ']' or '|'.
        /// </summary>
        private static readonly Regex VirtualTabRegex = new Regex(@"^\[([^\]|]+)\]",
            RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is a word after one or two colons, and group 2 is digits written directly after
        /// T or TAB. Backtracking lets "[TAB]" and "[TAB2]" match through the TAB alternative.
        /// </summary>
        private static readonly Regex TabGroupTagRegex = new Regex(@"\[\s*(?:T|TAB)(?:\s*:{1,2}\s*(\w+)|(\d+))?\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The digits must be at the very start of the remaining name, and the spaces after them
        /// are consumed with the match.
        /// </summary>
        private static readonly Regex NumberPrefixRegex = new Regex(@"^(\d+)\s*",
            RegexOptions.Compiled);
    }
}
