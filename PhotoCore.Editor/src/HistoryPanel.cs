/*
 * Shows a Session's edit history as a collapsible list, and picking an entry calls the session's
 * JumpTo with that entry's index. Whenever the session raises Changed, or the header button
 * toggles collapse, Rebuild reads the step labels and current index, refreshes the counter and
 * recreates the list items. The _building flag keeps Rebuild's own selection changes from being
 * sent back to the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhotoCore.Editor;

/// <summary>
/// Zoznam krokov historie editacie fotky - klik skoci na ten stav (Undo/Redo
/// viacnasobne naraz). Aktualny krok zvyrazneny, steps po nom vybledle.
/// </summary>
public sealed class HistoryPanel : StackPanel
{
    private readonly Session _s;
    private readonly ListBox _list = new()
    {
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        MaxHeight = 220,
    };
    private readonly TextBlock _count = new() { Style = Ui.Style("Dim"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _toggle;
    private bool _collapsed = true;
    private bool _building;

    public HistoryPanel(Session s)
    {
        _s = s;
        Margin = new Thickness(0, 6, 0, 0);

        var head = new DockPanel();
        _toggle = Ui.Btn("Historia", () => { _collapsed = !_collapsed; Rebuild(); }, false,
            "Zoznam krokov - klik na krok skoci na jeho stav");
        _toggle.Margin = new Thickness(0);
        DockPanel.SetDock(_toggle, Dock.Left);
        head.Children.Add(_toggle);
        _count.Margin = new Thickness(8, 0, 0, 0);
        head.Children.Add(_count);
        Children.Add(head);
        Children.Add(_list);

        // Only user selections reach JumpTo, because a SelectedIndex set inside Rebuild happens
        // while _building is true.
        _list.SelectionChanged += (_, _) => { if (!_building && _list.SelectedIndex >= 0) s.JumpTo(_list.SelectedIndex); };
        s.Changed += Rebuild;
        Rebuild();
    }

    private void Rebuild()
    {
        // Clearing items and setting SelectedIndex below both fire SelectionChanged, and this flag
        // stops them from calling JumpTo; the finally block resets it even if a step throws.
        _building = true;
        try
        {
            var labels = _s.History.StepLabels();
            int cur = _s.History.CurrentIndex;
            // The denominator is the label count minus one, so three labels with current index 1
            // show "1 / 2".
            _count.Text = $"{cur} / {labels.Count - 1}";
            _list.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
            _toggle.Content = (_collapsed ? "▸ " : "▾ ") + "Historia";
            // While collapsed, the items are dropped so the hidden list holds nothing stale, but
            // the counter and button arrow are still updated.
            if (_collapsed)
            {
                _list.Items.Clear();
                return;
            }
            _list.Items.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                // Steps after the current index get the dim brush, which sets them apart from the
                // current state and the steps before it.
                var tb = new TextBlock
                {
                    Text = labels[i],
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12,
                    Foreground = i > cur ? Ui.Brush("TextDim") : Ui.Brush("Text"),
                };
                var li = new ListBoxItem { Content = tb, Padding = new Thickness(8, 3, 8, 3) };
                _list.Items.Add(li);
            }
            _list.SelectedIndex = cur;
            // The current index can fall outside the items, for example -1, so scrolling happens
            // only for a valid index.
            if (cur >= 0 && cur < _list.Items.Count)
                _list.ScrollIntoView(_list.Items[cur]);
        }
        finally { _building = false; }
    }
}
