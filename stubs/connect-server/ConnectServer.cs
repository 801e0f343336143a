// Plain stand-in for the Cosmos web service (not the real service): accounts, registration codes
// printed to its console instead of mailed, a browser sign-in page, one free 3-day trial per account
// (no payment exists), a cabinet page, logout, subscriptions made from its servers.txt, the update
// manifest and archive of a release named on its command line, and generate_204 for the probe.
// In memory, on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalnoNex.Stubs;

public sealed class ConnectServer : IDisposable
{
    public sealed record ReleaseFile(string Path, int VersionCode, string VersionName);

    sealed class Account
    {
        public required string Id, Email, PasswordHash;
        public DateTimeOffset? SubscriptionExpires;
        public bool TrialUsed;
    }
    sealed record Challenge(string Email, string PasswordHash, string Code, DateTimeOffset Expires);
    sealed class DeviceRequest
    {
        public required string Code;
        public required DateTimeOffset Expires;
        public string Status = "pending";
        public Account? Account;
        public string? Token;
    }

    readonly HttpListener listener = new();
    readonly string[] serverLinks;
    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> tokens = [];
    readonly HashSet<string> revoked = [];
    readonly Dictionary<string, Challenge> challenges = [];
    readonly Dictionary<string, DeviceRequest> devices = [];
    readonly Dictionary<string, Account> cabinetLinks = [];

    public ConnectServer(int port, IEnumerable<string> serverLinks)
    {
        Root = $"http://127.0.0.1:{port}/";
        this.serverLinks = serverLinks.Where(x => x.Trim() is { Length: > 0 } line && !line.StartsWith('#')).ToArray();
        listener.Prefixes.Add(Root);
    }

    public string Root { get; }
    public ReleaseFile? Release { get; set; }
    public TimeSpan ChallengeLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public Action<string> Log { get; set; } = Console.WriteLine;

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public void Dispose() => listener.Close();

