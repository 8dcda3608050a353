/*
 * At Information the task runner echoes each command and its output to standard error.
 */
namespace WillowMedia.Common.TaskRunner
{
    public enum TaskLogging
    {
        Error,
        Information,
    }
}
