/*
 * Handles the main window's account, server, connection-mode and update actions, all coordinated
 * through shared state. The busy, exiting and authOpen flags keep handlers from overlapping. The
 * operation semaphore lets only one account task run at a time. activeOperation holds a
 * cancellation source linked to lifetime, so the activity bar's cancel button or exit can stop a
 * download or cabinet request. Sign-in runs through AuthDialog, which calls back into
 * ApplyAccountAsync; any step that meets an expired-login error hands off to ExpireAccountAsync,
 * which waits for current work to end before clearing authentication.
 */
using System;
using DalnoNex.Core;
using Microsoft.Win32;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Forms;
using Drawing = System.Drawing;
namespace DalnoNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// When signed out it switches to the home page and opens the login dialog instead of
    /// connecting. With a running tunnel ConnectAsync is called directly; otherwise it runs only if
    /// PingAsync(true) reports a working server.
    /// </summary>
    private async void Auto_Click(object s, RoutedEventArgs e)
    {
        if (!SignedIn)
        {
            Page("home");
            await ShowLoginAsync(false);
            return;
        }
        if (tunnel.IsRunning) await ConnectAsync();
        else if (await PingAsync(true)) await ConnectAsync();
    }
    private async void Ping_Click(object s, RoutedEventArgs e) => await PingAsync(false);
    /// <summary>
    /// With select set it looks for a working server; without it, it only checks every server.
    /// </summary>
    private async Task<bool> PingAsync(bool select)
        => select ? await FindWorkingServerAsync() : await CheckAllServersAsync();
    /// <summary>
    /// Skips rebuilding the list until initialized is set, so text changes before then do nothing.
    /// </summary>
    private void Search_Changed(object s, TextChangedEventArgs e) { if (initialized) BuildServers(); }
    /// <summary>
    /// Reacts only to a ListBoxItem whose Tag is a ServerProfile, and only when signed in and not
    /// busy. A running tunnel is stopped, so the new server takes effect on the next connect. The
    /// finally block re-renders and animates even when stopping failed.
    /// </summary>
    private async void Server_Changed(object s, SelectionChangedEventArgs e)
    {
        if (!SignedIn || ServerList.SelectedItem is not ListBoxItem { Tag: ServerProfile server } || busy) return;
        busy = true; activity = "Меняем сервер…"; Render();
        try
        {
            if (tunnel.IsRunning) { await tunnel.StopAsync(); ShowNotice("Сервер выбран. Нажмите кнопку подключения."); }
            settings.SelectedId = server.Id; Save();
        }
        catch (Exception ex) { ShowNotice(SafeMessage(ex)); }
        finally { busy = false; Render(); AnimateSelection(); }
    }
    private async void Mode_Changed(object s, RoutedEventArgs e)
    {
        if (!initialized || busy) return;
        busy = true; activity = "Меняем режим подключения…"; Render();
        // The tunnel is stopped before the mode is stored, so the next connection uses the new
        // setting; an unchecked TunRadio stores false.
        try { if (tunnel.IsRunning) await tunnel.StopAsync(); settings.Tun = TunRadio.IsChecked == true; Save(); }
        catch (Exception ex) { ShowNotice(SafeMessage(ex)); }
        finally { busy = false; Render(); }
    }
    /// <summary>
    /// The exiting flag makes a second call return at once. Cancelling lifetime first ends waits
    /// tied to it, such as the polling loop in ExpireAccountAsync and any linked activeOperation.
    /// </summary>
    private async Task ExitAsync()
    {
        if (exiting) return;
        exiting = true;
        lifetime.Cancel();
        try
        {
            // A failed save is ignored so that stopping the tunnel still runs.
            try { Save(); } catch { }
            await tunnel.StopAsync();
        }
        catch { System.Windows.MessageBox.Show("Не удалось полностью восстановить настройки подключения. Проверьте раздел «Прокси» в настройках Windows.", "Cosmos"); }
        finally
        {
            // The finally block disposes resources and shuts down whether or not the tunnel
            // stopped cleanly.
            timer.Stop(); tray.Dispose();
            try { tunnel.Dispose(); } catch { }
            accounts.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }
    private async void Update_Click(object s, RoutedEventArgs e)
    {
        if (busy || exiting) return;
        // With no known update, a click only runs an explicit check; installing needs a second
        // click.
        if (update == null) { await CheckUpdateAsync(true); return; }
        if (tunnel.IsRunning) { ShowNotice("Перед обновлением отключите соединение."); return; }
        busy = true;
        // Linked to lifetime, so both CancelActivity_Click and exit cancel the download.
        activeOperation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        activity = "Скачиваем обновление…";
        Render(); UpdateProgress.Visibility = Visibility.Visible;
        try
        {
            UpdateText.Text = "Скачиваем и проверяем обновление…";
            // A Progress created here posts its callback back to the UI thread, so the controls
            // can be updated inside it; x is shown as a whole percent, e.g. 42.6 becomes 43%.
            string installer = await UpdateService.DownloadAsync(update, new Progress<double>(x =>
            {
                UpdateProgress.Value = x;
                activity = $"Загружаем обновление: {x:0}%";
                ActivityText.Text = activity;
            }), activeOperation.Token);
            // Checked again after the download, so a cancel that arrives at the last moment does
            // not launch the installer.
            activeOperation.Token.ThrowIfCancellationRequested();
            Save();
            UpdateService.LaunchInstaller(installer);
            await ExitAsync();
        }
        catch (OperationCanceledException) { UpdateText.Text = "Загрузка отменена. Можно повторить позже."; }
        catch (Exception ex) { UpdateText.Text = SafeMessage(ex); }
        finally { busy = false; activeOperation?.Dispose(); activeOperation = null; UpdateProgress.Visibility = Visibility.Collapsed; if (!exiting) Render(); }
    }
    private async Task CheckUpdateAsync(bool explicitRequest)
    {
        try
        {
            var available = await UpdateService.CheckAsync();
            // Only a version code above 8 counts as an update; lower or equal codes fall to the
            // up-to-date text.
            if (available.VersionCode > 8)
            {
                update = available; UpdateText.Text = "Доступна версия " + available.VersionName + ". " + string.Join(" ", available.Notes);
                UpdateButton.Content = "Установить обновление " + available.VersionName; ShowNotice("Доступно обновление Cosmos. Откройте настройки, чтобы установить.");
            }
            else UpdateText.Text = "Установлена актуальная версия 0.3.3.";
        }
        catch { if (explicitRequest) UpdateText.Text = "Не удалось проверить обновления. Проверьте интернет и повторите позже."; }
    }
    private void Install_Click(object s, RoutedEventArgs e)
    {
        try { UpdateService.CreateShortcuts(); ShowNotice("Ярлыки созданы. Ссылки dalnonex:// теперь открываются в Cosmos."); }
        catch { ShowNotice("Не удалось создать ярлыки. Запустите install.ps1 из папки приложения."); }
    }

    /// <summary>
    /// Maps exceptions to user-facing text. Cancellation reads as a timeout, and a Win32Exception
    /// as Windows refusing to start something. Any message containing :// is replaced with generic
    /// text so no address is shown. A message longer than 400 characters gets a short generic text,
    /// and any other message is shown as is.
    /// </summary>
    private static string SafeMessage(Exception ex) => ex switch
    {
        OperationCanceledException => "Операция заняла слишком много времени. Проверьте интернет и повторите.",
        System.ComponentModel.Win32Exception => "Windows не разрешила запуск. Попробуйте ещё раз или выберите системный прокси.",
        _ => ex.Message.Contains("://") ? "Не удалось выполнить операцию. Проверьте подключение, обновите подписку и повторите." : ex.Message.Length > 400 ? "Не удалось выполнить операцию. Попробуйте обновить подписку." : ex.Message
    };

    /// <summary>
    /// A stored token equal to rejectedAccountToken counts as signed out even before settings are
    /// cleared.
    /// </summary>
    private bool SignedIn => AccountSignInPolicy.SignedIn(settings, rejectedAccountToken);
    private async void HeaderAccount_Click(object sender, RoutedEventArgs e)
    {
        if (SignedIn) Page("settings");
        else await ShowLoginAsync(false);
    }
    private async void Login_Click(object sender, RoutedEventArgs e) => await ShowLoginAsync(false);
    private async void Register_Click(object sender, RoutedEventArgs e) => await ShowLoginAsync(true);
    /// <summary>
    /// authOpen keeps a second dialog from opening. ShowDialog blocks until the dialog closes, and
    /// the dialog itself calls ApplyAccountAsync to commit the account.
    /// </summary>
    private async Task ShowLoginAsync(bool register)
    {
        if (busy || exiting || authOpen) return;
        authOpen = true;
        try
        {
            new AuthDialog(this, ApplyAccountAsync, register).ShowDialog();
        }
        finally
        {
            authOpen = false;
            Render();
        }
        await Task.CompletedTask;
    }

    private async Task ApplyAccountAsync(AccountSession account, string label, CancellationToken ct)
    {
        // A zero timeout takes the semaphore only if it is free; otherwise the error goes back to
        // the dialog instead of waiting.
        if (!await operation.WaitAsync(0, ct))
            throw new InvalidOperationException("Дождитесь завершения текущей операции.");

        busy = true;
        activity = "Загружаем аккаунт…";
        Render();
        try
        {
            ct.ThrowIfCancellationRequested();
            // Computed before settings is replaced, since the commit below changes what it
            // compares against.
            bool same = AccountSignInPolicy.SameSubscription(settings, account);
            if (AccountSignInPolicy.RequiresReplacementConfirmation(settings, account, DateTimeOffset.UtcNow))
            {
                var answer = System.Windows.MessageBox.Show(
                    account.SubscriptionUrl == null
                        ? "В этом аккаунте нет подписки, которая сохранена на компьютере. Войти в этот аккаунт и заменить сохранённые данные? Если ожидали прежнюю подписку, нажмите «Нет» и используйте другой аккаунт."
                        : "В этом аккаунте другая подписка. Заменить сохранённую подписку на подписку выбранного аккаунта?",
                    "Подтвердите аккаунт", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining throws with the code account_switch_cancelled and leaves settings
                // untouched.
                if (answer != MessageBoxResult.Yes)
                    throw new AccountApiException("Сохранённая подписка не изменена. Войдите в аккаунт, которому она принадлежит.", "account_switch_cancelled");
            }
            ct.ThrowIfCancellationRequested();
            var next = AccountSignInPolicy.PrepareSignIn(settings, account, label, TrayCheck.IsChecked == true);
            // The tunnel is stopped only when the subscription differs, since its servers may not
            // belong to the new account.
            if (!same)
                await tunnel.StopAsync();
            ct.ThrowIfCancellationRequested();
            // The save delegate skips the disk in preview mode; the returned settings become
            // current only after the commit succeeds.
            settings = AccountSignInPolicy.CommitSignIn(
                next,
                value => { if (!App.Preview) LocalStore.Save(value); },
                ct);
            // Clearing the rejected token makes SignedIn true again for the new token.
            rejectedAccountToken = null;
            if (!same) latency.Clear();
            trial = null;
            try
            {
                // The subscription is re-synced unless it is the same one and a tunnel is running,
                // so an active connection is left alone.
                if (!same || !tunnel.IsRunning)
                    await SyncSubscriptionAsync(account, ct);
                await ReadTrialAsync(ct);
                ClearNotice();
            }
            catch (Exception ex) when (AccountSignInPolicy.IsExpired(ex))
            {
                // Not awaited: ExpireAccountAsync polls until busy clears, and that happens only
                // in this method's finally block.
                _ = ExpireAccountAsync(account.Token);
            }
            catch (Exception ex) { ShowNotice("Вход выполнен. " + SafeMessage(ex) + " Нажмите «Обновить аккаунт»."); }
            Page("home");
            lastAccountSync = DateTimeOffset.UtcNow;
        }
        finally
        {
            busy = false;
            operation.Release();
            Render();
        }
    }

    private async Task ReadTrialAsync(CancellationToken ct)
    {
        // A null ExpiresAt compares as false, so accounts without a current profile expiry get no
        // trial status and make no request.
        if (!SignedIn || !(settings.Profile?.ExpiresAt > DateTimeOffset.UtcNow))
        {
            trial = null;
            return;
        }
        var token = settings.AccountToken;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the request at four seconds; WaitAsync also ends the wait if the call itself
        // ignores the token.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            var status = await accounts.GetTrialStatusAsync(token!, timeout.Token)
                .WaitAsync(timeout.Token);
            // The token is compared after the await, so a status fetched for a previous account is
            // dropped once the account has changed.
            if (settings.AccountToken == token) trial = status;
        }
        catch (AccountApiException ex) when (!AccountSignInPolicy.IsExpired(ex))
        {
            // A trial status outage must not block a valid account or paid subscription.
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The trial status is optional; the main account refresh remains available.
        }
    }

    private void RenderRefreshState()
    {
        RefreshButton.Content = accountSync ? "Обновляем…" : SignedIn ? "Обновить аккаунт" : "Обновить";
        RefreshButton.IsEnabled = !busy && !accountSync && SignedIn;
    }

    /// <summary>
    /// Marks the token rejected at once, so SignedIn turns false before any cleanup. It then polls
    /// every 50 ms until busy and authOpen clear, and takes the semaphore. The token is checked
    /// again after each wait, because a new sign-in may have replaced it and must not be cleared.
    /// </summary>
    private async Task ExpireAccountAsync(string token)
    {
        if (exiting || settings.AccountToken != token) return;
        rejectedAccountToken = token;
        // Interrupt a stalled account request.
        activeOperation?.Cancel();
        Render();
        bool acquired = false;
        bool ownsBusy = false;
        try
        {
            while ((busy || authOpen) && !exiting && settings.AccountToken == token)
                await Task.Delay(50, lifetime.Token);
            if (exiting || settings.AccountToken != token) return;
            await operation.WaitAsync(lifetime.Token);
            acquired = true;
            if (exiting || settings.AccountToken != token) return;
            busy = true; ownsBusy = true;
            activity = "Для продолжения нужен вход в аккаунт…";
            Render();
            string? failure = null;
            // Failures to stop the tunnel or to save are added to the notice instead of ending the
            // sign-out.
            try { await tunnel.StopAsync(); }
            catch { failure = " Не удалось полностью отключить соединение. Закройте Cosmos перед повторным входом."; }
            // As the notice states, the saved subscription is kept and only the login is removed.
            var next = AccountSignInPolicy.ClearAuthentication(settings);
            settings = next;
            trial = null;
            try { if (!App.Preview) LocalStore.Save(next); }
            catch { failure = " Не удалось сохранить выход на диск. Проверьте доступ к папке приложения."; }
            Page("home");
            ShowNotice("Срок входа истёк. Войдите снова, чтобы продолжить. Сохранённая подписка не удалена." + failure);
        }
        catch (OperationCanceledException) when (exiting || lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!exiting) ShowNotice("Нужно повторно войти в аккаунт. " + SafeMessage(ex));
        }
        finally
        {
            // These flags make sure busy and the semaphore are released only if this call took
            // them.
            if (ownsBusy) busy = false;
            if (acquired) operation.Release();
            if (!exiting) Render();
        }
    }
    private async void AccountRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAccountAsync(false);
    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // Runs only for an eligible trial and a free semaphore, with no waiting. The token is
        // captured so expiry targets this account.
        if (!SignedIn || busy || exiting || trial?.Eligible != true || !await operation.WaitAsync(0)) return;
        busy = true;
        activity = "Активируем пробный доступ…";
        Render();
        string token = settings.AccountToken!;
        try
        {
            ShowNotice("Активируем пробный доступ…");
            var account = await accounts.ActivateTrialAsync(token, lifetime.Token);
            await SyncSubscriptionAsync(account, lifetime.Token);
            await ReadTrialAsync(lifetime.Token);
            ShowNotice("Пробный доступ активирован. Теперь можно подключиться.");
        }
        catch (Exception ex) when (AccountSignInPolicy.IsExpired(ex))
        {
            _ = ExpireAccountAsync(token);
        }
        catch (Exception ex) { ShowNotice(SafeMessage(ex)); }
        finally { busy = false; operation.Release(); Render(); }
    }
    /// <summary>
    /// When signed out, the login dialog opens first and the method continues only if sign-in
    /// succeeded.
    /// </summary>
    private async Task OpenAccountCabinetAsync()
    {
        if (busy || exiting) return;
        if (!SignedIn)
        {
            await ShowLoginAsync(false);
            if (!SignedIn || exiting) return;
        }
        string token = settings.AccountToken!;
        busy = true;
        activeOperation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The cabinet request is limited to 15 seconds, and CancelActivity can stop it earlier.
        activeOperation.CancelAfter(TimeSpan.FromSeconds(15));
        activity = "Открываем личный кабинет…";
        Render();
        try
        {
            string url = await accounts.OpenCabinetAsync(token, activeOperation.Token);
            activeOperation.Token.ThrowIfCancellationRequested();
            Open(url);
            // Payment may extend the subscription while Cosmos stays open.
            lastAccountSync = DateTimeOffset.MinValue;
            ShowNotice("Личный кабинет открыт. После оплаты вернитесь в Cosmos — подписка обновится автоматически.");
        }
        catch (Exception ex) when (AccountSignInPolicy.IsExpired(ex))
        {
            _ = ExpireAccountAsync(token);
        }
        catch (Exception ex) { ShowNotice(SafeMessage(ex)); }
        finally { busy = false; activeOperation?.Dispose(); activeOperation = null; Render(); }
    }
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (busy || exiting) return;
        if (System.Windows.MessageBox.Show("Выйти из аккаунта на этом компьютере? Подписка и оплаченные дни сохранятся.", "Выход из Cosmos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        busy = true; Render();
        string? token = settings.AccountToken;
        try
        {
            await tunnel.StopAsync();
            // Only device and preference fields are copied, so the account token, profile and
            // subscription data are dropped.
            var next = new Settings
            {
                Hwid = settings.Hwid,
                Tun = settings.Tun,
                Routing = settings.Routing,
                FavoriteServerIds = settings.FavoriteServerIds,
                ServerFilter = settings.ServerFilter,
                SortServersByLatency = settings.SortServersByLatency,
                CloseToTray = TrayCheck.IsChecked == true
            };
            if (!App.Preview) LocalStore.Save(next);
            settings = next;
            trial = null;
            ClearNotice();
            Page("home");
        }
        catch (Exception ex) { ShowNotice(SafeMessage(ex)); return; }
        finally { busy = false; Render(); }
        // The session is revoked after the local sign-out with the captured token; a network
        // failure only shows a notice.
        if (token != null)
            try { await accounts.LogoutAsync(token, lifetime.Token); }
            catch { ShowNotice("На этом компьютере выполнен выход. Отозвать сеанс на сервере пока не удалось: нет связи."); }
    }
    private void RenderAccount()
    {
        bool signedOut = !SignedIn;
        WelcomePanel.Visibility = signedOut ? Visibility.Visible : Visibility.Collapsed;
        // A profile that remains while signed out means a saved subscription exists, so the text
        // asks the user to confirm the account.
        WelcomeTitle.Text = signedOut && settings.Profile != null
            ? "Войдите, чтобы продолжить"
            : "Ваш Cosmos.\nНа компьютере.";
        WelcomeDescription.Text = signedOut && settings.Profile != null
            ? "Сохранённая подписка осталась на компьютере. Подтвердите аккаунт, чтобы снова пользоваться подключением."
            : "Войдите в аккаунт — ваша подписка и серверы появятся автоматически.";
        ConnectionPanel.Visibility = SignedIn && settings.Profile != null ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionPanel.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
        ModePanel.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
        AccountOffer.Visibility = SignedIn && settings.Profile == null
            ? Visibility.Visible : Visibility.Collapsed;
        AccountName.Text = SignedIn ? settings.AccountLabel ?? "Аккаунт Cosmos" : "Войдите в аккаунт Cosmos";
        AccountSignInButton.Visibility = SignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = SignedIn ? Visibility.Visible : Visibility.Collapsed;
        HeaderAccountButton.Content = SignedIn ? "Мой аккаунт" : "Войти";
        HeaderAccountButton.IsEnabled = !busy;
        ProfileTitle.Text = settings.Profile?.Title ?? "Ваш аккаунт Cosmos";
        // True when the account has a subscription address but no profile has loaded, e.g. the
        // server data failed to download after sign-in.
        bool accountSubscriptionFailed = SignedIn && settings.Profile == null &&
            settings.AccountSubscriptionUrl != null;
        if (SignedIn && settings.Profile == null)
        {
            ProfileDetail.Text = accountSubscriptionFailed
                ? "Подписка найдена в аккаунте. Данные серверов пока не загружены."
                : "Вы вошли. Подписка появится здесь автоматически после активации или оплаты.";
        }
        RenderRefreshState();
        TrialButton.Visibility = SignedIn && !accountSubscriptionFailed && trial?.Eligible == true
            ? Visibility.Visible : Visibility.Collapsed;
        TrialButton.IsEnabled = !busy;
        OfferCabinetButton.IsEnabled = !busy;
        OfferCabinetButton.Content = accountSubscriptionFailed ? "Управлять аккаунтом ↗" : "Выбрать подписку в личном кабинете ↗";
        // Precedence: a failed load first, then a pending trial, then an eligible trial, then the
        // default offer.
        OfferTitle.Text = accountSubscriptionFailed
            ? busy ? "Загружаем вашу подписку…" : "Не удалось загрузить серверы"
            : trial?.Pending == true ? "Пробный доступ активируется"
            : trial?.Eligible == true ? "Начните с 3 дней бесплатно" : "Подключите подписку";
        OfferDescription.Text = accountSubscriptionFailed
            ? "Вход выполнен, повторная покупка не нужна. Проверьте интернет и нажмите «Обновить аккаунт». Если включён другой VPN, попробуйте отключить его."
            : trial?.Pending == true ? "Подождите немного и нажмите «Обновить аккаунт»."
            : trial?.Eligible == true ? "Активируйте пробный доступ или выберите срок подписки в личном кабинете."
            : "Откройте личный кабинет и выберите тариф. Возвращайтесь сюда после оплаты — серверы загрузятся автоматически.";
        WelcomeLogin.IsEnabled = WelcomeRegister.IsEnabled = !busy;
        ServersNav.IsEnabled = SignedIn && settings.Profile != null;
    }
    private void AdaptLayout()
    {
        // Below 820 pixels the art and detail columns shrink to zero width and are hidden.
        bool wide = Workspace.ActualWidth >= 820;
        WelcomeArtColumn.Width = new GridLength(wide ? 330 : 0);
        WelcomeArt.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        ServerDetailColumn.Width = new GridLength(wide ? 280 : 0);
        ServerDetailPanel.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
    }
    private void RenderActivity()
    {
        ActivityBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ActivityText.Text = activity;
        // The cancel button shows only while an operation has a cancellation source, and is
        // disabled once cancellation has been requested.
        CancelActivity.Visibility = activeOperation != null ? Visibility.Visible : Visibility.Collapsed;
        CancelActivity.IsEnabled = activeOperation?.IsCancellationRequested != true;
        ConnectSelectedButton.IsEnabled = !busy && SignedIn && Selected != null;
        ConnectSelectedButton.Content = tunnel.IsRunning ? "Отключиться" : "Подключиться →";
        string name = Selected != null ? CountryFlags.Name(Selected.Name) : "Выберите сервер";
        ServerCardName.Text = name;
        DetailServerName.Text = name;
        HomeServerFlag.Content = CountryFlags.Create(Selected?.Name ?? "", 38);
        DetailFlag.Content = CountryFlags.Create(Selected?.Name ?? "", 52);
        // The detail panel copies the latency text and colour already set on ServerLatency.
        DetailPing.Text = ServerLatency.Text;
        DetailPing.Foreground = ServerLatency.Foreground;
    }
    private void CancelActivity_Click(object sender, RoutedEventArgs e)
    {
        // Only the activity bar is re-rendered; the cancelled operation clears busy in its own
        // finally block.
        activeOperation?.Cancel();
        activity = "Отменяем…";
        RenderActivity();
    }
}
