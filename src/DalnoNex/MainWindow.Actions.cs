/*
 * Refreshes the signed-in account from the server and replaces settings with a rebuilt copy that
 * carries the new subscription, server list and trial state. Token, profile and subscription URL
 * are captured before the network call and compared again afterwards, so a result that arrives
 * after the account has changed is dropped. The operation lock is only tried, never waited on, and
 * a running tunnel keeps its current server list.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalnoNex.Core;

namespace DalnoNex;

public partial class MainWindow
{
    private async Task RefreshAccountAsync(bool silent)
    {
        // Skips the refresh when signed out, when another action or refresh is running, during
        // exit, or while the sign-in dialog is open.
        if (!SignedIn || busy || accountSync || exiting || authOpen) return;
        var token = settings.AccountToken!;
        var deviceId = settings.Hwid;
        var success = false;
        var currentProfile = settings.Profile;
        var cachedUrl = settings.AccountSubscriptionUrl;
        // This is set before the first await, so a second call returns at the guard above.
        accountSync = true;
        lastAccountSync = DateTimeOffset.UtcNow;
        RenderRefreshState();
        if (!silent) ShowNotice("Обновляем аккаунт. Подключением можно пользоваться во время проверки.");
        try
        {
            try
            {
                var sync = new AccountRefresh(accounts.GetAccountAsync, FetchProfileAsync, accounts.GetTrialStatusAsync);
                var result = await sync.LoadAsync(token, deviceId, lifetime.Token);
                if (!CanApplyAccountRefresh(token, currentProfile, cachedUrl)) return;
                // A zero timeout abandons the refresh instead of queuing it when another operation
                // holds the lock. The state check is then repeated under the lock, so nothing can
                // change between the check and the write.
                if (!await operation.WaitAsync(0)) return;
                try
                {
                    if (!CanApplyAccountRefresh(token, currentProfile, cachedUrl)) return;
                    if (tunnel.IsRunning)
                    {
                        if (!silent)
                            ShowNotice("Аккаунт проверен. Текущее соединение сохранено. Отключитесь и обновите аккаунт, чтобы применить новый список серверов.");
                        return;
                    }
                    var profile = result.Profile;
                    // Keeps the current selection if that server is still in the new profile.
                    // Otherwise it takes the first server, or null when the profile is null or
                    // empty. Example: selected B with new servers [A, C] gives A.
                    var id = profile is not null && profile.Servers.Any(x => x.Id == settings.SelectedId)
                        ? settings.SelectedId
                        : profile?.Servers.FirstOrDefault()?.Id;
                    // A new object is built instead of editing settings in place, so an exception
                    // before the swap leaves the old settings untouched.
                    var updated = new Settings
                    {
                        Hwid = settings.Hwid, Tun = settings.Tun, Routing = settings.Routing,
                        FavoriteServerIds = settings.FavoriteServerIds, ServerFilter = settings.ServerFilter,
                        SortServersByLatency = settings.SortServersByLatency,
                        CloseToTray = TrayCheck.IsChecked == true, AccountToken = token, AccountLabel = settings.AccountLabel,
                        AccountSubscriptionUrl = result.Account.SubscriptionUrl, Profile = profile, SelectedId = id,
                    };
                    if (!App.Preview) LocalStore.Save(updated);
                    settings = updated;
                    // The trial is overwritten only when the result reports it as known. Otherwise
                    // the previous value stays.
                    if (result.TrialKnown) trial = result.Trial;
                    success = true;
                    if (!silent) ShowNotice(profile is null
                        ? "Аккаунт обновлён. Выберите пробный доступ или оформите подписку."
                        : "Подписка и список серверов обновлены.");
                }
                finally
                {
                    operation.Release();
                }
            }
            catch (AccountApiException exc) when (exc.Code is "session_expired" or "invalid_token")
            {
                await ExpireAccountAsync(token);
            }
            catch (OperationCanceledException)
            {
                // The notice is suppressed when the window lifetime was cancelled, during exit, or
                // when the token changed in the meantime.
                if (!exiting && !lifetime.IsCancellationRequested && settings.AccountToken == token)
                    ShowNotice("Обновление аккаунта заняло слишком много времени. Сохранённая подписка доступна — попробуйте обновить позже.");
            }
            catch (Exception exc)
            {
                if (!exiting && settings.AccountToken == token)
                    ShowNotice("Не удалось обновить аккаунт. " + SafeMessage(exc) + " Сохранённая подписка не изменена.");
            }
        }
        finally
        {
            accountSync = false;
            // The else binds to the inner if. A successful swap gets a full Render, any other
            // outcome redraws only the refresh indicator, and nothing is drawn during exit.
            if (!exiting) if (success) Render(); else RenderRefreshState();
        }
    }
}
