using System.Collections.Generic;
using WillowMedia.Common.TaskRunner.Common;

namespace WillowMedia.Common.TaskRunner
{
    /// <summary>
    /// The task file: an optional email section and the tasks to run.
    /// </summary>
    public class TaskRunnerConfiguration
    {
        public EmailConfig Email { get; set; }
        public List<TaskConfiguration> Tasks { get; set; } = new List<TaskConfiguration>();
    }

    /// <summary>
    /// One task: a command to run, sub-tasks, or both.
    /// </summary>
    public class TaskConfiguration
    {
        public string Label { get; set; }
        public string Command { get; set; }
        public Reporting Reporting { get; set; } = Reporting.All;
        public List<TaskConfiguration> Tasks { get; set; } = new List<TaskConfiguration>();
    }
}
