/*
 * Defines the tunable settings for keeping the machine awake based on download speed, and a status
 * snapshot for display. Sanitize turns any supplied options, or null, into a copy whose values
 * fall inside fixed ranges.
 */
namespace SmartAwake;

public sealed record SmartAwakeBehaviorOptions(
    double DownloadThresholdKbps,
    int PollIntervalSeconds,
    int IdleTimeoutMinutes,
    int DisableCooldownSeconds)
{
    /// <summary>
    /// Uses 1024 bytes per unit, so the default 100 gives 102,400 bytes per second.
    /// </summary>
    public double DownloadThresholdBytesPerSecond => DownloadThresholdKbps * 1024;

    public static SmartAwakeBehaviorOptions Default { get; } = new(
        DownloadThresholdKbps: 100,
        PollIntervalSeconds: 5,
        IdleTimeoutMinutes: 3,
        DisableCooldownSeconds: 20);

    public static SmartAwakeBehaviorOptions Sanitize(SmartAwakeBehaviorOptions? value)
    {
        SmartAwakeBehaviorOptions options = value ?? Default;

        // Any NaN, zero or negative value falls back to the default of 100, and other values are
        // clamped. For example, 80,000 becomes 50,000.
        double downloadThresholdKbps = double.IsNaN(options.DownloadThresholdKbps) || options.DownloadThresholdKbps <= 0
            ? Default.DownloadThresholdKbps
            : Math.Clamp(options.DownloadThresholdKbps, 1, 50_000);

        // The poll interval is at least 2 seconds, so a value of 1 becomes 2. A cooldown of 0 is
        // allowed.
        int pollIntervalSeconds = Math.Clamp(options.PollIntervalSeconds, 2, 60);
        int idleTimeoutMinutes = Math.Clamp(options.IdleTimeoutMinutes, 1, 1440);
        int disableCooldownSeconds = Math.Clamp(options.DisableCooldownSeconds, 0, 300);

        return new SmartAwakeBehaviorOptions(
            DownloadThresholdKbps: downloadThresholdKbps,
            PollIntervalSeconds: pollIntervalSeconds,
            IdleTimeoutMinutes: idleTimeoutMinutes,
            DisableCooldownSeconds: disableCooldownSeconds);
    }
}

public sealed record SmartAwakeStatus(
    double SpeedBytesPerSecond,
    bool IsActive,
    bool IsAwake,
    bool SmartModeEnabled,
    TimeSpan IdleDuration,
    bool KeepAwakeIndefinitely,
    DateTime? KeepAwakeUntilLocal,
    string StateText)
{
    public string SpeedText => NetworkActivityDetector.FormatSpeed(SpeedBytesPerSecond);
    public string AwakeModeText
    {
        get
        {
            // Indefinite takes precedence over an end time, and an end time over the smart or
            // manual state.
            if (KeepAwakeIndefinitely)
            {
                return "Forced (Indefinite)";
            }

            if (KeepAwakeUntilLocal.HasValue)
            {
                return $"Forced (Until {KeepAwakeUntilLocal.Value:yyyy-MM-dd HH:mm})";
            }

            return SmartModeEnabled ? "Smart" : "Manual Off";
        }
    }
}
