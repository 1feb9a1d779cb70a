using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartAwake;

public sealed record RunningTaskInfo(int ProcessId, string ProcessName);

/// <summary>
/// One sample of the watched task. IdleFor is zero while the task is over the CPU threshold.
/// </summary>
public sealed record TaskMonitorProgress(bool CpuAvailable, double CpuPercent, TimeSpan IdleFor);

public sealed record TaskMonitorCompletion(string ProcessName, TaskMonitorCompletionReason Reason);

public enum TaskMonitorCompletionReason
{
    ProcessExited,
    CpuIdle
}

/// <summary>
/// Watches one process on a background loop until it exits or stays under a CPU threshold for a
/// given time. Completed is raised once per watch, and never after Stop.
/// </summary>
public sealed class ProcessActivityMonitor : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(2);

    private readonly object _sync = new();
    private CancellationTokenSource? _cts;

    public event EventHandler<TaskMonitorProgress>? ProgressChanged;
    public event EventHandler<TaskMonitorCompletion>? Completed;

    /// <summary>The processes of the current session other than this one, sorted by name.</summary>
    public static IReadOnlyList<RunningTaskInfo> GetRunningTasks()
    {
        using Process current = Process.GetCurrentProcess();
        var tasks = new List<RunningTaskInfo>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id != current.Id && process.SessionId == current.SessionId)
                        tasks.Add(new RunningTaskInfo(process.Id, process.ProcessName));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // The process exited while the list was read.
                }
            }
        }
        return tasks.OrderBy(t => t.ProcessName, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.ProcessId).ToList();
    }

    /// <summary>Watches the task, replacing any earlier watch.</summary>
    public void Start(RunningTaskInfo task, double cpuThresholdPercent, TimeSpan idleFor)
    {
        var cts = new CancellationTokenSource();
        lock (_sync)
        {
            StopCore();
            _cts = cts;
        }
        _ = Task.Run(() => WatchAsync(task, cpuThresholdPercent, idleFor, cts.Token));
    }

    public void Stop()
    {
        lock (_sync) StopCore();
    }

    private void StopCore()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task WatchAsync(RunningTaskInfo task, double cpuThresholdPercent, TimeSpan idleFor, CancellationToken token)
    {
        try
        {
            using Process process = Process.GetProcessById(task.ProcessId);
            TimeSpan? lastCpu = TryReadCpu(process);
            DateTime lastSampleUtc = DateTime.UtcNow;
            DateTime? idleSinceUtc = null;

            while (true)
            {
                await Task.Delay(SampleInterval, token);
                if (HasExited(process))
                {
                    Complete(task, TaskMonitorCompletionReason.ProcessExited, token);
                    return;
                }

                DateTime nowUtc = DateTime.UtcNow;
                TimeSpan? cpu = TryReadCpu(process);
                if (cpu is null || lastCpu is null)
                {
                    // Not readable (access denied): only the exit can end the watch.
                    lastCpu = cpu;
                    lastSampleUtc = nowUtc;
                    Report(new TaskMonitorProgress(false, 0, TimeSpan.Zero), token);
                    continue;
                }

                // Processor time used since the last sample over the time all processors had.
                double percent = (cpu.Value - lastCpu.Value).TotalMilliseconds
                                 / ((nowUtc - lastSampleUtc).TotalMilliseconds * Environment.ProcessorCount) * 100;
                // An idle stretch counts from the start of its first idle sample; going back over
                // the threshold resets it.
                idleSinceUtc = percent < cpuThresholdPercent ? idleSinceUtc ?? lastSampleUtc : null;
                lastCpu = cpu;
                lastSampleUtc = nowUtc;

                TimeSpan idle = idleSinceUtc is { } since ? nowUtc - since : TimeSpan.Zero;
                Report(new TaskMonitorProgress(true, percent, idle), token);
                if (idleSinceUtc is not null && idle >= idleFor)
                {
                    Complete(task, TaskMonitorCompletionReason.CpuIdle, token);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
        catch (ArgumentException)
        {
            // No process has that id any more: it is already gone.
            Complete(task, TaskMonitorCompletionReason.ProcessExited, token);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ProcessActivityMonitor] Watch of {task.ProcessName} failed: {ex.Message}");
        }
    }

    private static TimeSpan? TryReadCpu(Process process)
    {
        try
        {
            process.Refresh();
            return process.TotalProcessorTime;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Without the right to query the process, it runs for as long as its id is listed.
            try
            {
                using Process same = Process.GetProcessById(process.Id);
                return false;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }
    }

    private void Report(TaskMonitorProgress progress, CancellationToken token)
    {
        if (!token.IsCancellationRequested) ProgressChanged?.Invoke(this, progress);
    }

    /// <summary>Raised under the lock, so a Stop that has returned never sees it afterwards.</summary>
    private void Complete(RunningTaskInfo task, TaskMonitorCompletionReason reason, CancellationToken token)
    {
        lock (_sync)
        {
            if (token.IsCancellationRequested) return;
            Completed?.Invoke(this, new TaskMonitorCompletion(task.ProcessName, reason));
        }
    }

    public void Dispose() => Stop();
}
