using System.Numerics;
using ThreeDCore.Core;

namespace ThreeDCore.App;

/// <summary>Upravy jedneho objektu z panela vlastnosti; kazda ide cez Edit, takze sa da vratit.</summary>
public sealed partial class Session
{
    public void RenameNode(string id, string name) =>
        Edit("Premenovat", sc => sc.Find(id)!.Name = name);

    public void SetExtruder(string id, int k) =>
        Edit("Filament " + k, sc => sc.Find(id)!.Extruder = k);

    /// <summary>Null leaves that part of the transform as it is.</summary>
    public void SetTransform(string id, Vector3? position, Vector3? rotationDeg, Vector3? scale) =>
        Edit("Poloha", sc =>
        {
            var n = sc.Find(id)!;
            n.Position = position ?? n.Position;
            n.RotationDeg = rotationDeg ?? n.RotationDeg;
            n.Scale = scale ?? n.Scale;
        }, "tr:" + id);

    // Zmena rozmeru: meni sa len os, ktorej hodnota sa zmenila.
    public void SetSize(string id, float x, float y, float z)
    {
        var node = Scene.Find(id);
        var b = node == null ? null : Bounds(node);
        if (b == null) return;
        var size = b.Value.max - b.Value.min;
        Edit("Rozmer", sc =>
        {
            var n = sc.Find(id)!;
            // Only the first axis whose value differs by more than 0.001 is resized. If X changed,
            // any change to Y or Z in the same call is ignored.
            if (Math.Abs(x - size.X) > 0.001) Editing.ScaleToSize(sc, n, 'x', x);
            else if (Math.Abs(y - size.Y) > 0.001) Editing.ScaleToSize(sc, n, 'y', y);
            else if (Math.Abs(z - size.Z) > 0.001) Editing.ScaleToSize(sc, n, 'z', z);
        }, "size:" + id);
    }

    /// <summary>Turns by 90 degrees times factor; axis 0 is X, 1 is Y and any other value Z.</summary>
    public void Rotate90(string id, int axis, float factor = 1)
    {
        float deg = 90 * factor;
        Edit("Otocit", sc =>
        {
            var n = sc.Find(id)!;
            n.RotationDeg += axis switch { 0 => new Vector3(deg, 0, 0), 1 => new Vector3(0, deg, 0), _ => new Vector3(0, 0, deg) };
        });
    }

    /// <summary>A negative scale on the axis; Mesh.Transform and the export keep the faces outward.</summary>
    public void Mirror(string id, int axis) =>
        Edit("Zrkadlit", sc =>
        {
            var n = sc.Find(id)!;
            n.Scale *= axis switch { 0 => new Vector3(-1, 1, 1), 1 => new Vector3(1, -1, 1), _ => new Vector3(1, 1, -1) };
        });

    /// <summary>Changes a copy of the node's primitive and rebuilds its mesh.</summary>
    public void EditPrimitive(string id, Action<Primitive> edit, string? mergeKey = null)
    {
        var p = Scene.Find(id)?.Source?.Clone();
        if (p == null) return;
        edit(p);
        RebuildPrimitive(id, p, TextMesh.Build, mergeKey);
    }

    public void SetVolumeType(string id, string type) =>
        Edit("Typ casti", sc => sc.Find(id)!.VolumeType = type);

    public void SetOverride(string id, string key, string value) =>
        Edit("Nastavenie casti", sc =>
        {
            var n = sc.Find(id);
            if (n == null) return;
            n.Overrides ??= new();
            // A blank value removes the key, and any other value is stored trimmed.
            if (string.IsNullOrWhiteSpace(value)) n.Overrides.Remove(key); else n.Overrides[key] = value.Trim();
            // An empty dictionary is reset to null, so a node without overrides is always stored
            // as null.
            if (n.Overrides.Count == 0) n.Overrides = null;
        }, "ov:" + id + key);

    public void Duplicate(string id) =>
        Edit("Duplikovat", sc =>
        {
            var copy = Editing.Duplicate(sc, id);
            if (copy != null) SelectedId = copy.Id;
        });

    public void DropOnBed(string id) =>
        Edit("Polozit", sc => Editing.DropToBed(sc, sc.Find(id)!));

    public void CenterObject(string id) =>
        Edit("Stred", sc => Editing.CenterOnBed(sc, sc.Find(id)!));

    public void ToggleLock(string id) =>
        Edit("Zamknut", sc => { var n = sc.Find(id)!; n.Locked = !n.Locked; });
}
