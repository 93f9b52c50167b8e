namespace ObviRo.Networking;

/// <summary>
/// Exponential backoff with jitter for reconnection attempts.
/// </summary>
public class ReconnectionManager
{
    private static readonly Random _random = new();

    /// <summary>
    /// Counts waits since the last Reset; the caller must Reset after a successful connect or the
    /// budget runs out for good.
    /// </summary>
    private int _attempt;
    private const int MaxAttempts = 10;
    private const double BaseDelay = 1.0;
    private const double MaxDelay = 30.0;

    public async Task<bool> WaitForNextAttemptAsync(CancellationToken ct = default)
    {
        if (_attempt >= MaxAttempts)
            return false;

        // exponential backoff: 1s, 2s, 4s, 8s, 16s, capped at 30s
        var exponential = Math.Min(BaseDelay * Math.Pow(2, _attempt), MaxDelay);
        // jitter: ±20%
        var jitter = exponential * (_random.NextDouble() * 0.4 - 0.2);
        // Jitter spans 0.8x to 1.2x, e.g. 8 s becomes 6.4-9.6 s; the floor keeps the delay at 0.1
        // s or more.
        var delay = Math.Max(0.1, exponential + jitter);

        // Counted before the delay, so a cancelled wait still uses up an attempt.
        _attempt++;

        // Cancellation throws OperationCanceledException instead of returning false.
        await Task.Delay(TimeSpan.FromSeconds(delay), ct);
        return true;
    }

    public void Reset() => _attempt = 0;

    public int CurrentAttempt => _attempt;
    public bool HasAttemptsRemaining => _attempt < MaxAttempts;
}
