/*
 * Drives one PowerActionScheduler through schedule, replace, clear and cancel, counting
 * ScheduleChanged events along the way.
 */
using SmartAwake;
using Xunit;

namespace SmartAwake.Tests;

// Every schedule lies hours ahead and is cleared or disposed: no action ever runs here.
public class PowerActionSchedulerTests
{
    [Fact]
    public void Schedules_SetActionAndTime_ReplaceEachOther_AndClear()
    {
        using var scheduler = new PowerActionScheduler();
        int changes = 0;
        scheduler.ScheduleChanged += (_, _) => changes++;

        DateTime before = DateTime.Now;
        scheduler.ScheduleAfter(ScheduledPowerAction.Sleep, TimeSpan.FromHours(2));
        Assert.Equal(ScheduledPowerAction.Sleep, scheduler.ScheduledAction);
        // The expected time is bracketed by clock reads taken before and after the call, since the
        // exact Now inside ScheduleAfter can't be read.
        Assert.InRange(scheduler.ScheduledAtLocal!.Value, before.AddHours(2), DateTime.Now.AddHours(2));
        Assert.Equal(1, changes);

        DateTime at = DateTime.Now.AddHours(5);
        scheduler.ScheduleAt(ScheduledPowerAction.ShutDown, at);
        Assert.Equal((ScheduledPowerAction.ShutDown, at), (scheduler.ScheduledAction, scheduler.ScheduledAtLocal));
        Assert.Equal(2, changes);

        // Scheduling None clears the pending action instead of storing it.
        scheduler.ScheduleAfter(ScheduledPowerAction.None, TimeSpan.FromHours(1));
        Assert.Null(scheduler.ScheduledAction);
        Assert.Null(scheduler.ScheduledAtLocal);

        scheduler.ScheduleAt(ScheduledPowerAction.Hibernate, at);
        scheduler.Cancel();
        Assert.Equal((null, null), (scheduler.ScheduledAction, scheduler.ScheduledAtLocal));
        // Five events: Sleep, ShutDown, the None clear, Hibernate and Cancel each raise one.
        Assert.Equal(5, changes);
    }
}
