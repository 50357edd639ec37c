using System.Windows;
using System.Windows.Controls;
using ClipCore.Media;

namespace PhotoCore.Editor;

/// <summary>
/// Offline modely: subory AI modelov PhotoCore a modelu ClipCore (odstranenie pozadia) v spolocnom
/// priecinku so stavom; stiahnutie cez ModelCatalog, import zo suboru, zmazanie.
/// </summary>
public sealed class ModelsWindow : Window
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private bool _busy;

    // (subor, nazov, min. velkost) - AiModels a model ClipCore z katalogu
    private static IEnumerable<(string File, string Name, long MinBytes)> Models() =>
        new[] { AiModels.Segmenter, AiModels.Upscaler, AiModels.Inpainter }.Select(m => (m.File, m.Name + " - " + m.Size, m.MinBytes))
            .Append((BackgroundRemover.ModelFile, "U2-Net (odstranenie pozadia, ClipCore)", ModelCatalog.Find(BackgroundRemover.ModelFile)?.MinBytes ?? 1));

    public ModelsWindow(Window owner)
    {
        Title = "Offline modely";
        Width = 560; SizeToContent = SizeToContent.Height;
        Background = Ui.Brush("Surface");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Dim($"Priecinok: {Captions.ModelsDir}"));
        panel.Children.Add(_list);
        var all = Ui.Btn("Stiahnut vsetky", async () => { foreach (var m in Models().ToList()) await Download(m.File); }, true);
        all.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(all);
        panel.Children.Add(_status);
        Content = panel;
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        foreach (var (file, name, min) in Models())
        {
            bool ready = AiModels.Ready(new AiModels.Model(file, "", min, name, ""));
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            if (!ready) buttons.Children.Add(Ui.Btn("Stiahnut", async () => await Download(file)));
            buttons.Children.Add(Ui.Btn("Zo suboru...", () => Import(file)));
            if (File.Exists(Path.Combine(Captions.ModelsDir, file)))
                buttons.Children.Add(Ui.Btn("Zmazat", () => { File.Delete(Path.Combine(Captions.ModelsDir, file)); Rebuild(); }));
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = name, Foreground = Ui.Brush("Text") });
            text.Children.Add(Ui.Dim(file + ": " + (ready ? "stiahnuty" : "este nie")));
            row.Children.Add(text);
            _list.Children.Add(row);
        }
    }

    private async Task Download(string file)
    {
        if (_busy) return;
        var entry = ModelCatalog.Find(file);
        if (entry is null) { _status.Text = "Model mimo katalogu: " + file; return; }
        _busy = true;
        try
        {
            await ModelCatalog.EnsureAsync(entry, new Progress<(double P, string Detail)>(p => _status.Text = p.Detail), default);
        }
        catch (Exception e) { _status.Text = "Stiahnutie zlyhalo: " + e.Message; }
        finally { _busy = false; Rebuild(); }
    }

    private void Import(string file)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ONNX model|*.onnx", FileName = file };
        if (dlg.ShowDialog(this) != true) return;
        Directory.CreateDirectory(Captions.ModelsDir);
        File.Copy(dlg.FileName, Path.Combine(Captions.ModelsDir, file), true);
        _status.Text = "Model skopirovany: " + file;
        Rebuild();
    }
}
