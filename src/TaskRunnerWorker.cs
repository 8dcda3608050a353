/*
 * Runs the configured tasks once as a hosted background service, reports the result tree, and then
 * asks the host to stop. ExecuteAsync calls the runner, then sends the report by email when an
 * SMTP service and recipients are configured, or prints it to the console otherwise. Both paths
 * share ReportRecursive, which walks the result tree and formats each line through Report into a
 * caller-supplied sink; IsSuccesfull separately decides the subject's pass or fail marker.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Threading;
using WillowMedia.Common.IO;
using WillowMedia.Common.Mail;
using WillowMedia.Common.TaskRunner.Common;

namespace TaskRunner
{
    public class TaskRunnerWorker : BackgroundService
    {
        public readonly IHostApplicationLifetime ApplicationLifetime;
        public readonly WillowMedia.Common.TaskRunner.TaskRunnerService RunnerService;
        public readonly WillowMedia.Common.TaskRunner.TaskRunnerEnvironment RunnerEnvironment;
        public readonly ISmtpService SmtpService;
        public readonly ISmtpSettings SmtpSettings;

        public const string INDICATORSUCCES = "✅";
        public const string INDICATORFAILED = "❌";

        public TaskRunnerWorker(
            IHostApplicationLifetime applicationLifetime,
            WillowMedia.Common.TaskRunner.TaskRunnerService taskRunnerService,
            WillowMedia.Common.TaskRunner.TaskRunnerEnvironment runnerEnvironment,
            ISmtpService smtpService,
            ISmtpSettings smtpSettings
        ) {
            this.ApplicationLifetime = applicationLifetime;
            this.RunnerService = taskRunnerService;
            this.RunnerEnvironment = runnerEnvironment;
            this.SmtpService = smtpService;
            this.SmtpSettings = smtpSettings;
        }

        protected virtual void ConsoleLog(string message)
        {
            Console.WriteLine(message);
        }

        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {

            // Runs the tasks synchronously and returns the root of a result tree that the
            // reporting below walks.
            var result = RunnerService.Run(RunnerEnvironment);

            // Email is chosen only when an SMTP service exists and the configuration lists at
            // least one recipient; otherwise the report goes to the console.
            if (SmtpService != null &&
                RunnerService.TaskRunnerConfiguration.Email is var emailConfig &&
                emailConfig?.To is {} &&
                emailConfig.To.IsEmpty() == false)
            {
                this.LogToEmail(emailConfig, result);
            }
            else
            {
                this.LogToConsole(result);
            }    

            Environment.ExitCode = 0;
            // Stopping the host after the single run lets Host.Run in Main return.
            ApplicationLifetime.StopApplication();
            await Task.Delay(0);
        }

        /// <summary>
        /// Determines if the given task result is successful, including its child results.
        /// </summary>
        /// <param name="result">The task result to check.</param>
        /// <returns>True if the result and all its children are successful, otherwise false.</returns>
        protected virtual bool IsSuccesfull(WillowMedia.Common.TaskRunner.Common.TaskResultModel<string> result)
        {
            // A null or failed node fails immediately, a leaf succeeds, and a parent succeeds only
            // if every descendant does; e.g. a succeeded root with one failed grandchild yields
            // false.
            if (result == null || result.Succes == false)
            {
                return false;
            }

            if (result.Results.IsEmpty())
            {
                return true;
            }

            foreach (var item in result.Results)
            {
                if (this.IsSuccesfull(item) == false)
                {
                    return false;
                }
            }

            return true;
        }

        protected virtual void LogToEmail(EmailConfig emailConfig, WillowMedia.Common.TaskRunner.Common.TaskResultModel<string> result)
        {
            var bodyText = new StringBuilder();

            try
            { 
                // The body is built before sending so the catch can print whatever text was
                // collected.
                ReportRecursive(result, 0, msg => bodyText.AppendLine(msg));

                var indicator = IsSuccesfull(result) == true ? INDICATORSUCCES : INDICATORFAILED;
                var subject = $"{indicator} Taskrunner {Environment.MachineName} {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                // One message is sent per recipient, all sharing the same subject and body.
                foreach (var to in emailConfig.To)
                {
                    this.SmtpService.SendMessage(this.SmtpSettings, to, subject, null, bodyText.ToString());
                }
            }
            catch (Exception e)
            {
                // Writes the error and the report to stderr before rethrowing, so the results are
                // not lost when sending fails.
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(bodyText.ToString());
                throw;
            }
        }

        protected virtual void LogToConsole(WillowMedia.Common.TaskRunner.Common.TaskResultModel<string> result) 
        {
            ReportRecursive(result, 0, ConsoleLog);
        }

        protected virtual void ReportRecursive(WillowMedia.Common.TaskRunner.Common.TaskResultModel<string> resultParent, int depth, Action<string> onLog)
        {
            // The root node's own label is never printed; only its descendants are, starting at
            // depth 0.
            if (resultParent == null || resultParent.Results.IsEmpty())
            {
                return;
            }
            
            // A parent marked None hides its whole subtree.
            if(resultParent.Reporting == WillowMedia.Common.TaskRunner.Common.Reporting.None)
            {
                return;
            }

            foreach (var resultChild in resultParent.Results)
            {
                // SuccesOnly and All are handled the same here; children with any other Reporting
                // value are skipped along with their subtree.
                switch (resultChild.Reporting)
                {
                    case WillowMedia.Common.TaskRunner.Common.Reporting.SuccesOnly:
                    case WillowMedia.Common.TaskRunner.Common.Reporting.All:
                        Report(depth, resultChild.Succes, resultChild.Label, onLog);

                        // A failed child's error text follows its label line without indentation.
                        if (resultChild.Succes == false && string.IsNullOrEmpty(resultChild.Error) == false && onLog != null)
                        {
                            onLog(resultChild.Error);
                        }

                        ReportRecursive(resultChild, depth + 1, onLog);
                        break;
                }
            }
        }

        public virtual void Report(int indent, bool succes, string label, Action<string> onLog)
        {
            var builder = new StringBuilder();

            // Two spaces per level: indent 2, success and label Backup produce "    ✅ Backup".
            for (int i = 0; i < indent; i++)
            {
                builder.Append("  ");
            }

            builder.Append(succes == true ? INDICATORSUCCES : INDICATORFAILED).Append(" ").Append(label);

            if(onLog != null)
            {
                onLog(builder.ToString());
            }
        }
    }
}
