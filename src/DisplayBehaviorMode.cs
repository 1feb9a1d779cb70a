/*
 * Chooses how the display behaves while the PC is held awake.
 */
namespace SmartAwake;

public enum DisplayBehaviorMode
{
    KeepScreenOn,
    TurnScreenOffNoLock
}
