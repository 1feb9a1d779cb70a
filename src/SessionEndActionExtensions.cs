/*
 * Maps each session-end choice to menu text and to an optional scheduled power action; unlisted
 * values show their enum name and schedule nothing.
 */
namespace SmartAwake;

public static class SessionEndActionExtensions
{
    public static string ToDisplayText(this SessionEndAction action) => action switch
    {
        SessionEndAction.AllowSleep => "Just allow sleep (default)",
        SessionEndAction.Sleep => "Sleep",
        SessionEndAction.Hibernate => "Hibernate",
        SessionEndAction.ShutDown => "Shut down",
        _ => action.ToString()
    };

    /// <summary>
    /// Null means nothing is scheduled, which is what AllowSleep gets.
    /// </summary>
    public static ScheduledPowerAction? ToScheduledAction(this SessionEndAction action) => action switch
    {
        SessionEndAction.Sleep => ScheduledPowerAction.Sleep,
        SessionEndAction.Hibernate => ScheduledPowerAction.Hibernate,
        SessionEndAction.ShutDown => ScheduledPowerAction.ShutDown,
        _ => null
    };
}
