/*
 * The choices for what happens to the PC when a session ends.
 */
namespace SmartAwake;

public enum SessionEndAction
{
    AllowSleep,
    Sleep,
    Hibernate,
    ShutDown
}
