/*
 * Filters, sorts and saves the main window's server list view and its direct-routing rules.
 * VisibleServers narrows the signed-in profile's servers by the search box, the chosen filter and
 * optional latency ordering. Each settings handler changes a setting, calls Save, restores the old
 * value if saving throws, then redraws the filter buttons and rebuilds the list. Routing_Click
 * stops the tunnel before storing new rules and may switch to TUN. The updatingServerFilters flag
 * keeps RenderServerFilters' own checkbox update from re-entering SortServers_Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalnoNex;

public partial class MainWindow
{
    /// <summary>
    /// Returns a deferred query, so ServerSearch.Text, checkingServers and RecentCheck are read
    /// when the result is enumerated, not when this method is called.
    /// </summary>
    IEnumerable<Core.ServerProfile> VisibleServers()
    {
        // When signed out or without a profile the source is empty, so every filter below yields
        // nothing.
        IEnumerable<Core.ServerProfile> servers = SignedIn
            ? settings.Profile?.Servers ?? []
            : [];
        servers = servers.Where(server => server.Name.Contains(ServerSearch.Text ?? "", StringComparison.OrdinalIgnoreCase));
        if (settings.ServerFilter == "working")
        {
            // "working" keeps only servers that are not being checked and have a recent result
            // with a latency; a recent check without a latency excludes the server.
            servers = servers.Where(server => !checkingServers.Contains(server.Id)
                && RecentCheck(server.Id, out long? latency)
                && latency.HasValue);
        }
        else if (settings.ServerFilter == "favorites")
        {
            servers = servers.Where(server => IsFavorite(server.Id));
        }
        if (settings.SortServersByLatency)
        {
            // Servers with no usable latency get long.MaxValue and sink to the end; OrderBy is
            // stable, so ties keep their filtered order.
            servers = servers.OrderBy(server => !checkingServers.Contains(server.Id)
                && RecentCheck(server.Id, out long? latency)
                && latency.HasValue
                    ? latency.Value
                    : long.MaxValue);
        }
        return servers;
    }

    /// <summary>
    /// A null favorites list counts as no favorites; ids match ordinally and case-sensitively.
    /// </summary>
    bool IsFavorite(string id) =>
        settings.FavoriteServerIds?.Contains(id, StringComparer.Ordinal) == true;

    void ToggleFavorite(string id)
    {
        if (!SignedIn || exiting)
        {
            return;
        }
        // The old list reference is kept so a failed save can put it back unchanged.
        List<string> previous = settings.FavoriteServerIds ?? [];
        // The set drops duplicate ids; a successful Remove toggles the id off, otherwise it is
        // added, e.g. {a,b} with b gives {a}, with c gives {a,b,c}.
        HashSet<string> favorites = previous.ToHashSet(StringComparer.Ordinal);
        if (!favorites.Remove(id))
        {
            favorites.Add(id);
        }
        settings.FavoriteServerIds = favorites.ToList();
        try
        {
            Save();
        }
        catch (Exception error)
        {
            settings.FavoriteServerIds = previous;
            ShowNotice(SafeMessage(error));
        }
        // The list is rebuilt even after a failed save, so it shows the restored favorites.
        BuildServers();
    }

    void RenderServerFilters()
    {
        updatingServerFilters = true;
        try
        {
            foreach (Button button in new[] { FilterAll, FilterWorking, FilterFavorites })
            {
                // The button whose CommandParameter equals the current filter gets the highlight
                // colors; the others get the default ones.
                bool selected = string.Equals(button.CommandParameter?.ToString(), settings.ServerFilter, StringComparison.Ordinal);
                button.Background = new System.Windows.Media.SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(48, 45, 77)
                    : System.Windows.Media.Color.FromRgb(21, 29, 48));
                button.BorderBrush = new System.Windows.Media.SolidColorBrush(selected
                    ? System.Windows.Media.Color.FromRgb(182, 169, 245)
                    : System.Windows.Media.Color.FromRgb(44, 56, 81));
            }
            SortServersCheck.IsChecked = settings.SortServersByLatency;
            // The empty-list message matches the active filter.
            NoServers.Text = settings.ServerFilter == "working"
                ? "Нет серверов с подтверждённым интернетом. Нажмите «Проверить отклик» или дождитесь результатов."
                : settings.ServerFilter == "favorites"
                    ? "Добавьте серверы в избранное кнопкой ★ в списке «Все». Поиск также учитывается."
                : "Ничего не найдено. Попробуйте другое название.";
        }
        finally { updatingServerFilters = false; }
    }

    void ServerFilter_Click(object sender, RoutedEventArgs e)
    {
        if (!initialized || sender is not Button button)
        {
            return;
        }
        string? value = button.CommandParameter?.ToString();
        // Unknown parameters are ignored, so this handler only stores one of the three filter
        // values.
        if (value is not ("all" or "working" or "favorites"))
        {
            return;
        }
        string previous = settings.ServerFilter;
        settings.ServerFilter = value;
        try { Save(); }
        catch (Exception error)
        {
            settings.ServerFilter = previous;
            ShowNotice(SafeMessage(error));
        }
        RenderServerFilters();
        BuildServers();
        scrollIntent++;
        GetListScroll()?.ScrollToTop();
    }

    void SortServers_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised while RenderServerFilters sets IsChecked, so that sync does not
        // trigger another save.
        if (!initialized || updatingServerFilters)
        {
            return;
        }
        bool previous = settings.SortServersByLatency;
        settings.SortServersByLatency = SortServersCheck.IsChecked == true;
        try { Save(); }
        catch (Exception error)
        {
            settings.SortServersByLatency = previous;
            ShowNotice(SafeMessage(error));
        }
        RenderServerFilters();
        BuildServers();
        scrollIntent++;
        GetListScroll()?.ScrollToTop();
    }

    void RenderRouting()
    {
        RoutingButton.IsEnabled = !busy;
        Core.RoutingSettings routing = settings.Routing ?? new Core.RoutingSettings();
        // Example: enabled with Russian sites, 3 domains and 2 apps gives "Напрямую: российские
        // сайты · 3 сайтов · 2 программ."
        RoutingSummary.Text = routing.Enabled
            ? $"Напрямую: {(routing.RussianSitesDirect ? "российские сайты · " : "")}{routing.DirectDomains?.Count ?? 0} сайтов · {routing.DirectApplications?.Count ?? 0} программ."
            : "Выключено. Трафик выбранного режима идёт через Cosmos.";
        // The TUN note is added only in proxy mode, and only when application exceptions exist.
        if (routing.Enabled && routing.DirectApplications?.Count > 0 && !settings.Tun)
        {
            RoutingSummary.Text += " Исключения программ работают только в TUN.";
        }
    }

    async void Routing_Click(object sender, RoutedEventArgs e)
    {
        if (busy || exiting)
        {
            return;
        }
        RoutingDialog dialog = new(this, settings.Routing ?? new Core.RoutingSettings());
        // busy and exiting are checked again because they may have changed while the modal dialog
        // was open.
        if (dialog.ShowDialog() != true || dialog.Result is not { } next || busy || exiting)
        {
            return;
        }
        busy = true;
        activity = "Сохраняем правила подключения…";
        Render();
        Core.RoutingSettings? previous = settings.Routing;
        bool previousTun = settings.Tun;
        try
        {
            // The tunnel is stopped before the new rules are stored; the notice then asks the user
            // to reconnect to apply them.
            await tunnel.StopAsync();
            settings.Routing = next;
            // Application exceptions need TUN, so the mode is forced on here; this method never
            // turns it off.
            if (next.Enabled && next.DirectApplications.Count > 0)
            {
                settings.Tun = true;
            }
            Save();
            TunRadio.IsChecked = settings.Tun;
            ProxyRadio.IsChecked = !settings.Tun;
            ShowNotice("Правила сохранены. Подключитесь к серверу, чтобы применить их.");
        }
        catch (Exception error)
        {
            // Any failure, including one from StopAsync, reverts rules and mode; a null previous
            // becomes a default RoutingSettings.
            settings.Routing = previous ?? new Core.RoutingSettings();
            settings.Tun = previousTun;
            ShowNotice(SafeMessage(error));
        }
        finally
        {
            busy = false;
            Render();
        }
    }
}
