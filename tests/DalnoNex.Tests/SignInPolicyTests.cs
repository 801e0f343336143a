using DalnoNex.Core;

namespace DalnoNex.Tests;

public class SignInPolicyTests
{
    static Settings Saved(DateTimeOffset? expires) => new()
    {
        Tun = true, ServerFilter = "favorites", FavoriteServerIds = ["x"], SelectedId = "s2", AccountSubscriptionUrl = "https://sub/1",
        Routing = new RoutingSettings { Enabled = true },
        Profile = new SubscriptionProfile("https://sub/1", "T", [], expires, 0, 0),
    };

    [Fact]
    public void OnlyAnUnrejectedTokenSignsIn()
    {
        var settings = Saved(null);
        Assert.False(AccountSignInPolicy.SignedIn(settings, null));
        settings.AccountToken = "t";
        Assert.True(AccountSignInPolicy.SignedIn(settings, null));
        // The second argument names a rejected token; when it equals the saved token the user is
        // not signed in.
        Assert.False(AccountSignInPolicy.SignedIn(settings, "t"));
    }

    [Fact]
    public void ReplacingAValidSubscriptionNeedsConfirmation()
    {
        var now = DateTimeOffset.UtcNow;
        var other = new AccountSession("t", "https://sub/2");
        // A still-valid subscription to another URL needs confirmation; so does one with no
        // expiry, even when the session brings no subscription. An expired one, the same URL, or
        // empty settings need none.
        Assert.True(AccountSignInPolicy.RequiresReplacementConfirmation(Saved(now.AddDays(1)), other, now));
        Assert.True(AccountSignInPolicy.RequiresReplacementConfirmation(Saved(null), new AccountSession("t", null), now));
        Assert.False(AccountSignInPolicy.RequiresReplacementConfirmation(Saved(now.AddDays(-1)), other, now));
        Assert.False(AccountSignInPolicy.RequiresReplacementConfirmation(Saved(now.AddDays(1)), new AccountSession("t", "https://sub/1"), now));
        Assert.False(AccountSignInPolicy.RequiresReplacementConfirmation(new Settings(), other, now));
    }

    [Fact]
    public void SignInKeepsPreferencesAndOnlyTheSameSubscription()
    {
        var saved = Saved(null);
        // With the same URL the new token and label are set, the CloseToTray argument is applied,
        // and the profile, selection, routing and other preferences carry over.
        var same = AccountSignInPolicy.PrepareSignIn(saved, new AccountSession("t", "https://sub/1"), "me", true);
        Assert.Equal((saved.Hwid, true, "favorites", "t", "me", true), (same.Hwid, same.Tun, same.ServerFilter, same.AccountToken, same.AccountLabel, same.CloseToTray));
        Assert.Equal((saved.Profile, "s2", saved.Routing), (same.Profile, same.SelectedId, same.Routing));
        // A different subscription URL drops the cached profile and selected server and stores the
        // new URL.
        var other = AccountSignInPolicy.PrepareSignIn(saved, new AccountSession("t", "https://sub/2"), "me", false);
        Assert.Equal((null, null, "https://sub/2"), (other.Profile, other.SelectedId, other.AccountSubscriptionUrl));

        Settings? persisted = null;
        // CommitSignIn hands the settings to the persist callback and returns that same instance;
        // with a cancelled token it throws before persisting, so the earlier value stays.
        Assert.Same(same, AccountSignInPolicy.CommitSignIn(same, x => persisted = x, CancellationToken.None));
        Assert.Same(same, persisted);
        Assert.Throws<OperationCanceledException>(() => AccountSignInPolicy.CommitSignIn(other, x => persisted = x, new CancellationToken(true)));
        Assert.Same(same, persisted);
    }

    [Fact]
    public void ExpiryClearsOnlyTheSignIn()
    {
        Assert.True(AccountSignInPolicy.IsExpired(new AccountApiException("m", "invalid_token")));
        Assert.False(AccountSignInPolicy.IsExpired(new AccountApiException("m", "network_error")));
        var saved = Saved(null) with { AccountToken = "t", AccountLabel = "me" };
        // Only the token and label are cleared; profile, subscription URL and selection stay, and
        // the input record is left unchanged.
        var cleared = AccountSignInPolicy.ClearAuthentication(saved);
        Assert.Equal((null, null, saved.Profile, "https://sub/1", "s2"), (cleared.AccountToken, cleared.AccountLabel, cleared.Profile, cleared.AccountSubscriptionUrl, cleared.SelectedId));
        Assert.Equal("t", saved.AccountToken);
    }

    [Fact]
    public void RefreshAppliesOnlyToTheSameIdleSessionAndCache()
    {
        // Matching tokens with all three flags false allow applying; a different current token or
        // the last flag set blocks it.
        Assert.True(AccountRefresh.CanApply("t", "t", false, false, false));
        Assert.False(AccountRefresh.CanApply("t", "u", false, false, false));
        Assert.False(AccountRefresh.CanApply("t", "t", false, false, true));
        var profile = new SubscriptionProfile("u", "T", [], null, 0, 0);
        Assert.True(AccountRefresh.CacheUnchanged(profile, profile, "u", "u"));
        // profile with { } is equal by value but a new instance, and it still counts as changed,
        // so the cache is compared by reference; the URL pair must match as well.
        Assert.False(AccountRefresh.CacheUnchanged(profile, profile with { }, "u", "u"));
        Assert.False(AccountRefresh.CacheUnchanged(profile, profile, "u", "v"));
    }
}
