/*
 * Keeps the signed-in profile's server list in a WPF ListBox and runs the two server checks that
 * feed it. BuildServers reuses row controls cached by server id, rebuilds the item collection only
 * when the sequence of visible ids changes, and then restores the reading position on a deferred
 * dispatcher call. While the shared busy flag is set, the mouse, wheel and key handlers scroll the
 * list themselves instead of changing the selection, and they bump scrollIntent so that a pending
 * position restore gives way to user input. CheckAllServersAsync and FindWorkingServerAsync each
 * take the operation semaphore without waiting, set busy and activeOperation, store results in
 * connectionChecks, call BuildServers as progress arrives, and reset that state in finally.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using DalnoNex.Core;
using Forms = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;

namespace DalnoNex
{
    public partial class MainWindow
    {
        // Rebuild the server list in place: existing rows are reused and the reading position
        // is restored when the set of visible servers changes.
        void BuildServers()
        {
            // Nothing can be built until the ListBox exists, so calls made before that are
            // ignored.
            if (ServerList is null) return;
            // BuildServers runs on every refresh, so the flag makes sure the mouse handler is
            // attached only once.
            if (!serverListHandlers)
            {
                serverListHandlers = true;
                ServerList.PreviewMouseDown += (_, e) =>
                {
                    // Every press counts as user intent, which makes any pending scroll restore
                    // give up.
                    scrollIntent++;
                    // Only left clicks made while an operation runs are intercepted; clicks on a
                    // button such as the favorite star still get through.
                    if (!busy || e.ChangedButton != MouseButton.Left || Ancestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null) return;
                    if (Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not null)
                    {
                        // Swallowing the click on a row keeps the selection unchanged during an
                        // operation, and focusing the list keeps the keyboard handler working.
                        e.Handled = true;
                        ServerList.Focus();
                    }
                };
            }
            var servers = VisibleServers().ToArray();
            // These are the ids of the rows shown now, in display order, read back from each
            // item's Tag.
            var currentIds = ServerList.Items.Cast<ListBoxItem>().Select(x => ((ServerProfile)x.Tag).Id).ToArray();
            // Favorite/selection state updates must not recreate visible controls.
            bool structureChanged = !currentIds.SequenceEqual(servers.Select(x => x.Id));
            ScrollViewer? scroll = GetListScroll();
            double offset = scroll?.VerticalOffset ?? 0;
            string? anchor = null;
            double anchorY = 0;
            // CanContentScroll true means the offset counts items; false means it counts pixels.
            bool logicalScroll = scroll?.CanContentScroll == true;
            if (structureChanged && offset > 0 && logicalScroll && currentIds.Length > 0)
            {
                // With item scrolling, the whole part of the offset is the index of the top row
                // and the fraction is how far into it the view sits. For example, offset 3.4
                // anchors on currentIds[3] with anchorY 0.4; Min keeps the index in range.
                int anchorIndex = Math.Min(currentIds.Length - 1, (int)Math.Floor(offset));
                anchor = currentIds[anchorIndex];
                anchorY = offset - Math.Floor(offset);
            }
            else if (structureChanged && offset > 0 && scroll is not null)
            {
                // With pixel scrolling, the anchor is the first loaded row whose bottom lies below
                // the viewport's top edge, and anchorY is its current Y, which is negative if it
                // is partly scrolled off.
                foreach (var row in ServerList.Items.Cast<ListBoxItem>())
                {
                    if (!row.IsLoaded || !scroll.IsAncestorOf(row))
                        continue;

                    var point = row.TransformToAncestor(scroll).Transform(new Point());
                    if (point.Y + row.ActualHeight <= 0)
                        continue;

                    anchor = ((ServerProfile)row.Tag).Id;
                    anchorY = point.Y;
                    break;
                }
            }

            // Detached so that the programmatic IsSelected changes below do not run
            // Server_Changed; the finally block always attaches it again.
            ServerList.SelectionChanged -= Server_Changed;
            // While this flag is set, the rows' RequestBringIntoView handler swallows scroll
            // requests.
            buildingServers = true;
            try
            {
                // The list is cleared only when the visible id sequence differs; otherwise the
                // same items stay and only their contents are refreshed.
                if (structureChanged) ServerList.Items.Clear();
                foreach (var server in servers)
                {
                    // Rows are cached by id across rebuilds, so a row hidden by a filter can be
                    // shown again without being recreated.
                    if (!serverRows.TryGetValue(server.Id, out var row))
                    {
                        // A single-line name with the check status, an optional selection badge
                        // and a favorite button.
                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition());
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // The flag is made only when the row is created and is not refreshed
                        // below, unlike the title text.
                        var flag = CountryFlags.Create(server.Name, 36);
                        flag.HorizontalAlignment = HorizontalAlignment.Left;
                        grid.Children.Add(flag);
                        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(text, 1);
                        var title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
                        text.Children.Add(title);
                        var detail = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                        var status = new TextBlock { FontSize = 12 };
                        detail.Children.Add(status);
                        var chosen = new TextBlock { Text = "  ·  Выбран", Foreground = (WpfBrush)FindResource("Accent"), FontSize = 12 };
                        detail.Children.Add(chosen);
                        text.Children.Add(detail);
                        grid.Children.Add(text);
                        var favorite = new WpfButton { FontSize = 22, Width = 40, Height = 40, Padding = new Thickness(0), Margin = new Thickness(10, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
                        Grid.SetColumn(favorite, 2);
                        grid.Children.Add(favorite);
                        // Marking the click handled keeps it from reaching the row; the handler
                        // captures the id the row was created for.
                        favorite.Click += (_, e) =>
                        {
                            e.Handled = true;
                            ToggleFavorite(server.Id);
                        };
                        var item = new ListBoxItem { Tag = server, Content = grid };
                        item.RequestBringIntoView += (_, e) =>
                        {
                            // Selection and layout updates can request scrolling too. Keep the
                            // user's position while the list is rebuilt or an operation runs.
                            if (buildingServers || busy)
                                e.Handled = true;
                        };
                        // ServerRow holds the controls that later rebuilds update directly, so the
                        // visual tree does not have to be searched.
                        row = new ServerRow(item, title, status, chosen, favorite);
                        serverRows[server.Id] = row;
                    }

                    // Keep the row object, but never leave its backing metadata stale.
                    bool selected = server.Id == Selected?.Id;
                    string checkText = ServerCheckText(server);
                    // The Tag is replaced with the current profile object so later reads of it do
                    // not see an older instance with the same id.
                    row.Item.Tag = server;
                    row.Item.IsEnabled = true;
                    // Rows cannot take focus while an operation runs, which fits the mouse and key
                    // handlers keeping selection unchanged.
                    row.Item.Focusable = !busy;
                    row.Title.Text = CountryFlags.Name(server.Name);
                    row.Status.Text = checkText;
                    row.Status.Foreground = ServerCheckBrush(server);
                    row.SelectedHint.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                    bool favorited = IsFavorite(server.Id);
                    row.Favorite.Content = favorited ? "★" : "☆";
                    row.Favorite.Foreground = favorited ? new SolidColorBrush(WpfColor.FromRgb(246, 208, 127)) : (WpfBrush)FindResource("Muted");
                    row.Favorite.ToolTip = favorited ? "Убрать из избранного" : "Добавить в избранное";
                    AutomationProperties.SetName(row.Favorite, (favorited ? "Убрать из избранного: " : "Добавить в избранное: ") + CountryFlags.Name(server.Name));
                    // After a clear, items are appended in the order VisibleServers returned them.
                    if (structureChanged) ServerList.Items.Add(row.Item);
                    // The property is written only when it differs, to avoid needless change
                    // notifications.
                    if (row.Item.IsSelected != selected) row.Item.IsSelected = selected;
                    AutomationProperties.SetName(row.Item, CountryFlags.Name(server.Name) + ", " + checkText + (selected ? ", выбран" : ""));
                }

                // When signed out the set is empty, so every cached row is dropped below.
                var allServers = SignedIn ? settings.Profile?.Servers ?? [] : [];
                var allIds = allServers.Select(x => x.Id).ToHashSet();
                // Only rows whose server has left the profile are discarded; rows that are merely
                // filtered out stay cached.
                foreach (var stale in serverRows.Keys.Where(x => !allIds.Contains(x)).ToArray()) serverRows.Remove(stale);
                // The count compares the visible rows with every server in the profile, not with
                // the cache.
                ServersCount.Text = $"Показано: {servers.Length} из {allIds.Count}";
                NoServers.Visibility = servers.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // The empty-list hint depends on the active filter, either the working or
                // favorites filter or any other value.
                NoServers.Text = settings.ServerFilter == "working"
                    ? "Рабочие серверы пока не найдены. Нажмите «Проверить отклик» или измените поиск."
                    : settings.ServerFilter == "favorites"
                        ? "Здесь появятся серверы, отмеченные звёздочкой. Проверьте также строку поиска."
                        : "Ничего не найдено. Попробуйте другое название.";
                if (structureChanged && scroll is not null)
                {
                    // The restore runs at Loaded priority, after the new items are laid out. If
                    // the user clicked, scrolled or pressed a key in the meantime, scrollIntent
                    // has moved on and the restore is skipped.
                    int intent = scrollIntent;
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                    {
                        if (intent != scrollIntent) return;
                        // Forcing layout gives the new items their containers and positions before
                        // they are measured.
                        ServerList.UpdateLayout();
                        // If the anchor row is gone or cannot be placed, the old raw offset is
                        // used as it was.
                        double target = offset;
                        if (anchor is not null
                            && serverRows.TryGetValue(anchor, out var restored)
                            && ServerList.Items.Contains(restored.Item))
                        {
                            if (logicalScroll)
                            {
                                // Item scrolling places the anchor at its new index plus the saved
                                // fraction; for example, an anchor that moved from index 3 to 1
                                // with fraction 0.4 gives offset 1.4.
                                target = ServerList.Items.IndexOf(restored.Item) + anchorY;
                            }
                            else if (restored.Item.IsLoaded && scroll.IsAncestorOf(restored.Item))
                            {
                                var point = restored.Item.TransformToAncestor(scroll).Transform(new Point());
                                // Pixel scrolling moves the view by the gap between the row's
                                // current Y and its earlier Y. For example, offset 300, row now at
                                // 120 and earlier at -20 give 300 + 120 + 20 = 440, which puts the
                                // row back at -20.
                                target = scroll.VerticalOffset + point.Y - anchorY;
                            }
                        }
                        scroll.ScrollToVerticalOffset(target);
                    });
                }
            }
            finally
            {
                buildingServers = false;
                ServerList.SelectionChanged += Server_Changed;
            }
        }

        /// <summary>
        /// Outside an operation the ListBox scrolls normally. During one, the wheel is turned into
        /// ScrollViewer steps so that selection and bring-into-view logic are bypassed.
        /// </summary>
        void ServerList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            scrollIntent++;
            if (!busy || GetListScroll() is not { } scroll) return;
            // Delta is counted in notches with a minimum of one; for example, a Delta of 240 with
            // 120 per notch gives 2.
            int delta = Math.Max(1, Math.Abs(e.Delta) / Mouse.MouseWheelDeltaForOneLine);
            // A negative wheel setting is handled as one page per notch.
            if (SystemParameters.WheelScrollLines < 0)
            {
                for (int i = 0; i < delta; i++)
                {
                    if (e.Delta < 0) scroll.PageDown();
                    else scroll.PageUp();
                }
            }
            else
            {
                // Otherwise each notch scrolls the system's number of lines; for example, 2
                // notches at 3 lines each make six LineDown calls.
                for (int i = 0; i < delta * SystemParameters.WheelScrollLines; i++)
                {
                    if (e.Delta < 0) scroll.LineDown();
                    else scroll.LineUp();
                }
            }
            // Marked handled so the ListBox does not scroll a second time.
            e.Handled = true;
        }

        void ServerList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are handled here only while an operation runs; otherwise the ListBox keeps its
            // own keyboard navigation.
            if (!busy || GetListScroll() is not { } scroll) return;
            switch (e.Key)
            {
                case Key.Down: scroll.LineDown(); break;
                case Key.Up: scroll.LineUp(); break;
                case Key.PageDown: scroll.PageDown(); break;
                case Key.PageUp: scroll.PageUp(); break;
                case Key.Home: scroll.ScrollToVerticalOffset(0); break;
                case Key.End: scroll.ScrollToVerticalOffset(scroll.ScrollableHeight); break;
                // Left and Right are swallowed and still count as user intent.
                case Key.Left:
                case Key.Right:
                    break;
                // Space or Enter on a button, such as the favorite star, is left alone so the
                // button still works.
                case Key.Space or Key.Enter when Ancestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null:
                    return;
                // Space or Enter anywhere else would select a row, so it is swallowed.
                case Key.Space or Key.Enter:
                    scrollIntent++;
                    e.Handled = true;
                    return;
                default:
                    return;
            }
            // Reached only by the navigation keys above, which all count as user intent.
            scrollIntent++;
            e.Handled = true;
        }

        /// <summary>
        /// The ScrollViewer comes from the ListBox template, so this may be null before the
        /// template is applied.
        /// </summary>
        ScrollViewer? GetListScroll() => FindVisual<ScrollViewer>(ServerList);

        void AnimateSelection()
        {
            // When the system turns client-area animation off, no fades are played.
            if (!SystemParameters.ClientAreaAnimation) return;
            DetailServerName.BeginAnimation(OpacityProperty, new DoubleAnimation(.3, 1, TimeSpan.FromMilliseconds(180)));
            var selected = ServerList.SelectedItem as ListBoxItem;
            if (selected is not null)
                selected.BeginAnimation(OpacityProperty, new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(160)));
        }

        /// <summary>
        /// A stored result counts only for 15 minutes. It returns true with a null delay when a
        /// check finished but did not confirm internet access, which is how callers tell "not
        /// confirmed" apart from "not checked".
        /// </summary>
        bool RecentCheck(string id, out long? delay)
        {
            delay = default;
            if (!connectionChecks.TryGetValue(id, out var check) || DateTimeOffset.UtcNow - check.CheckedAt > TimeSpan.FromMinutes(15))
                return false;
            delay = check.LatencyMs;
            return true;
        }

        string ServerCheckText(ServerProfile server)
        {
            // A check that is running takes priority over any earlier result for the same server.
            if (checkingServers.Contains(server.Id)) return "Проверяем интернет…";
            if (!RecentCheck(server.Id, out var delay)) return "Ещё не проверен";
            return delay is { } value ? $"Интернет проверен · {value} мс" : "Интернет не подтверждён";
        }

        WpfBrush ServerCheckBrush(ServerProfile server)
        {
            // There are three colors: a recent check with a latency, a recent check without one,
            // and no recent check; the choice matches the text from ServerCheckText.
            return new SolidColorBrush(RecentCheck(server.Id, out var delay)
                ? delay is null ? WpfColor.FromRgb(239, 174, 180) : WpfColor.FromRgb(151, 218, 202)
                : WpfColor.FromRgb(154, 164, 188));
        }

        async Task<bool> CheckAllServersAsync()
        {
            // Returns false when signed out, when there is no profile, or while another operation
            // or shutdown is in progress.
            if (!SignedIn || settings.Profile is null || busy || exiting) return false;
            // Preview mode does not need the engine executable on disk.
            if (!App.Preview && !File.Exists(Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe")))
            {
                ShowNotice("Не найден компонент подключения. Переустановите Cosmos из официального установщика.");
                return false;
            }
            if (settings.Profile.ExpiresAt is { } expiry && expiry <= DateTimeOffset.UtcNow)
            {
                ShowNotice("Подписка истекла. Продлите её в личном кабинете.");
                return false;
            }
            // A zero timeout makes this a try-acquire, so a second request returns false at once
            // instead of queuing.
            if (!await operation.WaitAsync(0))
                return false;
            busy = true;
            // Linking to the lifetime token means closing the window cancels the check. Progress
            // callbacks compare against activeOperation and ignore reports from an operation that
            // is no longer current.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            activeOperation = cancel;
            var servers = settings.Profile.Servers.ToArray();
            // Earlier results are cleared so every server shows as unchecked until its new result
            // arrives.
            foreach (var server in servers) connectionChecks.Remove(server.Id);
            int completed = 0, verified = 0;
            activity = $"Проверяем интернет: 0 из {servers.Length}. Это может занять несколько минут.";
            ShowNotice(activity);
            Render();
            try
            {
                // Up to four servers are checked at once; the UI reports each completion immediately.
                await ServerHealthChecker.CheckAsync(servers, async (server, ct) => App.Preview
                        ? previewConnectionProbe is null ? null : await previewConnectionProbe(server, ct)
                        : await TunnelService.ProbeServerAsync(Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe"), LocalStore.DirectoryPath, server, ct),
                    progress => Dispatcher.InvokeAsync(() =>
                    {
                        // Reports that arrive after this operation ended or during shutdown are
                        // dropped.
                        if (activeOperation != cancel || exiting) return;
                        if (progress.Started)
                        {
                            checkingServers.Add(progress.Server.Id);
                        }
                        else
                        {
                            checkingServers.Remove(progress.Server.Id);
                            // A null latency is stored as a finished check that did not confirm
                            // internet access.
                            connectionChecks[progress.Server.Id] = (progress.LatencyMs, DateTimeOffset.UtcNow);
                            // Max keeps the counter from going backwards if completion reports
                            // arrive out of order.
                            completed = Math.Max(completed, progress.Completed);
                            if (progress.LatencyMs is not null) verified++;
                        }
                        activity = $"Проверяем интернет: {completed} из {progress.Total} · работают: {verified}";
                        ShowNotice(activity);
                        BuildServers();
                        if (Selected is { } selected)
                        {
                            ServerLatency.Text = ServerCheckText(selected);
                            ServerLatency.Foreground = ServerCheckBrush(selected);
                            RenderActivity();
                        }
                    }).Task, 4, cancel.Token);
                // If cancellation was requested but the checker returned normally, this still
                // sends the run to the stopped-notice path.
                cancel.Token.ThrowIfCancellationRequested();
                ShowNotice($"Проверено {completed} серверов. Интернет доступен через {verified}. Число в мс — отклик через туннель; проверка отражает состояние на этот момент.");
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!exiting) ShowNotice($"Проверка остановлена: {completed} из {servers.Length}, работают: {verified}. Незавершённые проверки не считаются ошибками.");
                return false;
            }
            catch (Exception ex)
            {
                ShowNotice(SafeMessage(ex));
                return false;
            }
            finally
            {
                // In-progress markers are cleared even after cancellation or failure, so no row
                // keeps the "checking" text.
                checkingServers.Clear();
                busy = false;
                activeOperation = null;
                operation.Release();
                if (!exiting) Render();
            }
        }

        /// <summary>
        /// Times a plain TCP connect to each server's host and port, with up to eight at once and
        /// two seconds each. The result is milliseconds, null on failure or timeout, and no entry
        /// for a blank host.
        /// </summary>
        async Task MeasurePortsAsync(ServerProfile[] servers, CancellationToken ct)
        {
            foreach (var server in servers) latency.Remove(server.Id);
            int finished = 0;
            using var slots = new SemaphoreSlim(8);
            await Task.WhenAll(servers.Select(async server =>
            {
                await slots.WaitAsync(ct);
                try
                {
                    if (App.Preview) { latency[server.Id] = previewProbe is null ? null : await previewProbe(server, ct); return; }
                    if (string.IsNullOrWhiteSpace(server.Host)) return;
                    using var tcp = new TcpClient();
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    var watch = Stopwatch.StartNew();
                    // Only cancellation of the caller's token is passed on; the two-second timeout
                    // and connect errors are recorded as null.
                    try { await tcp.ConnectAsync(server.Host, server.Port, timeout.Token); latency[server.Id] = (int)watch.ElapsedMilliseconds; return; }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { latency[server.Id] = null; return; }
                }
                finally { slots.Release(); finished++; activity = $"Проверяем порты: {finished} из {servers.Length}"; ActivityText.Text = activity; }
            }));
        }

        /// <summary>
        /// Picks a server whose internet access is confirmed through the tunnel and saves it as the
        /// selection. It first measures ports, then probes servers in ranked order, with 75 seconds
        /// allowed for the whole search.
        /// </summary>
        async Task<bool> FindWorkingServerAsync()
        {
            if (!SignedIn || settings.Profile is null || busy || exiting) return false;
            if (!App.Preview && !File.Exists(Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe")))
            {
                ShowNotice("Не найден компонент подключения. Переустановите Cosmos из официального установщика."); return false;
            }
            if (settings.Profile.ExpiresAt is { } expiry && expiry <= DateTimeOffset.UtcNow)
            {
                ShowNotice("Подписка истекла. Продлите её в личном кабинете."); return false;
            }
            if (!await operation.WaitAsync(0)) return false;
            busy = true;
            choosingServer = true;
            connecting = true;
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            cancel.CancelAfter(TimeSpan.FromSeconds(75));
            activeOperation = cancel;
            activity = "Подбираем сервер с доступом в интернет…"; Render();
            try
            {
                var servers = settings.Profile.Servers.ToArray();
                // The port phase has its own ten-second limit. Its expiry is swallowed so the
                // search goes on with partial latency data, while cancellation of the whole search
                // is rethrown on the next line.
                try { using var portDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token); portDeadline.CancelAfter(TimeSpan.FromSeconds(10)); await MeasurePortsAsync(servers, portDeadline.Token); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
                cancel.Token.ThrowIfCancellationRequested();
                // Servers are ordered by TimeoutRank, and within equal rank servers with no
                // reserved seconds come first.
                var probeOrder = servers
                    .OrderBy(TimeoutRank)
                    .ThenBy(x => x.EffectiveReservedSeconds() is null ? 0 : 1)
                    .ToArray();
                // A Progress created on the UI thread posts its callbacks back there, which lets
                // the handler touch controls and call BuildServers.
                var progress = new Progress<ServerProbeProgress>(p =>
                {
                    checkingServers.Remove(p.Server.Id);
                    // Success stores the latency, a timeout stores a null latency, and any other
                    // failure removes the entry so the server shows as not checked.
                    if (p.Result.Success)
                    {
                        connectionChecks[p.Server.Id] = (p.Result.LatencyMs!.Value, DateTimeOffset.UtcNow);
                    }
                    else if (p.Result.TimedOut)
                    {
                        connectionChecks[p.Server.Id] = (null, DateTimeOffset.UtcNow);
                    }
                    else
                    {
                        connectionChecks.Remove(p.Server.Id);
                    }

                    // Min keeps the shown count from going past the total.
                    int finished = Math.Min(p.Index, p.Total);
                    activity = $"Проверяем доступ в интернет: {finished} из {p.Total}. Придерживайтесь ручной перезагрузки страницы.";
                    ActivityText.Text = activity;
                    BuildServers();
                });
                var result = await ServerSelector.SelectAsync(probeOrder,
                    async (server, probeCt) => {
                        // Each probe gets SelectionOptions.ProbeTimeout on top of the token the
                        // selector supplies.
                        using var overall = CancellationTokenSource.CreateLinkedTokenSource(probeCt);
                        overall.CancelAfter(SelectionOptions.ProbeTimeout);
                        return App.Preview ? previewProbe is null ? null : await previewProbe(server, overall.Token)
                            : await TunnelService.ProbeServerAsync(Path.Combine(AppContext.BaseDirectory, "engine", "sing-box.exe"), LocalStore.DirectoryPath, server, overall.Token);
                    },
                    TimeSpan.FromSeconds(60), progress, cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                // A sign-out during the search ends it without saving a selection.
                if (!SignedIn) return false;
                // The notice differs depending on whether the search ran out of time or every
                // probed server failed.
                if (result.Server is null)
                {
                    ShowNotice(result.TimedOut ? "Пока не удалось найти рабочий сервер. Уже проверенные недоступные серверы при повторе будут в конце списка. Проверьте интернет; если включён другой VPN, отключите его и повторите." : "Проверенные серверы не подтвердили доступ в интернет. Проверьте подключение и обновите подписку."); return false;
                }
                // The method only saves the choice and reports it; it does not connect here.
                settings.SelectedId = result.Server.Id; Save();
                ShowNotice("Интернет проверен через «" + CountryFlags.Name(result.Server.Name) + "». Подключаемся…");
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!exiting) ShowNotice("Подбор остановлен. Подключение не включено, прежний выбор сохранён.");
                return false;
            }
            catch (Exception ex)
            {
                ShowNotice(SafeMessage(ex));
                return false;
            }
            finally
            {
                // Every flag set at the start is reset and the semaphore released, whether the
                // search succeeded, was cancelled or threw.
                busy = false; connecting = false; choosingServer = false; activeOperation = null; operation.Release();
                if (!exiting) Render();
            }
        }
    }
}
