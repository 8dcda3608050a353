using System;
using System.Collections;
using System.Collections.Generic;

namespace WillowMedia.Common.TaskRunner
{
    /// <summary>
    /// Where and with which variables the commands run, and how much the service logs.
    /// </summary>
    public class TaskRunnerEnvironment
    {
        public string WorkDirectory { get; set; }
        public TaskLogging Logging { get; set; }
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();

        public virtual TaskRunnerEnvironment SetWorkDirectory(string workDirectory)
        {
            this.WorkDirectory = workDirectory;
            return this;
        }

        public virtual TaskRunnerEnvironment SetLogging(TaskLogging logging)
        {
            this.Logging = logging;
            return this;
        }

        /// <summary>
        /// Copies this process's environment variables into Variables.
        /// </summary>
        public virtual TaskRunnerEnvironment AddEnvironment()
        {
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
            {
                this.Variables[(string)variable.Key] = (string)variable.Value;
            }
            return this;
        }
    }
}
