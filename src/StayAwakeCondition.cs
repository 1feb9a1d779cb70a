/*
 * Two choices, stored in settings, for what a stay-awake session waits on.
 */
namespace SmartAwake;

public enum StayAwakeCondition
{
    DownloadsFinish,
    SpecificTaskFinishes
}
