using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DalnoNex.Core;

namespace DalnoNex.Tests;

// The stand-in engine with a local probe listener set through DALNONEX_PROBE_URL.
public sealed class ProbeListener : IDisposable
{
    readonly HttpListener http = new();

    public ProbeListener()
    {
        var url = $"http://127.0.0.1:{TunnelService.FreePort()}/";
        http.Prefixes.Add(url);
        http.Start();
        // The variable is process-wide; the probe path is generate_204, though the listener
        // answers 204 to any path.
        Environment.SetEnvironmentVariable("DALNONEX_PROBE_URL", url + "generate_204");
        // GetContextAsync throws once Dispose closes the listener, and the catch then ends the
        // loop.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                try { var context = await http.GetContextAsync(); context.Response.StatusCode = 204; context.Response.Close(); }
                catch (Exception) { return; }
            }
        });
    }

    public void Dispose() => http.Close();
}

/// <summary>
/// IClassFixture makes xUnit build one ProbeListener shared by all tests in this class.
/// </summary>
public class TunnelTests : IClassFixture<ProbeListener>, IDisposable
{
    static readonly string Engine = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
    readonly string data = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Port 0 lets the OS choose; nothing ever accepts, but TCP connections still complete through
    /// the listen backlog, which is enough for this server to count as reachable.
    /// </summary>
    readonly TcpListener open = new(IPAddress.Loopback, 0);

    /// <summary>
    /// The fixture parameter is unused; asking for it makes the probe listener exist before any
    /// test runs.
    /// </summary>
    public TunnelTests(ProbeListener _) => open.Start();

    public void Dispose() => open.Stop();

    /// <summary>
    /// A trojan outbound to loopback at the given port; the id includes the port so each server
    /// stays distinct.
    /// </summary>
    static ServerProfile Server(int port) =>
        new("s" + port, "S", new JsonObject { ["type"] = "trojan", ["server"] = "127.0.0.1", ["server_port"] = port, ["password"] = "p" });

    int OpenPort => ((IPEndPoint)open.LocalEndpoint).Port;

    [Fact]
    public async Task ConnectsThroughListeningServerAndStops()
    {
        using var tunnel = new TunnelService(Engine, data, TunnelService.FreePort());
        var steps = new List<string>();
        tunnel.StatusChanged += steps.Add;
        await tunnel.StartAsync(Server(OpenPort), false, CancellationToken.None);
        Assert.True(tunnel.IsRunning);
        // A successful start has measured a positive latency, reported the internet check step and
        // written config.json into the data folder.
        Assert.True(tunnel.LastVerifiedLatencyMs > 0);
        Assert.Contains("Проверяем доступ в интернет…", steps);
        Assert.True(File.Exists(Path.Combine(data, "config.json")));
        await tunnel.StopAsync();
        Assert.False(tunnel.IsRunning);
    }

