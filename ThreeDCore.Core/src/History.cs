namespace ThreeDCore.Core;

/// <summary>
/// Undo/redo nad Scene. Každý záznam si uloží celý JSON snapshot scény;
/// počet krokov obmedzuje Limit (predvolene 60).
/// </summary>
public sealed class History
{
    private readonly List<(string json, string label)> _undo = new();
    private readonly List<(string json, string label)> _redo = new();
    private string? _lastKey;
    private DateTime _lastAt;
    public int Limit { get; set; } = 60;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].label : null;

    /// <summary>Uloží stav scény pred zmenou. Zmeny s rovnakým mergeKey do 800 ms sa zlúčia do jedného kroku; redo sa vymaže.</summary>
    public void Push(Scene current, string label, string? mergeKey = null)
    {
        var now = DateTime.UtcNow;
        // A merged change pushes no new snapshot, so undo returns to the state before the first
        // change in the run; each merge restarts the 800 ms window.
        if (mergeKey != null && mergeKey == _lastKey && (now - _lastAt).TotalMilliseconds < 800 && _undo.Count > 0)
        {
            _lastAt = now;
            return;
        }
        _undo.Add((SceneStore.ToJson(current), label));
        // The oldest step is dropped once Limit is passed, e.g. the 61st push removes the first.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        // Any new change invalidates redo, as the branch it came from no longer exists.
        _redo.Clear();
        _lastKey = mergeKey;
        _lastAt = now;
    }

    /// <summary>Ukončí zlučovanie podľa mergeKey; ďalšia zmena vytvorí nový krok.</summary>
    public void Break() => _lastKey = null;

    public Scene? Undo(Scene current)
    {
        if (_undo.Count == 0) return null;
        var (json, label) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The current scene is saved under the same label so redo can return to it.
        _redo.Add((SceneStore.ToJson(current), label));
        // After undo or redo the next change never merges into an earlier step.
        _lastKey = null;
        return SceneStore.FromJson(json);
    }

    public Scene? Redo(Scene current)
    {
        if (_redo.Count == 0) return null;
        var (json, label) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add((SceneStore.ToJson(current), label));
        _lastKey = null;
        return SceneStore.FromJson(json);
    }

    public void Clear()
    {
        _undo.Clear(); _redo.Clear(); _lastKey = null;
    }
}
