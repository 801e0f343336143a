using DalnoNex.Core;

namespace DalnoNex;

/// <summary>
/// Loads the account, its subscription and its trial status for a background refresh.
/// </summary>
public sealed class AccountRefresh(
    Func<string, CancellationToken, Task<AccountSession>> getAccount,
    Func<string, string, CancellationToken, Task<SubscriptionProfile>> fetchProfile,
    Func<string, CancellationToken, Task<TrialStatus>> getTrialStatus)
{
    public sealed record Result(AccountSession Account, SubscriptionProfile? Profile, TrialStatus? Trial, bool TrialKnown);

    public async Task<Result> LoadAsync(string token, string deviceId, CancellationToken ct)
    {
        var account = await getAccount(token, ct).ConfigureAwait(false);
        var profile = account.SubscriptionUrl is { } url ? await fetchProfile(url, deviceId, ct).ConfigureAwait(false) : null;
        try
        {
            return new(account, profile, await getTrialStatus(token, ct).ConfigureAwait(false), true);
        }
        catch (Exception exception) when (!AccountSignInPolicy.IsExpired(exception) && !ct.IsCancellationRequested)
        {
            return new(account, profile, null, false);
        }
    }

    // A refresh applies only to the session that started it, when nothing else holds the window.
    public static bool CanApply(string? token, string? currentToken, bool busy, bool exiting, bool authOpen) =>
        token is not null && token == currentToken && !busy && !exiting && !authOpen;

    // ...and only when the saved subscription did not change while it ran.
    public static bool CacheUnchanged(SubscriptionProfile? cachedProfile, SubscriptionProfile? currentProfile, string? cachedUrl, string? currentUrl) =>
        ReferenceEquals(cachedProfile, currentProfile) && cachedUrl == currentUrl;
}
