using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartAwake;

/// <summary>
/// Samples the activity detectors on a background loop, decides whether the PC must stay awake
/// and tells the awake controller. Every setter decides again at once with the last sample.
/// </summary>
public sealed class SmartAwakeEngine : IDisposable
{
    private readonly IReadOnlyList<IActivityDetector> _detectors;
    private readonly AwakeController _awakeController;
    private readonly object _sync = new();

    private SmartAwakeBehaviorOptions _options = SmartAwakeBehaviorOptions.Default;
    private DisplayBehaviorMode _displayMode = DisplayBehaviorMode.KeepScreenOn;
    private bool _smartMode;
    private bool _keepAwakeIndefinitely;
    private DateTime? _keepAwakeUntilLocal;
    private double _lastSpeed;
    /// <summary>Start of the idle clock: the last ACTIVE sample, or the moment smart mode began.</summary>
    private DateTime _lastActiveLocal;
    /// <summary>When smart mode took the hold; null while it holds nothing.</summary>
    private DateTime? _smartHoldSinceLocal;
    private SmartAwakeStatus _status = new(0, false, false, false, TimeSpan.Zero, false, null, "OFF");
    private Task? _loop;

    public SmartAwakeEngine(IEnumerable<IActivityDetector> detectors, AwakeController awakeController)
    {
        _detectors = detectors.ToList();
        _awakeController = awakeController;
    }

    public event EventHandler<SmartAwakeStatus>? StatusChanged;

    public void Start(CancellationToken token)
    {
        _loop ??= Task.Run(() => RunAsync(token));
    }

    /// <summary>Completes when the loop has ended, at once if it never started. Never throws.</summary>
    public Task WaitForStopAsync() => _loop ?? Task.CompletedTask;

    public SmartAwakeStatus GetCurrentStatus()
    {
        lock (_sync) return _status;
    }

    public SmartAwakeBehaviorOptions GetBehaviorOptions()
    {
        lock (_sync) return _options;
    }

    public void UpdateBehaviorOptions(SmartAwakeBehaviorOptions options)
    {
        Change(() => _options = SmartAwakeBehaviorOptions.Sanitize(options));
    }

    public void SetSmartMode(bool enabled)
    {
        Change(() =>
        {
            // Enabling starts the idle clock now, so a session begins with the full idle timeout.
            if (enabled && !_smartMode) _lastActiveLocal = DateTime.Now;
            _smartMode = enabled;
        });
    }

    public void SetKeepAwakeIndefinitely(bool enabled)
    {
        Change(() => _keepAwakeIndefinitely = enabled);
    }

    public void SetKeepAwakeFor(TimeSpan duration)
    {
        Change(() => _keepAwakeUntilLocal = DateTime.Now + duration);
    }

    public void ClearKeepAwakeOverride()
    {
        Change(() =>
        {
            _keepAwakeIndefinitely = false;
            _keepAwakeUntilLocal = null;
        });
    }

    public void SetDisplayBehaviorMode(DisplayBehaviorMode mode)
    {
        Change(() => _displayMode = mode);
    }

    public DisplayBehaviorMode GetDisplayBehaviorMode()
    {
        lock (_sync) return _displayMode;
    }

    private void Change(Action apply)
    {
        SmartAwakeStatus status;
        lock (_sync)
        {
            apply();
            status = Evaluate(_lastSpeed, DateTime.Now);
        }
        StatusChanged?.Invoke(this, status);
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The busiest detector counts.
                double speed = _detectors.Count == 0 ? 0 : _detectors.Max(d => d.GetDownloadSpeed());
                StatusChanged?.Invoke(this, Evaluate(speed, DateTime.Now));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SmartAwakeEngine] Poll failed: {ex.Message}");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(GetBehaviorOptions().PollIntervalSeconds), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The whole decision, for one speed sample at one moment, handed on to the awake controller.
    /// Tests pass chosen times instead of waiting minutes.
    /// </summary>
    internal SmartAwakeStatus Evaluate(double speedBytesPerSecond, DateTime nowLocal)
    {
        lock (_sync)
        {
            _lastSpeed = speedBytesPerSecond;
            if (_keepAwakeUntilLocal <= nowLocal) _keepAwakeUntilLocal = null;

            bool isActive = _smartMode && speedBytesPerSecond >= _options.DownloadThresholdBytesPerSecond;
            if (isActive) _lastActiveLocal = nowLocal;
            TimeSpan idleDuration = _smartMode ? nowLocal - _lastActiveLocal : TimeSpan.Zero;

            // Smart mode holds while ACTIVE or until the idle timeout, and once it has taken the
            // hold it keeps it for at least the cooldown.
            bool smartHold = _smartMode
                && (isActive
                    || idleDuration < TimeSpan.FromMinutes(_options.IdleTimeoutMinutes)
                    || nowLocal - _smartHoldSinceLocal < TimeSpan.FromSeconds(_options.DisableCooldownSeconds));
            _smartHoldSinceLocal = smartHold ? _smartHoldSinceLocal ?? nowLocal : null;

            bool isAwake = _keepAwakeIndefinitely || _keepAwakeUntilLocal.HasValue || smartHold;
            if (isAwake) _awakeController.Hold(_displayMode);
            else _awakeController.Release();

            string stateText = !_smartMode ? "OFF" : isActive ? "ACTIVE" : "IDLE";
            _status = new SmartAwakeStatus(speedBytesPerSecond, isActive, isAwake, _smartMode, idleDuration,
                _keepAwakeIndefinitely, _keepAwakeUntilLocal, stateText);
            return _status;
        }
    }

    /// <summary>Releases the hold and disposes the detectors. Cancel the loop's token first.</summary>
    public void Dispose()
    {
        _awakeController.Release();
        foreach (IActivityDetector detector in _detectors)
        {
            detector.Dispose();
        }
    }
}
