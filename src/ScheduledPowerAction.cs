/*
 * What a power timer does when due; None clears the schedule.
 */
namespace SmartAwake;

public enum ScheduledPowerAction
{
    None,
    Sleep,
    Hibernate,
    ShutDown
}
