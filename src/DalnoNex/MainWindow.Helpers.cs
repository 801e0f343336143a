using System.Windows;
using System.Windows.Media;
using DalnoNex.Core;

namespace DalnoNex;

public partial class MainWindow
{
    // Loads the account's subscription into the settings; the selection is kept when that server is still there.
    private async Task SyncSubscriptionAsync(AccountSession account, CancellationToken ct)
    {
        // Without a subscription URL the profile becomes null, which empties the server list.
        var profile = account.SubscriptionUrl is { } url ? await FetchProfileAsync(url, settings.Hwid, ct) : null;
        // Checked after the fetch, so a cancelled sync writes nothing to settings.
        ct.ThrowIfCancellationRequested();
        settings.AccountSubscriptionUrl = account.SubscriptionUrl;
        settings.Profile = profile;
        // The selection stays if its id is still in the new list, else falls back to the first
        // server; null when the profile is missing or has no servers.
        settings.SelectedId = profile?.Servers.Any(x => x.Id == settings.SelectedId) == true
            ? settings.SelectedId
            : profile?.Servers.FirstOrDefault()?.Id;
        Save();
    }

    // The order FindWorkingServerAsync probes in: servers whose port gave no answer, or whose recent check
    // failed or timed out, go last; the rest by their TCP latency, fastest first.
    private long TimeoutRank(ServerProfile server)
    {
        var scope = new ServerProbeScope { owner = this };
        // A stored null latency means the port gave no answer. Servers with no entry are not
        // counted as failed here.
        bool failed = latency.TryGetValue(server.Id, out var port) && port is null
            || scope.FailedCheckRank(server) == 1;
        return failed ? long.MaxValue : scope.LatencyRank(server);
    }

    /// <summary>
    /// Includes the node itself. Content elements such as a Run are not Visuals, so they climb the
    /// logical tree. Returns null at the root.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null and not T)
            node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as T;
    }

    /// <summary>
    /// Depth-first in child order; the node itself is not tested.
    /// </summary>
    private static T? FindVisual<T>(DependencyObject node) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if ((child as T ?? FindVisual<T>(child)) is { } found) return found;
        }
        return null;
    }

    private void ShowAccountOffer()
    {
        Page("home");
        AccountOffer.Visibility = Visibility.Visible;
    }
}
