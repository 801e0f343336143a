/*
 * Plain data shared by the core: a server built from a JSON outbound object, a fetched
 * subscription with its servers, expiry and traffic counters, the routing choices, and the
 * Settings record that LocalStore saves whole. Settings is a record, so callers can copy it with
 * changes using with.
 */
using System.Text.Json.Nodes;

namespace DalnoNex.Core;

public sealed class ServerProfile
{
    /// <summary>
    /// Lets JSON deserialization create the object and then fill each property one by one.
    /// </summary>
    public ServerProfile() { }

    public ServerProfile(string id, string name, JsonObject outbound)
    {
        Id = id;
        Name = name;
        Outbound = outbound;
        // Host, Port and Protocol are copied once, here. Later edits to Outbound do not update
        // them. A missing or non-scalar value gives "" or 0. A server_port given as the string
        // "443" still parses to 443; "abc" gives 0.
        Host = outbound["server"] is JsonValue server ? server.ToString() : "";
        Port = outbound["server_port"] is JsonValue port && int.TryParse(port.ToString(), out var number) ? number : 0;
        Protocol = outbound["type"] is JsonValue type ? type.ToString() : "";
    }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Protocol { get; set; } = "";
    public JsonObject Outbound { get; set; } = new();
    public DateTimeOffset? ReservedUntil { get; init; }

    // Whole seconds left until the reservation ends; null when there is none.
    public long? EffectiveReservedSeconds()
    {
        if (ReservedUntil is not { } until) return null;
        // The cast truncates toward zero, so 2.9 seconds left gives 2. Under one second left gives
        // 0, which is reported as null, the same as no reservation.
        var left = (long)(until - DateTimeOffset.UtcNow).TotalSeconds;
        return left > 0 ? left : null;
    }
}

public sealed record SubscriptionProfile(
    string Url,
    string Title,
    List<ServerProfile> Servers,
    DateTimeOffset? ExpiresAt,
    long UsedBytes,
    long TotalBytes)
{
    public List<string> Warnings { get; init; } = [];
}

public sealed class SubscriptionException(string message) : Exception(message);

public sealed class RoutingSettings
{
    public bool Enabled { get; set; }
    public bool RussianSitesDirect { get; set; }
    /// <summary>
    /// The setter turns null into an empty list, so a JSON null or an explicit null never leaves
    /// either list null.
    /// </summary>
    public List<string> DirectDomains { get; set => field = value ?? []; } = [];
    public List<string> DirectApplications { get; set => field = value ?? []; } = [];
}

public sealed record Settings
{
    /// <summary>
    /// A new 32-hex-digit id is made for every new Settings. That includes one loaded from a file
    /// that lacks this property.
    /// </summary>
    public string Hwid { get; set; } = Guid.NewGuid().ToString("N");
    public bool Tun { get; set; }
    public RoutingSettings? Routing { get; set; }
    public List<string> FavoriteServerIds { get; set; } = [];
    public string ServerFilter { get; set; } = "all";
    public bool SortServersByLatency { get; set; }
    public bool CloseToTray { get; set; }
    public string? AccountToken { get; set; }
    public string? AccountLabel { get; set; }
    public string? AccountSubscriptionUrl { get; set; }
    public SubscriptionProfile? Profile { get; set; }
    public string? SelectedId { get; set; }
}
