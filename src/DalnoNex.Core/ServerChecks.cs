namespace DalnoNex.Core;

public sealed record ServerHealthReport(ServerProfile Server, bool Started, long? LatencyMs, int Completed, int Total);

public static class ServerHealthChecker
{
    /// <summary>
    /// Probes every server, at most <paramref name="maxParallel"/> at once, reporting each start and result.
    /// A probe that throws counts as no internet. On cancellation the running probes are awaited first.
    /// </summary>
    public static async Task CheckAsync(IReadOnlyList<ServerProfile> servers, Func<ServerProfile, CancellationToken, Task<long?>> probe,
        Func<ServerHealthReport, Task> report, int maxParallel, CancellationToken ct)
    {
        using var slots = new SemaphoreSlim(maxParallel);
        var running = new List<Task>();
        int completed = 0;
        try
        {
            foreach (var server in servers)
            {
                await slots.WaitAsync(ct);
                // A slot freed as cancellation arrives may still be granted: start nothing more then.
                if (ct.IsCancellationRequested) break;
                running.Add(RunAsync(server));
            }
        }
        catch (OperationCanceledException) { }
        await Task.WhenAll(running);
        ct.ThrowIfCancellationRequested();

        async Task RunAsync(ServerProfile server)
        {
            try
            {
                await report(new(server, true, null, Volatile.Read(ref completed), servers.Count));
                long? latency;
                try { latency = await probe(server, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception) { latency = null; }
                await report(new(server, false, latency, Interlocked.Increment(ref completed), servers.Count));
            }
            finally { slots.Release(); }
        }
    }
}

public sealed record ProbeResult(bool Success, long? LatencyMs, bool TimedOut);
public sealed record ServerProbeProgress(ServerProfile Server, int Index, int Total, ProbeResult Result);
public sealed record ServerSelection(ServerProfile? Server, bool TimedOut);

public static class SelectionOptions
{
    /// <summary>How long one server may take to prove it reaches the internet.</summary>
    public static TimeSpan ProbeTimeout { get; } = TimeSpan.FromSeconds(12);
}

public static class ServerSelector
{
    /// <summary>
    /// Probes the servers in the given order, one at a time, and returns the first that reaches the
    /// internet; past <paramref name="overall"/> it returns no server with TimedOut.
    /// </summary>
    public static async Task<ServerSelection> SelectAsync(IReadOnlyList<ServerProfile> servers, Func<ServerProfile, CancellationToken, Task<long?>> probe,
        TimeSpan overall, IProgress<ServerProbeProgress>? progress, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(overall);
        for (int i = 0; i < servers.Count; i++)
        {
            ProbeResult result;
            try
            {
                var latency = await probe(servers[i], deadline.Token);
                result = new(latency is not null, latency, false);
            }
            catch (OperationCanceledException) when (!deadline.IsCancellationRequested) { result = new(false, null, true); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new(null, true); }
            catch (Exception exception) when (exception is not OperationCanceledException) { result = new(false, null, false); }
            progress?.Report(new(servers[i], i + 1, servers.Count, result));
            if (result.Success) return new(servers[i], false);
        }
        return new(null, false);
    }
}
