using System.Diagnostics;
using System.IO.Compression;
using DalnoNex.Core;
using DalnoNex.Stubs;

namespace DalnoNex.Tests;

[Collection("api")]
public class UpdateTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly ConnectServer server = new(TunnelService.FreePort(), []);

    public UpdateTests()
    {
        // One entry of 300,000 random bytes, whose length the apply test checks after extraction.
        var archive = Path.Combine(folder, "cosmos-0.4.0.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("DalnoNex.bin").Open())
            entry.Write(System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_000));
        server.Release = new(archive, 9, "0.4.0");
        server.Start();
        Environment.SetEnvironmentVariable("DALNONEX_API_URL", server.Root);
    }

    public void Dispose() => server.Dispose();

    [Fact]
    public async Task ChecksDownloadsAndVerifiesTheRelease()
    {
        var update = await UpdateService.CheckAsync();
        Assert.Equal((9, "0.4.0", new FileInfo(server.Release!.Path).Length), (update.VersionCode, update.VersionName, update.Size));
        var reports = new List<double>();
        var file = await UpdateService.DownloadAsync(update, new Progress(reports.Add), CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(server.Release.Path), File.ReadAllBytes(file));
        Assert.Equal(100, reports[^1]);
        Assert.True(reports.Count > 1 && reports.SequenceEqual(reports.Order()));

        // With a hash that does not match the downloaded bytes, the download must throw, and the
        // file from the good download must be gone.
        var forged = update with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(forged, new Progress(_ => { }), CancellationToken.None));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task AppliesTheArchiveOnceTheProgramHasExited()
    {
        var program = Path.Combine(folder, "program");
        Directory.CreateDirectory(program);
        File.WriteAllText(Path.Combine(program, "DalnoNex.bin"), "old");
        var archive = Path.Combine(folder, "copy.zip");
        File.Copy(server.Release!.Path, archive);
        // A short sleep process plays the running program; ApplyAsync has to wait for it to exit
        // before replacing files.
        using var running = Process.Start("sleep", "1");
        var watch = Stopwatch.StartNew();
        // Arguments are the flag, archive path, program folder and the id of the process to wait
        // for.
        await UpdateService.ApplyAsync(["--apply-update", archive, program, running.Id.ToString()]);
        Assert.True(running.HasExited && watch.ElapsedMilliseconds >= 500);
        // The old file is replaced by the archive's entry, and the archive is deleted afterwards.
        Assert.Equal(300_000, new FileInfo(Path.Combine(program, "DalnoNex.bin")).Length);
        Assert.False(File.Exists(archive));
    }

    /// <summary>
    /// Reports synchronously so that the list is complete and in order when checked.
    /// </summary>
    sealed class Progress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
