/*
 * Runs a scripted self-test of the main window in preview mode. It loads a synthetic 142-server
 * subscription and drives the real window methods and controls directly: rendering, search,
 * filters, sorting, favorites, cancellation and scrolling. It swaps the preview probe delegates to
 * simulate slow, failing or cancelled network checks. It also saves screenshots and a JSON list of
 * passed checks into the given folder. The steps share window state (settings, busy,
 * activeOperation, connectionChecks), so each block restores what it changed before the next one
 * runs.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using DalnoNex.Core;
using Microsoft.Win32;

namespace DalnoNex;

public partial class MainWindow : Window
{
    private async Task CheckUiBehaviorAsync(string folder)
    {
        // Stops outside preview mode, because the steps below overwrite settings, window size and
        // probe delegates.
        if (!App.Preview) throw new InvalidOperationException("UI checks require preview mode.");
        var checks = new List<string>();
        // Throws on the first failed condition, so later steps never run on a broken state;
        // passing names are collected for the report written at the end.
        void Assert(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("UI behaviour check failed: " + name);
            checks.Add(name);
        }
        Assert(CountryFlags.Code("🇪🇪 Эстония #12") == "EE", "regional flag recognised");
        Assert(CountryFlags.Code("RU Россия #16") == "RU" && CountryFlags.Name("RU Россия #16") == "Россия #16", "ISO prefix replaced by image");
        Assert(CountryFlags.Code("Нидерланды #7") == "NL", "country without emoji recognised");
        Assert(CountryFlags.Code("Автовыбор") is null, "unknown country has neutral fallback");
        var mappingStopwatch = Stopwatch.StartNew();
        // Resolves as many names as there are synthetic servers, calling both Code and Name each
        // time, to keep flag mapping within a 500 ms budget.
        for (var i = 0; i < 142; i++) { CountryFlags.Code("Россия #" + i); CountryFlags.Name("Россия #" + i); }
        mappingStopwatch.Stop();
        Assert(mappingStopwatch.ElapsedMilliseconds < 500, "142 plain country names resolve without UI stall");
        var names = new[] { "Россия", "Эстония", "Нидерланды", "Германия", "США", "Латвия", "Финляндия" };
        // Names cycle through seven countries, so server i gets names[(i - 1) % 7]; Finland (index
        // 6) lands on i = 7, 14, … 140, which is the 20 matches expected by the search check
        // below, and ui2 is the only Estonia entry among the first few.
        var servers = Enumerable.Range(1, 142).Select(i => new ServerProfile { Id = "ui" + i, Name = $"{names[(i - 1) % names.Length]} #{i}", Host = i + ".example", Protocol = "Vless" }).ToList();
        // Replaces settings wholesale with a profile that has no account token, so the window
        // starts in guest state with ui1 selected.
        settings = new Settings { Profile = new SubscriptionProfile("https://subscriptions.example/test_preview", "Preview Provider", servers, DateTimeOffset.Now.AddDays(31), 0, 0), SelectedId = "ui1" };
        Width = 1120;
        Height = 800;
        Render();
        Page("servers");
        // Keeps the profile reference so the guest check can prove auto-select did not replace or
        // drop it.
        var legacyProfileBeforeGuest = settings.Profile;
        Assert(!SignedIn && WelcomePanel.Visibility == Visibility.Visible && ConnectionPanel.Visibility == Visibility.Collapsed, "cached subscription does not authorise a guest");
        Assert(!PowerButton.IsEnabled && !AutoButton.IsEnabled && !ConnectSelectedButton.IsEnabled && !ServersNav.IsEnabled, "guest cannot connect through any button");
        Assert(ServerList.Items.Count == 0 && ServersPage.Visibility == Visibility.Collapsed, "guest cannot browse cached servers");
        var guestSelection = await PingAsync(true);
        Assert(!guestSelection && ReferenceEquals(legacyProfileBeforeGuest, settings.Profile) && settings.SelectedId == "ui1", "guest auto select rejected without losing saved subscription");
        // Setting a token and a subscription URL that matches the cached profile is what the next
        // assertion requires for SignedIn to become true.
        settings.AccountToken = new string('a', 43);
        settings.AccountSubscriptionUrl = legacyProfileBeforeGuest.Url;
        Render();
        Page("servers");
        Assert(SignedIn && HeaderAccountButton.Content.ToString() == "Мой аккаунт" && WelcomePanel.Visibility == Visibility.Collapsed, "authenticated account shows correct account action");
        // Gives the dispatcher time to process queued rendering before selection is changed
        // through the list.
        await Task.Delay(80);
        ServerList.SelectedIndex = 1;
        Assert(settings.SelectedId == "ui2", "selection updates chosen server");
        ServerSearch.Text = "Финляндия";
        Assert(ServerList.Items.Count == 20, "country search finds matching nodes");
        ServerSearch.Text = "нет такой страны";
        Assert(NoServers.Visibility == Visibility.Visible, "empty search gives explanation");
        ServerSearch.Text = "";

        // Simulates a background account refresh only long enough to read the control state, then
        // clears it again.
        accountSync = true;
        RenderRefreshState();
        Assert(ServerList.IsEnabled && PowerButton.IsEnabled, "background account refresh keeps connection controls enabled");
        accountSync = false;
        RenderRefreshState();

        // Counts dispatcher ticks every 25 ms; at least three ticks by the cancel check show the
        // UI thread was not blocked while the ping was pending.
        var ticks = 0;
        var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        heartbeat.Tick += (_, _) => ticks++;
        heartbeat.Start();
        // A probe that waits until its token is cancelled keeps the ping in progress, so the
        // progress and cancel UI can be inspected.
        previewProbe = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return 1; };
        var ping = PingAsync(true);
        await Task.Delay(160);
        Assert(CancelActivity.Visibility == Visibility.Visible && ActivityBar.Visibility == Visibility.Visible, "long operation exposes progress and cancel");
        Assert(ServerList.IsEnabled && ServerList.Items.Cast<ListBoxItem>().All(x => x.IsEnabled), "checking keeps rows and scroll controls interactive");
        // Simulates a left mouse press on row 10; the check expects the event to be marked handled
        // and the selection to stay on ui2.
        var checkedRow = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent };
        ((ListBoxItem)ServerList.Items[10]!).RaiseEvent(checkedRow);
        Assert(checkedRow.Handled && settings.SelectedId == "ui2", "checking prevents changing the connected server by clicking row");
        var firstRow = VisualTreeHelper.GetChild(ServerList, 0) as Border;
        Assert(firstRow?.Background.ToString() == "#FF0B1020", "checking list keeps dark background");
        CancelActivity_Click(this, new RoutedEventArgs());
        // WaitAsync throws if the ping has not finished within two seconds, which also fails the
        // run.
        var stopped = await ping.WaitAsync(TimeSpan.FromSeconds(2));
        Assert(!stopped, "cancel never authorises auto connect");
        Assert(ticks >= 3 && !busy && activeOperation is null && ServerList.IsEnabled && PowerButton.IsEnabled, "UI remains responsive and unlocks after cancellation");
        Assert(settings.SelectedId == "ui2", "cancel preserves selected server");
        heartbeat.Stop();
        previewProbe = null;

        ClearNotice();
        settings.SelectedId = "ui3";
        connectionChecks.Clear();
        // TCP-level probe latencies of 1, 2 and 100 ms; the expected attempt order ui1 then ui2
        // follows these latencies, and ui3 is never tried once ui2 verifies.
        previewProbe = (server, _) => Task.FromResult<int?>(server.Id == "ui1" ? 1 : server.Id == "ui2" ? 2 : 100);
        var attempted = new List<string>();
        // Records every server passed to HTTPS verification; only ui2 returns a latency, while ui1
        // returns null and counts as a TCP reply without internet.
        previewConnectionProbe = async (server, _) =>
        {
            attempted.Add(server.Id);
            return await Task.FromResult<long?>(server.Id == "ui2" ? 240 : null);
        };
        var selected = await FindWorkingServerAsync();
        Assert(selected && settings.SelectedId == "ui2" && attempted.SequenceEqual(["ui1", "ui2"]), "auto skips fast TCP responder without internet and selects verified server");
        Assert(ServerCheckText(servers[0]) == "Интернет не подтверждён" && ServerCheckText(servers[1]).StartsWith("Интернет проверен"), "TCP reply and verified internet have distinct labels");
        Assert(ServerCheckText(servers[2]) == "Ещё не проверен" && !ServerCheckText(servers[2]).Contains("мс"), "TCP measurement alone never shows numeric latency or verified internet");
        settings.SelectedId = "ui3";
        // Verification now hangs until cancelled, so cancelling mid-auto-select must leave ui3
        // selected.
        previewConnectionProbe = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return 1; };
        var cancellableAuto = FindWorkingServerAsync();
        await Task.Delay(80);
        CancelActivity_Click(this, new RoutedEventArgs());
        selected = await cancellableAuto.WaitAsync(TimeSpan.FromSeconds(2));
        Assert(!selected && settings.SelectedId == "ui3" && !busy && !choosingServer, "cancel during HTTPS verification preserves previous selection and unlocks UI");
        // Only ui1 fails verification, so a full batch must produce 142 results while the
        // selection stays on ui3.
        previewConnectionProbe = (server, _) => Task.FromResult<long?>(server.Id == "ui1" ? null : 240);
        selected = await PingAsync(false);
        Assert(selected && settings.SelectedId == "ui3" && connectionChecks.Count == 142, "check button verifies all nodes without switching selected server");
        Assert(ServerCheckText(servers[0]) == "Интернет не подтверждён" && ServerCheckText(servers[1]) == "Интернет проверен · 240 мс", "batch displays latency only for verified HTTPS tunnel");
        Assert(!busy && activeOperation is null && checkingServers.Count == 0 && PingButton.IsEnabled, "batch releases controls and pending states");
        // ui1 finishes at once with 123 ms and every other server hangs, so the new batch yields
        // exactly one result while the rest stay in flight.
        previewConnectionProbe = async (server, ct) =>
        {
            if (server.Id == "ui1") return 123;
            await Task.Delay(Timeout.Infinite, ct);
            return 1;
        };
        var batch = PingAsync(false);
        // Wait for the preview verifier to make one conclusive result before
        // checking the still-active batch; this avoids a scheduler race around
        // the verifier's initial asynchronous yield.
        var firstResultWait = Stopwatch.StartNew();
        while (connectionChecks.Count == 0 && firstResultWait.Elapsed < TimeSpan.FromSeconds(3)) await Task.Delay(10);
        // A count of one means the 142 results from the previous batch were cleared when this
        // batch started.
        Assert(connectionChecks.Count == 1 && ServerCheckText(servers[1]) != "Интернет проверен · 240 мс", "new batch immediately removes stale healthy results");
        // At most four servers may be probed at a time during the batch.
        Assert(checkingServers.Count > 0 && checkingServers.Count <= 4 && CancelActivity.Visibility == Visibility.Visible, "batch exposes bounded active probes and cancellation");
        // Waiting at ContextIdle lets layout complete, so the scroll viewer reports a real
        // ScrollableHeight.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        var listScroll = GetListScroll();
        Assert(listScroll.IsEnabled && listScroll.ScrollableHeight > 0, "server scroll viewer stays interactive during active check");
        // A negative wheel delta scrolls down by one line's worth.
        ServerList.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -Mouse.MouseWheelDeltaForOneLine) { RoutedEvent = Mouse.PreviewMouseWheelEvent });
        await Task.Delay(60);
        Assert(listScroll.VerticalOffset > 0, $"mouse wheel scrolls while real-check operation is pending (offset {listScroll.VerticalOffset}, viewport {listScroll.ViewportHeight}, extent {listScroll.ExtentHeight})");
        listScroll.ScrollToVerticalOffset(listScroll.ScrollableHeight / 3);
        await Task.Delay(60);
        var checkingOffset = listScroll.VerticalOffset;
        // Injects a result for ui20 (servers[19]) as if a check had just completed, then rebuilds
        // to confirm the offset does not jump.
        connectionChecks["ui20"] = (456, DateTimeOffset.UtcNow);
        BuildServers();
        await Task.Delay(60);
        Assert(Math.Abs(listScroll.VerticalOffset - checkingOffset) < 2 && ServerCheckText(servers[19]).Contains("456"), "new check result preserves user scroll position");
        connectionChecks.Remove("ui20");
        // PresentationSource.FromVisual needs the window to be shown, which the preview run
        // provides.
        var pageKey = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!, Environment.TickCount, Key.PageDown) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        ServerList_PreviewKeyDown(ServerList, pageKey);
        await Task.Delay(60);
        Assert(pageKey.Handled && listScroll.VerticalOffset > checkingOffset, $"PageDown browses results without selecting another server ({checkingOffset} -> {listScroll.VerticalOffset}; handled={pageKey.Handled})");

        // BuildServers must update the cached row for ui20 in place rather than create a new
        // ListBoxItem.
        var stableRow = serverRows["ui20"].Item;
        BuildServers();
        Assert(ReferenceEquals(stableRow, serverRows["ui20"].Item), "status updates reuse server rows instead of rebuilding the list");
        serverRows["ui20"].Favorite.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(IsFavorite("ui20") && settings.SelectedId == "ui3" && busy, "favorite star works during check without changing selection");
        serverRows["ui20"].Favorite.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(!IsFavorite("ui20"), "favorite star toggles off during check");

        // Uses the floored vertical offset as an item index to find the top visible server before
        // sorting changes order.
        var anchorId = ((ServerProfile)((ListBoxItem)ServerList.Items[(int)Math.Floor(listScroll!.VerticalOffset)]!).Tag).Id;
        settings.SortServersByLatency = true;
        // A 1 ms result for the last server would move it to the top under latency sort, which is
        // what the anchor check guards against.
        connectionChecks["ui142"] = (1, DateTimeOffset.UtcNow);
        BuildServers();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        await Task.Delay(80);
        Assert(((ServerProfile)((ListBoxItem)ServerList.Items[(int)Math.Floor(listScroll!.VerticalOffset)]!).Tag).Id == anchorId,
            "new faster result preserves visible server while sorting during check");
        settings.SortServersByLatency = false;
        connectionChecks.Remove("ui142");
        BuildServers();
        await Task.Delay(80);
        await CaptureViewAsync(this, Path.Combine(folder, "servers-checking-scrolled.png"));

        // Cancelling the hanging batch must wait for cleanup: ui1 keeps its 123 ms result and
        // unfinished servers go back to unchecked.
        CancelActivity_Click(this, new RoutedEventArgs());
        var batchStopped = await batch.WaitAsync(TimeSpan.FromSeconds(3));
        Assert(!batchStopped && !busy && checkingServers.Count == 0 && settings.SelectedId == "ui3", "batch cancellation waits for cleanup and preserves selection");
        Assert(connectionChecks.Count == 1 && ServerCheckText(servers[0]) == "Интернет проверен · 123 мс" && ServerCheckText(servers[1]) == "Ещё не проверен", "cancel retains completed checks without marking unfinished nodes unavailable");
        previewProbe = null;
        previewConnectionProbe = null;
        ClearNotice();

        Render();
        // Scrolls to an offset, rerenders, and expects the offset to survive within two units.
        GetListScroll()?.ScrollToVerticalOffset(400);
        await Task.Delay(50);
        var previousOffset = GetListScroll()?.VerticalOffset ?? 0;
        Render();
        await Task.Delay(50);
        Assert(Math.Abs((GetListScroll()?.VerticalOffset ?? 0) - previousOffset) < 2, "rerender preserves server scroll position");

        GetListScroll()?.ScrollToTop();
        connectionChecks.Clear();
        // ui2 (50 ms) and ui1 (400 ms) are fresh successes, ui3 has a null latency, and ui4 is an
        // hour old; the working filter must keep only ui2 then ui1.
        connectionChecks["ui1"] = (400, DateTimeOffset.UtcNow);
        connectionChecks["ui2"] = (50, DateTimeOffset.UtcNow);
        connectionChecks["ui3"] = (null, DateTimeOffset.UtcNow);
        connectionChecks["ui4"] = (1, DateTimeOffset.UtcNow.AddHours(-1));
        settings.ServerFilter = "working";
        settings.SortServersByLatency = true;
        BuildServers();
        Assert(ServerList.Items.Cast<ListBoxItem>().Select(x => ((ServerProfile)x.Tag!).Id).SequenceEqual(["ui2", "ui1"]),
            "working filter excludes failed and stale checks and sorts successful latency ascending");
        settings.ServerFilter = "all";
        BuildServers();
        Assert(((ServerProfile)((ListBoxItem)ServerList.Items[0]!).Tag!).Id == "ui2",
            "latency sort puts verified servers before unknown or unavailable");
        // ui3 failed its check, so a favorites count of two shows health does not filter
        // favorites.
        ToggleFavorite("ui3");
        ToggleFavorite("ui2");
        settings.ServerFilter = "favorites";
        BuildServers();
        Assert(ServerList.Items.Count == 2 && IsFavorite("ui3") && IsFavorite("ui2"),
            "favorites filter retains saved favorites regardless of health");
        ServerSearch.Text = "Эстония";
        Assert(ServerList.Items.Count == 1 && ((ServerProfile)((ListBoxItem)ServerList.Items[0]!).Tag!).Id == "ui2",
            "search combines with favorites filter");
        ServerSearch.Text = "";
        settings.ServerFilter = "all";
        settings.SortServersByLatency = false;
        // Restores filter, sort, search and favorites so the layout screenshots show the plain
        // list.
        settings.FavoriteServerIds.Clear();
        BuildServers();

        // Checks three window sizes; the bottom edge of the connect button, mapped into Workspace
        // coordinates, must stay within its height plus one pixel.
        foreach (var size in new (double Width, double Height)[] { (900d, 700d), (1120d, 800d), (1920d, 1080d) })
        {
            Width = size.Width; Height = size.Height;
            await CaptureViewAsync(this, Path.Combine(folder, $"servers-142-{size.Width}.png"));
            var point = ConnectSelectedButton.TransformToAncestor(Workspace).Transform(new Point(0, ConnectSelectedButton.ActualHeight));
            Assert(point.Y <= Workspace.ActualHeight + 1 && ConnectSelectedButton.ActualWidth > 150, $"connect button visible at {size.Width}");
        }
        Width = 1120;
        Height = 800;
        Page("home");
        // Fakes the connecting state by hand, with a fresh token source, only to screenshot it and
        // check the spinner.
        busy = true;
        connecting = true;
        activeOperation = new CancellationTokenSource();
        activity = "Проверяем доступ в интернет…";
        Render();
        await CaptureViewAsync(this, Path.Combine(folder, "connecting.png"));
        Assert(ConnectionSpinner.Visibility == Visibility.Visible, "connection animation is visible while connecting");
        busy = false;
        connecting = false;
        // Disposes the fake token source and clears the flags so the window leaves this run idle.
        activeOperation.Dispose();
        activeOperation = null;
        Render();
        // Writes the number and names of all passed checks; reaching this line means every
        // assertion held.
        File.WriteAllText(Path.Combine(folder, "behavior-checks.json"), JsonSerializer.Serialize(new { count = checks.Count, checks }));
    }
}
