/*
 * Keeps the cursor moving from a background task. Start turns the second bounds into a millisecond
 * range and launches a loop that waits a random delay, then nudges the cursor through the Win32
 * GetCursorPos and SetCursorPos calls. Stop cancels that loop through the shared token source and
 * waits briefly for it. Dispose marks the object disposed before stopping, so any later Start
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SmartAwake;

/// <summary>
/// Moves the mouse cursor by a small random offset at random intervals in a
/// background task. This prevents the Windows screensaver from activating.
/// The cursor is moved but not clicked, so it will not interact with
/// application UI.
/// </summary>
public sealed class MouseSimulator : IDisposable
{
    /// <summary>
    /// Guards _cts, _task and _disposed, which Start, Stop, IsRunning and Dispose may touch from
    /// different threads.
    /// </summary>
    private readonly object _sync = new();
    private readonly Random _random = new();
    private CancellationTokenSource? _cts;
    private Task? _task;
    private bool _disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct WinPoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out WinPoint lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                return _cts is not null && !_cts.IsCancellationRequested;
            }
        }
    }

    public void Start(int intervalMinSeconds, int intervalMaxSeconds)
    {
        lock (_sync)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MouseSimulator));

            // A second Start while running is ignored, so the first call's interval stays in
            // force.
            if (_cts is not null)
                return;

            // The minimum is clamped to at least one second and the maximum to at least the
            // minimum. For example, Start(0, 0) gives 1000..1000 ms and Start(10, 5) gives
            // 10000..10000 ms.
            var minMs = Math.Max(1, intervalMinSeconds) * 1000;
            var maxMs = Math.Max(minMs, intervalMaxSeconds * 1000);

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            _task = Task.Run(async () =>
            {
                Console.WriteLine($"[MouseSimulator] Started (interval {intervalMinSeconds}-{intervalMaxSeconds}s)");

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Next's upper bound is exclusive, so adding 1 makes maxMs itself
                        // reachable.
                        var delayMs = _random.Next(minMs, maxMs + 1);
                        await Task.Delay(delayMs, token);

                        if (token.IsCancellationRequested)
                            break;

                        MoveMouseRandomly();
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling during Task.Delay throws here, which ends the loop at once.
                        break;
                    }
                }

                Console.WriteLine("[MouseSimulator] Stopped");
            }, token);
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? task;

        lock (_sync)
        {
            cts = _cts;
            task = _task;
            // Clearing the fields under the lock lets Start run again right away and turns a
            // second Stop into a no-op.
            _cts = null;
            _task = null;
        }

        if (cts is not null)
        {
            cts.Cancel();
            try
            {
                // Waits at most two seconds, and any exception from the cancelled task is
                // swallowed below.
                task?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // ignored
            }
            cts.Dispose();
        }
    }

    private void MoveMouseRandomly()
    {
        if (!GetCursorPos(out var current))
            return;

        // Random offset: -15 px to +15 px in each axis
        var offsetX = _random.Next(-15, 16);
        var offsetY = _random.Next(-15, 16);

        // Ensure we actually move (avoid 0,0 offset)
        if (offsetX == 0 && offsetY == 0)
            offsetX = 5;

        var newX = current.X + offsetX;
        var newY = current.Y + offsetY;

        SetCursorPos(newX, newY);
        Console.WriteLine($"[MouseSimulator] Moved cursor by ({offsetX}, {offsetY})");
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            // The flag is set before Stop so a concurrent Start cannot restart the loop.
            _disposed = true;
        }

        Stop();
        // Don't call GC.SuppressFinalize since we have no finalizer
    }
}
