/*
 * Runs the configured task tree depth-first, and each task's result mirrors its place in that
 * tree. A task's shell command runs first, then its sub-tasks run in order, whether or not the
 * command failed. Each result records success, the error text and the task's Reporting level.
 * Commands run through /bin/sh -c in the environment's work directory and see only the
 * environment's Variables. Each failure is written to standard error as it happens, at every
 * logging level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WillowMedia.Common.IO;
using WillowMedia.Common.TaskRunner.Common;

namespace WillowMedia.Common.TaskRunner
{
    public class TaskRunnerService
    {
        public TaskRunnerConfiguration TaskRunnerConfiguration { get; }

        public TaskRunnerService(TaskRunnerConfiguration taskRunnerConfiguration)
        {
            this.TaskRunnerConfiguration = taskRunnerConfiguration;
        }

        /// <summary>
        /// Runs every task in file order and returns a root result with one child per task.
        /// </summary>
        /// <param name="environment">The work directory, variables and logging level of the commands.</param>
        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment)
        {
            // The root is always marked a success with Reporting All, so failures show only in the
            // child results.
            return new TaskResultModel<string>
            {
                Succes = true,
                Reporting = Reporting.All,
                Results = Run(environment, TaskRunnerConfiguration.Tasks),
            };
        }

        protected virtual List<TaskResultModel<string>> Run(TaskRunnerEnvironment environment, List<TaskConfiguration> tasks)
        {
            // A null list yields no results instead of throwing.
            return (tasks ?? new List<TaskConfiguration>()).Select(task => Run(environment, task)).ToList();
        }

        /// <summary>
        /// Runs the task's command, if it has one, then its sub-tasks whatever the outcome.
        /// </summary>
        protected virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment, TaskConfiguration task)
        {
            // Succes starts true, so a task with no command counts as passed, for example a group;
            // RunCommand overwrites it.
            var result = new TaskResultModel<string> { Label = task.Label, Reporting = task.Reporting, Succes = true };

            if (task.Command.IsEmpty() == false)
            {
                RunCommand(environment, task, result);
            }

            // Sub-tasks run after the command whatever its outcome, and their failures never
            // change this task's Succes.
            result.Results = Run(environment, task.Tasks);
            return result;
        }

        protected virtual void RunCommand(TaskRunnerEnvironment environment, TaskConfiguration task, TaskResultModel<string> result)
        {
            if (environment.Logging == TaskLogging.Information)
            {
                Console.Error.WriteLine($"{task.Label}: {task.Command}");
            }

            try
            {
                // Passing the whole string to sh -c lets pipes, redirects and quoting work, as in
                // "echo ' broken ' >&2; exit 1".
                var startInfo = new ProcessStartInfo("/bin/sh")
                {
                    WorkingDirectory = environment.WorkDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(task.Command);
                // After clearing, the command sees only environment.Variables, so it inherits
                // nothing, PATH included, unless AddEnvironment has filled them.
                startInfo.Environment.Clear();
                foreach (var variable in environment.Variables)
                {
                    startInfo.Environment[variable.Key] = variable.Value;
                }

                using (var process = Process.Start(startInfo))
                {
                    // Both streams are read at once, so that neither pipe fills up and blocks the command.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    process.WaitForExit();

                    if (environment.Logging == TaskLogging.Information)
                    {
                        // Command output goes to standard error, and only at Information level,
                        // which leaves standard output free for the report.
                        Console.Error.Write(output.Result);
                    }

                    result.Succes = process.ExitCode == 0;
                    if (result.Succes == false)
                    {
                        var message = error.Result.Trim();
                        // Standard error is trimmed, so ' broken ' becomes "broken"; with no error
                        // text, "exit 3" gives "Exit code 3".
                        result.Error = message.IsEmpty() ? $"Exit code {process.ExitCode}" : message;
                    }
                }
            }
            catch (Exception e)
            {
                // If the shell cannot start or its streams cannot be read, execution ends here and
                // the exception message becomes the error.
                result.Succes = false;
                result.Error = e.Message;
            }

            if (result.Succes == false)
            {
                // Written at every logging level as "label: error", for example "silent failure:
                // Exit code 3".
                Console.Error.WriteLine($"{task.Label}: {result.Error}");
            }
        }
    }
}
