/*
 * A WPF window that previews parsed G-code one layer at a time, with a header showing layer count,
 * print time, filament mass and estimated cost from Gcode.Stats and Gcode.Price. The slider, mouse
 * wheel, both checkboxes, loading and resizing all lead to Draw. Draw picks the layer index and
 * passes the shared layer list to the nested canvas. The canvas rebuilds its single DrawingVisual
 * from scratch on each call, mapping bed millimetres to pixels and colouring extrusions by tool.
 */
using ThreeDCore.Core;
using static ThreeDCore.Core.Gcode;
using PhotoCore.Editor;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ThreeDCore.App;

/// Prehliadac G-code po vrstvach: jedna vrstva v case, plus
/// odhad casu, filamentu a ceny
public sealed class GcodeWindow : Window
{
    private readonly List<Layer> _layers;
    private readonly Scene _scene;
    private readonly LayerCanvas _canvas;
    private readonly Slider _slider;
    private readonly TextBlock _info;
    private readonly CheckBox _travel;
    private readonly CheckBox _below;

    public GcodeWindow(Window owner, Scene scene, string gcodePath, List<Layer> layers)
    {
        _scene = scene;
        _layers = layers;
        Title = "Nahlad G-code - " + Path.GetFileName(gcodePath);
        Width = 900;
        Height = 820;
        Background = Ui.Brush("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The owner is only assigned when that window is already loaded; otherwise this window
        // opens unowned.
        if (owner.IsLoaded) Owner = owner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        _canvas = new LayerCanvas(scene);
        // The range is 0 to Count-1 and snaps to whole steps, so with an empty list both ends are
        // 0. The slider starts a third of the way up, e.g. 90 layers opens at index 30.
        _slider = new Slider
        {
            Minimum = 0,
            Maximum = Math.Max(0, layers.Count - 1),
            Value = Math.Max(0, layers.Count / 3),
            Orientation = Orientation.Vertical,
            Width = 34,
            Margin = new Thickness(4),
            IsDirectionReversed = false,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
        };
        _slider.ValueChanged += (_, _) => Draw();
        _travel = new CheckBox { Content = "Presuny", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _below = new CheckBox { Content = "Vrstvy pod tym", IsChecked = true, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Both checkboxes redraw on check and on uncheck, because each only changes what Show
        // paints.
        _travel.Checked += (_, _) => Draw();
        _travel.Unchecked += (_, _) => Draw();
        _below.Checked += (_, _) => Draw();
        _below.Unchecked += (_, _) => Draw();
        _info = new TextBlock { Style = Ui.Style("Dim"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        var root = new DockPanel();

        var header = new DockPanel { Height = 40, Background = Ui.Brush("Surface") };
        // The time may be null, and grams is a sequence that the header sums.
        var (time, grams) = Gcode.Stats(gcodePath);
        var (cost, matCost, runCost) = Gcode.Price(scene.Printer, grams, time);
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Over an hour, the time shows whole hours plus the minute component, e.g. 2.5 h gives "2
        // h 30 min". A null time shows "?".
        left.Children.Add(new TextBlock
        {
            Text = $"{layers.Count} vrstiev  |  cas {(time is { } t ? (t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{t.Minutes} min") : "?")}" +
                   $"  |  filament {grams.Sum():0.#} g  |  cena ~ {cost:0.00} EUR (material {matCost:0.00} + prevadzka {runCost:0.00})",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        });
        left.Children.Add(_travel);
        left.Children.Add(_below);
        header.Children.Add(left);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var foot = new DockPanel { Height = 28, Background = Ui.Brush("Surface") };
        foot.Children.Add(_info);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        DockPanel.SetDock(_slider, Dock.Right);
        root.Children.Add(_slider);

        // The canvas is added last, so the DockPanel gives it the space left between header,
        // footer and slider.
        root.Children.Add(_canvas);
        Content = root;

        Loaded += (_, _) => Draw();
        SizeChanged += (_, _) => Draw();
        // Each wheel event moves exactly one layer whatever its delta size, clamped to the slider
        // range. Setting Value fires ValueChanged, which redraws.
        MouseWheel += (_, e) => _slider.Value = Math.Clamp(_slider.Value + (e.Delta > 0 ? 1 : -1), _slider.Minimum, _slider.Maximum);
    }

    private void Draw()
    {
        var i = (int)Math.Round(_slider.Value);
        // Guards the empty list, where the slider still sits at 0.
        if (i < 0 || i >= _layers.Count) return;
        _canvas.Show(_layers, i, _travel.IsChecked == true, _below.IsChecked == true);
        var layer = _layers[i];
        _info.Text = $"Vrstva {i + 1} / {_layers.Count}   Z = {layer.Z:0.##} mm   {layer.Extrusions} tlacenych ciar   (koliesko = dalsia vrstva)";
    }

    /// Platno vrstvy - farby po nastrojoch, predosle vrstvy tlmene
    private sealed class LayerCanvas : FrameworkElement
    {
        private readonly Scene _scene;
        private readonly VisualCollection _children;
        private readonly DrawingVisual _visual = new();

        public LayerCanvas(Scene scene)
        {
            _scene = scene;
            // The one visual lives in a VisualCollection parented to this element. The two
            // overrides below expose it so WPF renders it.
            _children = new VisualCollection(this) { _visual };
        }

        protected override int VisualChildrenCount => _children.Count;
        protected override Visual GetVisualChild(int index) => _children[index];

        public void Show(List<Layer> layers, int index, bool travel, bool below)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Before layout, the size is near zero, so nothing is drawn and the previous picture
            // stays. Loaded and SizeChanged call again later.
            if (w < 10 || h < 10) return;
            var bx = _scene.Printer.BedX;
            var by = _scene.Printer.BedY;
            // Fits the whole bed on both axes with a 6% margin. Example: a 600x500 canvas and a
            // 250x200 bed give min(2.4, 2.5)*0.94 = 2.256, with ox = 18 and oy = 24.4.
            var scale = Math.Min(w / bx, h / by) * 0.94;
            var ox = (w - bx * scale) / 2;
            var oy = (h - by * scale) / 2;
            // Y osi otocene tak aby bed z gcode (0,0 vpredu vlavo) sedel s 3D loznou
            Point P(float x, float y) => new(ox + x * scale, oy + (by - y) * scale);

            var pens = new Dictionary<int, Pen>();
            // cache per filament, aby sa Pen nevytvaral pre kazdu ciaru
            Pen PenFor(int tool)
            {
                if (pens.TryGetValue(tool, out var pen)) return pen;
                // Move tools are zero-based, while FilamentColor is given tool + 1.
                pen = new Pen(new SolidColorBrush(Viewport.ParseColor(Export.FilamentColor(_scene, tool + 1))), 1.6);
                pens[tool] = pen;
                return pen;
            }
            // RenderOpen replaces everything previously drawn into the visual, and disposing the
            // context commits the new content.
            using var dc = _visual.RenderOpen();
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(20, 23, 30)), null, new Rect(0, 0, w, h));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(34, 38, 48)), new Pen(new SolidColorBrush(Color.FromRgb(58, 64, 78)), 1), new Rect(ox, oy, bx * scale, by * scale));
            // miernik mriezky
            var grid = new Pen(new SolidColorBrush(Color.FromArgb(40, 176, 192, 224)), 0.5);
            // Grid lines run every 50 mm from 0. A far bed edge gets a line only when its size is
            // a multiple of 50.
            for (var x = 0.0; x <= bx; x += 50) dc.DrawLine(grid, P((float)x, 0), P((float)x, (float)by));
            for (var y = 0.0; y <= by; y += 50) dc.DrawLine(grid, P(0, (float)y), P((float)bx, (float)y));
            if (below)
            {
                var fade = new Pen(new SolidColorBrush(Color.FromArgb(46, 154, 176, 208)), 1);
                // Up to six preceding layers are drawn dimmed, extrusions only; at index 3, layers
                // 0 to 2 are drawn.
                for (var l = Math.Max(0, index - 6); l < index; l++)
                foreach (var m in layers[l].Moves)
                {
                    if (m.Extruding) dc.DrawLine(fade, P(m.X0, m.Y0), P(m.X1, m.Y1));
                }
            }
            var travelPen = new Pen(new SolidColorBrush(Color.FromArgb(90, 122, 224, 160)), 0.6);
            // The current layer is painted after the dimmed ones so it lies on top. Non-extruding
            // moves appear only when travel is on.
            foreach (var m in layers[index].Moves)
            {
                if (m.Extruding) dc.DrawLine(PenFor(m.Tool), P(m.X0, m.Y0), P(m.X1, m.Y1));
                else if (travel) dc.DrawLine(travelPen, P(m.X0, m.Y0), P(m.X1, m.Y1));
            }
        }
    }
}
