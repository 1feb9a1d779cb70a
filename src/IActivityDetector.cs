namespace SmartAwake;

/// <summary>
/// A source of activity that the engine samples on every poll.
/// </summary>
public interface IActivityDetector : IDisposable
{
    string Name { get; }

    /// <summary>Current download speed in bytes per second.</summary>
    double GetDownloadSpeed();
}
