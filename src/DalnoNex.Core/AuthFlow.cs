/*
 * Guards sign-in attempts with a generation counter: Begin hands out a number, and IsCurrent stays
 * true for it only until the next Begin, Invalidate or Close.
 */
namespace DalnoNex;

internal sealed class AuthFlow
{
    private long generation;
    private bool closed;

    public long Begin()
    {
        if (closed) throw new ObjectDisposedException(nameof(AuthFlow));
        return ++generation;
    }

    public bool IsCurrent(long attempt) => !closed && generation == attempt;

    public void Invalidate() => generation++;

    public void Close()
    {
        // Setting closed before bumping the counter keeps IsCurrent false for every attempt and
        // makes later Begin calls throw.
        closed = true;
        Invalidate();
    }

    public static bool Retryable(Exception exception) =>
        exception is AccountApiException { Code: "network_error" or "network_timeout" };

    public static bool RegistrationExpired(Exception exception) =>
        exception is AccountApiException { Code: "challenge_expired" or "invalid_challenge" };
}
