/*
 * Declares immutable records for account session, registration, trial and browser sign-in results,
 * plus an exception whose optional Code lets AuthFlow tell retryable failures from expired
 * registrations.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DalnoNex;

public sealed record AccountSession(string? Token, string? SubscriptionUrl);
public sealed record RegisterChallenge(string? Id);
public sealed record TrialStatus(bool Eligible, string? Reason, bool Pending = false);
public sealed record BrowserAuthStart(string? BrowserUrl, DateTimeOffset ExpiresAt, string? VerificationCode)
{
    /// <summary>
    /// Always "pending" for every start result, whatever the other fields hold.
    /// </summary>
    public string Status => "pending";
}
public sealed record BrowserAuthPoll(string? Status, AccountSession? Account = null);

public sealed class AccountApiException : Exception
{
    public AccountApiException(string message, string? code = null) : base(message) => Code = code;
    public string? Code { get; }
}
