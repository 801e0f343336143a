/*
 * Builds the main window's whole visual tree in code and wires each control's events to the
 * window's handlers. The root grid has a 220-wide navigation column and a content column, with the
 * activity bar spanning both columns on a bottom row. The content column stacks the header, the
 * notice card and the workspace, which layers the home, servers and settings pages in one cell.
 * The nested helper types rank and probe servers during automatic selection, with results written
 * back to the window on its dispatcher thread, and they handle window sizing, dark-frame setup and
 * tray restore.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalnoNex.Core;

namespace DalnoNex;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Each field is assigned once in InitializeComponent; they are internal so the rest of the
    /// class can update text, visibility and columns after layout is built.
    /// </summary>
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
    /// <summary>
    /// The three filter buttons share ServerFilter_Click and differ only by CommandParameter, which
    /// is set to "all", "working" or "favorites" further down.
    /// </summary>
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

    /// <summary>
    /// Controls are created and wired first, and the layout pass afterwards only styles and
    /// arranges them. The local helpers Label, Text, Stack, Row and Card return the element they
    /// were given, so calls nest into the tree. All cards share the same two brushes.
    /// </summary>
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

        // The plainest layout: navigation column, header, notice, workspace with the three pages, activity bar.
        Title = "Cosmos";
        Width = 1120;
        Height = 800;
        MinWidth = 900;
        MinHeight = 700;
        Style = (Style)FindResource("CosmosWindow");
        var muted = (Brush)FindResource("Muted");
        var card = new SolidColorBrush(Color.FromRgb(21, 29, 48));
        var line = new SolidColorBrush(Color.FromRgb(44, 56, 81));
        T Label<T>(T control, string text, double top = 8) where T : ContentControl
        {
            control.Content = text;
            control.Margin = new Thickness(0, top, 8, 0);
            return control;
        }
        TextBlock Text(TextBlock block, double size = 14, bool quiet = false, string? text = null)
        {
            block.FontSize = size;
            block.TextWrapping = TextWrapping.Wrap;
            if (quiet) block.Foreground = muted;
            if (text is not null) block.Text = text;
            return block;
        }
        StackPanel Stack(params UIElement[] children)
        {
            var stack = new StackPanel();
            foreach (var child in children) stack.Children.Add(child);
            return stack;
        }
        StackPanel Row(params UIElement[] children)
        {
            var row = Stack(children);
            row.Orientation = Orientation.Horizontal;
            return row;
        }
        Border Card(Border border, UIElement child)
        {
            border.Background = card;
            border.BorderBrush = line;
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(16);
            border.Padding = new Thickness(22);
            border.Margin = new Thickness(0, 0, 0, 14);
            border.Child = child;
            return border;
        }

        var navigation = Stack(Text(new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 24) }, 22, text: "Cosmos"),
            Label(HomeNav, "Подключение"), Label(ServersNav, "Серверы"), Label(SettingsNav, "Настройки"),
            Label(cabinetNavButton, "Личный кабинет ↗", 32), Label(telegramButton, "Новости в Telegram ↗"));
        navigation.Margin = new Thickness(20, 24, 12, 20);

        Label(HeaderAccountButton, "Войти", 0);
        HeaderAccountButton.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(HeaderAccountButton, Dock.Right);
        var header = new DockPanel { Margin = new Thickness(0, 24, 24, 14) };
        header.Children.Add(HeaderAccountButton);
        header.Children.Add(Stack(Text(PageTitle, 28), Text(PageSubtitle, 14, true)));
        Text(Notice);
        Card(NoticeBox, Notice).Visibility = Visibility.Collapsed;

        WelcomeArtColumn.Width = new GridLength(330);
        var welcome = new Grid();
        welcome.ColumnDefinitions.Add(new ColumnDefinition());
        welcome.ColumnDefinitions.Add(WelcomeArtColumn);
        welcome.Children.Add(Stack(Text(WelcomeTitle, 30), Text(WelcomeDescription, 15, true),
            Row(Label(WelcomeLogin, "Войти", 18), Label(WelcomeRegister, "Создать аккаунт", 18))));
        WelcomeLogin.Style = (Style)FindResource("Primary");
        WelcomeArt.Children.Add(new System.Windows.Shapes.Ellipse { Width = 150, Height = 150, Fill = (Brush)FindResource("Accent"), Opacity = 0.8 });
        WelcomeArt.Children.Add(Text(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) }, 13, true, "Один аккаунт — все ваши устройства"));
        Grid.SetColumn(WelcomeArt, 1);
        welcome.Children.Add(WelcomeArt);
        Card(WelcomePanel, welcome);

        TrialButton.Style = (Style)FindResource("Primary");
        Card(AccountOffer, Stack(Text(OfferTitle, 22), Text(OfferDescription, 14, true),
            Row(Label(TrialButton, "Активировать 3 дня бесплатно", 16), Label(OfferCabinetButton, "Выбрать подписку в личном кабинете ↗", 16),
                Label(accountRefreshButton, "Обновить аккаунт", 16))));

        StateDot.Width = StateDot.Height = 8;
        StateDot.Margin = new Thickness(0, 0, 8, 0);
        StateBadge.Child = Row(StateDot, Text(ConnectionTag, 11));
        ((StackPanel)StateBadge.Child).VerticalAlignment = VerticalAlignment.Center;
        StateBadge.Padding = new Thickness(12, 5, 12, 5);
        StateBadge.CornerRadius = new CornerRadius(12);
        StateBadge.Background = new SolidColorBrush(Color.FromRgb(15, 21, 37));
        StateBadge.HorizontalAlignment = HorizontalAlignment.Center;
        PowerHalo.Width = PowerHalo.Height = 170;
        PowerHalo.Fill = (Brush)FindResource("Accent");
        PowerHalo.Opacity = 0.15;
        PowerHalo.RenderTransformOrigin = new Point(0.5, 0.5);
        PowerHalo.RenderTransform = new ScaleTransform();
        ConnectionSpinner.Data = Geometry.Parse("M 75,5 A 70,70 0 0 1 145,75");
        ConnectionSpinner.Stroke = (Brush)FindResource("Accent");
        ConnectionSpinner.StrokeThickness = 4;
        ConnectionSpinner.Width = ConnectionSpinner.Height = 150;
        ConnectionSpinner.RenderTransformOrigin = new Point(0.5, 0.5);
        ConnectionSpinner.RenderTransform = new RotateTransform();
        ConnectionSpinner.Visibility = Visibility.Collapsed;
        PowerButton.Content = "⏻";
        PowerButton.FontSize = 44;
        PowerButton.Width = PowerButton.Height = 116;
        PowerButton.Style = (Style)FindResource("Primary");
        System.Windows.Automation.AutomationProperties.SetName(PowerButton, "Подключиться или отключиться");
        var power = new Grid { Width = 170, Height = 170, Margin = new Thickness(0, 16, 0, 12) };
        power.Children.Add(PowerHalo);
        power.Children.Add(ConnectionSpinner);
        power.Children.Add(PowerButton);
        var serverCard = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(HomeServerFlag, Dock.Left);
        DockPanel.SetDock(chooseServerButton, Dock.Right);
        HomeServerFlag.Margin = new Thickness(0, 0, 12, 0);
        serverCard.Children.Add(HomeServerFlag);
        serverCard.Children.Add(Label(chooseServerButton, "Выбрать сервер", 0));
        serverCard.Children.Add(Stack(Text(ServerCardName, 16), Text(ServerLatency, 12, true)));
        var connection = Stack(StateBadge, power, Text(ConnectionTitle, 24), Text(ConnectionDetail, 14, true), serverCard,
            Label(AutoButton, "Подобрать рабочий сервер", 14));
        ConnectionTitle.HorizontalAlignment = ConnectionDetail.HorizontalAlignment = HorizontalAlignment.Center;
        Card(ConnectionPanel, connection);

        Card(SubscriptionPanel, Stack(Text(ProfileTitle, 18), Text(ProfileDetail, 13, true),
            Row(Label(RefreshButton, "Обновить аккаунт"), Label(profileCabinetButton, "Личный кабинет ↗"))));
        Card(ModePanel, Stack(Text(new TextBlock(), 18, text: "Режим подключения"), Text(ModeHint, 13, true),
            Label(modeSettingsButton, "Изменить режим")));
        modeSettingsButton.HorizontalAlignment = HorizontalAlignment.Left;
        var home = Stack(WelcomePanel, AccountOffer, ConnectionPanel, SubscriptionPanel, ModePanel);
        home.Margin = new Thickness(0, 0, 24, 24);
        HomePage.Content = home;
        HomePage.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        ServerDetailColumn.Width = new GridLength(280);
        ServersPage.ColumnDefinitions.Add(new ColumnDefinition());
        ServersPage.ColumnDefinitions.Add(ServerDetailColumn);
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            ServersPage.RowDefinitions.Add(new RowDefinition { Height = height });
        ServersPage.Margin = new Thickness(0, 0, 24, 20);
        var search = new DockPanel();
        DockPanel.SetDock(PingButton, Dock.Right);
        search.Children.Add(Label(PingButton, "Проверить отклик", 0));
        ServerSearch.Height = 36;
        ServerSearch.VerticalContentAlignment = VerticalAlignment.Center;
        ServerSearch.Margin = new Thickness(0, 0, 8, 0);
        ServerSearch.ToolTip = "Поиск по названию";
        System.Windows.Automation.AutomationProperties.SetName(ServerSearch, "Поиск сервера");
        search.Children.Add(ServerSearch);
        FilterAll.CommandParameter = "all";
        FilterWorking.CommandParameter = "working";
        FilterFavorites.CommandParameter = "favorites";
        var filters = Row(Label(FilterAll, "Все"), Label(FilterWorking, "Рабочие"), Label(FilterFavorites, "Избранные"), Label(SortServersCheck, "Сначала быстрые"));
        SortServersCheck.VerticalAlignment = VerticalAlignment.Center;
        filters.Margin = new Thickness(0, 0, 0, 10);
        Grid.SetRow(filters, 1);
        ServerList.Background = (Brush)FindResource("Bg");
        ServerList.Foreground = Foreground;
        ServerList.BorderThickness = new Thickness(0);
        ServerList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetVerticalScrollBarVisibility(ServerList, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(ServerList, ScrollBarVisibility.Disabled);
        Text(NoServers, 14, true).Margin = new Thickness(12);
        var list = new Grid();
        list.Children.Add(ServerList);
        list.Children.Add(NoServers);
        Grid.SetRow(list, 2);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(ConnectSelectedButton, Dock.Right);
        Label(ConnectSelectedButton, "Подключиться →", 0).Style = (Style)FindResource("Primary");
        ConnectSelectedButton.MinWidth = 180;
        footer.Children.Add(ConnectSelectedButton);
        footer.Children.Add(Text(ServersCount, 13, true));
        ServersCount.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(footer, 3);
        Card(ServerDetailPanel, Stack(DetailFlag, Text(DetailServerName, 18), Text(DetailPing, 13)));
        ServerDetailPanel.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(ServerDetailPanel, 1);
        Grid.SetRowSpan(ServerDetailPanel, 4);
        foreach (var part in new UIElement[] { search, filters, list, footer, ServerDetailPanel }) ServersPage.Children.Add(part);
        search.Margin = new Thickness(0, 0, 0, 10);

        ProxyRadio.GroupName = TunRadio.GroupName = "mode";
        SignOutButton.HorizontalAlignment = AccountSignInButton.HorizontalAlignment = RoutingButton.HorizontalAlignment
            = UpdateButton.HorizontalAlignment = installButton.HorizontalAlignment = HorizontalAlignment.Left;
        UpdateProgress.Height = 6;
        UpdateProgress.Maximum = 100;
        UpdateProgress.Margin = new Thickness(0, 10, 0, 0);
        UpdateProgress.Visibility = Visibility.Collapsed;
        var settingsStack = Stack(
            Card(new Border(), Stack(Text(new TextBlock(), 18, text: "Аккаунт"), Text(AccountName, 14, true),
                Row(Label(AccountSignInButton, "Войти", 12), Label(SignOutButton, "Выйти из аккаунта", 12)))),
            Card(new Border(), Stack(Text(new TextBlock(), 18, text: "Режим подключения"),
                Label(ProxyRadio, "Системный прокси — для браузеров и совместимых приложений", 12),
                Label(TunRadio, "Весь компьютер (TUN) — нужны права администратора"))),
            Card(new Border(), Stack(Text(new TextBlock(), 18, text: "Исключения"), Text(RoutingSummary, 13, true),
                Label(RoutingButton, "Настроить сайты и программы", 12))),
            Card(new Border(), Stack(Text(new TextBlock(), 18, text: "Обновления"), Text(UpdateText, 13, true, "Установлена версия 0.3.3."),
                Label(UpdateButton, "Проверить обновления", 12), UpdateProgress)),
            Card(new Border(), Stack(Text(new TextBlock(), 18, text: "Windows"),
                Label(TrayCheck, "Сворачивать в трей при закрытии окна", 12),
                Label(installButton, "Создать ярлыки и открывать ссылки dalnonex://", 12))));
        settingsStack.Margin = new Thickness(0, 0, 24, 24);
        SettingsPage.Content = settingsStack;
        SettingsPage.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        Workspace.Children.Add(HomePage);
        Workspace.Children.Add(ServersPage);
        Workspace.Children.Add(SettingsPage);

        var activityRow = new DockPanel();
        DockPanel.SetDock(CancelActivity, Dock.Right);
        activityRow.Children.Add(Label(CancelActivity, "Отменить", 0));
        activityRow.Children.Add(Text(ActivityText, 13));
        ActivityText.VerticalAlignment = VerticalAlignment.Center;
        ActivityBar.Child = activityRow;
        ActivityBar.Padding = new Thickness(24, 10, 24, 10);
        ActivityBar.Background = card;
        ActivityBar.Visibility = Visibility.Collapsed;

        var main = new Grid();
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            main.RowDefinitions.Add(new RowDefinition { Height = height });
        main.Children.Add(header);
        Grid.SetRow(NoticeBox, 1);
        NoticeBox.Margin = new Thickness(0, 0, 24, 14);
        main.Children.Add(NoticeBox);
        Grid.SetRow(Workspace, 2);
        main.Children.Add(Workspace);
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(15, 21, 37)), Child = navigation });
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        Grid.SetRow(ActivityBar, 1);
        Grid.SetColumnSpan(ActivityBar, 2);
        root.Children.Add(ActivityBar);
        Content = root;
    }

    /// <summary>
    /// Groups a server's list item with the text blocks and favorite button inside it, so a row can
    /// be updated without searching its visual tree.
    /// </summary>
    sealed record ServerRow(System.Windows.Controls.ListBoxItem Item, System.Windows.Controls.TextBlock Title, System.Windows.Controls.TextBlock Status, System.Windows.Controls.TextBlock SelectedHint, System.Windows.Controls.Button Favorite);
    bool IsSelectedServer(DalnoNex.Core.ServerProfile x)=>x.Id==settings.SelectedId;
    /// <summary>
    /// Both checks must pass. AccountRefresh.CanApply receives the fetched token, the stored token
    /// and the busy, exiting and authOpen flags. CacheUnchanged compares the profile and URL
    /// captured earlier with the current settings.
    /// </summary>
    bool CanApplyAccountRefresh(string? token, DalnoNex.Core.SubscriptionProfile? cachedProfile, string? cachedUrl)=>AccountRefresh.CanApply(token,settings.AccountToken,busy,exiting,authOpen)&&AccountRefresh.CacheUnchanged(cachedProfile,settings.Profile,cachedUrl,settings.AccountSubscriptionUrl);

    /// <summary>
    /// Completes at once and ignores its arguments, so it can be passed wherever a session callback
    /// is required but nothing should happen.
    /// </summary>
    static System.Threading.Tasks.Task SkipSessionAction(AccountSession session, string value, System.Threading.CancellationToken ct) => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// A new client is created per call and disposed when the fetch finishes. ConfigureAwait(false)
    /// lets the continuation run off the UI thread, so callers must marshal back before touching
    /// controls.
    /// </summary>
    static async System.Threading.Tasks.Task<DalnoNex.Core.SubscriptionProfile> FetchProfileAsync(string url, string device, System.Threading.CancellationToken ct)
    {
        using var client = new DalnoNex.Core.SubscriptionClient();
        return await client.FetchAsync(url, device, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the window and the cancellation source of one probe run; both fields must be set
    /// before any method is called.
    /// </summary>
    sealed class ServerProbeScope
    {
        public MainWindow owner = null!;
        public System.Threading.CancellationTokenSource cancel = null!;

        /// <summary>
        /// Returns 1 only when a recent check exists and recorded no result. A recent check of 120
        /// gives 0, and no recent check also gives 0, so an ascending sort puts failed servers
        /// last.
        /// </summary>
        internal int FailedCheckRank(DalnoNex.Core.ServerProfile s)
        {
            if (!owner.RecentCheck(s.Id, out long? result) || result.HasValue)
                return 0;

            return 1;
        }

        /// <summary>
        /// A server with no entry or a null latency ranks as int.MaxValue, so it sorts after every
        /// measured server.
        /// </summary>
        internal int LatencyRank(DalnoNex.Core.ServerProfile s)
        {
            return owner.latency.GetValueOrDefault(s.Id).GetValueOrDefault(int.MaxValue);
        }

        internal void ReportProgress(DalnoNex.Core.ServerProbeProgress p)
        {
            // Drops progress from a run that has been superseded or stopped: the run's token
            // source must still be the active operation.
            if (!owner.choosingServer || owner.activeOperation != cancel)
                return;

            // With p.Index 3 and p.Total 10, the text shows "3/10" followed by the server's
            // country name.
            owner.activity = $"Проверяем интернет: {p.Index}/{p.Total} · {CountryFlags.Name(p.Server.Name)}";
            owner.ShowNotice(owner.activity);
        }

        internal async System.Threading.Tasks.Task<long?> ProbeConnectionAsync(DalnoNex.Core.ServerProfile server, System.Threading.CancellationToken ct)
        {
            long? result;

            // In preview mode the injectable delegate is used; if it is null the result is null,
            // which ranks as a failed check.
            if (App.Preview)
                result = owner.previewConnectionProbe == null ? null : await owner.previewConnectionProbe(server, ct);
            else
                result = await DalnoNex.Core.TunnelService.ProbeServerAsync(System.IO.Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe"), LocalStore.DirectoryPath, server, ct);

            // Throws if cancellation arrived during the probe, so a cancelled probe records
            // nothing.
            ct.ThrowIfCancellationRequested();
            // connectionChecks is updated on the dispatcher thread with a UTC timestamp; a null
            // result is stored too, and that is what FailedCheckRank reads.
            await owner.Dispatcher.InvokeAsync(() => owner.connectionChecks[server.Id] = (result, DateTimeOffset.UtcNow));
            return result;
        }
    }

    sealed class WindowHooks
    {
        public MainWindow owner = null!;
        public Action firstAction = null!;
        public Action secondAction = null!;
        public Func<System.Threading.Tasks.Task> startTask = null!;

        /// <summary>
        /// AdaptLayout runs on every size change.
        /// </summary>
        internal void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            owner.AdaptLayout();
        }

        /// <summary>
        /// The window handle exists only from SourceInitialized onward, which is why the attribute
        /// is set here. The last argument 4 is the byte size of the int passed by reference.
        /// </summary>
        internal void Window_SourceInitialized(object? sender, EventArgs e)
        {
            int darkMode = 1;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(owner).Handle, 20, ref darkMode, 4);
        }

        /// <summary>
        /// The tray event may arrive on another thread, so restoring is marshalled to the window's
        /// dispatcher and waited for synchronously.
        /// </summary>
        internal void TrayOpenRequested(object? sender, EventArgs e)
        {
            owner.Dispatcher.Invoke(RestoreFromTray);
        }

        /// <summary>
        /// Show makes a window hidden to the tray visible again, setting Normal undoes minimizing,
        /// and Activate brings it to the foreground.
        /// </summary>
        internal void RestoreFromTray()
        {
            owner.Show();
            owner.WindowState = System.Windows.WindowState.Normal;
            owner.Activate();
        }
    }
}
