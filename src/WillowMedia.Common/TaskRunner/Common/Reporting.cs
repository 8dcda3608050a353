/*
 * Levels a task sets for how its result appears in reports.
 */
namespace WillowMedia.Common.TaskRunner.Common
{
    public enum Reporting
    {
        None,
        SuccesOnly,
        All,
    }
}
