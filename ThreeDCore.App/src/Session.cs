using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Stav otvorej ulohy: scena + historia + cache meshov + zvolene telo.</summary>
public sealed partial class Session
{
    public Scene Scene { get; private set; }
    public History History { get; } = new();
    public string? SelectedId { get; set; }
    public bool Dirty { get; private set; }

    /// <summary>Meshe načítané z disku (lazy podľa MeshId).</summary>
    public Dictionary<string, Mesh> Meshes { get; } = new();

    public event Action<bool>? Changed;
    public event Action? SelectionChanged;
    public string? SourcePath { get; set; }       // cesta, z ktorej sa úloha otvorila

    public Session(Scene s)
    {
        Scene = s;
        // Edits resolve meshes through this session's cache, so the session most recently
        // constructed wins; the null-forgiving operator hides a missing mesh from callers.
        Editing.MeshProvider = (sc, id) => GetMesh(sc, id)!;
    }

    public Node? Selected => SelectedId == null ? null : Scene.Find(SelectedId);

    public Mesh? GetMesh(Scene s, string id)
    {
        if (Meshes.TryGetValue(id, out var m)) return m;
        m = SceneStore.LoadMesh(s, id);
        if (m != null) Meshes[id] = m;
        return m;
    }

    public Mesh? MeshOf(Node n) => n.MeshId == null ? null : GetMesh(Scene, n.MeshId);

    /// <summary>Pridá mesh do cache a zapíše ho na disk.</summary>
    public Mesh RegisterMesh(Mesh m)
    {
        if (string.IsNullOrEmpty(m.Id)) m.Id = Editing.NewId();
        Meshes[m.Id] = m;
        SceneStore.SaveMesh(Scene, m);
        return m;
    }

    public void Select(string? id)
    {
        if (SelectedId == id) return;
        SelectedId = id;
        SelectionChanged?.Invoke();
    }

    /// <summary>Mutácia scény s možnosťou vrátenia (undo). light=ľahká zmena (len UI).</summary>
    public void Edit(string label, Action<Scene> op, string? mergeKey = null, bool light = false)
    {
        // The snapshot is pushed before the mutation so Undo restores the pre-edit scene; an equal
        // mergeKey lets History fold repeated edits into one step.
        History.Push(Scene, label, mergeKey);
        op(Scene);
        Editing.Touch(Scene);
        Dirty = true;
        Changed?.Invoke(light);
    }

    public void Undo()
    {
        var prev = History.Undo(Scene);
        if (prev != null) Replace(prev);
    }

    public void Redo()
    {
        var next = History.Redo(Scene);
        if (next != null) Replace(next);
    }

    void Replace(Scene s)
    {
        Scene = s;
        Dirty = true;
        // Undo/redo can restore a scene where the selected node no longer exists, so the selection
        // is dropped rather than left dangling.
        if (SelectedId != null && s.Find(SelectedId) == null) SelectedId = null;
        Changed?.Invoke(false);
        SelectionChanged?.Invoke();
    }

    /// <summary>Uloží scénu na disk a odstráni nepoužívané súbory.</summary>
    public void Save()
    {
        SceneStore.Save(Scene);
        // Pruning runs after saving so files referenced by the scene just written are kept.
        SceneStore.Prune(Scene);
        Dirty = false;
    }

    public void Rename(string name)
    {
        Edit("Premenovat", s => s.Name = name);
    }

    /// <summary>Pridá primitívum ako NOVÝ strom (telo) a vyberie ho.</summary>
    public Node AddPrimitive(Primitive p, string name, Func<string, string, double, Mesh>? textBuilder = null)
    {
        var m = Primitives.Build(p, textBuilder);
        // A fresh id every rebuild means an undone scene still points at its own old mesh file
        // instead of one overwritten in place.
        m.Id = Editing.NewId();
        // The mesh is cached and written before the edit, so the node never references a mesh that
        // cannot be loaded.
        RegisterMesh(m);
        // Assigned inside the edit callback, which runs synchronously before Select.
        Node node = null!;
        Edit("Pridat " + name, s =>
        {
            node = Editing.AddMeshNode(s, m, name, p);
            node.Extruder = 1;
        });
        Select(node.Id);
        return node;
    }

    /// <summary>Nový mesh ako NOVÝ strom (telo) a vyberie ho.</summary>
    public Node AddMesh(Mesh mesh, string name, int extruder = 1)
    {
        mesh.Id = Editing.NewId();
        RegisterMesh(mesh);
        Node node = null!;
        Edit("Importovat " + name, s =>
        {
            node = Editing.AddMeshNode(s, mesh, name, null);
            node.Extruder = extruder;
        });
        Select(node.Id);
        return node;
    }

    /// <summary>Parametricky upraví primitívum — nový mesh, ale tá istá identita uzla (undo/merge policy).</summary>
    public void RebuildPrimitive(string nodeId, Primitive prim, Func<string, string, double, Mesh>? textBuilder = null, string? mergeKey = null)
    {
        var m = Primitives.Build(prim, textBuilder);
        m.Id = Editing.NewId();
        RegisterMesh(m);
        Edit("Upravit teleso", s =>
        {
            var node = s.Find(nodeId);
            if (node != null)
            {
                node.MeshId = m.Id;
                node.Source = prim;
                // Per-face data indexes the old mesh's faces and would not line up with the
                // rebuilt one.
                node.FacePaint = null;   // nový mesh — zmaž maľovky na celé telo
                node.FaceSupport = null;
            }
        }, mergeKey);
    }
    public (System.Numerics.Vector3 min, System.Numerics.Vector3 max)? Bounds(Node n) =>
        Editing.WorldBounds(Scene, n);
}
