/*
 * Two modal dialogs that edit the session's selection live and put it back if the user cancels.
 * Each one copies the current selection mask and path when it opens. Every control change builds a
 * new mask and passes it to the session with SetSelection. Enter or the confirm button sets the
 * applied flag, which keeps the result; any other close writes back a copy of the saved snapshot.
 * The snapshots are disposed when the dialog closes.
 */
using System.ComponentModel;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using SkiaSharp;

namespace PhotoCore.Editor;

/// <summary>Color range selection dialog.</summary>
public sealed class ColorRangeDialog : Window
{
    private readonly Session _s;
    /// <summary>
    /// Rendered once in the constructor, so edits made to the document while the dialog is open are
    /// not sampled.
    /// </summary>
    private readonly SKBitmap _source;      // composite snapshot, for sampling
    private readonly SKBitmap? _origSelection;
    private readonly SKPath? _origPath;
    private string _color;
    /// <summary>
    /// Starting value of the tolerance slider, which runs from 0.01 to 0.8.
    /// </summary>
    private double _tolerance = 0.18;
    /// <summary>
    /// Stays false unless the user confirms, so Escape, the window close box or any other close
    /// restores the snapshot.
    /// </summary>
    private bool _applied;
    private readonly TextBlock _info;

    public ColorRangeDialog(Window owner, Session s, string startColor)
    {
        _s = s;
        _color = startColor;
        // These copies are needed because Apply replaces the session's selection, and Restore must
        // still have the originals afterwards.
        _origSelection = s.Selection?.Copy();
        _origPath = s.SelectionPath != null ? new SKPath(s.SelectionPath) : null;
        _source = s.Renderer.RenderBitmap(s.Doc);
        Title = "Vybrat podla farby";
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        Background = Ui.Brush("Surface");
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); if (e.Key == System.Windows.Input.Key.Enter) { _applied = true; Close(); } };
        // Restore runs before the disposals because it copies _origSelection and _origPath.
        Closing += (_, _) => { if (!_applied) Restore(); _source.Dispose(); _origSelection?.Dispose(); _origPath?.Dispose(); };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Dim("Farbu naberies pipetou (I) na platne este pred otvorenim, alebo ju vyberies tu."));
        // A null color from the picker falls back to white.
        panel.Children.Add(Ui.ColorRow("Farba", _color, c => { _color = c ?? "#FFFFFF"; Apply(); }));
        panel.Children.Add(Ui.SliderRow("Tolerancia", 0.01, 0.8, _tolerance, (v, _) => { _tolerance = v; Apply(); }, Ui.Pct, 0.01));
        _info = new TextBlock { Style = Ui.Style("Dim"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_info);
        panel.Children.Add(DialogUi.Buttons(this, "Hotovo", () => { _applied = true; Close(); }));
        Content = panel;
        // Runs at once, so the start color replaces the selection as soon as the dialog opens.
        Apply();
    }

    private void Apply()
    {
        var mask = Raster.ColorRange(_source, Renderer.Color(_color, SKColors.White), _tolerance);
        var b = Raster.Bounds(mask);
        // Bounds has no value when the mask selects nothing, so the hint suggests a larger
        // tolerance.
        _info.Text = b.HasValue ? "Vybrata oblast " + b.Value.Width + " x " + b.Value.Height + " px." : "Nic nevybrate - skus vacsiu toleranciu.";
        // The path is cleared because the new selection is only a pixel mask.
        _s.SetSelection(mask, null);
    }
    /// <summary>
    /// Hands over fresh copies, so the snapshot stays owned by this dialog until Closing disposes
    /// it.
    /// </summary>
    private void Restore() => _s.SetSelection(_origSelection?.Copy(), _origPath != null ? new SKPath(_origPath) : null);
}

/// <summary>Refine selection edges dialog (grow/shrink, feather, contrast) with live updating.</summary>
public sealed class RefineSelectionDialog : Window
{
    private readonly Session _s;
    private readonly SKBitmap _orig;
    private readonly SKPath? _origPath;
    /// <summary>
    /// All three start at 0, matching the sliders, and Apply is not called on open, so the
    /// selection stays as it is until a slider moves.
    /// </summary>
    private double _grow, _feather, _contrast;
    private bool _applied;

    public RefineSelectionDialog(Window owner, Session s)
    {
        // Requires an existing selection, because the null-forgiving Copy call fails if none is
        // set.
        _s = s; _orig = s.Selection!.Copy();
        _origPath = s.SelectionPath != null ? new SKPath(s.SelectionPath) : null;
        Title = "Vylepsit okraj vyberu";
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        Background = Ui.Brush("Surface");
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); if (e.Key == System.Windows.Input.Key.Enter) { _applied = true; Close(); } };
        Closing += (_, _) => { if (!_applied) _s.SetSelection(_orig.Copy(), _origPath != null ? new SKPath(_origPath) : null); _orig.Dispose(); _origPath?.Dispose(); };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.SliderRow("Rozsirit / zuzit", -40, 40, 0, (v, _) => { _grow = v; Apply(); }, v => Ui.Num(v) + " px", 1));
        panel.Children.Add(Ui.SliderRow("Zjemnit okraj", 0, 60, 0, (v, _) => { _feather = v; Apply(); }, v => Ui.Num(v) + " px", 1));
        // Runs from -0.9 to 4 in steps of 0.1, while the two sliders above use whole-pixel steps.
        panel.Children.Add(Ui.SliderRow("Kontrast okraja", -0.9, 4, 0, (v, _) => { _contrast = v; Apply(); }, v => Ui.Num(v), 0.1));
        panel.Children.Add(Ui.Dim("Rozsirit = vyber sa nafukne (zaporne = zuzi), Zjemnit = makky prechod, Kontrast = ostrejsi okraj."));
        panel.Children.Add(DialogUi.Buttons(this, "Hotovo", () => { _applied = true; Close(); }));
        Content = panel;
    }

    private void Apply()
    {
        // Always starts from the saved original, so changes do not add up. Setting grow to 10 and
        // then to 5 gives 5 px of growth, not 15.
        var mask = Raster.RefineMask(_orig, _grow, _feather, _contrast);
        _s.SetSelection(mask, null);
    }
}
