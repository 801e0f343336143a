/*
 * Runs the main window of a Windows tunnel client. The constructor loads stored settings, creates
 * a TunnelService around the bundled engine executable, builds the tray icon, and starts a
 * one-second timer that keeps re-rendering. Render reads the settings, the busy and connecting
 * flags and the tunnel state, and writes them into the named controls. ConnectAsync lets only one
 * connect or disconnect run at a time, using a semaphore and a linked token that cancels after 35
 * seconds. Preview mode replaces the settings with demo data and skips saving and system changes,
 * and CaptureUiAsync renders views to PNG files.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Windows.Media.Animation;
using System.Security.Principal;
using DalnoNex.Core;
using Shapes = System.Windows.Shapes;

namespace DalnoNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaced by an empty Settings when loading fails, and by demo data in preview; Save writes
    /// it back.
    /// </summary>
    private Settings settings;
    private readonly TunnelService tunnel;
    private readonly Forms.NotifyIcon tray;
    /// <summary>
    /// Keyed by server id; PreviewData fills it with fixed demo values.
    /// </summary>
    private readonly Dictionary<string, int?> latency = [];
    /// <summary>
    /// Holds a single slot; ConnectAsync takes it with a zero timeout, so a second request while
    /// one runs returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Each tick runs Render and then OnTimerTick, so elapsed time and status text refresh without
    /// other events.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool exiting, initialized, busy;
    private DateTimeOffset connectedAt;
    private UpdateInfo? update;
    private bool authOpen;
    private bool accountSync;
    private bool startupReady;
    private TrialStatus trial;
    private string? rejectedAccountToken;
    /// <summary>
    /// Token source for the connect or disconnect in progress, linked to lifetime; the finally
    /// block of ConnectAsync disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? activeOperation;
    /// <summary>
    /// True only while a start is in progress, not a stop; status text and notices are copied into
    /// ActivityText only while it is set.
    /// </summary>
    private bool connecting;
    private Func<ServerProfile, CancellationToken, Task<int?>>? previewProbe;
    private bool serverListHandlers;
    private bool buildingServers;
    private int scrollIntent;
    private Func<ServerProfile, CancellationToken, Task<long?>>? previewConnectionProbe;
    private bool choosingServer;
    private bool updatingServerFilters;
    /// <summary>
    /// The animation state applied last; its empty starting value means the first AnimateConnection
    /// call always applies a state.
    /// </summary>
    private string motionState = "";
    private readonly AccountApi accounts = new();
    /// <summary>
    /// Parent of every activeOperation token, so cancelling it also cancels a connect that is in
    /// flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly bool autoTun;
    private DateTimeOffset lastAccountSync = DateTimeOffset.MinValue;
    private string activity = "Выполняем запрос…";
    private readonly Dictionary<string, ServerRow> serverRows = [];
    /// <summary>
    /// Result of the last connect attempt for each server id: the latency verified by the tunnel,
    /// or null on failure, stamped with UTC time.
    /// </summary>
    private readonly Dictionary<string, (long? LatencyMs, DateTimeOffset CheckedAt)> connectionChecks = [];
    /// <summary>
    /// Ids of servers with a connect attempt running; ConnectAsync adds the id before StartAsync
    /// and removes it in finally.
    /// </summary>
    private readonly HashSet<string> checkingServers = [];

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);

    /// <summary>
    /// Falls back to the first server when none matches IsSelectedServer, and is null when there is
    /// no profile or the server list is empty.
    /// </summary>
    private ServerProfile? Selected => settings.Profile?.Servers.FirstOrDefault(IsSelectedServer) ?? settings.Profile?.Servers.FirstOrDefault();

    public MainWindow(bool autoTun = false)
    {
        InitializeComponent();
        this.autoTun = autoTun;
        var hooks = new WindowHooks { owner = this };
        SizeChanged += hooks.Window_SizeChanged;
        // The native window handle exists only once SourceInitialized fires, so the DWM call is
        // deferred to it; the int is passed by reference with its 4-byte size.
        SourceInitialized += (_, _) =>
        {
            var rounded = 2;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref rounded, 4);
        };
        // A read failure leaves empty settings, so the user appears signed out and sees a notice
        // asking them to sign in.
        try { settings = LocalStore.Load(); }
        catch { settings = new Settings(); ShowNotice("Не удалось прочитать сохранённые данные. Войдите в аккаунт заново."); }
        // Preview runs get a separate data subfolder so their tunnel files stay apart from the
        // real store.
        tunnel = new TunnelService(Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe"), App.Preview ? Path.Combine(LocalStore.DirectoryPath, "preview") : LocalStore.DirectoryPath, 20808);
        // Marshalled onto the dispatcher before it touches controls; status text is shown only
        // while a connection is starting.
        tunnel.StatusChanged += text => Dispatcher.InvokeAsync(() => { if (connecting) { activity = text; ActivityText.Text = text; } });
        tray = new Forms.NotifyIcon
        {
            Text = "DalnoNex",
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Drawing.SystemIcons.Application,
            Visible = !App.Preview
        };
        tray.DoubleClick += hooks.TrayOpenRequested;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть Cosmos", null, hooks.TrayOpenRequested);
        menu.Items.Add("Отключиться", null, OnTrayStopClickAsync);
        menu.Items.Add("Выйти", null, OnTrayExitClickAsync);
        tray.ContextMenuStrip = menu;
        Closing += OnClosingAsync;
        // The two radios are set as opposites, both from settings.Tun.
        TunRadio.IsChecked = settings.Tun;
        ProxyRadio.IsChecked = !settings.Tun;
        TrayCheck.IsChecked = settings.CloseToTray;
        initialized = true;
        timer.Tick += (_, _) => Render();
        timer.Tick += OnTimerTick;
        timer.Start();
        // Runs before the first Render, so the demo profile replaces whatever was loaded above.
        if (App.Preview) PreviewData();
        Render();
        Page("home");
        Activated += OnActivatedAsync;
        Loaded += OnLoadedAsync;
    }

    /// <summary>
    /// Builds a fixed three-server demo profile that expires 31 days from now, selects demo1 and
    /// seeds latencies of 48, 71 and 89 ms. Only demo1 carries a server address and port.
    /// </summary>
    private void PreviewData()
    {
        settings = new Settings
        {
            AccountToken = new string('a', 43),
            AccountSubscriptionUrl = "https://sub.connect.example/demo",
            Profile = new SubscriptionProfile(
                "https://sub.connect.example/demo",
                "Cosmos",
                [
                    new("demo1", "🇷🇺 Россия · Москва", new System.Text.Json.Nodes.JsonObject { ["server"] = "example.invalid", ["server_port"] = 443 }),
                    new("demo2", "🇩🇪 Германия · Франкфурт", new System.Text.Json.Nodes.JsonObject()),
                    new("demo3", "🇳🇱 Нидерланды · Амстердам", new System.Text.Json.Nodes.JsonObject())
                ],
                DateTimeOffset.Now.AddDays(31),
                0,
                0)
        };
        settings.SelectedId = "demo1";
        latency["demo1"] = 48;
        latency["demo2"] = 71;
        latency["demo3"] = 89;
    }

    private void Save()
    {
        // Preview data is never persisted.
        if (App.Preview) return;
        // Copies the tray checkbox into settings before writing, so that option is saved on every
        // Save call.
        settings.CloseToTray = TrayCheck.IsChecked == true;
        LocalStore.Save(settings);
    }

    private void ShowNotice(string message)
    {
        // During a connect the message also replaces the activity text, so errors show up there
        // too.
        if (connecting) { activity = message; ActivityText.Text = message; }
        Notice.Text = message;
        NoticeBox.Visibility = Visibility.Visible;
    }
    private void ClearNotice() => NoticeBox.Visibility = Visibility.Collapsed;
    private void Render()
    {
        // The stored profile is ignored while signed out, so every signed-out view matches the
        // no-profile state.
        var profile = SignedIn ? settings.Profile : null;
        // A tunnel that is running but still starting counts as connecting, not active.
        bool active = tunnel.IsRunning && !connecting;
        // Order of precedence: server check, then connecting, then active, then no profile, then
        // ready.
        ConnectionTitle.Text = choosingServer ? "Проверяем серверы…" : connecting ? "Подключаемся…" : active ? "Вы на связи" : profile == null ? "Начнём подключение" : "Готовы подключиться?";
        ConnectionTag.Text = connecting ? "ПОДКЛЮЧЕНИЕ" : active ? "ПОДКЛЮЧЕНО" : "НЕ ПОДКЛЮЧЕНО";
        ConnectionDetail.Text = connecting ? "Дождитесь проверки соединения" : active ? CountryFlags.Name(Selected?.Name ?? "") : profile == null ? "Добавьте ссылку из личного кабинета" : "Нажмите кнопку питания";
        ServerCardName.Text = Selected?.Name ?? "Добавьте подписку";
        ServerLatency.Text = Selected is { } ch ? ServerCheckText(ch) : "Ещё не проверен";
        if (Selected is { } latencyServer) ServerLatency.Foreground = ServerCheckBrush(latencyServer);
        StateDot.Fill = new SolidColorBrush(active ? Color.FromRgb(125, 220, 191) : Color.FromRgb(183, 165, 235));
        PowerButton.IsEnabled = !busy && SignedIn;
        AutoButton.IsEnabled = !busy && SignedIn && profile?.Servers.Count > 0;
        AutoButton.Content = active ? "Отключиться" : "Подобрать рабочий сервер";
        ProfileTitle.Text = profile?.Title ?? "Ваша подписка";
        // Days left are the ceiling of the fractional days, clamped at zero; with 2.1 days left
        // the text shows 3 дн., and past expiry it shows the expired message.
        ProfileDetail.Text = profile is null
            ? "Войдите в аккаунт — подписка загрузится автоматически."
            : $"{profile.Servers.Count} серверов · " + (profile.ExpiresAt is not { } exp
                ? "Срок — в личном кабинете"
                : exp > DateTimeOffset.Now
                ? $"До {profile.ExpiresAt:dd.MM.yyyy} · осталось {Math.Max(0, (int)Math.Ceiling((exp - DateTimeOffset.Now).TotalDays))} дн."
                : "Срок подписки истёк. Продлите её в личном кабинете.");
        ModeHint.Text = settings.Tun ? "Весь компьютер · TUN" : "Системный прокси · для браузеров и совместимых приложений";
        ProxyRadio.IsEnabled = !busy;
        TunRadio.IsEnabled = !busy;
        ServerList.IsEnabled = SignedIn;
        UpdateButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy && profile != null;
        PingButton.IsEnabled = !busy && profile != null;
        // The server list, animation, account, activity, routing and filter sections are rebuilt
        // on every pass, which includes every timer tick.
        BuildServers();
        AnimateConnection(connecting ? "busy" : active ? "active" : "idle");
        RenderAccount();
        RenderActivity();
        RenderRouting();
        RenderServerFilters();
    }

    private void Page(string name)
    {
        // The servers page needs a signed-in user; otherwise the home page is shown.
        if (name == "servers" && !SignedIn) name = "home";
        HomePage.Visibility = name == "home" ? Visibility.Visible : Visibility.Collapsed;
        ServersPage.Visibility = name == "servers" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = name == "settings" ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = name == "home" ? "Подключение" : name == "servers" ? "Серверы" : "Настройки";
        PageSubtitle.Text = App.Preview ? "Предпросмотр · демонстрационная подписка" : name == "home" ? "Один клик — и вы на связи" : name == "servers" ? "Выберите удобное расположение" : "Управляйте подключением и обновлениями";
        HomeNav.Tag = name == "home" ? "active" : null;
        ServersNav.Tag = name == "servers" ? "active" : null;
        SettingsNav.Tag = name == "settings" ? "active" : null;
        // Any name other than home or servers selects the settings page, which matches the title
        // logic above.
        var page = name == "home" ? (FrameworkElement)HomePage : name == "servers" ? ServersPage : SettingsPage;
        // The fade and 7-pixel slide-in run only when Windows client-area animation is enabled.
        if (SystemParameters.ClientAreaAnimation)
        {
            page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(180)));
            // A new transform on each call replaces the previous one, so an older slide cannot
            // keep running.
            var slide = new TranslateTransform();
            page.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    private void AnimateConnection(string next)
    {
        // Render calls this every second, so the early return keeps running animations from
        // restarting on each tick.
        if (motionState == next) return;
        motionState = next;
        ConnectionSpinner.Visibility = next == "busy" ? Visibility.Visible : Visibility.Collapsed;
        if (ConnectionSpinner.RenderTransform is RotateTransform rotation)
        {
            // Passing null removes the earlier animation before a new one may start.
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            if (next == "busy" && SystemParameters.ClientAreaAnimation)
                rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1000)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        PowerHalo.BeginAnimation(OpacityProperty, null);
        if (PowerHalo.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            if (next != "idle" && SystemParameters.ClientAreaAnimation)
            {
                // While busy the halo pulses every 650 ms and while active every 1500 ms,
                // reversing each time; in idle it stays still after being cleared.
                var pulse = new DoubleAnimation(0.94, 1.03, TimeSpan.FromMilliseconds(next == "busy" ? 650 : 1500)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
                PowerHalo.BeginAnimation(OpacityProperty, new DoubleAnimation(0.15, 0.65, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            }
        }
    }

    /// <summary>
    /// Writes connection.png, settings.png and login.png into the folder, and leaves the main
    /// window on the settings page.
    /// </summary>
    public async Task CaptureUiAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        ShowAccountOffer();
        await CaptureViewAsync(this, Path.Combine(folder, "connection.png"));
        Page("settings");
        await CaptureViewAsync(this, Path.Combine(folder, "settings.png"));

        var loginWindow = new AuthDialog(this, SkipSessionAction);
        loginWindow.Show();
        await CaptureViewAsync(loginWindow, Path.Combine(folder, "login.png"));
        loginWindow.Close();
    }

    private static async Task CaptureViewAsync(Window window, string file)
    {
        // The 250 ms wait outlasts the 180 ms page animation, so the capture shows the finished
        // layout.
        await Task.Delay(250);
        window.UpdateLayout();
        var view = (FrameworkElement)window.Content!;
        // Captures at 96 DPI with the element's ActualWidth and ActualHeight truncated to whole
        // pixels.
        var bitmap = new RenderTargetBitmap((int)view.ActualWidth, (int)view.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(view);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        await using var stream = File.Create(file);
        encoder.Save(stream);
    }

    private void Home_Click(object s, RoutedEventArgs e) => Page("home");
    private void Servers_Click(object s, RoutedEventArgs e) => Page("servers");
    private void Settings_Click(object s, RoutedEventArgs e) => Page("settings");
    private async void Cabinet_Click(object s, RoutedEventArgs e) => await OpenAccountCabinetAsync();
    private void Telegram_Click(object s, RoutedEventArgs e) => Open("https://t.me/example_channel");

    private static void Open(string url)
    {
        // Shell execute passes the URL to the default handler; any failure shows a message box
        // instead.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { MessageBox.Show("Не удалось открыть браузер. Откройте connect.example вручную.", "Cosmos"); }
    }

    public async Task ImportDeepLinkAsync(string link)
    {
        // Accepts only absolute URIs with the dalnonex scheme and the import host, and ignores the
        // link while busy or exiting.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "dalnonex" || uri.Host != "import" || busy || exiting) return;
        if (!SignedIn)
        {
            Page("home");
            ShowNotice("Войдите в аккаунт Cosmos. Его подписка загрузится автоматически.");
            await ShowLoginAsync(false);
        }
        else
        {
            await RefreshAccountAsync(false);
        }
    }
    private async void Refresh_Click(object s, RoutedEventArgs e)
    {
        if (SignedIn) await RefreshAccountAsync(false);
        else { Page("home"); await ShowLoginAsync(false); }
    }
    private async void Connect_Click(object s, RoutedEventArgs e) => await ConnectAsync();
    private async void ConnectSelected_Click(object s, RoutedEventArgs e)
    {
        Page("home");
        await ConnectAsync();
    }
    /// <summary>
    /// Toggles the tunnel: stops it when it is running, otherwise checks the subscription and
    /// starts it with the selected server.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (exiting || busy) return;
        if (!SignedIn) { Page("home"); await ShowLoginAsync(false); return; }
        if (Selected is null)
        {
            if (!SignedIn) await ShowLoginAsync(false);
            else await OpenAccountCabinetAsync();
            return;
        }
        // A zero timeout means the attempt returns at once if another operation holds the
        // semaphore.
        if (!await operation.WaitAsync(0)) return;
        busy = true;
        connecting = !tunnel.IsRunning;
        activeOperation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The 35-second cap cancels a start that hangs.
        activeOperation.CancelAfter(TimeSpan.FromSeconds(35));
        activity = connecting ? "Подключаемся к серверу…" : "Отключаемся…";
        // Stays null on the stop, preview and expired paths, so the catch and finally blocks touch
        // the check tables only after a start was attempted.
        string? checkedId = null;
        Render();
        try
        {
            // Returning inside try still runs finally, which releases the semaphore and resets the
            // flags.
            if (App.Preview) { ShowNotice("Предпросмотр интерфейса: системные настройки не изменяются."); return; }
            if (tunnel.IsRunning) { await tunnel.StopAsync(); ShowNotice("Отключено. Настройки подключения восстановлены."); }
            else
            {
                if (settings.Profile?.ExpiresAt is { } expires && expires <= DateTimeOffset.Now)
                {
                    ShowNotice("Подписка истекла. Продлите её в личном кабинете, затем нажмите «Обновить».");
                    return;
                }
                bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (settings.Tun && !elevated)
                {
                    // Settings are saved first so the elevated process reads the chosen TUN mode.
                    Save();
                    if (MessageBox.Show("Для режима «Весь компьютер» Cosmos перезапустится с правами администратора. Разрешите запрос Windows.", "Подключение TUN", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
                    // Relaunches the executable with the runas verb, passing the current process
                    // id after --wait-parent, then this instance exits.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", Arguments = "--connect-tun --wait-parent " + Environment.ProcessId });
                    await ExitAsync();
                    return;
                }
                var server = Selected!;
                checkedId = server.Id;
                // Clears the old result so this server shows as being checked rather than showing
                // stale latency.
                connectionChecks.Remove(checkedId);
                checkingServers.Add(checkedId);
                ShowNotice($"Подключаемся к «{server.Name}»…");
                await tunnel.StartAsync(server, settings.Tun, activeOperation.Token, settings.Routing);
                connectedAt = DateTimeOffset.Now;
                connectionChecks[checkedId] = (tunnel.LastVerifiedLatencyMs, DateTimeOffset.UtcNow);
                ClearNotice();
            }
        }
        catch (Exception ex)
        {
            // A cancellation, including the 35-second timeout, records no result; any other error
            // records a failed check with null latency.
            if (checkedId is not null && ex is not OperationCanceledException) connectionChecks[checkedId] = (null, DateTimeOffset.UtcNow);
            ShowNotice(SafeMessage(ex));
        }
        finally
        {
            if (checkedId is not null) checkingServers.Remove(checkedId);
            // Resets the flags, disposes the token source, releases the semaphore and re-renders,
            // on every path through the try block.
            busy = false; connecting = false; activeOperation?.Dispose(); activeOperation = null; operation.Release(); Render();
        }
    }
}
