/*
 * Drives the self-update. CheckAsync fetches a release description from the account service's base
 * address and validates it. DownloadAsync streams the archive into the temp folder while hashing
 * it. LaunchInstaller copies the whole program folder to temp and starts that copy with
 * --apply-update. The copy, in ApplyAsync, waits for the old process to exit, extracts the archive
 * over the program folder and starts the program again. Running from a copy is what lets the
 * original files be overwritten. CreateShortcuts stands apart, adding shortcuts and a link scheme
 * for the current user.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DalnoNex;

/// <summary>
/// Checks for a new release, downloads and verifies it, and replaces the program's folder with it.
/// </summary>
public static class UpdateService
{
    public static async Task<UpdateInfo> CheckAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var update = await http.GetFromJsonAsync<UpdateInfo>(new Uri(AccountApi.BaseAddress, "updates/windows.json"), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Пустой ответ сервера обновлений.");
        // Rejects a description that lacks an absolute download URL, a SHA-256 of 64 hex digits or
        // a positive size. These are the values DownloadAsync depends on.
        if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out _) || update.Sha256 is null
            || !Regex.IsMatch(update.Sha256, "^[0-9a-fA-F]{64}$") || update.Size <= 0)
            throw new InvalidDataException("Сервер обновлений прислал неполные данные. Повторите позже.");
        // Null notes become an empty list, so callers can enumerate them without a null check.
        return update with { Notes = update.Notes ?? [] };
    }

    /// <summary>Saves the archive to the temp folder; a file whose size or SHA-256 differ is deleted and refused.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress, CancellationToken ct)
    {
        // The name depends only on VersionCode, so a retry for the same version overwrites the
        // earlier file; File.Create truncates it.
        var path = Path.Combine(Path.GetTempPath(), $"DalnoNex-update-{update.VersionCode}.zip");
        // There is no overall timeout because the archive can be large; only ct ends a slow
        // download.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        try
        {
            // ResponseHeadersRead streams the body instead of buffering all of it in memory first.
            using (var response = await http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                int read;
                // The loop also stops once more than Size bytes have arrived. With Size 100000 and
                // 81920-byte reads, two reads give 163840, the third pass exits, and the size
                // check below fails.
                while ((read = await source.ReadAsync(buffer, ct)) > 0 && received <= update.Size)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Capped at 100 for streams that run past the expected size.
                    progress.Report(Math.Min(100, received * 100.0 / update.Size));
                }
            }
            // Both the byte count and the hash must match. The comparison ignores case because
            // Convert.ToHexString returns uppercase.
            if (received != update.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Загруженное обновление повреждено. Повторите загрузку позже.");
            return path;
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial file. The file stream has
            // already been closed by the inner using block.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Starts a copy of the program that replaces this folder once this process has exited.</summary>
    public static void LaunchInstaller(string archive)
    {
        // AppContext.BaseDirectory ends with a separator; trimming it gives the plain folder path
        // used below and passed to the updater.
        var programFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // A new folder with an 8-hex-digit suffix for each launch, so File.Copy below never meets
        // an existing file.
        var copy = Path.Combine(Path.GetTempPath(), "DalnoNex-updater-" + Guid.NewGuid().ToString("N")[..8]);
        foreach (var file in Directory.EnumerateFiles(programFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(programFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The copy runs under this executable's file name. It gets the archive, the program folder
        // and this process id, which ApplyAsync reads as args[1] to args[3] after the flag.
        Process.Start(Path.Combine(copy, Path.GetFileName(Environment.ProcessPath!)),
            ["--apply-update", archive, programFolder, Environment.ProcessId.ToString()]);
    }

    /// <summary>`--apply-update ARCHIVE APPDIR PID`: waits for PID, extracts over APPDIR and starts the program again.</summary>
    public static async Task ApplyAsync(string[] args)
    {
        string archive = args[1], programFolder = args[2];
        try
        {
            // An ArgumentException means the old process has already gone, and extraction goes
            // ahead at once.
            using var parent = Process.GetProcessById(int.Parse(args[3]));
            await parent.WaitForExitAsync();
        }
        catch (ArgumentException) { }
        // Existing files are overwritten. Files found only in the old folder remain, because
        // extraction deletes nothing.
        ZipFile.ExtractToDirectory(archive, programFolder, overwriteFiles: true);
        // The archive is deleted only after extraction succeeds; if extraction throws, it stays in
        // temp.
        File.Delete(archive);
        var program = Path.Combine(programFolder, Path.GetFileName(Environment.ProcessPath!));
        // The program restarts only if the folder still holds an executable of this name, with the
        // program folder as its working directory.
        if (File.Exists(program)) Process.Start(new ProcessStartInfo(program) { WorkingDirectory = programFolder });
    }

    /// <summary>Start-menu and desktop shortcuts, and dalnonex:// links for the current user (Windows only).</summary>
    public static void CreateShortcuts()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Ярлыки создаются только в Windows.");
        var program = Environment.ProcessPath!;
        // WScript.Shell is reached through late-bound COM, so each shortcut member is called by
        // name through reflection.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("WScript.Shell недоступен.");
        var shell = Activator.CreateInstance(shellType)!;
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            // The same fixed shortcut name is used in both folders, so a second call overwrites
            // the earlier shortcuts.
            var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [Path.Combine(Environment.GetFolderPath(folder), "Cosmos.lnk")])!;
            var linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, [program]);
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, [Path.GetDirectoryName(program)]);
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        // The scheme is registered under the current user's Classes key, so no elevation is
        // needed. The empty "URL Protocol" value marks it as a link handler, and the command
        // passes the clicked link as the quoted first argument.
        using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dalnonex");
        protocol.SetValue("", "URL:Cosmos");
        protocol.SetValue("URL Protocol", "");
        using var command = protocol.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{program}\" \"%1\"");
    }
}
