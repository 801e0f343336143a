using System.Text.RegularExpressions;
using DalnoNex.Core;
using DalnoNex.Stubs;

namespace DalnoNex.Tests;

// Tests that point DALNONEX_API_URL at a stand-in run one at a time.
[CollectionDefinition("api", DisableParallelization = true)]
public class ApiCollection;

[Collection("api")]
public class AccountTests : IDisposable
{
    readonly ConnectServer server = new(TunnelService.FreePort(), ["trojan://p@127.0.0.1:1#A", "trojan://p@127.0.0.1:2#B"]);
    readonly List<string> log = [];

    public AccountTests()
    {
        // The server may call Log from its own threads while RegisterAsync reads the list, so both
        // sides lock it.
        server.Log = line => { lock (log) log.Add(line); };
        server.Start();
        // Each test builds its AccountApi only after this runs, so every client sees this test's
        // server.
        Environment.SetEnvironmentVariable("DALNONEX_API_URL", server.Root);
    }

    public void Dispose() => server.Dispose();

    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Starts registration, takes the newest log line that mentions the email, pulls the six digits
    /// at its end as the code, and verifies with the challenge id. If no line mentions the email,
    /// Last throws InvalidOperationException.
    /// </summary>
    async Task<AccountSession> RegisterAsync(AccountApi api, string email)
    {
        var challenge = await api.RegisterStartAsync(email, "password1", None);
        string code;
        lock (log) code = Regex.Match(log.Last(x => x.Contains(email)), @"\d{6}$").Value;
        return await api.RegisterVerifyAsync(challenge.Id!, code, None);
    }

    [Fact]
    public async Task TrialThenSignInLoadsSubscription()
    {
        using var api = new AccountApi();
        var registered = await RegisterAsync(api, "a@example.com");
        // A new account has no subscription until the trial is activated.
        Assert.Null(registered.SubscriptionUrl);
        Assert.True((await api.GetTrialStatusAsync(registered.Token!, None)).Eligible);
        Assert.NotNull((await api.ActivateTrialAsync(registered.Token!, None)).SubscriptionUrl);
        Assert.False((await api.GetTrialStatusAsync(registered.Token!, None)).Eligible);
        // The trial can be taken only once, so a second activation must fail.
        await Assert.ThrowsAsync<AccountApiException>(() => api.ActivateTrialAsync(registered.Token!, None));

        var session = await api.LoginAsync("a@example.com", "password1", None);
        using var client = new SubscriptionClient();
        var profile = await client.FetchAsync(session.SubscriptionUrl!, "device", None);
        Assert.Equal(["A", "B"], profile.Servers.Select(s => s.Name));
        Assert.InRange(profile.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddDays(2.9), DateTimeOffset.UtcNow.AddDays(3));
        Assert.StartsWith(server.Root + "cabinet/", await api.OpenCabinetAsync(session.Token!, None));
    }

    [Fact]
    public async Task RegistrationRefusesWrongAndExpiredCodes()
    {
        using var api = new AccountApi();
        var challenge = await api.RegisterStartAsync("b@example.com", "password1", None);
        // A wrong code must not be mistaken for an expired challenge.
        var wrong = await Assert.ThrowsAsync<AccountApiException>(() => api.RegisterVerifyAsync(challenge.Id!, "xxxxxx", None));
        Assert.False(AuthFlow.RegistrationExpired(wrong));
        // With a zero lifetime the next challenge is already stale, so verification must fail with
        // challenge_expired.
        server.ChallengeLifetime = TimeSpan.Zero;
        challenge = await api.RegisterStartAsync("b@example.com", "password1", None);
        var expired = await Assert.ThrowsAsync<AccountApiException>(() => api.RegisterVerifyAsync(challenge.Id!, "000000", None));
        Assert.Equal("challenge_expired", expired.Code);
        Assert.True(AuthFlow.RegistrationExpired(expired));
        // Neither registration completed, so the login is refused with the service's Russian
        // message.
        var bad = await Assert.ThrowsAsync<AccountApiException>(() => api.LoginAsync("b@example.com", "password1", None));
        Assert.Equal("Неверная почта или пароль.", bad.Message);
    }

