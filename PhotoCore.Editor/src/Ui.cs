/*
 * Builds the dark-themed WPF controls used by the editor panels and converts Skia colors and
 * bitmaps into WPF types. All row builders except CheckRow put an 88-pixel label before the
 * editor, and every builder reports each user change through a caller-supplied callback. State
 * lives only in the closures of each built control, never in shared fields. Brushes, styles and
 * the icon font are looked up in application resources by key, so those keys must exist before any
 * builder runs. Colors move around as hex strings, and typed hex goes through Normalize before it
 * reaches a callback.
 */
using PhotoCore.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoCore.Editor;

/// <summary>
/// Postavicky tmavého vzhľadu a prevody skia ↔ WPF.
/// </summary>
public static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>
    /// The char cast keeps only the low 16 bits, so only code points up to 0xFFFF come out as the
    /// intended glyph.
    /// </summary>
    public static string Glyph(int cp) => ((char)cp).ToString();

    /// <summary>
    /// Both color types use 8 bits per channel, so the channels are only reordered and not scaled.
    /// </summary>
    public static Color ToWpf(SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);

    public static BitmapSource? ToBitmapSource(SKBitmap bmp)
    {
        if (bmp is null) return null;
        using var img = SKImage.FromBitmap(bmp);
        // The bitmap is round-tripped through an in-memory PNG, which BitmapImage then decodes.
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        var b = new BitmapImage();
        b.BeginInit();
        b.StreamSource = new MemoryStream(data.ToArray());
        // OnLoad decodes the whole stream inside EndInit, so the image no longer depends on the
        // MemoryStream afterwards.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.EndInit();
        // Freezing makes the result immutable and usable from threads other than the one that
        // created it.
        b.Freeze();
        return b;
    }

    public static TextBlock Icon(int cp, double size = 15) => new()
    {
        Text = Glyph(cp), FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
        FontSize = size, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The style is picked once from the on flag, so changing the on-state later means building a
    /// new button.
    /// </summary>
    public static Button IconButton(int cp, string tooltip, Action click, bool on = false)
    {
        var b = new Button { Content = Glyph(cp), ToolTip = tooltip, Style = Style(on ? "IconOn" : "Icon") };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Btn(string label, Action click, bool primary = false, string? tip = null,
        string? text = null, string? hint = null, string? tooltip = null, bool action = false, bool accent = false)
    {
        // The tooltip is the first non-null of tip, text, hint and tooltip; for example, hint "h"
        // plus tooltip "t" gives "h".
        var b = new Button { Content = label, ToolTip = tip ?? text ?? hint ?? tooltip, Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 6) };
        // Any one of the three flags selects the Primary style; otherwise the button keeps the
        // default style.
        if (primary || action || accent) b.Style = Style("Primary");
        b.Click += (_, _) => click();
        return b;
    }

    public static TextBlock Header(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, FontSize = 13,
        Margin = new Thickness(0, 12, 0, 6),
    };

    public static TextBlock Dim(string text) => new()
    {
        Text = text, Style = Style("Dim"), FontSize = 11, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 4),
    };

    /// <summary>
    /// Uses Math.Round's default rounding of halves to even, so 0.456 gives "46 %" and 0.125 (12.5)
    /// gives "12 %".
    /// </summary>
    public static string Pct(double v) => Math.Round(v * 100).ToString(CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// Shows at most one decimal: 2.46 gives "2.5" and 3.0 gives "3".
    /// </summary>
    public static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    public static string Deg(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// Riadok „popis + slider“. <paramref name="set"/> prijíma (hodnota, prebieha ťahanie?) —
    /// počas ťahania sa volá živo s true, po pustení s false. Dvojklik na popis volá reset.
    /// </summary>
    public static Grid SliderRow(string label, double min, double max, double value,
        Action<double, bool> set, Func<double, string>? fmt = null, double step = 0.01,
        Action? reset = null)
    {
        fmt ??= v => v.ToString("0.##", CultureInfo.InvariantCulture);
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        // Three columns: an 88-pixel label, the slider filling the rest, and a 52-pixel readout.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        var l = new TextBlock
        {
            Text = label, Style = Style("Dim"), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = reset is null ? null : "Dvojklik = predvolena hodnota",
        };
        var sl = new Slider
        {
            Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max),
            SmallChange = step, LargeChange = step * 10, Margin = new Thickness(4, 0, 6, 0),
        };
        var val = new TextBlock
        {
            Text = fmt(value), FontSize = 11, FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
        };
        var drag = false;
        // Stays true until the row is assembled, so a ValueChanged raised during construction
        // never reaches set.
        bool building = true;
        // Slider has no CLR events for thumb dragging, so the Thumb's routed drag events are
        // caught on the slider to track whether a drag is in progress.
        sl.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => drag = true));
        sl.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            // When the drag ends, set runs once more with false and the snapped value, even if the
            // last mouse move produced no ValueChanged, so the caller always gets a final commit.
            drag = false;
            set(Math.Round(sl.Value / step) * step, false);
        }));
        sl.ValueChanged += (_, e) =>
        {
            if (building) return;
            // Only the reported value is snapped and the slider keeps its raw position: with step
            // 0.01, 0.4567 becomes Round(45.67) × 0.01 = 0.46. Track clicks and key presses arrive
            // here with drag still false.
            var v = Math.Round(e.NewValue / step) * step;
            val.Text = fmt(v);
            set(v, drag);
        };
        // Double-click calls reset only; this handler changes neither the slider nor the readout.
        if (reset is not null) l.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) reset(); };
        Grid.SetColumn(sl, 1);
        Grid.SetColumn(val, 2);
        row.Children.Add(l);
        row.Children.Add(sl);
        row.Children.Add(val);
        building = false;
        return row;
    }

    public static DockPanel ComboRow(string label,
        IEnumerable<(string Value, string Display)> items, string current, Action<string> set)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock
        {
            Text = label, Style = Style("Dim"), FontSize = 12, Width = 88,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The items are materialized once so that ComboBox indices map straight back to list
        // entries.
        var list = items.ToList();
        var cb = new ComboBox();
        foreach (var it in list) cb.Items.Add(it.Display);
        // If current matches no Value, FindIndex returns −1 and the first item is shown instead.
        cb.SelectedIndex = Math.Max(0, list.FindIndex(i => i.Value == current));
        bool building = true;
        cb.SelectionChanged += (_, _) =>
        {
            // An index of −1 means the selection was cleared, so there is no entry to read.
            if (building || cb.SelectedIndex < 0) return;
            var v = list[cb.SelectedIndex].Value;
            // current is updated in the closure, so choosing a different item that has the same
            // Value as the current one does not call set again.
            if (v != current)
            {
                current = v;
                set(v);
            }
        };
        row.Children.Add(cb);
        building = false;
        return row;
    }

    public static DockPanel TextRow(string label, string value, Action<string> set,
        bool multiline = false)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock
        {
            Text = label, Style = Style("Dim"), FontSize = 12, Width = 88,
            VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
        });
        var tb = new TextBox
        {
            Text = value, AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 64 : 0,
            VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        };
        // set runs on every keystroke, with no separate commit step.
        tb.TextChanged += (_, _) => set(tb.Text);
        row.Children.Add(tb);
        return row;
    }

    public static DockPanel CheckRow(string label, bool value, Action<bool> set)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var cb = new CheckBox { Content = label, IsChecked = value };
        // IsChecked is assigned before these handlers are attached, so building the row does not
        // call set.
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        row.Children.Add(cb);
        return row;
    }

    public static DockPanel ColorRow(string label, string? value, Action<string?> set,
        bool allowNone = false)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock
        {
            Text = label, Style = Style("Dim"), FontSize = 12, Width = 88,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(ColorButton(value, set, allowNone));
        return row;
    }

    /// <summary>
    /// Tlačidlo-vzorka farby — otvorí kontextový panel s paletou, hex vstupom a posuvníkmi
    /// R/G/B/A. Posuvníky menia len hex vstup; do <paramref name="set"/> ide farba z palety,
    /// potvrdený hex vstup (OK / Enter) alebo „Bez farby“.
    /// </summary>
    public static Button ColorButton(string? value, Action<string?> set, bool allowNone = false)
    {
        // Apply is declared before these controls exist, so they start as null! and are assigned
        // below.
        Border swatch = null!;
        TextBlock text = null!;
        // Writes the chosen color back into the captured value, so the next popup opens with it,
        // then repaints the swatch and label and calls set.
        void Apply(string? c)
        {
            value = c;
            swatch.Background = c is null
                ? Brushes.Transparent
                : new SolidColorBrush(ToWpf(Renderer.Color(c, SKColors.White)));
            text.Text = c ?? "ziadna";
            set(c);
        }
        swatch = new Border
        {
            Width = 22, Height = 16, CornerRadius = new CornerRadius(3),
            BorderBrush = Brush("Border"), BorderThickness = new Thickness(1),
            Background = value is null ? Brushes.Transparent
                : new SolidColorBrush(ToWpf(Renderer.Color(value, SKColors.White))),
        };
        text = new TextBlock
        {
            Text = value ?? "ziadna", FontFamily = new FontFamily("Consolas"), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
        };
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(swatch);
        face.Children.Add(text);
        var b = new Button { Content = face, Padding = new Thickness(6, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left };
        // The popup is rebuilt on every click from the current value; StaysOpen = false closes it
        // on an outside click without calling set.
        b.Click += (_, _) =>
        {
            var pop = new Popup
            {
                PlacementTarget = b, Placement = PlacementMode.Bottom, StaysOpen = false,
                AllowsTransparency = true,
            };
            var panel = new StackPanel { Margin = new Thickness(8) };
            // Each swatch is 22 pixels plus 2 + 2 margin, so 26 pixels; the 208-pixel width fits
            // eight swatches per line.
            var grid = new WrapPanel { Width = 8 * 26 };
            foreach (var c in Catalog.Palette)
            {
                var sw = new Border
                {
                    Width = 22, Height = 22, Margin = new Thickness(2), CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(ToWpf(Renderer.Color(c, SKColors.White))),
                    Cursor = Cursors.Hand, BorderBrush = Brush("Border"), BorderThickness = new Thickness(1),
                };
                // Palette strings are applied as they are, without going through Normalize.
                sw.MouseLeftButtonUp += (_, _) => { pop.IsOpen = false; Apply(c); };
                grid.Children.Add(sw);
            }
            panel.Children.Add(grid);
            var hexRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var hex = new TextBox { Text = value ?? "#FFFFFF", Width = 110,
                FontFamily = new FontFamily("Consolas") };
            var ok = new Button { Content = "OK", Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(8, 2, 8, 2) };
            // OK and Enter both pass the typed text through Normalize, so invalid input is applied
            // as "#FFFFFF".
            ok.Click += (_, _) => { pop.IsOpen = false; Apply(Normalize(hex.Text)); };
            hex.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { pop.IsOpen = false; Apply(Normalize(hex.Text)); }
            };
            DockPanel.SetDock(ok, Dock.Right);
            hexRow.Children.Add(ok);
            hexRow.Children.Add(hex);
            panel.Children.Add(hexRow);
            // The sliders take their initial values from the current color before their
            // ValueChanged handlers are attached, so opening the popup does not rewrite the hex
            // box.
            var c0 = Renderer.Color(value ?? "#FFFFFF", SKColors.White);
            var sr = new Slider { Minimum = 0, Maximum = 255, Value = c0.Red, Margin = new Thickness(0, 4, 0, 0) };
            var sg = new Slider { Minimum = 0, Maximum = 255, Value = c0.Green, Margin = new Thickness(0, 4, 0, 0) };
            var sb = new Slider { Minimum = 0, Maximum = 255, Value = c0.Blue, Margin = new Thickness(0, 4, 0, 0) };
            var sa = new Slider { Minimum = 0, Maximum = 255, Value = c0.Alpha, Margin = new Thickness(0, 4, 0, 0) };
            // Only updates the hex box; nothing is applied until OK or Enter. Opaque colors give
            // six digits, and others append alpha last, e.g. R255 G128 B0 A128 gives "#FF800080".
            void OnRgb()
            {
                var c = new SKColor((byte)sr.Value, (byte)sg.Value, (byte)sb.Value, (byte)sa.Value);
                hex.Text = c.Alpha == 255
                    ? $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}"
                    : $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}{c.Alpha:X2}";
            }
            foreach (var (s, lab) in new[] { (sr, "R"), (sg, "G"), (sb, "B"), (sa, "A") })
            {
                var r = new DockPanel();
                r.Children.Add(new TextBlock { Text = lab, Width = 16, VerticalAlignment = VerticalAlignment.Center,
                    Style = Style("Dim") });
                r.Children.Add(s);
                panel.Children.Add(r);
                s.ValueChanged += (_, _) => OnRgb();
            }
            if (allowNone)
            {
                var clear = new Button { Content = "Bez farby", Margin = new Thickness(0, 6, 0, 0),
                    Padding = new Thickness(8, 2, 8, 2) };
                clear.Click += (_, _) => { pop.IsOpen = false; Apply(null); };
                panel.Children.Add(clear);
            }
            // AllowsTransparency lets the area outside the rounded border corners show through
            // instead of being painted.
            pop.Child = new Border
            {
                Background = Brush("SurfaceHigh"), BorderBrush = Brush("Border"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Child = panel,
            };
            pop.IsOpen = true;
        };
        return b;
    }

    /// <summary>Hex farba z TextBoxu: doplní „#“, rozvinie skratku #RGB; zlé vstupy → biela.</summary>
    public static string Normalize(string s)
    {
        // For example, "abc" becomes "#abc" and then "#aabbcc", which is returned as "#AABBCC".
        // "#RGBA" (5 characters) and any other length except 7 or 9 give "#FFFFFF".
        s = s.Trim();
        if (!s.StartsWith('#')) s = "#" + s;
        if (s.Length == 4) s = $"#{s[1]}{s[1]}{s[2]}{s[2]}{s[3]}{s[3]}";
        // A 9-character input is read as #RRGGBBAA and reordered to #AARRGGBB only for the parse
        // check, so "#11223344" is checked as "#44112233". The string returned keeps the typed
        // order, uppercased.
        return s.Length is 7 or 9 && SKColor.TryParse(s.Length == 9
            ? "#" + s.Substring(7, 2) + s.Substring(1, 6) : s, out _)
            ? s.ToUpperInvariant() : "#FFFFFF";
    }
}
