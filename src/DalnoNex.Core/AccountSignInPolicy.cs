using DalnoNex.Core;

namespace DalnoNex;

/// <summary>
/// Rules for signing in, replacing a saved subscription and signing out after an expired session.
/// </summary>
public static class AccountSignInPolicy
{
    // A saved token that the service has not rejected; a cached subscription alone signs nobody in.
    public static bool SignedIn(Settings settings, string? rejectedToken) =>
        !string.IsNullOrEmpty(settings.AccountToken) && settings.AccountToken != rejectedToken;

    public static bool SameSubscription(Settings settings, AccountSession account) =>
        (settings.Profile?.Url ?? settings.AccountSubscriptionUrl) == account.SubscriptionUrl;

    // A saved subscription that still works is replaced only when the user confirms.
    public static bool RequiresReplacementConfirmation(Settings settings, AccountSession account, DateTimeOffset now) =>
        settings.Profile is { } profile && !(profile.ExpiresAt <= now) && !SameSubscription(settings, account);

    public static Settings PrepareSignIn(Settings settings, AccountSession account, string label, bool closeToTray)
    {
        bool same = SameSubscription(settings, account);
        return new Settings
        {
            Hwid = settings.Hwid, Tun = settings.Tun, Routing = settings.Routing,
            FavoriteServerIds = settings.FavoriteServerIds, ServerFilter = settings.ServerFilter,
            SortServersByLatency = settings.SortServersByLatency, CloseToTray = closeToTray,
            AccountToken = account.Token, AccountLabel = label, AccountSubscriptionUrl = account.SubscriptionUrl,
            Profile = same ? settings.Profile : null,
            SelectedId = same ? settings.SelectedId : null,
        };
    }

    public static Settings CommitSignIn(Settings next, Action<Settings> persist, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        persist(next);
        return next;
    }

    public static bool IsExpired(Exception exception) =>
        exception is AccountApiException { Code: "session_expired" or "invalid_token" };

    // The saved subscription stays on the computer; only the sign-in is forgotten.
    public static Settings ClearAuthentication(Settings settings) =>
        settings with { AccountToken = null, AccountLabel = null };
}