    [Fact]
    public async Task ClosedServerPortFailsAndLeavesNothingRunning()
    {
        using var tunnel = new TunnelService(Engine, data, TunnelService.FreePort());
        // No listener is on this port, so the start fails on the internet check and must leave no
        // tunnel running.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.StartAsync(Server(TunnelService.FreePort()), false, CancellationToken.None));
        Assert.Contains("доступ в интернет", error.Message);
        Assert.False(tunnel.IsRunning);
        using var missing = new TunnelService(Path.Combine(data, "no-engine"), data, TunnelService.FreePort());
        // A missing engine file makes the process start throw Win32Exception.
        await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() => missing.StartAsync(Server(OpenPort), false, CancellationToken.None));
    }

    [Fact]
    public async Task ProbeMeasuresOnlyServersThatReachTheInternet()
    {
        // A probe returns latency for a reachable server and null for a dead one, throws on a
        // cancelled token, and must leave no subdirectory behind in data.
        Assert.True(await TunnelService.ProbeServerAsync(Engine, data, Server(OpenPort), CancellationToken.None) > 0);
        Assert.Null(await TunnelService.ProbeServerAsync(Engine, data, Server(TunnelService.FreePort()), CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TunnelService.ProbeServerAsync(Engine, data, Server(OpenPort), new CancellationToken(true)));
        Assert.Empty(Directory.GetDirectories(data));
    }

    [Fact]
    public async Task ChecksAllAndPicksAWorkingServerThroughTheEngine()
    {
        // Only the middle server has a listener, so it is the only one that can work.
        var servers = new[] { Server(TunnelService.FreePort()), Server(OpenPort), Server(TunnelService.FreePort()) };
        Task<long?> Probe(ServerProfile server, CancellationToken ct) => TunnelService.ProbeServerAsync(Engine, data, server, ct);
        var working = new List<string>();
        // The report callback can run for several probes at once, hence the lock; only reports
        // that carry a latency are counted, with at most four probes in parallel.
        await ServerHealthChecker.CheckAsync(servers, Probe, r => { if (r.LatencyMs is not null) lock (working) working.Add(r.Server.Id); return Task.CompletedTask; }, 4, CancellationToken.None);
        Assert.Equal([servers[1].Id], working);
        // The selector tries servers in order, so the first dead one fails and the second is
        // picked.
        var picked = await ServerSelector.SelectAsync(servers, Probe, TimeSpan.FromSeconds(30), null, CancellationToken.None);
        Assert.Same(servers[1], picked.Server);
    }

    [Fact]
    public void ConfigSendsChosenSitesAndProgramsDirect()
    {
        // RussianSitesDirect adds ru, su and xn--p1ai after the listed domain; without tun only
        // that domain rule appears, and the program rule is left out.
        var routing = new RoutingSettings { Enabled = true, RussianSitesDirect = true, DirectDomains = ["example.com"], DirectApplications = ["game.exe"] };
        var proxy = TunnelService.BuildConfig(Server(1), false, 2080, routing);
        Assert.Equal("""[{"domain_suffix":["example.com","ru","su","xn--p1ai"],"outbound":"direct"}]""", proxy["route"]!["rules"]!.ToJsonString());
        // The server outbound is tagged proxy, unmatched traffic goes to it, and the first inbound
        // listens on the given port.
        Assert.Equal(("proxy", "proxy", 2080), ((string)proxy["outbounds"]![0]!["tag"]!, (string)proxy["route"]!["final"]!, (int)proxy["inbounds"]![0]!["listen_port"]!));
        Assert.Single(proxy["inbounds"]!.AsArray());

        // In tun mode a second inbound of type tun is added, along with a process_name rule for
        // the listed program.
        var tun = TunnelService.BuildConfig(Server(1), true, 2080, routing);
        Assert.Equal("tun", (string)tun["inbounds"]![1]!["type"]!);
        Assert.Contains(tun["route"]!["rules"]!.AsArray(), r => r!["process_name"]?[0]?.ToString() == "game.exe");
        // With routing not enabled no rule sends anything to an outbound, even though direct
        // domains are listed.
        var disabled = TunnelService.BuildConfig(Server(1), true, 2080, new RoutingSettings { DirectDomains = ["x.com"] });
        Assert.DoesNotContain(disabled["route"]!["rules"]!.AsArray(), r => r!["outbound"] is not null);
    }
}

public class ServerCheckTests
{
    /// <summary>
    /// Servers named s1..sN with empty outbounds, for probes that never reach the engine.
    /// </summary>
    static ServerProfile[] Servers(int count) => Enumerable.Range(1, count).Select(i => new ServerProfile("s" + i, "S" + i, new JsonObject())).ToArray();

    [Fact]
    public async Task HealthCheckBoundsParallelProbesAndReportsEach()
    {
        var servers = Servers(9);
        int running = 0, peak = 0;
        var reports = new List<ServerHealthReport>();
        // Nine fake probes with a limit of three: s2 throws, s3 returns null and the rest return
        // 50 after 30 ms.
        await ServerHealthChecker.CheckAsync(servers, async (server, ct) =>
        {
            peak = Math.Max(peak, Interlocked.Increment(ref running));
            await Task.Delay(30, ct);
            Interlocked.Decrement(ref running);
            if (server.Id == "s2") throw new IOException("engine failed");
            return server.Id == "s3" ? null : 50;
        }, report => { lock (reports) reports.Add(report); return Task.CompletedTask; }, 3, CancellationToken.None);

        // At least two at once shows the probes run in parallel, and at most three is the limit.
        Assert.InRange(peak, 2, 3);
        foreach (var server in servers)
            Assert.Equal([true, false], reports.Where(r => r.Server == server).Select(r => r.Started));
        var results = reports.Where(r => !r.Started).ToList();
        // Completed counts 1 through 9 across the results, in whatever order probes finish, and
        // each result carries Total 9.
        Assert.Equal(Enumerable.Range(1, 9), results.Select(r => r.Completed).Order());
        Assert.All(results, r => Assert.Equal(9, r.Total));
        // A probe that throws is reported like an unreachable one, with null latency.
        Assert.Equal(["s2", "s3"], results.Where(r => r.LatencyMs is null).Select(r => r.Server.Id).Order());
    }

