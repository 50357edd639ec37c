using System.Net;
using System.Numerics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ThreeDCore.Tests;

/// <summary>Points the stores (application data, documents) and Path.GetTempPath at a temp folder before any
/// test runs, so no test touches the user's folders or leaves files outside it.</summary>
static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "threedcore-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist, so each one is made first.
        foreach (var (name, dir) in new[] { ("HOME", Home), ("XDG_CONFIG_HOME", Path.Combine(Home, ".config")), ("XDG_DATA_HOME", Path.Combine(Home, ".local", "share")), ("TMPDIR", Path.Combine(Home, "tmp")) })
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
    }

    /// <summary>A new empty folder under the test home.</summary>
    public static string NewDir(string name)
    {
        var d = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A box added to the scene as the toolbar adds it.</summary>
    public static ThreeDCore.Core.Node Box(ThreeDCore.App.Session s, float w = 20, float d = 20, float h = 10, string name = "Kocka") =>
        s.AddPrimitive(new ThreeDCore.Core.Primitive { Kind = "box", Width = w, Depth = d, Height = h }, name);

    /// <summary>The size of the node's world bounding box.</summary>
    public static Vector3 Size(ThreeDCore.App.Session s, string id) { var b = s.Bounds(s.Scene.Find(id)!)!.Value; return b.max - b.min; }

    /// <summary>A TCP port on 127.0.0.1 that nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>Vectors equal within a tolerance.</summary>
sealed class Vector3Close(float eps) : IEqualityComparer<Vector3>
{
    public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= eps;
    public int GetHashCode(Vector3 v) => 0;
}
