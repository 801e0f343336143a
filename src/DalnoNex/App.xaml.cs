using System;
using System.Diagnostics;
using DalnoNex.Core;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalnoNex;
public partial class App : Application
{
    static string InstanceId = "DalnoNex-" + WindowsIdentity.GetCurrent().User?.Value.Replace('-', '_');
    Mutex? mutex;
    public static bool Preview { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Watchdog mode needs exactly three arguments, with the parent process id as the second.
        if (e.Args.Length == 3 && e.Args[0] == "--proxy-watchdog" && int.TryParse(e.Args[1], out int watchdogParent)) { await TunnelService.RunProxyWatchdogAsync(watchdogParent, e.Args[2]); Shutdown(); return; }
        if (e.Args.Length >= 4 && e.Args[0] == "--apply-update") { await UpdateService.ApplyAsync(e.Args); Shutdown(); return; }
        int waitParent = System.Array.IndexOf(e.Args, "--wait-parent");
        // Waits up to 30 seconds for the given process. An ArgumentException means the process is
        // already gone, so startup goes on; any other failure, including the timeout's
        // cancellation, exits with code 1.
        if (waitParent >= 0 && e.Args.Length > waitParent + 1 && int.TryParse(e.Args[waitParent + 1], out int parentId))
        {
            try
            {
                using var parent = Process.GetProcessById(parentId);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await parent.WaitForExitAsync(timeout.Token);
            }
            catch (ArgumentException) { }
            catch { Shutdown(1); return; }
        }
        Preview = e.Args.Contains("--preview") || e.Args.Contains("--capture-ui");
        // With the process id in the name, a preview never finds or signals a normal instance or
        // another preview.
        if (Preview) InstanceId += "-preview-" + System.Environment.ProcessId;
        // isNew is false when another process of this user already holds the name, and then this
        // process does not own the mutex.
        mutex = new Mutex(initiallyOwned: true, @"Local\" + InstanceId, out var isNew);
        string link = e.Args.FirstOrDefault(x => x.StartsWith("dalnonex://", System.StringComparison.OrdinalIgnoreCase)) ?? "";
        if (!isNew)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceId, PipeDirection.Out);
                await pipe.ConnectAsync(2000);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                // When there is no link an empty line is sent, and the receiver then only shows
                // its window.
                await writer.WriteLineAsync(link);
            }
            catch { System.Windows.MessageBox.Show("Cosmos уже запущен. Откройте его через значок рядом с часами.", "Cosmos"); }
            Shutdown();
            return;
        }
        try
        {
            MainWindow window = new(e.Args.Contains("--connect-tun"));
            MainWindow = window;
            window.Show();
            int captureIndex = System.Array.IndexOf(e.Args, "--capture-ui");
            if (captureIndex >= 0 && e.Args.Length > captureIndex + 1)
            {
                // Capture mode returns before the pipe listener starts, so it never receives
                // links.
                await window.CaptureUiAsync(e.Args[captureIndex + 1]);
                return;
            }
            if (link != "") await window.ImportDeepLinkAsync(link);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        // A fresh server is made for each connection, and CurrentUserOnly limits
                        // clients to the same user.
                        await using NamedPipeServerStream server = new(InstanceId, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                        await server.WaitForConnectionAsync();
                        using StreamReader reader = new StreamReader(server);
                        string? line = await reader.ReadLineAsync();
                        // A null line or one of 4096 characters or more is ignored. Window work is
                        // marshalled to the UI thread.
                        if (line != null && line.Length < 4096) await Dispatcher.InvokeAsync(async () =>
                        {
                            window.Show(); window.WindowState = WindowState.Normal; window.Activate(); if (line != "") await window.ImportDeepLinkAsync(line);
                        });
                    }
                    catch { await Task.Delay(2000); }
                }
            });
        }
        catch (Exception error)
        {
            if (Preview)
            {
                int captureIndex = System.Array.IndexOf(e.Args, "--capture-ui");
                // A failed preview writes the exception to capture-error.txt in the capture folder
                // instead of showing a dialog.
                if (captureIndex >= 0 && e.Args.Length > captureIndex + 1) { Directory.CreateDirectory(e.Args[captureIndex + 1]); File.WriteAllText(Path.Combine(e.Args[captureIndex + 1], "capture-error.txt"), error.ToString()); }
                Shutdown(1);
                return;
            }
            System.Windows.MessageBox.Show("Не удалось запустить Cosmos. Проверьте, что архив полностью распакован в отдельную папку.", "Cosmos");
            Shutdown(1);
        }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws when this process does not own the mutex, as in an instance that
        // found one already running. The catch lets exit go on.
        try { mutex?.ReleaseMutex(); }
        catch { }
        mutex?.Dispose();
        base.OnExit(e);
    }
}
