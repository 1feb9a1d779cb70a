/*
 * The three kinds of session; the saved choice is SelectedMainMode.
 */
namespace SmartAwake;

public enum MainMode
{
    StayAwakeUntilCondition,
    StayAwakeIndefinitely,
    PowerTimer
}
