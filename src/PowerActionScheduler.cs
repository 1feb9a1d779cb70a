using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SmartAwake;

/// <summary>
/// Runs one sleep, hibernate or shut-down at a chosen local time. A new schedule replaces the
/// earlier one, and None clears it.
/// </summary>
public sealed class PowerActionScheduler : IDisposable
{
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    private readonly object _sync = new();
    private Timer? _timer;

    public ScheduledPowerAction? ScheduledAction { get; private set; }
    public DateTime? ScheduledAtLocal { get; private set; }
    public event EventHandler? ScheduleChanged;

    public void ScheduleAfter(ScheduledPowerAction action, TimeSpan delay)
    {
        ScheduleAt(action, DateTime.Now + delay);
    }

    public void ScheduleAt(ScheduledPowerAction action, DateTime local)
    {
        lock (_sync)
        {
            ClearSchedule();
            if (action != ScheduledPowerAction.None)
            {
                ScheduledAction = action;
                ScheduledAtLocal = local;
                // This constructor hands the timer itself to OnDue, which tells a replaced timer
                // from the current one.
                _timer = new Timer(OnDue);
                TimeSpan due = local - DateTime.Now;
                _timer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
            }
        }
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Cancel()
    {
        ScheduleAt(ScheduledPowerAction.None, DateTime.Now);
    }

    private void ClearSchedule()
    {
        _timer?.Dispose();
        _timer = null;
        ScheduledAction = null;
        ScheduledAtLocal = null;
    }

    private void OnDue(object? timer)
    {
        ScheduledPowerAction action;
        lock (_sync)
        {
            if (!ReferenceEquals(timer, _timer) || ScheduledAction is not { } due) return;
            action = due;
            ClearSchedule();
        }
        ScheduleChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            ExecuteNow(action);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PowerActionScheduler] {action.ToDisplayText()} failed: {ex.Message}");
        }
    }

    /// <summary>Runs the action at once; throws when it fails.</summary>
    public static void ExecuteNow(ScheduledPowerAction action)
    {
        switch (action)
        {
            case ScheduledPowerAction.Sleep:
            case ScheduledPowerAction.Hibernate:
                // Wake events stay enabled, so a wake-up timer can still bring the PC back.
                if (!SetSuspendState(action == ScheduledPowerAction.Hibernate, false, false))
                    throw new Win32Exception();
                break;
            case ScheduledPowerAction.ShutDown:
                using (Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true })) { }
                break;
        }
    }

    public void Dispose()
    {
        lock (_sync) ClearSchedule();
    }
}
