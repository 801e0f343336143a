/*
 * Downloads a subscription with its own long-lived HTTP client and sends the device id in an
 * x-hwid header. The body and two optional response headers then go to SubscriptionParser. Network
 * failures and error statuses become a SubscriptionException with a message for the user; not
 * found and gone get their own wording.
 */
using System.Net;

namespace DalnoNex.Core;

public sealed class SubscriptionClient : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public SubscriptionClient()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DalnoNex-Cosmos/0.3.3");
    }

    public async Task<SubscriptionProfile> FetchAsync(string url, string device, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("x-hwid", device);
        HttpResponseMessage response;
        // Only HttpRequestException is translated. A client timeout or a cancellation leaves this
        // method as an OperationCanceledException.
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException) { throw new SubscriptionException("Не удалось загрузить подписку. Проверьте интернет и повторите."); }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new SubscriptionException(response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone
                    ? "Подписка не найдена. Проверьте её срок в личном кабинете."
                    : $"Сервер подписки ответил ошибкой {(int)response.StatusCode}. Повторите позже.");
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return SubscriptionParser.Parse(body, url, Header(response, "subscription-userinfo"), Header(response, "profile-title"));
        }
    }

    /// <summary>
    /// HttpClient can file a header under either the response or the content headers, so both are
    /// searched. Only the first value is used, and an absent header gives null.
    /// </summary>
    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) || response.Content.Headers.TryGetValues(name, out values)
            ? values.FirstOrDefault()
            : null;

    public void Dispose() => http.Dispose();
}
