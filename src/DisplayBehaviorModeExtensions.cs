/*
 * Gives each display mode a short picker label and a longer explanation; any value not listed
 * falls back to its enum name.
 */
namespace SmartAwake;

public static class DisplayBehaviorModeExtensions
{
    /// <summary>
    /// EnumDisplayTextConverter uses this label for the picker items.
    /// </summary>
    public static string ToDisplayText(this DisplayBehaviorMode mode) => mode switch
    {
        DisplayBehaviorMode.KeepScreenOn => "Keep screen on",
        DisplayBehaviorMode.TurnScreenOffNoLock => "Turn screen off (no lock)",
        _ => mode.ToString()
    };

    public static string ToDescription(this DisplayBehaviorMode mode) => mode switch
    {
        DisplayBehaviorMode.KeepScreenOn => "The screen stays on for as long as Smart Awake holds the PC awake.",
        DisplayBehaviorMode.TurnScreenOffNoLock => "The screen turns off when the hold starts, while the PC keeps running and Windows does not lock.",
        _ => mode.ToString()
    };
}
