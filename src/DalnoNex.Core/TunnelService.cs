/*
 * Owns one engine child process per instance. StartAsync writes a config for a server and launches
 * the engine. It waits until the engine's local mixed inbound accepts TCP, then fetches a probe
 * URL through it and keeps the latency. Only then, in proxy mode on Windows, does it save the
 * user's proxy values to a backup file and point the per-user proxy at the local port. It also
 * starts a watchdog copy of this program that restores the backup once this process is gone.
 * StopAsync and Dispose undo these steps. ProbeServerAsync reuses the same launch path in a
 * throwaway folder on a free port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DalnoNex.Core;

/// <summary>
/// Runs the sing-box engine for one server, verifies the connection and, in proxy mode,
/// points the Windows system proxy at it.
/// </summary>
public sealed class TunnelService : IDisposable
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private readonly string enginePath, dataDirectory;
    private readonly int port;
    /// <summary>
    /// The last engine output lines, written from the process output callbacks on other threads and
    /// read in LaunchAsync, so every access takes the lock.
    /// </summary>
    private readonly Queue<string> output = new();
    private Process? engine, watchdog;

    public TunnelService(string enginePath, string dataDirectory, int port)
    {
        this.enginePath = enginePath;
        this.dataDirectory = dataDirectory;
        this.port = port;
    }

    public event Action<string>? StatusChanged;
    public bool IsRunning => engine is { HasExited: false };
    /// <summary>
    /// Set only by a successful start; stopping does not clear it.
    /// </summary>
    public long? LastVerifiedLatencyMs { get; private set; }
    /// <summary>
    /// While this file exists, the system proxy counts as set by this program. It is written before
    /// the registry is changed and deleted after it is restored.
    /// </summary>
    private string BackupPath => Path.Combine(dataDirectory, "proxy-backup.json");

    public async Task StartAsync(ServerProfile server, bool tun, CancellationToken ct, RoutingSettings? routing = null)
    {
        // Stopping first means a second start never leaves two engines running or the proxy still
        // pointing at an old port.
        await StopAsync();
        StatusChanged?.Invoke("Готовим настройки подключения…");
        var config = WriteConfig(server, tun, routing);
        try
        {
            // A null latency, meaning no internet through the server, is turned into an exception
            // so the catch below tears the engine down.
            LastVerifiedLatencyMs = await LaunchAsync(config, ct)
                ?? throw new InvalidOperationException("Сервер не подтвердил доступ в интернет. Выберите другой сервер или обновите подписку.");
            if (!tun && OperatingSystem.IsWindows())
            {
                StatusChanged?.Invoke("Включаем системный прокси…");
                // The system proxy changes only after the connection has been proven, so a server
                // that fails never redirects the user's traffic.
                SetSystemProxy();
                // The watchdog gets this process id and the backup path, the same two values
                // RunProxyWatchdogAsync takes.
                watchdog = Process.Start(Environment.ProcessPath!, ["--proxy-watchdog", Environment.ProcessId.ToString(), BackupPath]);
            }
        }
        catch
        {
            // Any failure, cancellation included, stops the engine and restores the proxy. The
            // bare throw then rethrows the original exception.
            await StopAsync();
            throw;
        }
    }

    public async Task StopAsync()
    {
        if (engine is { } running)
        {
            // The field is cleared before the kill, so IsRunning turns false at once and a second
            // stop does not try the same process again.
            engine = null;
            try { running.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await running.WaitForExitAsync();
            running.Dispose();
        }
        // Runs even when no engine was running, so a backup left by an earlier run is applied at
        // the next stop.
        RestoreSystemProxy(BackupPath);
        // The watchdog is killed only after the proxy has been restored, so nothing is left for it
        // to do.
        try { watchdog?.Kill(); } catch (InvalidOperationException) { }
        watchdog?.Dispose();
        watchdog = null;
    }

    public void Dispose()
    {
        // The synchronous counterpart of StopAsync: it kills the engine tree without waiting for
        // it to exit, then restores the proxy from the backup.
        try { engine?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        engine?.Dispose();
        engine = null;
        RestoreSystemProxy(BackupPath);
        watchdog?.Dispose();
    }

    /// <summary>One probe through a temporary engine: the latency, or null when the server gives no internet.</summary>
    public static async Task<long?> ProbeServerAsync(string enginePath, string dataDirectory, ServerProfile server, CancellationToken ct)
    {
        // Each probe gets its own folder, named with 12 hex digits, and its own port from
        // FreePort, so parallel probes never share a config.json or an inbound.
        var folder = Path.Combine(dataDirectory, "probe-" + Guid.NewGuid().ToString("N")[..12]);
        using var probe = new TunnelService(enginePath, folder, FreePort());
        // Probes always run without tun and without routing, and never reach SetSystemProxy, which
        // only StartAsync calls.
        try { return await probe.LaunchAsync(probe.WriteConfig(server, false, null), ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
        finally
        {
            await probe.StopAsync();
            // Errors while deleting the folder are ignored, so cleanup never hides the probe
            // result.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Restores the saved system proxy once the program that set it is gone.</summary>
    public static async Task RunProxyWatchdogAsync(int parentPid, string backupPath)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process is running. The restore
            // below then happens at once.
            using var parent = Process.GetProcessById(parentPid);
            await parent.WaitForExitAsync();
        }
        catch (ArgumentException) { }
        RestoreSystemProxy(backupPath);
    }

    internal static JsonObject BuildConfig(ServerProfile server, bool tun, int port, RoutingSettings? routing)
    {
        // Always present: it is the port that LaunchAsync polls and probes through, and the port
        // the system proxy points to.
        var inbounds = new JsonArray(new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = port });
        var rules = new JsonArray();
        // In tun mode a second inbound is added, and the sniff action goes first in the rule list,
        // ahead of any routing rules.
        if (tun)
        {
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed",
            });
            rules.Add(new JsonObject { ["action"] = "sniff" });
        }
        if (routing is { Enabled: true })
        {
            // The user's domains come first, followed by the fixed suffix list when that flag is
            // on. One user domain with the flag on gives four suffixes. With no domains and the
            // flag off, no rule is written.
            var suffixes = routing.DirectDomains.Concat(routing.RussianSitesDirect ? ["ru", "su", "xn--p1ai"] : []).ToArray();
            if (suffixes.Length > 0)
                rules.Add(new JsonObject { ["domain_suffix"] = new JsonArray(suffixes.Select(x => (JsonNode?)x).ToArray()), ["outbound"] = "direct" });
            // Application rules are written only in tun mode; in proxy mode the list is left out
            // of the config.
            if (tun && routing.DirectApplications.Count > 0)
                rules.Add(new JsonObject { ["process_name"] = new JsonArray(routing.DirectApplications.Select(x => (JsonNode?)x).ToArray()), ["outbound"] = "direct" });
        }
        // The outbound is deep-cloned so that adding the tag never changes the server's stored
        // Outbound.
        var proxy = server.Outbound.DeepClone().AsObject();
        proxy["tag"] = "proxy";
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "proxy", ["auto_detect_interface"] = true },
        };
    }

    private string WriteConfig(ServerProfile server, bool tun, RoutingSettings? routing)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, "config.json");
        // The same config.json is overwritten on every start.
        File.WriteAllText(path, BuildConfig(server, tun, port, routing).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    // Starts the engine, waits for its inbound and requests the probe URL through it.
    private async Task<long?> LaunchAsync(string config, CancellationToken ct)
    {
        StatusChanged?.Invoke("Запускаем компонент подключения…");
        var start = new ProcessStartInfo(enginePath)
        {
            WorkingDirectory = dataDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList quotes each argument separately, so a config path with spaces stays one
        // argument.
        foreach (var argument in new[] { "run", "-c", config }) start.ArgumentList.Add(argument);
        // Cleared so that an exit message reports output from this run only.
        output.Clear();
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => Remember(e.Data);
        process.ErrorDataReceived += (_, e) => Remember(e.Data);
        process.Start();
        // The process is stored before the wait begins, so a cancelled or failed wait still lets
        // StopAsync kill it.
        engine = process;
        engine.BeginOutputReadLine();
        engine.BeginErrorReadLine();

        // Allows 15 seconds for the inbound port to open. This is separate from the 10-second
        // limit on the HTTP check below.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before each connect attempt, so an engine that quits on a bad config is
            // reported with its last output line rather than after the full 15 seconds.
            if (engine.HasExited)
            {
                await engine.WaitForExitAsync(ct);
                string last;
                lock (output) last = output.LastOrDefault() ?? "без сообщения";
                throw new InvalidOperationException("Компонент подключения остановился: " + last + ". Обновите подписку или выберите другой сервер.");
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Компонент подключения не запустился вовремя. Перезапустите Cosmos.");
            // A fresh client for each attempt. A refused connection waits 100 ms and retries until
            // the port opens or the deadline passes.
            using var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port, ct);
                break;
            }
            catch (SocketException) { await Task.Delay(100, ct); }
        }

        StatusChanged?.Invoke("Проверяем доступ в интернет…");
        // The request goes through the engine's own inbound, so a success shows that the whole
        // path from engine to server to internet works.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{port}"), UseProxy = true })
        { Timeout = TimeSpan.FromSeconds(10) };
        var probeUrl = Environment.GetEnvironmentVariable("DALNONEX_PROBE_URL") is { Length: > 0 } url ? url : "https://www.gstatic.com/generate_204";
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await http.GetAsync(probeUrl, ct);
            // Only success codes count. Math.Max keeps a measured success at 1 ms or more; for
            // example, 0 elapsed is reported as 1. Null is kept to mean failure.
            return response.IsSuccessStatusCode ? Math.Max(1, watch.ElapsedMilliseconds) : null;
        }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private void Remember(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (output)
        {
            // Each line is cut to 300 characters and only the latest 20 are kept; the 21st line
            // pushes out the first.
            output.Enqueue(line.Length > 300 ? line[..300] : line);
            if (output.Count > 20) output.Dequeue();
        }
    }

    internal static int FreePort()
    {
        // Binding to port 0 makes the operating system pick a free loopback port. The listener is
        // stopped at once so the engine can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    // The previous per-user proxy is saved once, so a crash never overwrites the user's own values.
    private void SetSystemProxy()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(InternetSettings);
        // A missing or non-DWORD ProxyEnable is saved as 0. Missing ProxyServer or ProxyOverride
        // values stay null, which tells the restore to delete them.
        if (!File.Exists(BackupPath))
            File.WriteAllText(BackupPath, JsonSerializer.Serialize(new ProxyBackup(
                key.GetValue("ProxyEnable") as int? ?? 0, key.GetValue("ProxyServer") as string, key.GetValue("ProxyOverride") as string)));
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"127.0.0.1:{port}");
        // Local names and loopback addresses bypass the proxy.
        key.SetValue("ProxyOverride", "localhost;127.*;<local>");
        NotifyProxyChanged();
    }

    private static void RestoreSystemProxy(string backupPath)
    {
        // Without a backup file, the proxy was not set by this program, and the registry is left
        // alone.
        if (!OperatingSystem.IsWindows() || !File.Exists(backupPath)) return;
        var backup = JsonSerializer.Deserialize<ProxyBackup>(File.ReadAllText(backupPath))!;
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
        {
            key.SetValue("ProxyEnable", backup.Enable, RegistryValueKind.DWord);
            // A null in the backup means the value did not exist before, so it is deleted. Passing
            // false makes that a no-op when it is already absent.
            if (backup.Server is null) key.DeleteValue("ProxyServer", false); else key.SetValue("ProxyServer", backup.Server);
            if (backup.Override is null) key.DeleteValue("ProxyOverride", false); else key.SetValue("ProxyOverride", backup.Override);
        }
        // The backup is deleted only after the registry has been restored, so a failure midway
        // leaves it for a later restore.
        File.Delete(backupPath);
        NotifyProxyChanged();
    }

    /// <summary>
    /// Tells WinINet that the proxy settings changed and asks it to reload them, so programs using
    /// it pick up the new values without restarting.
    /// </summary>
    private static void NotifyProxyChanged()
    {
        InternetSetOption(0, 39, 0, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(0, 37, 0, 0); // INTERNET_OPTION_REFRESH
    }

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(nint handle, int option, nint buffer, int length);

    private sealed record ProxyBackup(int Enable, string? Server, string? Override);
}
