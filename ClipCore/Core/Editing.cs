namespace ClipCore.Core;

/// <summary>Spolocne pomocne funkcie editorov ClipCore, 3DCore a PhotoCore.</summary>
public static class Editing
{
    /// <summary>Nove kratke jedinecne id (12 hex znakov) pre uzly, vrstvy a dokumenty.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
}
