// Stand-in for a Prusa printer (PrusaLink HTTP API), not the real device.
// Start: dotnet run --project stubs/PrusaLinkStub -- <port> <api-key> [seconds-per-print]
// then set 3DCore's printer host (Settings.PrinterHost) to 127.0.0.1:<port> and its API key.
using PrusaLinkStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string key = args.Length > 1 ? args[1] : "stub-key";
double seconds = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 120;
using var printer = new PrusaLinkPrinter(port, key, Path.Combine(Path.GetTempPath(), "prusalink-stub-" + port), TimeSpan.FromSeconds(seconds));
Console.WriteLine($"PrusaLink stand-in on http://127.0.0.1:{port}/ (X-Api-Key: {key}); Ctrl+C ends it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
