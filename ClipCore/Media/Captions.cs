namespace ClipCore.Media;

/// <summary>Titulky; z nich editory zdielaju priecinok modelov.</summary>
public static class Captions
{
    /// <summary>Spolocny priecinok stiahnutych modelov (ApplicationData/ClipCore/models).</summary>
    public static string ModelsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipCore", "models");
}
