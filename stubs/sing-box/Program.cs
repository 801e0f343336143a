// Plain stand-in for the sing-box engine (not sing-box): `sing-box run -c FILE`. It reads the config,
// listens on each `mixed` inbound as an HTTP proxy (CONNECT and plain requests), sends traffic that a
// rule marks `direct` straight to its destination, and other traffic only when the `proxy` outbound's
// server:server_port accepts a TCP connection, then to the destination directly: it speaks no VPN
// protocol. A `tun` inbound is ignored with a line on its output. It runs until killed.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

// Parses the config once at startup, starts one accept loop per mixed inbound, and serves each
// client on its own task, where Route picks the outbound tag for the target host. Only the exact
// `run -c FILE` form is accepted, with exit code 2 otherwise, whereas the real sing-box command
// line also has other commands such as `check`, `format` and `version`.
if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: sing-box run -c FILE");
    return 2;
}
JsonObject config;
try { config = JsonNode.Parse(File.ReadAllText(args[2]))!.AsObject(); }
catch (Exception error)
{
    Console.Error.WriteLine("FATAL decode config: " + error.Message);
    return 1;
}
var outbounds = config["outbounds"]!.AsArray().OfType<JsonObject>().ToDictionary(o => (string)o["tag"]!);
var rules = config["route"]?["rules"]?.AsArray().OfType<JsonObject>().Where(r => r["outbound"] is not null).ToList() ?? [];
var final = (string?)config["route"]?["final"] ?? outbounds.Keys.First();
var listeners = new List<Task>();
foreach (var inbound in config["inbounds"]!.AsArray().OfType<JsonObject>())
{
    if ((string?)inbound["type"] == "tun") { Console.WriteLine("WARN tun inbound ignored by the stand-in engine"); continue; }
    if ((string?)inbound["type"] != "mixed") continue;
    var listener = new TcpListener(IPAddress.Parse((string?)inbound["listen"] ?? "127.0.0.1"), (int)inbound["listen_port"]!);
    try { listener.Start(); }
    catch (SocketException error)
    {
        Console.Error.WriteLine("FATAL start inbound: " + error.Message);
        return 1;
    }
    Console.WriteLine($"INFO mixed inbound on {listener.LocalEndpoint}");
    listeners.Add(Task.Run(async () =>
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }));
}
await Task.WhenAll(listeners);
return 0;

string Route(string host)
{
    foreach (var rule in rules)
    {
        bool Matches(string key, Func<string, bool> test) => rule[key] is JsonArray values && values.Any(v => test((string)v!));
        if (Matches("domain", d => host.Equals(d, StringComparison.OrdinalIgnoreCase))
            || Matches("domain_suffix", s => host.Equals(s, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + s, StringComparison.OrdinalIgnoreCase)))
            return (string)rule["outbound"]!;
    }
    return final;
}

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    try
    {
        var buffer = new byte[65536];
        int length = 0, end;
        while ((end = Encoding.Latin1.GetString(buffer, 0, length).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length));
            if (read == 0 || (length += read) == buffer.Length) return;
        }
        var head = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
        var parts = head[0].Split(' ');
        bool tunnel = parts[0] == "CONNECT";
        var target = tunnel ? new Uri("tcp://" + parts[1]) : new Uri(parts[1]);
        string host = target.IdnHost;
        int port = target.Port > 0 ? target.Port : 80;
        var outbound = outbounds[Route(host)];
        if ((string?)outbound["type"] != "direct")
        {
            using var check = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await check.ConnectAsync((string)outbound["server"]!, (int)outbound["server_port"]!, timeout.Token); }
            catch (Exception)
            {
                Console.WriteLine($"ERROR outbound/{outbound["type"]}[{outbound["tag"]}]: dial {outbound["server"]}:{outbound["server_port"]} refused");
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
        }
        using var remote = new TcpClient();
        await remote.ConnectAsync(host, port);
        var upstream = remote.GetStream();
        if (tunnel) await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        else
        {
            var lines = head.Skip(1).Where(h => !h.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase) && !h.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
            var request = $"{parts[0]} {target.PathAndQuery} {parts[2]}\r\n{string.Join("\r\n", lines)}\r\nConnection: close\r\n\r\n";
            await upstream.WriteAsync(Encoding.Latin1.GetBytes(request));
        }
        await upstream.WriteAsync(buffer.AsMemory(end + 4, length - end - 4));
        await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
    }
    catch (Exception error) when (error is IOException or SocketException or UriFormatException or IndexOutOfRangeException or KeyNotFoundException)
    {
        Console.WriteLine("ERROR connection: " + error.Message);
    }
}
