/*
 * Tests SmartAwakeEngine with fake detectors and direct Evaluate calls at chosen timestamps, so
 * idle timeouts, cooldowns and timed holds are checked without waiting in real time. One test runs
 * the polling loop briefly and stops it; the others never start it. Blackout requests to
 * AwakeController and clamping of behavior options are covered too.
 */
using SmartAwake;
using Xunit;

namespace SmartAwake.Tests;

public class SmartAwakeEngineTests
{
    private const double Above = 200 * 1024; // over the default 100 KB/s threshold

    /// <summary>
    /// Returns a fixed Speed; Interlocked keeps the call count right if the engine polls from
    /// another thread, and Disposed records that the engine disposed it.
    /// </summary>
    private sealed class TestDetector : IActivityDetector
    {
        public bool FailFirst;
        private int _calls;
        public double Speed;
        public bool Disposed;
        public string Name => "Test";

        public double GetDownloadSpeed()
        {
            // A failing poll is logged and the loop must go on.
            if (Interlocked.Increment(ref _calls) == 1 && FailFirst) throw new InvalidOperationException("first poll fails");
            return Speed;
        }

        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task DownloadSession_IsActiveAboveThreshold_HoldsWhileIdle_ReleasesAfterTimeout()
    {
        var quiet = new TestDetector { Speed = 10, FailFirst = true };
        var busy = new TestDetector { Speed = Above };
        var engine = new SmartAwakeEngine([quiet, busy], new AwakeController());
        var active = new TaskCompletionSource<SmartAwakeStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.StatusChanged += (_, s) => { if (s.StateText == "ACTIVE") active.TrySetResult(s); };
        // Two seconds is the shortest poll interval Sanitize allows.
        engine.UpdateBehaviorOptions(SmartAwakeBehaviorOptions.Default with { PollIntervalSeconds = 2 });
        DateTime start = DateTime.Now;
        engine.SetSmartMode(true);

        using var cts = new CancellationTokenSource();
        engine.Start(cts.Token);
        SmartAwakeStatus polled = await active.Task.WaitAsync(TimeSpan.FromSeconds(15));
        cts.Cancel();
        // The loop has fully stopped before the test calls Evaluate itself.
        await engine.WaitForStopAsync();
        Assert.True(polled.IsAwake);
        // The ACTIVE status reports the busy detector's 200 KB/s.
        Assert.Equal(Above, polled.SpeedBytesPerSecond);

        // Idle under the 3 min timeout keeps the hold; an ACTIVE sample restarts the idle clock.
        SmartAwakeStatus idle = engine.Evaluate(0, start.AddMinutes(2));
        Assert.Equal(("IDLE", true), (idle.StateText, idle.IsAwake));
        engine.Evaluate(Above, start.AddMinutes(2));
        // At 4 min the idle clock has run only 2 min since the ACTIVE sample at 2 min, under the 3
        // min timeout.
        Assert.True(engine.Evaluate(0, start.AddMinutes(4)).IsAwake);

        // At 5.5 min the quiet spell is 3.5 min; release here means the default cooldown adds at
        // most 30 s.
        SmartAwakeStatus released = engine.Evaluate(0, start.AddMinutes(5.5));
        Assert.False(released.IsAwake);
        Assert.Equal("IDLE", released.StateText);
        Assert.True(released.IdleDuration >= TimeSpan.FromMinutes(3));

        engine.SetSmartMode(false);
        // Turning smart mode off reports OFF and resets the idle time to zero.
        Assert.Equal(("OFF", TimeSpan.Zero), (engine.GetCurrentStatus().StateText, engine.GetCurrentStatus().IdleDuration));
        engine.Dispose();
        // Disposing the engine disposes every detector it was given.
        Assert.True(quiet.Disposed && busy.Disposed);
    }

    [Fact]
    public void SmartHold_IsKeptForTheCooldownAfterTheIdleTimeout()
    {
        var engine = new SmartAwakeEngine([], new AwakeController());
        DateTime start = DateTime.Now;
        engine.UpdateBehaviorOptions(new SmartAwakeBehaviorOptions(100, 5, IdleTimeoutMinutes: 1, DisableCooldownSeconds: 300));
        engine.SetSmartMode(true);

        // Idle time counts from about start: at 2 min it is past the 1 min timeout but short of
        // timeout plus the 300 s cooldown (6 min), so the hold stays; at 6 min it ends.
        Assert.True(engine.Evaluate(0, start.AddMinutes(2)).IsAwake);
        Assert.False(engine.Evaluate(0, start.AddMinutes(6)).IsAwake);
    }