    [Fact]
    public async Task HealthCheckCancellationWaitsForRunningProbes()
    {
        using var cancel = new CancellationTokenSource();
        int finished = 0;
        var results = 0;
        // Eight endless probes with a limit of four; each one's finally block waits 50 ms before
        // counting itself as finished.
        var check = ServerHealthChecker.CheckAsync(Servers(8), async (_, ct) =>
        {
            try { await Task.Delay(Timeout.Infinite, ct); return 1; }
            finally { await Task.Delay(50); Interlocked.Increment(ref finished); }
        }, report => { if (!report.Started) results++; return Task.CompletedTask; }, 4, cancel.Token);
        await Task.Delay(50);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => check);
        // When CheckAsync throws, all four running probes have finished, and no result was
        // reported for any of them.
        Assert.Equal((4, 0), (finished, results));
    }

    [Fact]
    public async Task SelectorStopsAtFirstSuccessInOrder()
    {
        var servers = Servers(4);
        var reports = new List<ServerProbeProgress>();
        var attempted = new List<string>();
        // s1 returns null, s2 hangs until its own 20 ms token cancels it, s3 returns 70, and s4
        // must never be tried.
        var result = await ServerSelector.SelectAsync(servers, async (server, ct) =>
        {
            attempted.Add(server.Id);
            if (server.Id == "s2")
            {
                using var own = CancellationTokenSource.CreateLinkedTokenSource(ct);
                own.CancelAfter(20);
                await Task.Delay(Timeout.Infinite, own.Token);
            }
            return server.Id == "s3" ? 70 : null;
        }, TimeSpan.FromSeconds(10), new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal((servers[2], false), (result.Server, result.TimedOut));
        Assert.Equal(["s1", "s2", "s3"], attempted);
        // The reported index starts at 1; s2 shows as timed out, s3 as the success.
        Assert.Equal([(1, false, false), (2, false, true), (3, true, false)], reports.Select(r => (r.Index, r.Result.Success, r.Result.TimedOut)));
        Assert.Equal(70, reports[2].Result.LatencyMs);

        // When every probe returns null there is no server, but it is not a timeout either.
        var none = await ServerSelector.SelectAsync(servers, (_, _) => Task.FromResult<long?>(null), TimeSpan.FromSeconds(10), null, CancellationToken.None);
        Assert.Equal((null, false), (none.Server, none.TimedOut));
    }

    [Fact]
    public async Task SelectorGivesUpPastOverallTimeAndHonoursCancellation()
    {
        // Probes that never finish run past the 50 ms overall limit, giving no server with
        // TimedOut set.
        Func<ServerProfile, CancellationToken, Task<long?>> slow = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return 1; };
        var result = await ServerSelector.SelectAsync(Servers(3), slow, TimeSpan.FromMilliseconds(50), null, CancellationToken.None);
        Assert.Equal((null, true), (result.Server, result.TimedOut));
        // A token that is already cancelled throws rather than giving a timed-out result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ServerSelector.SelectAsync(Servers(3), slow, TimeSpan.FromSeconds(10), null, new CancellationToken(true)));
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which posts to a context or the thread
    /// pool, so the list is complete and in order when the assertions run.
    /// </summary>
    sealed class SyncProgress(Action<ServerProbeProgress> report) : IProgress<ServerProbeProgress>
    {
        public void Report(ServerProbeProgress value) => report(value);
    }
}
