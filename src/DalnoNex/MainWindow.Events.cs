/*
 * Handles the window's lifecycle and tray events. Loading calls the account refresh and can
 * auto-connect in TUN mode, sets startupReady, then runs an update check. Activation refreshes are
 * held back until startupReady is set. Closing either hides the window to the tray or exits, and
 * the timer shows how long the connection has been up.
 */
using System.ComponentModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace DalnoNex;

/// <summary>
/// Single-window, tray-resident launcher.
/// </summary>
public partial class MainWindow : Window
{
    async void OnLoadedAsync(object? sender, RoutedEventArgs e)
    {
        // startupReady is set in the finally block so that a throwing refresh or connect still
        // lets OnActivatedAsync work.
        try
        {
            if (!App.Preview) await RefreshAccountAsync(true);
            if (autoTun)
            {
                settings.Tun = true;
                TunRadio.IsChecked = true;
                await ConnectAsync();
            }
        }
        finally { startupReady = true; }
        if (!App.Preview) await CheckUpdateAsync(false);
    }

    /// <summary>
    /// Cancel is set before any await because the close decision must be made synchronously; once
    /// exiting is set, the close goes through.
    /// </summary>
    async void OnClosingAsync(object? sender, CancelEventArgs e)
    { if (exiting) return; e.Cancel = true; if (TrayCheck.IsChecked == true && !App.Preview) { Hide(); tray.ShowBalloonTip(1500, "Cosmos работает в трее", "Откройте Cosmos рядом с часами. Для завершения выберите «Выйти».", Forms.ToolTipIcon.Info); }
      else await ExitAsync(); }
    void OnTimerTick(object? sender, EventArgs e)
    { if (tunnel.IsRunning && !connecting) { ConnectionDetail.Text = $"{Selected?.Name} · {DateTimeOffset.Now - connectedAt:hh\\:mm\\:ss}"; } }
    /// <summary>
    /// The refresh runs at most once per 15 seconds since lastAccountSync, and never while an auth
    /// dialog is open.
    /// </summary>
    async void OnActivatedAsync(object? sender, EventArgs e)
    { if (startupReady && !App.Preview && !authOpen && DateTimeOffset.UtcNow - lastAccountSync > TimeSpan.FromSeconds(15)) await RefreshAccountAsync(true); }

    /// <summary>
    /// The busy flag rejects overlapping calls. Render runs in finally so the UI updates even when
    /// stopping fails.
    /// </summary>
    async Task DisconnectAsync()
    { if (busy || exiting) return; busy = true; try { await tunnel.StopAsync(); } catch (Exception ex) { ShowNotice(SafeMessage(ex)); } finally { busy = false; Render(); } }
    async void OnTrayStopClickAsync(object? sender, EventArgs e) => await Dispatcher.InvokeAsync<Task>(DisconnectAsync);
    async void OnTrayExitClickAsync(object? sender, EventArgs e) => await Dispatcher.InvokeAsync<Task>(ExitAsync);

    void ShowTunnelNotice(string message)
    {
        // Messages of 600 characters or more are not shown, but the view is still re-rendered.
        if (message.Length < 600) ShowNotice(message);
        Render();
    }
}
