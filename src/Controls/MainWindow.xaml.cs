using System.Text.Json.Nodes;
using DalnoNex.Core;

namespace DalnoNex;

public partial class MainWindow : System.Windows.Window
{
    internal System.Windows.Controls.Button HomeNav;
    internal System.Windows.Controls.Button ServersNav;
    internal System.Windows.Controls.Button SettingsNav;
    internal System.Windows.Controls.Grid Workspace;
    internal System.Windows.Controls.Button HeaderAccountButton;
    internal System.Windows.Controls.TextBlock PageTitle;
    internal System.Windows.Controls.TextBlock PageSubtitle;
    internal System.Windows.Controls.Border NoticeBox;
    internal System.Windows.Controls.TextBlock Notice;
    internal System.Windows.Controls.ScrollViewer HomePage;
    internal System.Windows.Controls.Border WelcomePanel;
    internal System.Windows.Controls.ColumnDefinition WelcomeArtColumn;
    internal System.Windows.Controls.TextBlock WelcomeTitle;
    internal System.Windows.Controls.TextBlock WelcomeDescription;
    internal System.Windows.Controls.Button WelcomeLogin;
    internal System.Windows.Controls.Button WelcomeRegister;
    internal System.Windows.Controls.StackPanel WelcomeArt;
    internal System.Windows.Controls.Border AccountOffer;
    internal System.Windows.Controls.TextBlock OfferTitle;
    internal System.Windows.Controls.TextBlock OfferDescription;
    internal System.Windows.Controls.Button TrialButton;
    internal System.Windows.Controls.Button OfferCabinetButton;
    internal System.Windows.Controls.Border ConnectionPanel;
    internal System.Windows.Controls.Border StateBadge;
    internal System.Windows.Shapes.Ellipse StateDot;
    internal System.Windows.Controls.TextBlock ConnectionTag;
    internal System.Windows.Shapes.Path ConnectionSpinner;
    internal System.Windows.Shapes.Ellipse PowerHalo;
    internal System.Windows.Controls.Button PowerButton;
    internal System.Windows.Controls.TextBlock ConnectionTitle;
    internal System.Windows.Controls.TextBlock ConnectionDetail;
    internal System.Windows.Controls.ContentControl HomeServerFlag;
    internal System.Windows.Controls.TextBlock ServerCardName;
    internal System.Windows.Controls.TextBlock ServerLatency;
    internal System.Windows.Controls.Button AutoButton;
    internal System.Windows.Controls.Border SubscriptionPanel;
    internal System.Windows.Controls.Button RefreshButton;
    internal System.Windows.Controls.TextBlock ProfileTitle;
    internal System.Windows.Controls.TextBlock ProfileDetail;
    internal System.Windows.Controls.Border ModePanel;
    internal System.Windows.Controls.TextBlock ModeHint;
    internal System.Windows.Controls.Grid ServersPage;
    internal System.Windows.Controls.ColumnDefinition ServerDetailColumn;
    internal System.Windows.Controls.Button PingButton;
    internal System.Windows.Controls.TextBox ServerSearch;
    internal System.Windows.Controls.Button FilterAll;
    internal System.Windows.Controls.Button FilterWorking;
    internal System.Windows.Controls.Button FilterFavorites;
    internal System.Windows.Controls.CheckBox SortServersCheck;
    internal System.Windows.Controls.TextBlock ServersCount;
    internal System.Windows.Controls.ListBox ServerList;
    internal System.Windows.Controls.TextBlock NoServers;
    internal System.Windows.Controls.Button ConnectSelectedButton;
    internal System.Windows.Controls.Border ServerDetailPanel;
    internal System.Windows.Controls.ContentControl DetailFlag;
    internal System.Windows.Controls.TextBlock DetailServerName;
    internal System.Windows.Controls.TextBlock DetailPing;
    internal System.Windows.Controls.ScrollViewer SettingsPage;
    internal System.Windows.Controls.TextBlock AccountName;
    internal System.Windows.Controls.Button AccountSignInButton;
    internal System.Windows.Controls.Button SignOutButton;
    internal System.Windows.Controls.RadioButton ProxyRadio;
    internal System.Windows.Controls.RadioButton TunRadio;
    internal System.Windows.Controls.TextBlock RoutingSummary;
    internal System.Windows.Controls.Button RoutingButton;
    internal System.Windows.Controls.TextBlock UpdateText;
    internal System.Windows.Controls.Button UpdateButton;
    internal System.Windows.Controls.ProgressBar UpdateProgress;
    internal System.Windows.Controls.CheckBox TrayCheck;
    internal System.Windows.Controls.Border ActivityBar;
    internal System.Windows.Controls.Button CancelActivity;
    internal System.Windows.Controls.TextBlock ActivityText;

