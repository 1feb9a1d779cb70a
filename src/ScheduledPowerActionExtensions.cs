/*
 * Gives each scheduled power action the label used in pickers and log messages; unknown values
 * show their enum name.
 */
namespace SmartAwake;

public static class ScheduledPowerActionExtensions
{
    public static string ToDisplayText(this ScheduledPowerAction action) => action switch
    {
        ScheduledPowerAction.None => "None",
        ScheduledPowerAction.Sleep => "Sleep",
        ScheduledPowerAction.Hibernate => "Hibernate",
        ScheduledPowerAction.ShutDown => "Shut down",
        _ => action.ToString()
    };
}
