/*
 * Builds a modal settings window in code, loads the stored AI settings once into st, and shows
 * their values in controls. Values are written back to st and saved only when the save button is
 * pressed, so cancelling or closing the window leaves the stored settings unchanged. Two radio
 * buttons in the same parent form one group. A local Toggle function shows the own-key panel or
 * the license panel to match the selected button. The license check and the offline models button
 * act at once, without saving.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace PhotoCore.Editor
{
    /// <summary>Nastavenia AI sluzieb. Kluce sa ukladaju sifrovane pre pouzivatela (DPAPI).</summary>
    public static class AiSettingsDialog
    {
        /// <summary>
        /// Show blocks until the dialog closes, because it ends with ShowDialog.
        /// </summary>
        public static void Show(Window owner)
        {
            var st = AiSettings.Load();

            var w = new Window
            {
                Title = "Nastavenia - AI sluzby",
                Width = 600,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Ui.Brush("Surface"),
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            // WPF throws if a window that has not been shown is assigned as Owner, so an unloaded
            // owner leaves the dialog unowned, and CenterOwner then has no owner to center on.
            if (owner.IsLoaded) w.Owner = owner;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(Ui.Header("AI sluzby (generativne doplnenie, rozsirenie platna, popisy)"));

            // Any provider value other than "solvedor", including an empty or unknown one, selects
            // the own-key option, so exactly one radio button starts checked.
            var own = new RadioButton { Content = "Vlastny OpenAI kluc", IsChecked = st.Provider != "solvedor", Margin = new Thickness(0, 2, 0, 2) };
            var lic = new RadioButton { Content = "SolveDor - licencny kluc s mesacnym balikom", IsChecked = st.Provider == "solvedor", Margin = new Thickness(0, 2, 0, 6) };
            panel.Children.Add(own);
            panel.Children.Add(lic);

            var ownBox = new StackPanel();
            // A missing stored key appears as an empty box.
            var key = new PasswordBox { Password = st.ApiKey ?? "" };
            ownBox.Children.Add(Row("OpenAI API kluc", key));
            var img = new TextBox { Text = st.ImageModel };
            ownBox.Children.Add(Row("Model obrazkov", img));
            var vis = new TextBox { Text = st.VisionModel };
            ownBox.Children.Add(Row("Model popisov", vis));
            ownBox.Children.Add(Ui.Dim("Kluc ziskas na platform.openai.com -> API keys. Plati sa na tvojom ucte OpenAI podla spotreby."));
            panel.Children.Add(ownBox);

            var licBox = new StackPanel();
            // Upper casing applies to typed characters, so newly entered keys are saved
            // uppercased, while a key loaded from st is displayed as stored.
            var licKey = new TextBox { Text = st.LicenseKey ?? "", FontFamily = new System.Windows.Media.FontFamily("Consolas"), CharacterCasing = CharacterCasing.Upper };
            licBox.Children.Add(Row("Licencny kluc", licKey));
            var status = new TextBlock { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            var check = new Button { Content = "Overit balik", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            // The check builds a throwaway settings object from the current box text instead of
            // st, so an unsaved key can be tested without changing st; the status line shows
            // either the returned text or the exception message.
            check.Click += async (_, _) =>
            {
                var probe = new AiSettings { Provider = "solvedor", LicenseKey = licKey.Text };
                status.Text = "Overujem...";
                try { status.Text = await AiCloud.SolvedorStatusAsync(probe); }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            licBox.Children.Add(check);
            licBox.Children.Add(status);
            licBox.Children.Add(Ui.Dim("Bez vlastneho uctu OpenAI: licencny kluc AIPH-... s mesacnym balikom kreditov (Basic 100 / Pro 500; doplnenie obrazka 5, popis 1) dostanes od SolveDor, poziadavky idu cez nas server."));
            panel.Children.Add(licBox);

            // Only Checked is handled, because selecting one button of the group unchecks the
            // other and always raises Checked on the new one; the call below makes the first
            // layout match the loaded provider. The ! operators have no runtime effect.
            void Toggle()
            {
                ownBox!.Visibility = own!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                licBox!.Visibility = lic!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            own.Checked += (_, _) => Toggle();
            lic.Checked += (_, _) => Toggle();
            Toggle();
            panel.Children.Add(Ui.Dim("Kluce sa ukladaju len v tomto PC (%APPDATA%\\PhotoCore\\ai.json), sifrovane pre tohto pouzivatela Windows."));

            panel.Children.Add(Ui.Header("Lokalne modely (bez kluca, stiahnu sa pri prvom pouziti)"));
            // Each line reports whether AiModels.Ready finds the model; the text is built once, so
            // downloads made through the offline models window show up only after the dialog is
            // reopened.
            foreach (var m in new[] { AiModels.Segmenter, AiModels.Upscaler, AiModels.Inpainter })
                panel.Children.Add(Ui.Dim($"{m.Name} - {m.Size}: {(AiModels.Ready(m) ? "stiahnuty" : "este nie")}"));
            panel.Children.Add(Ui.Dim($"Priecinok: {AiModels.Dir} (spolocny s ClipCore)"));
            var offline = Ui.Btn("Offline modely...", () => new ModelsWindow(w).ShowDialog(), false, "Stiahnut vsetky vopred, import zo suboru, zmazat");
            offline.HorizontalAlignment = HorizontalAlignment.Left;
            offline.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(offline);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var cancel = new Button { Content = "Zrusit", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += (_, _) => w.Close();
            var save = new Button { Content = "Ulozit", Style = Ui.Style("Primary"), Padding = new Thickness(14, 5, 14, 5) };
            save.Click += (_, _) =>
            {
                // Only two provider values are ever written, so an unknown stored provider is
                // replaced on save; both keys are saved whichever option is selected, so switching
                // options does not lose the other key.
                st.Provider = lic!.IsChecked == true ? "solvedor" : "openai";
                st.ApiKey = key!.Password;
                st.LicenseKey = licKey!.Text;
                // Blank model names fall back to fixed defaults, and other names are trimmed, so "
                // x " is stored as "x".
                st.ImageModel = string.IsNullOrWhiteSpace(img!.Text) ? "gpt-image-1" : img.Text.Trim();
                st.VisionModel = string.IsNullOrWhiteSpace(vis!.Text) ? "gpt-4.1-mini" : vis.Text.Trim();
                st.Save();
                // Setting DialogResult closes the window that ShowDialog opened.
                w.DialogResult = true;
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);

            w.Content = panel;
            w.ShowDialog();
        }

        /// <summary>
        /// The label is docked to the left at a fixed width of 130, and the input, as the last
        /// child, fills the remaining width because DockPanel fills with its last child by default.
        /// </summary>
        private static DockPanel Row(string label, UIElement input)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = label, Style = Ui.Style("Dim"), Width = 130, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(input);
            return row;
        }
    }
}