    void InitializeComponent()
    {
        HomeNav = new System.Windows.Controls.Button();
        HomeNav.Click += Home_Click;
        ServersNav = new System.Windows.Controls.Button();
        ServersNav.Click += Servers_Click;
        SettingsNav = new System.Windows.Controls.Button();
        SettingsNav.Click += Settings_Click;

        var cabinetNavButton = new System.Windows.Controls.Button();
        cabinetNavButton.Click += Cabinet_Click;
        var telegramButton = new System.Windows.Controls.Button();
        telegramButton.Click += Telegram_Click;

        Workspace = new System.Windows.Controls.Grid();
        HeaderAccountButton = new System.Windows.Controls.Button();
        HeaderAccountButton.Click += HeaderAccount_Click;
        PageTitle = new System.Windows.Controls.TextBlock();
        PageSubtitle = new System.Windows.Controls.TextBlock();
        NoticeBox = new System.Windows.Controls.Border();
        Notice = new System.Windows.Controls.TextBlock();

        HomePage = new System.Windows.Controls.ScrollViewer();
        WelcomePanel = new System.Windows.Controls.Border();
        WelcomeArtColumn = new System.Windows.Controls.ColumnDefinition();
        WelcomeTitle = new System.Windows.Controls.TextBlock();
        WelcomeDescription = new System.Windows.Controls.TextBlock();
        WelcomeLogin = new System.Windows.Controls.Button();
        WelcomeLogin.Click += Login_Click;
        WelcomeRegister = new System.Windows.Controls.Button();
        WelcomeRegister.Click += Register_Click;
        WelcomeArt = new System.Windows.Controls.StackPanel();

        AccountOffer = new System.Windows.Controls.Border();
        OfferTitle = new System.Windows.Controls.TextBlock();
        OfferDescription = new System.Windows.Controls.TextBlock();
        TrialButton = new System.Windows.Controls.Button();
        TrialButton.Click += Trial_Click;
        OfferCabinetButton = new System.Windows.Controls.Button();
        OfferCabinetButton.Click += Cabinet_Click;
        var accountRefreshButton = new System.Windows.Controls.Button();
        accountRefreshButton.Click += AccountRefresh_Click;

        ConnectionPanel = new System.Windows.Controls.Border();
        StateBadge = new System.Windows.Controls.Border();
        StateDot = new System.Windows.Shapes.Ellipse();
        ConnectionTag = new System.Windows.Controls.TextBlock();
        ConnectionSpinner = new System.Windows.Shapes.Path();
        PowerHalo = new System.Windows.Shapes.Ellipse();
        PowerButton = new System.Windows.Controls.Button();
        PowerButton.Click += Connect_Click;
        ConnectionTitle = new System.Windows.Controls.TextBlock();
        ConnectionDetail = new System.Windows.Controls.TextBlock();
        HomeServerFlag = new System.Windows.Controls.ContentControl();
        ServerCardName = new System.Windows.Controls.TextBlock();
        ServerLatency = new System.Windows.Controls.TextBlock();
        var chooseServerButton = new System.Windows.Controls.Button();
        chooseServerButton.Click += Servers_Click;
        AutoButton = new System.Windows.Controls.Button();
        AutoButton.Click += Auto_Click;

        SubscriptionPanel = new System.Windows.Controls.Border();
        RefreshButton = new System.Windows.Controls.Button();
        RefreshButton.Click += Refresh_Click;
        ProfileTitle = new System.Windows.Controls.TextBlock();
        ProfileDetail = new System.Windows.Controls.TextBlock();
        var profileCabinetButton = new System.Windows.Controls.Button();
        profileCabinetButton.Click += Cabinet_Click;

        ModePanel = new System.Windows.Controls.Border();
        var modeSettingsButton = new System.Windows.Controls.Button();
        modeSettingsButton.Click += Settings_Click;
        ModeHint = new System.Windows.Controls.TextBlock();

        ServersPage = new System.Windows.Controls.Grid();
        ServerDetailColumn = new System.Windows.Controls.ColumnDefinition();
        PingButton = new System.Windows.Controls.Button();
        PingButton.Click += Ping_Click;
        ServerSearch = new System.Windows.Controls.TextBox();
        ServerSearch.TextChanged += Search_Changed;
        FilterAll = new System.Windows.Controls.Button();
        FilterAll.Click += ServerFilter_Click;
        FilterWorking = new System.Windows.Controls.Button();
        FilterWorking.Click += ServerFilter_Click;
        FilterFavorites = new System.Windows.Controls.Button();
        FilterFavorites.Click += ServerFilter_Click;
        SortServersCheck = new System.Windows.Controls.CheckBox();
        SortServersCheck.Checked += SortServers_Changed;
        SortServersCheck.Unchecked += SortServers_Changed;
        ServersCount = new System.Windows.Controls.TextBlock();
        ServerList = new System.Windows.Controls.ListBox();
        ServerList.SelectionChanged += Server_Changed;
        ServerList.PreviewKeyDown += ServerList_PreviewKeyDown;
        ServerList.PreviewMouseWheel += ServerList_PreviewMouseWheel;
        NoServers = new System.Windows.Controls.TextBlock();
        ConnectSelectedButton = new System.Windows.Controls.Button();
        ConnectSelectedButton.Click += ConnectSelected_Click;
        ServerDetailPanel = new System.Windows.Controls.Border();
        DetailFlag = new System.Windows.Controls.ContentControl();
        DetailServerName = new System.Windows.Controls.TextBlock();
        DetailPing = new System.Windows.Controls.TextBlock();

        SettingsPage = new System.Windows.Controls.ScrollViewer();
        AccountName = new System.Windows.Controls.TextBlock();
        AccountSignInButton = new System.Windows.Controls.Button();
        AccountSignInButton.Click += Login_Click;
        SignOutButton = new System.Windows.Controls.Button();
        SignOutButton.Click += Logout_Click;
        ProxyRadio = new System.Windows.Controls.RadioButton();
        ProxyRadio.Checked += Mode_Changed;
        TunRadio = new System.Windows.Controls.RadioButton();
        TunRadio.Checked += Mode_Changed;
        RoutingSummary = new System.Windows.Controls.TextBlock();
        RoutingButton = new System.Windows.Controls.Button();
        RoutingButton.Click += Routing_Click;
        UpdateText = new System.Windows.Controls.TextBlock();
        UpdateButton = new System.Windows.Controls.Button();
        UpdateButton.Click += Update_Click;
        UpdateProgress = new System.Windows.Controls.ProgressBar();
        TrayCheck = new System.Windows.Controls.CheckBox();
        var installButton = new System.Windows.Controls.Button();
        installButton.Click += Install_Click;

        ActivityBar = new System.Windows.Controls.Border();
        CancelActivity = new System.Windows.Controls.Button();
        CancelActivity.Click += CancelActivity_Click;
        ActivityText = new System.Windows.Controls.TextBlock();
    }

