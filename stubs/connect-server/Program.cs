// Stand-in for the Cosmos web service: `connect-server --port 8787 [--release FILE --version-code N --version-name X]`.
using DalnoNex.Stubs;

string Option(string name, string fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

var links = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "servers.txt"));
using var server = new ConnectServer(int.Parse(Option("--port", "8787")), links);
server.Release = Option("--release", "") is { Length: > 0 } release
    ? new ConnectServer.ReleaseFile(release, int.Parse(Option("--version-code", "1")), Option("--version-name", "1.0.0"))
    : null;
server.Start();
Console.WriteLine($"Cosmos stand-in on {server.Root} (DALNONEX_API_URL={server.Root}). Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
