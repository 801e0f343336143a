/*
 * Sends each account request through one shared HTTP client, aimed at a base address that an
 * environment variable can override. Each endpoint method is a thin call into SendAsync. SendAsync
 * writes the optional body as JSON, adds a bearer token when one is given, and reads the typed
 * reply. Every failure becomes an AccountApiException with a message for the user and, where
 * known, a code: an error status, no network, a timeout or an unreadable body. The browser sign-in
 * calls are all keyed by the same secret from CreateDeviceSecret.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalnoNex;

/// <summary>
/// Client of the Cosmos account service: sign-in, registration, browser sign-in, trial, cabinet.
/// </summary>
public sealed class AccountApi : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, for both the
    /// request bodies and the replies read into records.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created once per instance and reused until Dispose. Relative paths such as "auth/login"
    /// resolve against BaseAddress. A request that runs past 20 seconds ends as a cancellation that
    /// SendAsync turns into network_timeout.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Read again on every use, so a change to the environment variable applies to clients created
    /// afterwards.
    /// </summary>
    internal static Uri BaseAddress
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("DALNONEX_API_URL");
            if (string.IsNullOrWhiteSpace(value)) value = "https://connect.example/api/";
            // The trailing slash matters: without it, Uri resolution replaces the last segment. A
            // base ending in "/api" would then resolve "auth/login" beside "api" rather than under
            // it.
            return new Uri(value.EndsWith('/') ? value : value + "/");
        }
    }

    /// <summary>
    /// The 32 random bytes make 44 Base64 characters, one of them '=' padding. Dropping the padding
    /// leaves 43, and swapping '+' and '/' for '-' and '_' gives the URL-safe alphabet.
    /// </summary>
    public static string CreateDeviceSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only the email is trimmed; the password is sent exactly as typed.
    /// </summary>
    public Task<AccountSession> LoginAsync(string email, string password, CancellationToken ct) =>
        SendAsync<AccountSession>(HttpMethod.Post, "auth/login", new { email = email.Trim(), password }, null, ct);

    public Task<RegisterChallenge> RegisterStartAsync(string email, string password, CancellationToken ct) =>
        SendAsync<RegisterChallenge>(HttpMethod.Post, "auth/register", new { email = email.Trim(), password }, null, ct);

    public Task<AccountSession> RegisterVerifyAsync(string challengeId, string code, CancellationToken ct) =>
        SendAsync<AccountSession>(HttpMethod.Post, "auth/register/verify", new { challengeId, code }, null, ct);

    public Task<BrowserAuthStart> StartBrowserAsync(string deviceSecret, CancellationToken ct) =>
        SendAsync<BrowserAuthStart>(HttpMethod.Post, "auth/device/start", new { deviceSecret }, null, ct);

    public Task<BrowserAuthPoll> PollBrowserAsync(string deviceSecret, CancellationToken ct) =>
        SendAsync<BrowserAuthPoll>(HttpMethod.Post, "auth/device/poll", new { deviceSecret }, null, ct);

    /// <summary>
    /// The only device-flow call that can carry a bearer token. With a null token it goes out
    /// without an Authorization header.
    /// </summary>
    public Task AckBrowserAsync(string deviceSecret, string? token, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "auth/device/ack", new { deviceSecret }, token, ct);

    public Task CancelBrowserAsync(string deviceSecret, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "auth/device/cancel", new { deviceSecret }, null, ct);

    public Task<AccountSession> GetAccountAsync(string token, CancellationToken ct) =>
        SendAsync<AccountSession>(HttpMethod.Get, "account", null, token, ct);

    public Task<TrialStatus> GetTrialStatusAsync(string token, CancellationToken ct) =>
        SendAsync<TrialStatus>(HttpMethod.Get, "trial", null, token, ct);

    public Task<AccountSession> ActivateTrialAsync(string token, CancellationToken ct) =>
        SendAsync<AccountSession>(HttpMethod.Post, "trial", null, token, ct);

    /// <summary>
    /// A success reply whose url is missing or null still fails, with its own message, separate
    /// from the empty-body case in SendAsync.
    /// </summary>
    public async Task<string> OpenCabinetAsync(string token, CancellationToken ct) =>
        (await SendAsync<CabinetLink>(HttpMethod.Post, "cabinet", null, token, ct)).Url
            ?? throw new AccountApiException("Сервер не выдал ссылку на личный кабинет. Повторите позже.");

    public Task LogoutAsync(string token, CancellationToken ct) =>
        SendAsync<object>(HttpMethod.Post, "auth/logout", null, token, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        // With no body there is no content at all, which is how the GET calls and the body-less
        // POSTs go out.
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                ApiError? error = null;
                // An error body that does not parse as JSON leaves error null, so the generic
                // message with the status code is used instead.
                try { error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false); }
                catch (JsonException) { }
                // Example: a 503 with no usable message gives the generic text containing 503, and
                // the exception carries a null code.
                throw new AccountApiException(
                    string.IsNullOrWhiteSpace(error?.Message) ? $"Сервер Cosmos ответил ошибкой {(int)response.StatusCode}. Повторите позже." : error.Message,
                    error?.Code);
            }
            // Calls typed as object never read the body, so an empty success reply such as 204
            // completes without a parsing error.
            if (typeof(T) == typeof(object)) return default!;
            // A body that is the JSON literal null gets the empty-reply message. A zero-length or
            // malformed body throws JsonException and reaches the last handler instead.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                ?? throw new AccountApiException("Сервер Cosmos прислал пустой ответ. Повторите позже.");
        }
        catch (HttpRequestException)
        {
            // The network_error code lets callers tell a connection failure from an error the
            // service reported. An AccountApiException thrown above is not caught by these
            // handlers and passes through unchanged.
            throw new AccountApiException("Не удалось связаться с Cosmos. Проверьте интернет.", "network_error");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate as
            // OperationCanceledException. Only cancellations that ct did not ask for, such as the
            // 20-second client timeout, become network_timeout.
            throw new AccountApiException("Cosmos не ответил вовремя. Проверьте интернет и повторите.", "network_timeout");
        }
        catch (JsonException)
        {
            throw new AccountApiException("Не удалось прочитать ответ Cosmos. Обновите приложение.");
        }
    }

    public void Dispose() => http.Dispose();

    private sealed record ApiError(string? Code, string? Message);
    private sealed record CabinetLink(string? Url);
}