    sealed record ServerRow(System.Windows.Controls.ListBoxItem Item, System.Windows.Controls.TextBlock Title, System.Windows.Controls.TextBlock Status, System.Windows.Controls.TextBlock SelectedHint, System.Windows.Controls.Button Favorite);
    bool IsSelectedServer(DalnoNex.Core.ServerProfile x)=>x.Id==settings.SelectedId;
    bool IsSelectedProfile(DalnoNex.Core.ServerProfile x)=>x.Id==settings.SelectedId;
    bool CanApplyAccountRefresh(string? token, DalnoNex.Core.SubscriptionProfile? cachedProfile, string? cachedUrl)=>AccountRefresh.CanApply(token,settings.AccountToken,busy,exiting,authOpen)&&AccountRefresh.CacheUnchanged(cachedProfile,settings.Profile,cachedUrl,settings.AccountSubscriptionUrl);
    bool IsCurrentServer(DalnoNex.Core.ServerProfile x)=>x.Id==settings.SelectedId;

    static System.Threading.Tasks.Task SkipSessionAction(AccountSession session, string value, System.Threading.CancellationToken ct) => System.Threading.Tasks.Task.CompletedTask;

    static async System.Threading.Tasks.Task<DalnoNex.Core.SubscriptionProfile> FetchProfileAsync(string url, string device, System.Threading.CancellationToken ct)
    {
        using var client = new DalnoNex.Core.SubscriptionClient();
        return await client.FetchAsync(url, device, ct).ConfigureAwait(false);
    }

