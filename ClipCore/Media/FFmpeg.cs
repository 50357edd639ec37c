/*
 * Looks for the ffmpeg executable first in the application folder and then in each PATH directory
 * in order. It returns the first full path that exists, or null.
 */
namespace ClipCore.Media;

/// <summary>Najdenie programu ffmpeg.</summary>
public static class FFmpeg
{
    /// <summary>ffmpeg vedla aplikacie, inak na PATH, inak null.</summary>
    public static string? Path_
    {
        get
        {
            string exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
            var dirs = new[] { AppContext.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
            return dirs.Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
        }
    }
}