    [Fact]
    public async Task BrowserSignInApprovesAcknowledgesAndCancels()
    {
        using var api = new AccountApi();
        await RegisterAsync(api, "c@example.com");
        var secret = AccountApi.CreateDeviceSecret();
        // The secret must use only URL-safe characters and be at least 40 long.
        Assert.Matches("^[A-Za-z0-9_-]{40,}$", secret);
        var started = await api.StartBrowserAsync(secret, None);
        Assert.Equal("pending", (await api.PollBrowserAsync(secret, None)).Status);
        using var browser = new HttpClient();
        // The test plays the browser: it loads the approval page, then posts the credentials as a
        // form.
        var page = await browser.GetStringAsync(started.BrowserUrl);
        Assert.Contains("Подключить компьютер", page);
        await browser.PostAsync(started.BrowserUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "c@example.com", ["password"] = "password1" }));
        var poll = await api.PollBrowserAsync(secret, None);
        Assert.Equal("approved", poll.Status);
        // The session is acknowledged after approval, and its token must then work for account
        // calls.
        await api.AckBrowserAsync(secret, poll.Account!.Token);
        await api.GetAccountAsync(poll.Account.Token!, None);

        // A second secret shows that a cancelled request polls as "cancelled" rather than
        // "pending".
        var other = AccountApi.CreateDeviceSecret();
        await api.StartBrowserAsync(other, None);
        await api.CancelBrowserAsync(other);
        Assert.Equal("cancelled", (await api.PollBrowserAsync(other, None)).Status);
    }

    [Fact]
    public async Task RevokedTokenExpiresAndSilenceIsNetworkError()
    {
        using var api = new AccountApi();
        var session = await RegisterAsync(api, "d@example.com");
        // After logout the token is revoked, and the resulting error must count as an expired
        // sign-in.
        await api.LogoutAsync(session.Token!, None);
        var error = await Assert.ThrowsAsync<AccountApiException>(() => api.GetAccountAsync(session.Token!, None));
        Assert.True(AccountSignInPolicy.IsExpired(error));

        // No listener is started on this port, so the connection fails and the client must report
        // network_error, which AuthFlow treats as retryable.
        Environment.SetEnvironmentVariable("DALNONEX_API_URL", $"http://127.0.0.1:{TunnelService.FreePort()}/");
        using var silent = new AccountApi();
        var failure = await Assert.ThrowsAsync<AccountApiException>(() => silent.GetAccountAsync("t", None));
        Assert.Equal("network_error", failure.Code);
        Assert.True(AuthFlow.Retryable(failure));
    }

    [Fact]
    public async Task RefreshLoadsWithoutSubscriptionAndToleratesUnreadableTrial()
    {
        using var api = new AccountApi();
        var session = await RegisterAsync(api, "e@example.com");
        // A fetcher that throws; the account has no subscription yet, and the load must still
        // succeed with a null Profile.
        static Task<SubscriptionProfile> Fetch(string url, string device, CancellationToken ct) => throw new InvalidOperationException("no subscription to fetch");
        var result = await new AccountRefresh(api.GetAccountAsync, Fetch, api.GetTrialStatusAsync).LoadAsync(session.Token!, "d", None);
        Assert.Equal((null, true, true), (result.Profile, result.TrialKnown, result.Trial!.Eligible));

        // A network error while reading the trial is tolerated: the load succeeds with TrialKnown
        // false.
        var unreadable = new AccountRefresh(api.GetAccountAsync, Fetch,
            (_, _) => throw new AccountApiException("offline", "network_error"));
        Assert.False((await unreadable.LoadAsync(session.Token!, "d", None)).TrialKnown);

        // A session_expired error from the trial call is not swallowed but reaches the caller.
        var expired = new AccountRefresh(api.GetAccountAsync, Fetch,
            (_, _) => throw new AccountApiException("expired", "session_expired"));
        await Assert.ThrowsAsync<AccountApiException>(() => expired.LoadAsync(session.Token!, "d", None));
    }
}
