/*
 * Turns a downloaded subscription body into a SubscriptionProfile. The text is size-checked and
 * trimmed, then base64-decoded if it is neither JSON nor links. It is read either as JSON (Xray
 * configs, sing-box configs or bare sing-box outbounds) or as one share link per line. Every
 * candidate goes through Safe, which runs one parser, checks the result with ValidateOutbound, and
 * either stores it under a hash-based id or records a warning. All parsers build the same
 * sing-box-style outbound by filling a dictionary with share-link option names and handing it to
 * AddTls and AddTransport, so those two hold the shared security and transport rules.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalnoNex.Core;

public static class SubscriptionParser
{
    private static readonly HashSet<string> Schemes = new(StringComparer.OrdinalIgnoreCase)
    { "vless", "trojan", "vmess", "ss" };

    public static SubscriptionProfile Parse(string text, string url, string? userInfo = null, string? title = null)
    {
        // The limit counts UTF-16 characters, not bytes, and applies before trimming or decoding.
        if (text.Length > 8 * 1024 * 1024)
            throw new SubscriptionException("Ответ сервера слишком большой.");
        // Removes a BOM and surrounding whitespace so the first-character checks below see the
        // real content.
        text = text.Trim('\uFEFF', ' ', '\r', '\n', '\t');
        if (text.Length == 0 || text.StartsWith('<'))
            throw new SubscriptionException("Ссылка вернула страницу вместо списка серверов. Скопируйте личную ссылку подписки.");
        // Anything that does not look like JSON and holds no "://" is taken as base64 of the whole
        // list. The JSON-or-links branch below then runs on the decoded text.
        if (!text.StartsWith('[') && !text.StartsWith('{') && !text.Contains("://"))
        {
            try { text = DecodeBase64(text).Trim(); }
            catch (Exception exception) when (exception is FormatException or DecoderFallbackException) { throw new SubscriptionException("Не удалось прочитать подписку. Проверьте ссылку."); }
        }

        var servers = new List<ServerProfile>();
        var warnings = new List<string>();
        if (text.StartsWith('[') || text.StartsWith('{'))
        {
            try
            {
                // MaxDepth bounds nesting; a deeper document throws JsonException, which is turned
                // into the generic read error below.
                var parsedJson = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
                // A single top-level object is wrapped in an array so both shapes share one loop;
                // at most 2000 entries are examined.
                var entries = parsedJson is JsonArray arr ? arr : new JsonArray(parsedJson!.DeepClone());
                foreach (var item in entries.Take(2000))
                {
                    if (item is not JsonObject obj) continue;
                    // An entry with an "outbounds" array is a full config. An object with "type"
                    // is a bare sing-box outbound. Other entries are skipped without a warning.
                    if (obj["outbounds"] is JsonArray outbounds)
                    {
                        // Keeps Xray outbounds (any "protocol") and sing-box outbounds whose type
                        // is one of four proxy types.
                        foreach (var candidate in outbounds.OfType<JsonObject>().Where(o =>
                            o["protocol"] != null ||
                            new[] { "vless", "trojan", "vmess", "shadowsocks" }.Contains(Text(o, "type"))).ToList())
                        {
                            // Non-proxy Xray outbounds are skipped silently; any other unknown
                            // protocol reaches ParseXray, which throws and so yields a warning.
                            if (new[] { "freedom", "blackhole", "dns" }.Contains(Text(candidate, "protocol"))) continue;
                            // The presence of "protocol" selects Xray over sing-box. The whole
                            // config is passed along so ParseXray can take its title from
                            // config-level remarks or tag.
                            Safe(() => candidate["protocol"] != null
                                ? ParseXray(obj, candidate)
                                : ParseSingBox(candidate), servers, warnings);
                        }
                    }
                    else if (obj["type"] != null)
                    {
                        Safe(() => ParseSingBox(obj), servers, warnings);
                    }
                }
            }
            catch (JsonException) { throw new SubscriptionException("Не удалось прочитать список серверов."); }
        }
        else
        {
            // At most 2000 non-empty trimmed lines are read; lines starting with '#' are treated
            // as comments.
            foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2000))
                if (!line.StartsWith('#')) Safe(() => ParseLink(line), servers, warnings);
        }
        // If nothing was accepted, the first warning (for example an unsupported-protocol message)
        // is shown instead of the generic text.
        if (servers.Count == 0)
            throw new SubscriptionException(warnings.FirstOrDefault() ?? "В подписке пока нет доступных серверов. Проверьте её срок действия.");

        // userInfo is a semicolon-separated key=value list. For example, "upload=100;
        // download=200; total=1000" yields upload 100, download 200 and total 1000. Keys are
        // trimmed and case-insensitive, a later duplicate overwrites an earlier one, and negative
        // or non-numeric values are dropped.
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (userInfo ?? "").Split(';'))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && long.TryParse(pair[1].Trim(), out var number) && number >= 0) values[pair[0].Trim()] = number;
        }
        DateTimeOffset? expires = null;
        // An expire of 0 or a missing expire leaves expires null, and so does a number of seconds
        // out of DateTimeOffset range.
        if (values.TryGetValue("expire", out var expire) && expire > 0)
        {
            try { expires = DateTimeOffset.FromUnixTimeSeconds(expire); } catch (ArgumentOutOfRangeException) { }
        }
        // The 7-character "base64:" prefix is cut off before decoding; if decoding fails, the
        // default name is used.
        var name = title ?? "Cosmos";
        if (name.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                name = DecodeBase64(name[7..]);
            }
            catch (Exception exception) when (exception is FormatException or DecoderFallbackException) { name = "Cosmos"; }
        }
        // Used traffic is upload plus download, with missing keys read as 0. Warnings are
        // deduplicated and capped at 10.
        return new SubscriptionProfile(
            url,
            CleanName(name, 1),
            servers,
            expires,
            Sum(values.GetValueOrDefault("upload"), values.GetValueOrDefault("download")),
            values.GetValueOrDefault("total"))
        { Warnings = warnings.Distinct().Take(10).ToList() };

        // Saturating addition: returns long.MaxValue instead of wrapping. MaxValue - second cannot
        // overflow because parsed values are non-negative.
        static long Sum(long first, long second) => first <= long.MaxValue - second ? first + second : long.MaxValue;
    }

    /// <summary>
    /// Dispatches vmess and ss to their own formats. vless and trojan are read as URIs: userinfo is
    /// the credential, host and port give the server, the query gives options and the fragment
    /// gives the title.
    /// </summary>
    private static (string Title, JsonObject Outbound) ParseLink(string line)
    {
        var schemeIndex = line.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex < 0 || !Schemes.Contains(line[..schemeIndex]))
            throw new NotSupportedException("В подписке есть формат, который эта версия приложения пока не поддерживает.");
        var scheme = line[..schemeIndex].ToLowerInvariant();
        if (scheme == "vmess") return ParseVmess(line[(schemeIndex + 3)..]);
        if (scheme == "ss") return ParseShadowsocks(line[(schemeIndex + 3)..]);
        // A link must parse as an absolute URI with a non-empty host, or it becomes the generic
        // warning.
        if (!Uri.TryCreate(line, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            throw new FormatException();
        var query = Query(uri.Query);
        // Uri.Port is -1 when a link of these schemes has no explicit port, so such links are
        // rejected here.
        if (uri.Port is < 1 or > 65535) throw new FormatException();
        // The credential is percent-decoded before the GUID or length checks.
        var credential = Uri.UnescapeDataString(uri.UserInfo);
        // IdnHost gives the ASCII (punycode) form of internationalized host names.
        var outbound = new JsonObject
        {
            ["type"] = scheme,
            ["server"] = uri.IdnHost,
            ["server_port"] = uri.Port
        };
        if (scheme == "vless")
        {
            if (!Guid.TryParse(credential, out _)) throw new FormatException();
            outbound["uuid"] = credential;
            // A missing encryption parameter counts as "none"; any other value rejects the server.
            if (query.GetValueOrDefault("encryption", "none") != "none")
                throw new NotSupportedException("Новый режим шифрования VLESS пока не поддерживается. Выберите другой сервер.");
            // An empty flow is ignored. The stored flow also makes AddTransport reject every
            // non-TCP transport, so AddTls and AddTransport must run after this.
            if (query.TryGetValue("flow", out var flow) && flow != "")
            {
                if (flow != "xtls-rprx-vision") throw new NotSupportedException("Этот режим VLESS пока не поддерживается.");
                outbound["flow"] = flow;
            }
        }
        else
        {
            // The trojan password must be non-empty and at most 4096 characters.
            if (credential is "" or { Length: > 4096 }) throw new FormatException();
            outbound["password"] = credential;
        }
        // When security is absent, trojan defaults to tls and vless to none.
        var security = query.GetValueOrDefault("security", scheme == "trojan" ? "tls" : "none");
        AddTls(outbound, security, query, uri.IdnHost);
        AddTransport(outbound, query.GetValueOrDefault("type", "tcp"), query);
        // An empty fragment gives an empty title, which Safe replaces with a numbered default.
        var title = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        return (title, outbound);
    }

    /// <summary>
    /// Fills target["tls"] from share-link option names (sni, serverName, alpn, fp, pbk, sid,
    /// allowInsecure), with host as the last SNI fallback. For none or an empty value, no tls key
    /// is written.
    /// </summary>
    private static void AddTls(JsonObject target, string security, Dictionary<string, string> q, string host)
    {
        if (security is "none" or "") return;
        if (security is not ("tls" or "reality"))
            throw new NotSupportedException("Этот тип защиты соединения пока не поддерживается.");
        var allowInsecure = q.GetValueOrDefault("allowInsecure");
        // Servers asking for certificate checks to be disabled are rejected outright rather than
        // converted.
        if (allowInsecure is "1" or "true")
            throw new NotSupportedException("Сервер требует отключить проверку сертификата. Выберите другой сервер.");
        // SNI preference is sni, then serverName, then the server host.
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = q.GetValueOrDefault("sni", q.GetValueOrDefault("serverName", host))
        };
        // A comma list such as "h2, http/1.1" becomes ["h2","http/1.1"], with each item trimmed.
        if (q.TryGetValue("alpn", out var alpn) && alpn != "")
            tls["alpn"] = new JsonArray(alpn.Split(',').Select(s => (JsonNode?)JsonValue.Create(s.Trim())).ToArray());
        // uTLS is on for every reality server and for tls only when an fp key exists; ParseXray
        // always sets fp, so its tls servers always get uTLS.
        if (security == "reality" || q.ContainsKey("fp"))
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = q.GetValueOrDefault("fp", "chrome") };
        if (security == "reality")
        {
            var key = q.GetValueOrDefault("pbk", "");
            // The key must be exactly 43 URL-safe base64 characters, which is the unpadded length
            // of 32 bytes.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Za-z0-9_-]{43}$"))
                throw new FormatException();
            var shortId = q.GetValueOrDefault("sid", "");
            // The short id may be empty or up to 16 hex digits in pairs: "ab12" passes, while
            // "abc" fails because its length is odd.
            if (!System.Text.RegularExpressions.Regex.IsMatch(shortId, "^(?:[a-fA-F0-9]{2}){0,8}$"))
                throw new FormatException();
            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = key,
                ["short_id"] = shortId
            };
        }
        target["tls"] = tls;
    }

    private static void AddTransport(JsonObject target, string type, Dictionary<string, string> q)
    {
        // Maps link transport names to sing-box transport objects: tcp, raw or empty mean no
        // transport, and h2 is written as http. An unknown name throws with a cleaned copy of the
        // name in the message.
        JsonObject? transport = type switch
        {
            "tcp" or "raw" or "" => null,
            "grpc" => new JsonObject { ["type"] = "grpc", ["service_name"] = q.GetValueOrDefault("serviceName", "") },
            "ws" => new JsonObject { ["type"] = "ws", ["path"] = q.GetValueOrDefault("path", "/") },
            "httpupgrade" => new JsonObject { ["type"] = "httpupgrade", ["path"] = q.GetValueOrDefault("path", "/"), ["host"] = q.GetValueOrDefault("host", "") },
            "http" or "h2" => new JsonObject { ["type"] = "http", ["path"] = q.GetValueOrDefault("path", "/") },
            _ => throw new NotSupportedException("Транспорт " + CleanName(type) + " пока не поддерживается. Выберите другой сервер.")
        };
        if (transport is null && q.GetValueOrDefault("headerType", "none") is not ("none" or ""))
            throw new NotSupportedException("TCP с HTTP-заголовком пока не поддерживается. Выберите другой сервер.");
        if (transport is not null)
        {
            // Any flow combined with a non-TCP transport is rejected.
            if (target["flow"] is not null)
                throw new NotSupportedException("Неподдерживаемое сочетание Vision и транспорта.");
            // For ws the host becomes a Host header; for http/h2 it is split on commas into an
            // array, without trimming.
            if (type == "ws" && q.TryGetValue("host", out var hostHeader))
                transport["headers"] = new JsonObject { ["Host"] = hostHeader };
            if ((type == "http" || type == "h2") && q.TryGetValue("host", out var httpHost))
                transport["host"] = new JsonArray(httpHost.Split(',').Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
            target["transport"] = transport;
        }
    }

    /// <summary>
    /// The vmess payload is base64 JSON. Its fields are mapped onto the same option names the share
    /// links use, so AddTls and AddTransport apply unchanged.
    /// </summary>
    private static (string, JsonObject) ParseVmess(string data)
    {
        // A JSON null payload or a non-object payload throws, which Safe turns into the generic
        // warning.
        var json = JsonNode.Parse(DecodeBase64(data))!.AsObject();
        // A missing or non-integer port becomes -1 through Number and is rejected later by
        // ValidateOutbound.
        var outbound = new JsonObject
        {
            ["type"] = "vmess",
            ["server"] = Text(json, "add"),
            ["server_port"] = Number(json, "port"),
            ["uuid"] = Text(json, "id"),
            ["security"] = Text(json, "scy", "auto"),
            ["alter_id"] = Number(json, "aid", 0)
        };
        // SNI is the first non-empty value of sni, host and add. "path" also serves as the gRPC
        // service name, and "type" carries the header type.
        var q = new Dictionary<string, string>
        {
            ["sni"] = new[] { Text(json, "sni"), Text(json, "host"), Text(json, "add") }.FirstOrDefault(s => s != "", ""),
            ["host"] = Text(json, "host"),
            ["path"] = Text(json, "path", "/"),
            ["serviceName"] = Text(json, "path"),
            ["headerType"] = Text(json, "type", "none")
        };
        // The "tls" field is the security mode; values other than none, empty, tls or reality
        // reject the server.
        AddTls(outbound, Text(json, "tls", "none"), q, Text(json, "add"));
        AddTransport(outbound, Text(json, "net", "tcp"), q);
        return (Text(json, "ps"), outbound);
    }

    private static (string, JsonObject) ParseShadowsocks(string data)
    {
        // The title is split off first so that a '#' in it cannot disturb the '@' and ':'
        // searches.
        var titleIndex = data.IndexOf('#');
        var title = titleIndex >= 0 ? Uri.UnescapeDataString(data[(titleIndex + 1)..]) : "";
        data = titleIndex >= 0 ? data[..titleIndex] : data;
        // Any query string (plugin parameters) rejects the server.
        if (data.Contains('?')) throw new NotSupportedException("Плагин Shadowsocks пока не поддерживается.");
        if (!data.Contains('@'))
            data = DecodeBase64(data);
        // The last '@' separates the host, so a decoded password may itself contain '@'. Empty
        // user info (at == 0) is rejected.
        var at = data.LastIndexOf('@');
        if (at <= 0) throw new FormatException();
        var userInfo = data[..at];
        if (!userInfo.Contains(':'))
            userInfo = DecodeBase64(userInfo);
        // The first colon splits the pair, so "aes-256-gcm:pa:ss" gives method "aes-256-gcm" and
        // password "pa:ss".
        var colon = userInfo.IndexOf(':');
        if (colon <= 0) throw new FormatException();
        // A malformed host part throws UriFormatException, a FormatException, which Safe catches.
        // A missing port gives -1, which ValidateOutbound rejects.
        var uri = new Uri("ss://" + data[(at + 1)..]);
        return (title, new JsonObject
        {
            ["type"] = "shadowsocks",
            ["server"] = uri.IdnHost,
            ["server_port"] = uri.Port,
            ["method"] = Uri.UnescapeDataString(userInfo[..colon]),
            ["password"] = Uri.UnescapeDataString(userInfo[(colon + 1)..])
        });
    }

    /// <summary>
    /// Reads only the first vnext endpoint and user, or the first server entry. It then restates
    /// streamSettings as share-link options for AddTls and AddTransport.
    /// </summary>
    private static (string Title, JsonObject Outbound) ParseXray(JsonObject config, JsonObject outbound)
    {
        var protocol = Text(outbound, "protocol");
        // A missing settings object or a missing array throws, which Safe reports as the generic
        // warning.
        var settings = outbound["settings"]!.AsObject();
        // Without streamSettings, security falls back to none and network to tcp.
        var stream = outbound["streamSettings"] as JsonObject ?? new JsonObject();
        JsonObject target;
        if (protocol is "vless" or "vmess")
        {
            var endpoint = settings["vnext"]!.AsArray()[0]!.AsObject();
            var user = endpoint["users"]!.AsArray()[0]!.AsObject();
            target = new JsonObject
            {
                ["type"] = protocol,
                ["server"] = Text(endpoint, "address"),
                ["server_port"] = Number(endpoint, "port"),
                ["uuid"] = Text(user, "id")
            };
            if (Text(user, "flow") != "") target["flow"] = Text(user, "flow");
            if (protocol == "vmess")
            {
                target["security"] = Text(user, "security", "auto");
                target["alter_id"] = Number(user, "alterId", 0);
            }
            if (protocol == "vless" && Text(user, "encryption", "none") != "none")
                throw new NotSupportedException("Режим шифрования этого VLESS-сервера пока не поддерживается.");
        }
        else if (protocol is "trojan" or "shadowsocks")
        {
            var server = settings["servers"]!.AsArray()[0]!.AsObject();
            target = new JsonObject
            {
                ["type"] = protocol,
                ["server"] = Text(server, "address"),
                ["server_port"] = Number(server, "port"),
                ["password"] = Text(server, "password")
            };
            if (protocol == "shadowsocks") target["method"] = Text(server, "method");
        }
        else throw new NotSupportedException("Протокол " + CleanName(protocol) + " пока не поддерживается.");

        var security = Text(stream, "security", "none");
        // The settings key comes from the security name, so "reality" reads "realitySettings" and
        // "tls" reads "tlsSettings". For none, the lookup normally finds nothing and an empty
        // object is used.
        var tlsSettings = stream[security + "Settings"] as JsonObject ?? new JsonObject();
        // When publicKey is absent, pbk falls back to a "password" field. SNI falls back to the
        // server address.
        var q = new Dictionary<string, string>
        {
            ["sni"] = Text(tlsSettings, "serverName", Text(target, "server")),
            ["pbk"] = Text(tlsSettings, "publicKey", Text(tlsSettings, "password")),
            ["sid"] = Text(tlsSettings, "shortId"),
            ["fp"] = Text(tlsSettings, "fingerprint", "chrome")
        };
        // The flag is forwarded only so that AddTls rejects the server.
        if (tlsSettings["allowInsecure"]?.ToString() == "true") q["allowInsecure"] = "true";
        if (tlsSettings["alpn"] is JsonArray alpn) q["alpn"] = string.Join(',', alpn.Select(n => n?.ToString()));
        AddTls(target, security, q, Text(target, "server"));
        var network = Text(stream, "network", "tcp");
        // For example, network "ws" reads "wsSettings" and "grpc" reads "grpcSettings".
        var transport = stream[network + "Settings"] as JsonObject ?? new JsonObject();
        q["path"] = Text(transport, "path", "/");
        q["serviceName"] = Text(transport, "serviceName");
        // A Host header (either case) sets the host first, and a "host" field replaces it; an
        // array is joined with commas.
        if (transport["headers"] is JsonObject headers)
            q["host"] = Text(headers, "Host", Text(headers, "host"));
        if (transport["host"] is JsonArray hosts)
            q["host"] = string.Join(',', hosts.Select(n => n?.ToString()));
        else if (transport["host"] is JsonValue hostValue && hostValue.TryGetValue<string>(out var hostText))
            q["host"] = hostText;
        if (transport["header"] is JsonObject header) q["headerType"] = Text(header, "type", "none");
        AddTransport(target, network, q);
        // Title preference is config remarks, then config tag, then the outbound's own tag.
        return (Text(config, "remarks", Text(config, "tag", Text(outbound, "tag"))), target);
    }

    /// <summary>
    /// Copies only a fixed list of scalar fields. The tls and transport objects are rebuilt through
    /// AddTls and AddTransport rather than copied, so the same rejection rules apply; all other
    /// keys are dropped.
    /// </summary>
    private static (string Title, JsonObject Outbound) ParseSingBox(JsonObject source)
    {
        var target = new JsonObject();
        foreach (var key in new[] { "type", "server", "server_port", "uuid", "password", "flow", "security", "alter_id", "method", "packet_encoding" })
            if (source[key] is JsonValue value) target[key] = value.DeepClone();
        if (source["tls"] is JsonObject tls)
        {
            // Enabled reality wins over enabled tls. If neither is true, security is none and
            // AddTls writes nothing.
            var security = tls["reality"]?["enabled"]?.ToString() == "true" ? "reality" : tls["enabled"]?.ToString() == "true" ? "tls" : "none";
            var q = new Dictionary<string, string>
            {
                ["sni"] = Text(tls, "server_name", Text(source, "server")),
                ["pbk"] = tls["reality"]?["public_key"]?.ToString() ?? "",
                ["sid"] = tls["reality"]?["short_id"]?.ToString() ?? ""
            };
            // fp is set only when uTLS is enabled, so a plain tls source without uTLS gets no uTLS
            // in the result.
            if (tls["utls"]?["enabled"]?.ToString() == "true") q["fp"] = tls["utls"]?["fingerprint"]?.ToString() ?? "chrome";
            if (tls["insecure"]?.ToString() == "true") q["allowInsecure"] = "true";
            if (tls["alpn"] is JsonArray alpn) q["alpn"] = string.Join(',', alpn.Select(n => n?.ToString()));
            AddTls(target, security, q, Text(source, "server"));
        }
        // Without a transport object no transport is written. A missing type reads as empty, which
        // AddTransport treats as tcp.
        if (source["transport"] is JsonObject transport)
        {
            var q = new Dictionary<string, string>
            {
                ["path"] = Text(transport, "path", "/"),
                ["serviceName"] = Text(transport, "service_name")
            };
            if (transport["headers"] is JsonObject headers) q["host"] = Text(headers, "Host", Text(headers, "host"));
            if (transport["host"] is JsonArray hosts) q["host"] = string.Join(',', hosts.Select(n => n?.ToString()));
            else if (transport["host"] is JsonValue host) q["host"] = host.ToString();
            AddTransport(target, Text(transport, "type"), q);
        }
        return (Text(source, "tag"), target);
    }

    /// <summary>
    /// Runs on every parser result. It checks a supported type, a server of 1–253 characters with
    /// no whitespace or slashes, a port in 1–65535, and a GUID uuid for vless and vmess. Apart from
    /// the type check, failures produce the generic warning.
    /// </summary>
    private static void ValidateOutbound(JsonObject outbound)
    {
        if (!new[] { "vless", "vmess", "trojan", "shadowsocks" }.Contains(Text(outbound, "type")))
            throw new NotSupportedException("Этот протокол пока не поддерживается.");
        var host = Text(outbound, "server");
        if (host is not { Length: >= 1 and <= 253 } || host.Any(char.IsWhiteSpace) || host.Contains('/') || host.Contains('\\'))
            throw new FormatException();
        if (Number(outbound, "server_port") is < 1 or > 65535) throw new FormatException();
        if (Text(outbound, "type") is "vless" or "vmess" && !Guid.TryParse(Text(outbound, "uuid"), out _))
            throw new FormatException();
    }

    /// <summary>
    /// Splits on '&amp;' and percent-decodes keys and values. A key without '=' maps to "", and a
    /// later duplicate overwrites an earlier one. Keys are case-sensitive, so "SNI" does not match
    /// "sni".
    /// </summary>
    private static Dictionary<string, string> Query(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return values;
    }

    private static string DecodeBase64(string value)
    {
        // Removes whitespace, maps the URL-safe alphabet to the standard one and pads to a
        // multiple of 4. For example, length 10 gives (13)/4*4 = 12, so two '=' are added; a
        // length of 4n+1 still throws FormatException.
        value = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
        // The throwing UTF-8 decoder raises DecoderFallbackException on invalid bytes, which the
        // callers catch alongside FormatException.
        return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '=')));
    }

    private static string CleanName(string? value, int index = 1)
    {
        // Drops control characters, keeps the first 120 characters and trims; an empty result
        // becomes a numbered default name.
        var text = new string((value ?? "").Where(c => !char.IsControl(c)).Take(120).ToArray()).Trim();
        return text.Length == 0 ? "Сервер " + index : text;
    }
    /// <summary>
    /// Only scalar JSON values are read; objects, arrays and missing keys give the fallback.
    /// Numbers and strings both come back as text, so a port may be given either way.
    /// </summary>
    private static string Text(JsonObject obj, string key, string fallback = "") =>
        obj[key] is JsonValue value ? value.ToString() : fallback;
    /// <summary>
    /// Parses with invariant culture; missing or non-integer text such as "443.0" returns the
    /// fallback, -1 by default.
    /// </summary>
    private static int Number(JsonObject obj, string key, int fallback = -1) =>
        int.TryParse(Text(obj, key), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value : fallback;

    /// <summary>
    /// Wraps one server parse. The listed exception types become warnings: NotSupportedException
    /// messages are kept as written, and all others become the generic text. Any other exception
    /// type propagates out of Parse.
    /// </summary>
    private static void Safe(Func<(string, JsonObject)> parse, List<ServerProfile> servers, List<string> warnings)
    {
        try
        {
            var (title, outbound) = parse();
            ValidateOutbound(outbound);
            // The id is the first 24 hex characters of SHA-256 over the outbound's JSON text, so
            // byte-identical outbounds share an id.
            var id = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(outbound.ToJsonString())))[..24];
            // A duplicate id is dropped silently. Unnamed servers are numbered by their position
            // among the servers accepted so far.
            if (!servers.Any(s => s.Id == id)) servers.Add(new(id, CleanName(title, servers.Count + 1), outbound));
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException or ArgumentException or NotSupportedException or NullReferenceException or IndexOutOfRangeException)
        {
            warnings.Add(exception is NotSupportedException ? exception.Message : "Один из серверов содержит некорректные параметры.");
        }
    }
}
