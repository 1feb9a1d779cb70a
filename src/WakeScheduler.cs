using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SmartAwake;

/// <summary>
/// Wakes the PC from sleep at a chosen local time through a waitable timer with resume set.
/// </summary>
public sealed class WakeScheduler : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerW(IntPtr timerAttributes, bool manualReset, string? timerName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr completionRoutine, IntPtr completionArgument, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

    private readonly SafeWaitHandle _timer;

    /// <summary>Throws when the timer can't be created; the caller then runs without wake-ups.</summary>
    public WakeScheduler()
    {
        _timer = CreateWaitableTimerW(IntPtr.Zero, true, null);
        if (_timer.IsInvalid) throw new Win32Exception();
    }

    public DateTime? ScheduledWakeLocal { get; private set; }
    public event EventHandler? ScheduleChanged;

    public void ScheduleWake(DateTime local)
    {
        // A positive due time is absolute, in UTC file time.
        long dueTime = local.ToFileTime();
        if (!SetWaitableTimer(_timer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, resume: true))
            throw new Win32Exception();
        ScheduledWakeLocal = local;
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CancelWake()
    {
        if (!CancelWaitableTimer(_timer)) throw new Win32Exception();
        ScheduledWakeLocal = null;
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer.Dispose();
}