    [Fact]
    public void Overrides_HoldIndefinitely_OrUntilTheirTimePasses()
    {
        var engine = new SmartAwakeEngine([], new AwakeController());
        // An engine that was never started has nothing to wait for.
        Assert.True(engine.WaitForStopAsync().IsCompleted);

        engine.SetKeepAwakeIndefinitely(true);
        Assert.True(engine.GetCurrentStatus().IsAwake);
        Assert.Equal("Forced (Indefinite)", engine.GetCurrentStatus().AwakeModeText);
        engine.ClearKeepAwakeOverride();
        Assert.False(engine.GetCurrentStatus().IsAwake);

        DateTime before = DateTime.Now;
        engine.SetKeepAwakeFor(TimeSpan.FromMinutes(10));
        SmartAwakeStatus held = engine.GetCurrentStatus();
        Assert.True(held.IsAwake);
        Assert.InRange(held.KeepAwakeUntilLocal!.Value, before.AddMinutes(10), DateTime.Now.AddMinutes(10));
        // Nine minutes is before the ten-minute end, so the hold still applies.
        Assert.True(engine.Evaluate(0, before.AddMinutes(9)).IsAwake);

        // Once the time passes, the override is cleared, not only ignored.
        SmartAwakeStatus expired = engine.Evaluate(0, DateTime.Now.AddMinutes(11));
        Assert.False(expired.IsAwake);
        Assert.Null(expired.KeepAwakeUntilLocal);
    }

    [Fact]
    public void TurnScreenOffNoLock_AsksForTheBlackoutOncePerHold_AndNotWhileItShows()
    {
        var controller = new AwakeController();
        int requests = 0;
        controller.ScreenBlackoutRequested += (_, _) => requests++;
        var engine = new SmartAwakeEngine([], controller);

        // Not holding: choosing the mode asks for nothing. Linux can't power off without locking.
        engine.SetDisplayBehaviorMode(DisplayBehaviorMode.TurnScreenOffNoLock);
        Assert.Equal(0, requests);
        engine.SetKeepAwakeIndefinitely(true);
        engine.Evaluate(0, DateTime.Now);
        Assert.Equal(1, requests);

        // Chosen while holding in KeepScreenOn mode.
        engine.SetDisplayBehaviorMode(DisplayBehaviorMode.KeepScreenOn);
        // Switching back to the no-lock mode while a hold is on asks again.
        engine.SetDisplayBehaviorMode(DisplayBehaviorMode.TurnScreenOffNoLock);
        Assert.Equal(2, requests);

        engine.ClearKeepAwakeOverride();
        // With a blackout already showing, starting a new hold asks for none.
        controller.ScreenBlackoutActive = true;
        engine.SetKeepAwakeIndefinitely(true);
        Assert.Equal(2, requests);
    }

    [Fact]
    public void Sanitize_FallsBackOrClampsEachOption()
    {
        Assert.Equal(SmartAwakeBehaviorOptions.Default, SmartAwakeBehaviorOptions.Sanitize(null));
        // NaN and zero thresholds fall back to the 100 KB/s default instead of being clamped.
        Assert.Equal(100, SmartAwakeBehaviorOptions.Sanitize(new(double.NaN, 5, 3, 20)).DownloadThresholdKbps);
        Assert.Equal(100, SmartAwakeBehaviorOptions.Sanitize(new(0, 5, 3, 20)).DownloadThresholdKbps);
        // Other out-of-range values clamp: threshold 0.5 rises to 1, poll 0 to 2, idle 0 to 1,
        // cooldown -5 to 0.
        Assert.Equal(new SmartAwakeBehaviorOptions(1, 2, 1, 0), SmartAwakeBehaviorOptions.Sanitize(new(0.5, 0, 0, -5)));
        Assert.Equal(new SmartAwakeBehaviorOptions(50_000, 60, 1440, 300),
            SmartAwakeBehaviorOptions.Sanitize(new(99_999, 99, 9999, 999)));

        var engine = new SmartAwakeEngine([], new AwakeController());
        engine.UpdateBehaviorOptions(new(0, 0, 0, 0));
        // UpdateBehaviorOptions sanitizes too: the zero threshold falls back to 100 while the
        // others clamp to their minimums.
        Assert.Equal(new SmartAwakeBehaviorOptions(100, 2, 1, 0), engine.GetBehaviorOptions());
    }
}