    void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.Trim('/');
            var text = new StreamReader(request.InputStream).ReadToEnd();
            var body = request.ContentType?.StartsWith("application/json") == true ? JsonNode.Parse(text) as JsonObject ?? [] : [];
            lock (gate) Handle(request.HttpMethod, path, body, text, Bearer(request), response);
        }
        catch (ApiError error)
        {
            Json(response, new JsonObject { ["code"] = error.Code, ["message"] = error.Message }, error.Status);
        }
        catch (Exception exception)
        {
            Log("error: " + exception.Message);
            response.StatusCode = 500;
        }
        try { response.Close(); } catch (Exception) { }
    }

    void Handle(string method, string path, JsonObject body, string text, string? token, HttpListenerResponse response)
    {
        switch (method, path)
        {
            case ("POST", "auth/login"):
                var account = accounts.GetValueOrDefault(Text(body, "email"));
                if (account is null || account.PasswordHash != Hash(Text(body, "password")))
                    throw new ApiError(401, "invalid_credentials", "Неверная почта или пароль.");
                Json(response, Session(account, Issue(account)));
                return;
            case ("POST", "auth/register"):
                var email = Text(body, "email").Trim();
                if (!email.Contains('@')) throw new ApiError(400, "invalid_email", "Введите адрес электронной почты.");
                if (accounts.ContainsKey(email)) throw new ApiError(409, "email_taken", "Этот адрес уже зарегистрирован. Войдите в аккаунт.");
                if (Text(body, "password").Length < 8) throw new ApiError(400, "weak_password", "Пароль должен быть не короче 8 символов.");
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                var id = Secret();
                challenges[id] = new Challenge(email, Hash(Text(body, "password")), code, DateTimeOffset.UtcNow + ChallengeLifetime);
                Log($"code for {email}: {code}");
                Json(response, new JsonObject { ["id"] = id });
                return;
            case ("POST", "auth/register/verify"):
                if (!challenges.TryGetValue(Text(body, "challengeId"), out var challenge))
                    throw new ApiError(400, "invalid_challenge", "Код больше не действует. Получите новый код.");
                if (challenge.Expires <= DateTimeOffset.UtcNow)
                {
                    challenges.Remove(Text(body, "challengeId"));
                    throw new ApiError(410, "challenge_expired", "Срок кода истёк. Получите новый код.");
                }
                if (Text(body, "code") != challenge.Code) throw new ApiError(400, "invalid_code", "Неверный код. Проверьте письмо.");
                challenges.Remove(Text(body, "challengeId"));
                if (accounts.ContainsKey(challenge.Email)) throw new ApiError(409, "email_taken", "Этот адрес уже зарегистрирован. Войдите в аккаунт.");
                account = accounts[challenge.Email] = new Account { Id = Secret()[..12], Email = challenge.Email, PasswordHash = challenge.PasswordHash };
                Json(response, Session(account, Issue(account)));
                return;
            case ("POST", "auth/device/start"):
                var device = devices[Text(body, "deviceSecret")] = new DeviceRequest
                {
                    Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"),
                    Expires = DateTimeOffset.UtcNow.AddMinutes(10),
                };
                Json(response, new JsonObject
                {
                    ["browserUrl"] = Root + "device/" + device.Code, ["expiresAt"] = device.Expires, ["verificationCode"] = device.Code,
                });
                return;
            case ("POST", "auth/device/poll"):
                device = Device(body);
                if (device.Status == "pending" && device.Expires <= DateTimeOffset.UtcNow) device.Status = "expired";
                Json(response, new JsonObject
                {
                    ["status"] = device.Status,
                    ["account"] = device.Status == "approved" ? Session(device.Account!, device.Token!) : null,
                });
                return;
            case ("POST", "auth/device/ack"):
                device = Device(body);
                if (device.Status != "approved" || device.Token != token) throw new ApiError(409, "invalid_state", "Запрос входа уже завершён.");
                devices.Remove(Text(body, "deviceSecret"));
                response.StatusCode = 204;
                return;
            case ("POST", "auth/device/cancel"):
                device = Device(body);
                if (device.Status == "approved") revoked.Add(device.Token!);
                device.Status = "cancelled";
                response.StatusCode = 204;
                return;
            case ("GET", _) when path.StartsWith("device/"):
                Page(response, "Вход в Cosmos", Form(path, "Введите код окна Cosmos: " + path[7..]));
                return;
            case ("POST", _) when path.StartsWith("device/"):
                var form = System.Web.HttpUtility.ParseQueryString(text);
                var waiting = devices.Values.FirstOrDefault(x => x.Code == path[7..] && x.Status == "pending" && x.Expires > DateTimeOffset.UtcNow);
                account = accounts.GetValueOrDefault(form["email"] ?? "");
                if (waiting is null) Page(response, "Запрос не найден", "<p>Срок запроса истёк. Начните вход в приложении заново.</p>");
                else if (account is null || account.PasswordHash != Hash(form["password"] ?? ""))
                    Page(response, "Вход в Cosmos", "<p>Неверная почта или пароль.</p>" + Form(path, ""));
                else
                {
                    (waiting.Status, waiting.Account, waiting.Token) = ("approved", account, Issue(account));
                    Page(response, "Компьютер подключён", "<p>Вернитесь в Cosmos: подписка появится автоматически.</p>");
                }
                return;
            case ("GET", "account"):
                account = Authorized(token);
                Json(response, Session(account, token!));
                return;
            case ("GET", "trial"):
                account = Authorized(token);
                Json(response, new JsonObject
                {
                    ["eligible"] = !account.TrialUsed,
                    ["reason"] = account.TrialUsed ? "Пробный доступ уже использован." : null,
                    ["pending"] = false,
                });
                return;
            case ("POST", "trial"):
                account = Authorized(token);
                if (account.TrialUsed) throw new ApiError(409, "trial_used", "Пробный доступ уже использован. Оформите подписку в личном кабинете.");
                account.TrialUsed = true;
                account.SubscriptionExpires = DateTimeOffset.UtcNow.AddDays(3);
                Json(response, Session(account, token!));
                return;
            case ("POST", "cabinet"):
                account = Authorized(token);
                var link = Secret();
                cabinetLinks[link] = account;
                Json(response, new JsonObject { ["url"] = Root + "cabinet/" + link });
                return;
            case ("GET", _) when path.StartsWith("cabinet/"):
                if (!cabinetLinks.Remove(path[8..], out account))
                    Page(response, "Ссылка устарела", "<p>Откройте личный кабинет из приложения ещё раз.</p>");
                else
                    Page(response, "Личный кабинет", $"<p>{WebUtility.HtmlEncode(account.Email)}</p><p>" + (account.SubscriptionExpires is { } until
                        ? $"Подписка действует до {until:dd.MM.yyyy HH:mm} UTC."
                        : "Подписки нет.") + "</p><p>Оплата в этой версии сервиса недоступна: подписку даёт только пробный доступ.</p>");
                return;
            case ("POST", "auth/logout"):
                Authorized(token);
                tokens.Remove(token!);
                revoked.Add(token!);
                response.StatusCode = 204;
                return;
            case ("GET", _) when path.StartsWith("sub/"):
                account = accounts.Values.FirstOrDefault(x => x.Id == path[4..]);
                if (account?.SubscriptionExpires is not { } expires || expires <= DateTimeOffset.UtcNow)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.AddHeader("subscription-userinfo", $"upload=0; download=0; total=0; expire={expires.ToUnixTimeSeconds()}");
                response.AddHeader("profile-title", "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Cosmos")));
                Write(response, "text/plain", Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join('\n', serverLinks)))));
                return;
            case ("GET", "generate_204"):
                response.StatusCode = 204;
                return;
            case ("GET", "updates/windows.json") when Release is { } release:
                var bytes = File.ReadAllBytes(release.Path);
                Json(response, new JsonObject
                {
                    ["versionCode"] = release.VersionCode, ["versionName"] = release.VersionName,
                    ["downloadUrl"] = Root + "updates/" + Uri.EscapeDataString(Path.GetFileName(release.Path)),
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["size"] = bytes.Length,
                    ["notes"] = new JsonArray("Версия " + release.VersionName + "."),
                });
                return;
            case ("GET", _) when Release is { } release && path == "updates/" + Uri.EscapeDataString(Path.GetFileName(release.Path)):
                Write(response, "application/zip", File.ReadAllBytes(release.Path));
                return;
            default:
                throw new ApiError(404, "not_found", "Нет такого запроса.");
        }
    }

    Account Authorized(string? token)
    {
        if (token is not null && tokens.TryGetValue(token, out var account)) return account;
        if (token is not null && revoked.Contains(token)) throw new ApiError(401, "session_expired", "Сеанс завершён. Войдите снова.");
        throw new ApiError(401, "invalid_token", "Нужно войти в аккаунт.");
    }

    DeviceRequest Device(JsonObject body) =>
        devices.GetValueOrDefault(Text(body, "deviceSecret")) ?? throw new ApiError(404, "invalid_device", "Запрос входа не найден.");

    string Issue(Account account)
    {
        var token = Secret();
        tokens[token] = account;
        return token;
    }

    JsonObject Session(Account account, string token) => new()
    {
        ["token"] = token,
        ["subscriptionUrl"] = account.SubscriptionExpires is not null ? Root + "sub/" + account.Id : null,
    };

    static string Form(string path, string text) =>
        $"<p>{text}</p><form method=\"post\" action=\"/{path}\"><input name=\"email\" placeholder=\"Почта\"><input name=\"password\" type=\"password\" placeholder=\"Пароль\"><button>Подключить компьютер</button></form>";

    static void Page(HttpListenerResponse response, string title, string html) =>
        Write(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>{title}</title><h1>{title}</h1>{html}"));

    static void Json(HttpListenerResponse response, JsonNode value, int status = 200)
    {
        response.StatusCode = status;
        Write(response, "application/json", Encoding.UTF8.GetBytes(value.ToJsonString()));
    }

    static void Write(HttpListenerResponse response, string type, byte[] bytes)
    {
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    static string? Bearer(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } value && value.StartsWith("Bearer ") ? value[7..] : null;

    static string Text(JsonObject body, string key) => body[key] is JsonValue value ? value.ToString() : "";
    static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("cosmos-stand-in:" + password)));
    static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    sealed class ApiError(int status, string code, string message) : Exception(message)
    {
        public int Status => status;
        public string Code => code;
    }
}
