/*
 * Lists the offline model files with their state and lets the user download, import or delete each
 * one, or download them all in turn. After each action, Rebuild recreates every row from Models()
 * and the files on disk. _busy lets only one download run at a time, and progress and error text
 * go to _status.
 */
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
    /// <summary>
    /// Set while a download runs. Download returns at once while it is set.
    /// </summary>
    private bool _busy;

    // (model, nazov v zozname) - AiModels a model ClipCore z katalogu
    private static IEnumerable<(AiModels.Model Model, string Name)> Models() =>
        new[] { AiModels.Segmenter, AiModels.Upscaler, AiModels.Inpainter }.Select(m => (m, m.Name + " - " + m.Size))
            .Append((new AiModels.Model(BackgroundRemover.ModelFile, "", ModelCatalog.Find(BackgroundRemover.ModelFile)?.MinBytes ?? 1, "", ""),
                "U2-Net (odstranenie pozadia, ClipCore)"));

    public ModelsWindow(Window owner)
    {
        Title = "Offline modely";
        Width = 560; SizeToContent = SizeToContent.Height;
        Background = Ui.Brush("Surface");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The owner is set only when the given window is loaded.
        if (owner.IsLoaded) Owner = owner;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Ui.Dim($"Priecinok: {Captions.ModelsDir}"));
        panel.Children.Add(_list);
        // Downloads run one after another. If a row download is already running, the _busy guard
        // makes this loop skip every model.
        var all = Ui.Btn("Stiahnut vsetky", async () => { foreach (var m in Models().ToList()) await Download(m.Model); }, true);
        all.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(all);
        panel.Children.Add(_status);
        Content = panel;
        Rebuild();
    }

    private void Rebuild()
    {
        _list.Children.Clear();
        foreach (var (m, name) in Models())
        {
            // Ready decides whether the download button shows, while the delete button depends
            // only on the file existing. A file that is present but not ready shows both buttons.
            bool ready = AiModels.Ready(m);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            if (!ready) buttons.Children.Add(Ui.Btn("Stiahnut", async () => await Download(m)));
            buttons.Children.Add(Ui.Btn("Zo suboru...", () => Import(m.File)));
            if (File.Exists(AiModels.PathOf(m)))
                buttons.Children.Add(Ui.Btn("Zmazat", () => { File.Delete(AiModels.PathOf(m)); Rebuild(); }));
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = name, Foreground = Ui.Brush("Text") });
            text.Children.Add(Ui.Dim(m.File + ": " + (ready ? "stiahnuty" : "este nie")));
            row.Children.Add(text);
            _list.Children.Add(row);
        }
    }

    private async Task Download(AiModels.Model m)
    {
        if (_busy) return;
        _busy = true;
        // A Progress created here posts its reports to the UI thread's context, so the handler can
        // set _status.Text directly. Failures appear in _status, and finally clears _busy and
        // rebuilds so the buttons match the disk.
        try
        {
            await AiModels.EnsureAsync(m, new Progress<string>(d => _status.Text = d));
        }
        catch (Exception e) { _status.Text = "Stiahnutie zlyhalo: " + e.Message; }
        finally { _busy = false; Rebuild(); }
    }

    private void Import(string file)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ONNX model|*.onnx", FileName = file };
        if (dlg.ShowDialog(this) != true) return;
        // Creates the models folder if it is missing, then copies the chosen file under the
        // model's own file name, overwriting any existing file.
        Directory.CreateDirectory(Captions.ModelsDir);
        File.Copy(dlg.FileName, Path.Combine(Captions.ModelsDir, file), true);
        _status.Text = "Model skopirovany: " + file;
        Rebuild();
    }
}