    sealed class ServerProbeScope
    {
        public MainWindow owner = null!;
        public System.Threading.CancellationTokenSource cancel = null!;

        internal int FailedCheckRank(DalnoNex.Core.ServerProfile s)
        {
            if (!owner.RecentCheck(s.Id, out long? result) || result.HasValue)
                return 0;

            return 1;
        }

        internal int LatencyRank(DalnoNex.Core.ServerProfile s)
        {
            return owner.latency.GetValueOrDefault(s.Id).GetValueOrDefault(int.MaxValue);
        }

        internal void ReportProgress(DalnoNex.Core.ServerProbeProgress p)
        {
            if (!owner.choosingServer || owner.activeOperation != cancel)
                return;

            owner.activity = $"Проверяем интернет: {p.Index}/{p.Total} · {CountryFlags.Name(p.Server.Name)}";
            owner.ShowNotice(owner.activity);
        }

        internal async System.Threading.Tasks.Task<long?> ProbeConnectionAsync(DalnoNex.Core.ServerProfile server, System.Threading.CancellationToken ct)
        {
            long? result;

            if (App.Preview)
                result = owner.previewConnectionProbe == null ? null : await owner.previewConnectionProbe(server, ct);
            else
                result = await DalnoNex.Core.TunnelService.ProbeServerAsync(System.IO.Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe"), LocalStore.DirectoryPath, server, ct);

            ct.ThrowIfCancellationRequested();
            await owner.Dispatcher.InvokeAsync(() => owner.connectionChecks[server.Id] = (result, DateTimeOffset.UtcNow));
            return result;
        }
    }

    sealed class UiSelfTest
    {
        public List<string> checks = null!;
        public string[] names = null!;
        public int ticks;
        public List<string> attempted = null!;

        internal void Expect(bool value, string title)
        {
            if (!value)
                throw new InvalidOperationException(title);

            checks.Add(title);
        }

        internal DalnoNex.Core.ServerProfile CreateServer(int i)
        {
            return new DalnoNex.Core.ServerProfile("ui" + i, names[(i - 1) % names.Length] + " #" + i, new JsonObject());
        }

        internal void CountTick(object? sender, EventArgs e)
        {
            ticks++;
        }

        internal System.Threading.Tasks.Task<long?> FakeProbe(DalnoNex.Core.ServerProfile server, System.Threading.CancellationToken ct)
        {
            attempted.Add(server.Id);
            return System.Threading.Tasks.Task.FromResult<long?>(server.Id == "ui1" ? null : 240L);
        }
    }

    sealed partial class WindowHooks
    {
        public MainWindow owner = null!;
        public bool autoTun;
        public Action firstAction = null!;
        public Action secondAction = null!;
        public Func<System.Threading.Tasks.Task> startTask = null!;

        internal void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            owner.AdaptLayout();
        }

        internal void Window_SourceInitialized(object? sender, EventArgs e)
        {
            int darkMode = 1;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(owner).Handle, 20, ref darkMode, 4);
        }

        internal void ShowLog(string s)
        {
            owner.Dispatcher.InvokeAsync(() =>
            {
                if (s.Length < 600)
                    owner.ShowNotice(s);

                owner.Render();
            });
        }

        internal void ShowRequested(object? sender, EventArgs e)
        {
            owner.Dispatcher.Invoke(RestoreWindow);
        }

        internal void RestoreWindow()
        {
            owner.Show();
            owner.WindowState = System.Windows.WindowState.Normal;
            owner.Activate();
        }

        internal void TrayOpenRequested(object? sender, EventArgs e)
        {
            owner.Dispatcher.Invoke(RestoreFromTray);
        }

        internal void RestoreFromTray()
        {
            owner.Show();
            owner.WindowState = System.Windows.WindowState.Normal;
            owner.Activate();
        }
    }
}
