/*
 * Checks SubscriptionParser on base64 bodies of share links, on Xray and sing-box JSON, and on
 * bodies it must refuse, by reading the outbound JSON it builds for each server.
 * SubscriptionClient is run against a local HttpListener to check the headers it sends and how it
 * reads usage, expiry and title from the response headers. LocalStore is checked for a full save
 * and load round trip under a temporary XDG_DATA_HOME, and for failing on a corrupt file.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using DalnoNex.Core;

namespace DalnoNex.Tests;

public class SubscriptionTests
{
    const string Uuid = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// The key only has to come back unchanged as the reality public key.
    /// </summary>
    const string Key = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";

    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void ParsesEachLinkSchemeFromBase64Body()
    {
        // The vmess payload is itself base64 JSON; its sni is empty while host is cdn.example, and
        // the server name in TLS is expected to be taken from host.
        var vmess = B64($$"""{"add":"vm.example","port":"443","id":"{{Uuid}}","net":"ws","path":"/ws","host":"cdn.example","tls":"tls","sni":"","ps":"VMess"}""");
        // One link per line; the trailing comment line must yield no server, as the four protocols
        // asserted below show.
        var links = string.Join('\n',
            $"vless://{Uuid}@vl.example:443?security=reality&pbk={Key}&sid=ab&sni=www.example.com&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Germany",
            "trojan://secret@tr.example:8443?type=grpc&serviceName=svc#Trojan",
            "vmess://" + vmess,
            "ss://" + B64("aes-128-gcm:pass") + "@ss.example:8388#SS",
            "# comment");
        // Usage is upload plus download, here 10 + 20 = 30 of 1000, expire is Unix seconds, and a
        // title with the "base64:" prefix is decoded from base64.
        var profile = SubscriptionParser.Parse(B64(links), "https://sub.example/1",
            "upload=10; download=20; total=1000; expire=1900000000", "base64:" + B64("Мой Cosmos"));

        // The ss scheme comes out as the protocol name "shadowsocks".
        Assert.Equal(["vless", "trojan", "vmess", "shadowsocks"], profile.Servers.Select(s => s.Protocol));
        var vless = profile.Servers[0];
        Assert.Equal(("vl.example", 443, "🇩🇪 Germany"), (vless.Host, vless.Port, vless.Name));
        Assert.Equal(Key, vless.Outbound["tls"]!["reality"]!["public_key"]!.ToString());
        Assert.Equal("grpc", profile.Servers[1].Outbound["transport"]!["type"]!.ToString());
        Assert.Equal("cdn.example", profile.Servers[2].Outbound["transport"]!["headers"]!["Host"]!.ToString());
        Assert.Equal("cdn.example", profile.Servers[2].Outbound["tls"]!["server_name"]!.ToString());
        Assert.Equal("pass", profile.Servers[3].Outbound["password"]!.ToString());
        Assert.Equal(("Мой Cosmos", 30L, 1000L), (profile.Title, profile.UsedBytes, profile.TotalBytes));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000), profile.ExpiresAt);
    }

    [Fact]
    public void ParsesXrayAndSingBoxJson()
    {
        // Xray form: remarks become the name, the freedom outbound yields no server, and
        // wsSettings.path becomes the transport path.
        var xray = """
        [{"remarks":"Xray NL","outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"x.example","port":443,"users":[{"id":"UUID","encryption":"none"}]}]},
          "streamSettings":{"network":"ws","security":"tls","tlsSettings":{"serverName":"x.example"},"wsSettings":{"path":"/p"}}},{"protocol":"freedom"}]}]
        """.Replace("UUID", Uuid);
        var server = Assert.Single(SubscriptionParser.Parse(xray, "u").Servers);
        Assert.Equal(("Xray NL", "x.example", "/p"), (server.Name, server.Host, server.Outbound["transport"]!["path"]!.ToString()));

        // sing-box form: the outbound is taken as given, its tag becomes the name and the direct
        // outbound is skipped.
        var singBox = """{"outbounds":[{"type":"trojan","tag":"SB","server":"s.example","server_port":443,"password":"p","tls":{"enabled":true,"server_name":"s.example"}},{"type":"direct"}]}""";
        server = Assert.Single(SubscriptionParser.Parse(singBox, "u").Servers);
        Assert.Equal(("SB", "trojan", true), (server.Name, server.Protocol, server.Outbound["tls"]!["enabled"]!.GetValue<bool>()));
    }

    /// <summary>
    /// A login page or blank body, an unsupported scheme, an unsupported transport and a request to
    /// skip certificate checks each fail with a message containing the matching Russian word.
    /// </summary>
    [Theory]
    [InlineData("<html><body>Sign in</body></html>", "страницу")]
    [InlineData("  \n", "страницу")]
    [InlineData("socks://user@h.example:1080#x", "формат")]
    [InlineData("trojan://p@h.example:443?type=kcp#x", "Транспорт")]
    [InlineData("trojan://p@h.example:443?allowInsecure=1#x", "сертификат")]
    public void RefusesWhatItCannotUse(string body, string words)
    {
        var error = Assert.Throws<SubscriptionException>(() => SubscriptionParser.Parse(body, "u"));
        Assert.Contains(words, error.Message);
    }

    [Fact]
    public void BytesThatAreNotUtf8GiveSubscriptionErrorOrDefaultTitle()
    {
        // Bytes that are not valid UTF-8: as a body they must give a SubscriptionException, and as
        // a title they fall back to the default "Cosmos".
        var notUtf8 = Convert.ToBase64String([0xC3, 0x28, 0xFF]);
        var error = Assert.Throws<SubscriptionException>(() => SubscriptionParser.Parse(notUtf8, "u"));
        Assert.Contains("Не удалось прочитать подписку", error.Message);
        var profile = SubscriptionParser.Parse("trojan://p@t.example:443#T", "u", title: "base64:" + notUtf8);
        Assert.Equal(("Cosmos", "T"), (profile.Title, profile.Servers[0].Name));
    }

    [Fact]
    public async Task FetchSendsDeviceAndReadsHeaders()
    {
        using var server = new HttpListener();
        int port = TunnelService.FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string? hwid = null, agent = null;
        // Serves exactly two requests, /sub and then /missing; the headers recorded from the first
        // are asserted before the second fetch overwrites them.
        var serve = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var context = await server.GetContextAsync();
                hwid = context.Request.Headers["x-hwid"];
                agent = context.Request.UserAgent;
                if (context.Request.Url!.AbsolutePath == "/missing") context.Response.StatusCode = 404;
                else
                {
                    // Used bytes are upload 1 plus download 2, so UsedBytes and TotalBytes both
                    // come out as 3.
                    context.Response.AddHeader("subscription-userinfo", "upload=1; download=2; total=3; expire=2000000000");
                    context.Response.AddHeader("profile-title", "Title");
                    var body = Encoding.UTF8.GetBytes(B64("trojan://p@t.example:443#T"));
                    await context.Response.OutputStream.WriteAsync(body);
                }
                context.Response.Close();
            }
        });
        using var client = new SubscriptionClient();
        var profile = await client.FetchAsync($"http://127.0.0.1:{port}/sub", "device-1", CancellationToken.None);
        Assert.Equal(("device-1", "Title", 3L, 3L), (hwid, profile.Title, profile.UsedBytes, profile.TotalBytes));
        // The client's user agent is expected to carry its version string.
        Assert.Contains("0.3.3", agent);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(2000000000), profile.ExpiresAt);
        await Assert.ThrowsAsync<SubscriptionException>(() => client.FetchAsync($"http://127.0.0.1:{port}/missing", "d", CancellationToken.None));
        // Waiting here ensures both requests were served and surfaces any error from the listener
        // task.
        await serve;
    }

    [Fact]
    public void StoreRoundTripsSettingsWithProfile()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // LocalStore follows XDG_DATA_HOME, so the test writes only inside its temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Assert.StartsWith(home, LocalStore.DirectoryPath);
        // With no saved file, Load returns defaults, where the server filter is "all".
        Assert.Equal("all", LocalStore.Load().ServerFilter);
        var server = new ServerProfile("a", "A", new JsonObject { ["type"] = "trojan", ["server"] = "h", ["server_port"] = 443 })
        { ReservedUntil = DateTimeOffset.UtcNow.AddMinutes(5) };
        var settings = new Settings
        {
            Tun = true, AccountToken = "t", SelectedId = "a", FavoriteServerIds = ["a"],
            Routing = new RoutingSettings { Enabled = true, DirectDomains = ["example.com"] },
            Profile = new SubscriptionProfile("u", "T", [server], DateTimeOffset.UtcNow, 1, 2),
        };
        LocalStore.Save(settings);
        var loaded = LocalStore.Load();
        Assert.Equal((settings.Hwid, true, "t", "example.com"), (loaded.Hwid, loaded.Tun, loaded.AccountToken, loaded.Routing!.DirectDomains[0]));
        var restored = Assert.Single(loaded.Profile!.Servers);
        Assert.Equal(("h", 443, "trojan"), (restored.Host, restored.Port, restored.Outbound["type"]!.ToString()));
        Assert.InRange(restored.EffectiveReservedSeconds()!.Value, 200, 300);
        // A corrupt settings file makes Load throw a JsonException instead of falling back to
        // defaults.
        File.WriteAllText(Path.Combine(LocalStore.DirectoryPath, "settings.json"), "{broken");
        Assert.ThrowsAny<System.Text.Json.JsonException>(LocalStore.Load);
    }
}
