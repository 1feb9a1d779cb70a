/*
 * Turns a stay-awake condition into menu text, falling back to the enum name for unlisted values.
 */
namespace SmartAwake;

public static class StayAwakeConditionExtensions
{
    public static string ToDisplayText(this StayAwakeCondition condition) => condition switch
    {
        StayAwakeCondition.DownloadsFinish => "Downloads finish",
        StayAwakeCondition.SpecificTaskFinishes => "A specific task finishes",
        _ => condition.ToString()
    };
}
