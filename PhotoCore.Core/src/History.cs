/*
 * Snapshot undo/redo: Push stores the whole document as JSON with a label and clears redo, while
 * Undo and Redo move the current document's JSON to the opposite list and deserialize the other
 * entry. Because Undo returns the pushed snapshot, Push has to capture the state before an edit.
 * Once Limit is passed, the oldest snapshot is dropped.
 */
namespace PhotoCore.Core;

/// <summary>
/// Undo/Redo: 60-krokový zásobník.
/// 'mergeKey' spája sled zmien rovnakého druhu (posuvník) do jedného kroku.
/// </summary>
public sealed class History
{
    public int Limit { get; set; } = 60;
    private readonly List<(string json, string label)> _undo = [];
    private readonly List<(string json, string label)> _redo = [];
    private string? _lastKey;
    private DateTime _lastAt;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].label : null;

    public void Push(Document d, string label, string? mergeKey = null)
    {
        var now = DateTime.UtcNow;
        // A repeat with the same mergeKey within 800 ms of the previous call is skipped but renews
        // the timer, so a long slider drag stays one step holding the state from before it.
        if (mergeKey != null && mergeKey == _lastKey && (now - _lastAt).TotalMilliseconds < 800
            && _undo.Count > 0)
        {
            _lastAt = now;
            return;
        }

        _undo.Add((DocStore.ToJson(d), label));
        // Trimming removes from the front, so the oldest steps go first once Limit is exceeded.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        _redo.Clear();
        _lastKey = mergeKey;
        _lastAt = now;
    }

    /// <summary>Preruší slučovanie (koniec gesta).</summary>
    public void Break() => _lastKey = null;

    /// <summary>Zoznam krokov pre panel histórie: [0]=začiatok, potom prejdené, potom vrátené.</summary>
    public int CurrentIndex => _undo.Count;

    public List<string> StepLabels()
    {
        var list = new List<string> { "Otvorenie" };
        foreach (var s in _undo) list.Add(s.label);
        // Redo is read backwards because its end holds the next step; list positions match
        // CurrentIndex and the index JumpTo takes.
        for (int i = _redo.Count - 1; i >= 0; i--) list.Add(_redo[i].label);
        return list;
    }

    /// <summary>Naraz sa posunie o viac krokov cez Undo/Redo;
    /// null = nič sa nezmenilo.</summary>
    public Document? JumpTo(int index, Document current)
    {
        // index is how many undo entries remain; each single step receives the document produced
        // by the previous one, so every saved entry holds the right state, and null means no step
        // ran.
        index = Math.Clamp(index, 0, _undo.Count + _redo.Count);
        Document? d = null;
        while (_undo.Count > index)
        {
            var r = Undo(d ?? current);
            if (r == null) break;
            d = r;
        }
        while (_undo.Count < index)
        {
            var r = Redo(d ?? current);
            if (r == null) break;
            d = r;
        }
        return d;
    }

    /// <summary>Vráti predchádzajúci stav; current sa uloží do Redo.</summary>
    public Document? Undo(Document current)
    {
        if (_undo.Count == 0) return null;
        string prev, label;
        (prev, label) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add((DocStore.ToJson(current), label));
        // Clearing the key makes the next Push a new step, even with a merge key.
        _lastKey = null;
        return DocStore.FromJson(prev);
    }

    public Document? Redo(Document current)
    {
        if (_redo.Count == 0) return null;
        string next, label;
        (next, label) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add((DocStore.ToJson(current), label));
        _lastKey = null;
        return DocStore.FromJson(next);
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _lastKey = null;
    }
}
