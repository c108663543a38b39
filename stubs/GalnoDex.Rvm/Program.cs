// Stand-in for the RVM, the GalnoDex runtime's launcher, which this machine lacks. It reads the startup manifest
// named by --config (a file or an http(s) address) and starts the runtime stand-in beside it (GalnoDex.Runtime.dll)
// with the manifest's runtime arguments and its runtime version, then exits, as the RVM does. The other RVM
// options (--cache-mode, --no-ui, ...) are accepted and have nothing to act on here.
// Usage: GalnoDexRVM --config=<manifest url> [RVM options]
using System.Diagnostics;
using System.Text.Json.Nodes;

var config = args.FirstOrDefault(a => a.StartsWith("--config="))?["--config=".Length..];
if (config == null)
{
    Console.Error.WriteLine("Usage: GalnoDexRVM --config=<manifest url> [RVM options]");
    return 1;
}

JsonNode? runtime;
try
{
    var uri = new Uri(config);
    using var http = new HttpClient();
    var manifest = uri.IsFile ? File.ReadAllText(uri.LocalPath) : await http.GetStringAsync(uri);
    runtime = JsonNode.Parse(manifest)?["runtime"];
}
catch (Exception e)
{
    Console.Error.WriteLine($"The manifest {config} could not be read: {e.Message}");
    return 2;
}

var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GalnoDex.Runtime.dll"));
foreach (var argument in ((string?)runtime?["arguments"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
{
    start.ArgumentList.Add(argument);
}
start.ArgumentList.Add($"--version={(string?)runtime?["version"] ?? "stable"}");
using var process = Process.Start(start);
Console.WriteLine($"Started the runtime stand-in (process {process?.Id}) for {config}");
return 0;
