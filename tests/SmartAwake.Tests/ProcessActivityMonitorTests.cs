/*
 * Runs real child processes through sh to test ProcessActivityMonitor: one that exits, one
 * spinning the CPU, one sleeping, and one stopped early. Events are turned into awaitable tasks,
 * and each wait is capped at 15 seconds so a missing event fails the test instead of hanging it.
 */
using System.Diagnostics;
using SmartAwake;
using Xunit;

namespace SmartAwake.Tests;

public class ProcessActivityMonitorTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static (Process Process, RunningTaskInfo Task) StartChild(string command)
    {
        var process = Process.Start(new ProcessStartInfo("sh", ["-c", command]))!;
        return (process, new RunningTaskInfo(process.Id, process.ProcessName));
    }

    /// <summary>
    /// Continuations run asynchronously, so awaiting code doesn't run inline on the thread that
    /// raises the monitor's event.
    /// </summary>
    private static TaskCompletionSource<T> Next<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task ListedTask_ThatExits_CompletesWithProcessExited()
    {
        var (child, task) = StartChild("sleep 1");
        Assert.Contains(ProcessActivityMonitor.GetRunningTasks(), t => t.ProcessId == child.Id);
        // The test process itself must be left out of the list.
        Assert.DoesNotContain(ProcessActivityMonitor.GetRunningTasks(), t => t.ProcessId == Environment.ProcessId);

        using var monitor = new ProcessActivityMonitor();
        var completed = Next<TaskMonitorCompletion>();
        monitor.Completed += (_, c) => completed.TrySetResult(c);
        // With a one-hour idle span, the completion expected is the exit of the one-second sleep.
        monitor.Start(task, 5, TimeSpan.FromHours(1));

        Assert.Equal(new TaskMonitorCompletion(task.ProcessName, TaskMonitorCompletionReason.ProcessExited),
            await completed.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task BusyTask_IsNotIdle_QuietTask_CompletesAsIdle()
    {
        // An endless shell loop keeps a core busy, while the 60 s sleep uses almost no CPU.
        var (busy, busyTask) = StartChild("while :; do :; done");
        var (quiet, quietTask) = StartChild("sleep 60");
        try
        {
            using var monitor = new ProcessActivityMonitor();
            var progress = Next<TaskMonitorProgress>();
            var completed = Next<TaskMonitorCompletion>();
            monitor.ProgressChanged += (_, p) => progress.TrySetResult(p);
            monitor.Completed += (_, c) => completed.TrySetResult(c);

            monitor.Start(busyTask, 5, TimeSpan.FromSeconds(1));
            TaskMonitorProgress busySample = await progress.Task.WaitAsync(Wait);
            Assert.True(busySample.CpuAvailable);
            Assert.True(busySample.CpuPercent > 5, $"CPU {busySample.CpuPercent}");
            Assert.Equal(TimeSpan.Zero, busySample.IdleFor);
            Assert.False(completed.Task.IsCompleted);

            // Starting again on the same monitor switches it to the quiet process; the completed
            // source is still unset, so the CpuIdle result belongs to the sleeping child.
            monitor.Start(quietTask, 5, TimeSpan.FromSeconds(1));
            Assert.Equal(TaskMonitorCompletionReason.CpuIdle, (await completed.Task.WaitAsync(Wait)).Reason);
        }
        finally
        {
            // Both children would outlive the test otherwise.
            busy.Kill();
            quiet.Kill();
        }
    }

    [Fact]
    public async Task Stop_BeforeTheEnd_GivesNoCompleted()
    {
        var (child, task) = StartChild("sleep 1");
        using var monitor = new ProcessActivityMonitor();
        bool completed = false;
        monitor.Completed += (_, _) => completed = true;

        monitor.Start(task, 5, TimeSpan.FromSeconds(1));
        monitor.Stop();
        await child.WaitForExitAsync();
        // Three seconds past the child's exit leaves time for a late Completed to arrive.
        await Task.Delay(TimeSpan.FromSeconds(3));

        Assert.False(completed);
    }
}
