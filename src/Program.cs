/*
 * Parses command-line options into a shared RunArguments, then builds and runs a generic host
 * whose hosted worker executes the configured tasks. Only an Ok parse with a non-null input file
 * reaches host construction. TaskrunnerServiceConfigurationHelper passes the CLI arguments and
 * parsed values into the host, swaps logging to Serilog, and registers configuration, SMTP
 * settings, environment and worker as singletons. The task configuration is read from the YAML
 * input file inside a container factory, so a missing file surfaces only when that service is
 * first resolved.
 */
using System;
using System.IO;
using WillowMedia.Common.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mono.Options;
using Serilog;
using WillowMedia.Common.Mail;
using WillowMedia.Common.TaskRunner;
using WillowMedia.Common.TaskRunner.Common;

public class Program
{
    public static int Main(string[] args)
    {
        // Makes the legacy code page encodings available through Encoding.GetEncoding, which .NET
        // Core does not include by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        var program = new Program();
        var arguments = new TaskRunner.RunArguments();

        var exitCode = program.ParseArguments(args, arguments, options =>
        {
            options.WriteOptionDescriptions(Console.Out);
            return TaskRunner.ExitCodes.Help;
        });

        // Help maps to process exit code 0 and parse errors to -1; only Ok falls through to start
        // the host.
        switch (exitCode)
        {
            case TaskRunner.ExitCodes.Error:
                return -1;
            case TaskRunner.ExitCodes.Help:
                return 0;
        }

        try
        {
            var taskrunnerServiceConfigurationHelper = new TaskrunnerServiceConfigurationHelper() 
            { 
                CliArguments = args,
                RunArguments = arguments,
            };

            // Reached when parsing reports Ok without an input file; the catch below writes the
            // exception message to stderr.
            if(arguments.InputFile == null) throw new ArgumentNullException(nameof(arguments.InputFile));

            // Run blocks until the host stops, which the hosted worker requests after its single
            // run.
            taskrunnerServiceConfigurationHelper.CreateHostBuilder()
                .Build()
                .Run();
        }
        catch (Exception e)
        {
            // Any exception from the checks, host building or running ends with its message on
            // stderr and exit code -1.
            Console.Error.WriteLine(e.Message);
            return -1;
        }
      
        return 0;
    }

    /// <summary>
    /// Parses command-line arguments for the application.
    /// </summary>
    /// <param name="args">The array of command-line arguments.</param>
    /// <param name="arguments">An instance of <see cref="TaskRunner.RunArguments"/> to be populated with parsed values.</param>
    /// <param name="onHelp">A function to be invoked when the help option is specified.</param>
    /// <returns>The <see cref="TaskRunner.ExitCodes"/> indicating the outcome of the argument parsing.</returns>
    public virtual TaskRunner.ExitCodes ParseArguments(string[] args, TaskRunner.RunArguments arguments, Func<OptionSet, TaskRunner.ExitCodes> onHelp)
    {
        // Each option writes straight into the shared RunArguments; -v and -h are flags, while
        // -i/--inputfile requires a value.
        var parser = new OptionSet
        {
            { "i|inputfile=", "Inputfile", (v) => arguments.InputFile = v },
            { "v", "Verbose", (h) => arguments.Verbose = true },
            { "h|help", "show this message and exit", v => arguments.Help = true },
        };

        try
        {
            var extraArguments = parser.Parse(args);

            // A bare positional argument serves as the input file when -i is absent, e.g.
            // "taskrunner jobs.yaml" sets InputFile to jobs.yaml.
            if (extraArguments.IsEmpty() == false && string.IsNullOrEmpty(arguments.InputFile) == true)
            {
                arguments.InputFile = extraArguments.PopFirstOrDefault();
            }

            // Without an input file or with -h, the help callback decides the outcome; with no
            // callback, parsing still reports Ok.
            if (arguments.InputFile.IsEmpty() || arguments.Help)
            {
                if (onHelp != null)
                {
                    return onHelp(parser);
                }
            }

            return TaskRunner.ExitCodes.Ok;
        }
        catch (OptionException e)
        {
            Console.WriteLine(e.Message);
            Console.WriteLine("Try -h/--help for more information.");
            return TaskRunner.ExitCodes.Error;
        }
    }
}

public class TaskrunnerServiceConfigurationHelper
{
    public virtual string[] CliArguments { get; set; }
    public virtual TaskRunner.RunArguments RunArguments { get; set; }

    /// <summary>
    /// Starts from the default host builder with the raw CLI arguments, adds systemd integration,
    /// and hooks in the logging and service setup below.
    /// </summary>
    public virtual IHostBuilder CreateHostBuilder()
    {
        return  Host.CreateDefaultBuilder(CliArguments)
                .UseSystemd()
                .ConfigureLogging(ConfigureLogging)
                .ConfigureServices(ConfigureServices);
    }

    public virtual void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
    {
        var configuration = context.Configuration;

        // Only Serilog, configured from the host's configuration, receives log output; dispose:
        // true lets the provider dispose that logger on shutdown.
        builder
            .ClearProviders()
            .AddSerilog(new Serilog.LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .CreateLogger(), dispose: true);
    }

    /// <summary>
    /// Configures the dependency injection services for the task runner.
    /// </summary>
    /// <param name="hostContext">The context of the host.</param>
    /// <param name="services">The collection of services to be configured.</param>
    public virtual void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services)
    {
        services
            .AddSingleton<TaskRunner.RunArguments>(s => RunArguments)
            .AddSingleton<TaskRunnerConfigurationHelper>()
            .AddSingleton<ISmtpSettings>(s => 
            {
                // Without an email section this registration resolves to null; omitted port and
                // TLS settings default to 25 and off.
                var emailConfig = s.GetService<TaskRunnerConfiguration>().Email;
                if (emailConfig != null)
                {
                    var result = WillowMedia.Common.Mail.SmtpSettings.Create();
                    result.Hostname = emailConfig.Hostname;
                    result.Port = emailConfig.Port ?? 25;
                    result.UseSSL = (emailConfig.Tls ?? false);
                    result.Username = emailConfig.Username;
                    result.Password = emailConfig.Password;
                    result.AddressFrom = emailConfig.From;

                    return result;
                }
                return null;
            })
            .AddSingleton<ISmtpService, MailkitSmtpService>()
            .AddSingleton<TaskRunnerConfiguration>(s =>
            {
                // If RunArguments cannot be resolved, inputFile stays null and an empty
                // configuration is returned below.
                FileInfo inputFile = s.GetService<TaskRunner.RunArguments>()?.InputFile.FileInfo();

                if (inputFile != null)
                {
                    // A missing file throws when this singleton is first resolved, with the path
                    // as the message.
                    if (inputFile.Exists == false)
                    {
                        throw new FileNotFoundException(s.GetService<TaskRunner.RunArguments>()?.InputFile);
                    }
                    var taskRunnerConfigurationHelper = s.GetService<TaskRunnerConfigurationHelper>();
                    return taskRunnerConfigurationHelper.FromYaml(inputFile);
                }
                return new TaskRunnerConfiguration();
            })
            .AddSingleton<TaskRunnerEnvironment>(s =>
            {
                return new TaskRunnerEnvironment()
                    .SetWorkDirectory(Environment.CurrentDirectory)
                    .SetLogging(s.GetService<TaskRunner.RunArguments>()?.Verbose ?? false? TaskLogging.Information : TaskLogging.Error)
                    .AddEnvironment()
                ;
            })
            .AddSingleton<TaskRunnerService>()
            .AddHostedService<TaskRunner.TaskRunnerWorker>();
    }
}

namespace TaskRunner
{
    /// <summary>
    /// Mutable holder filled by ParseArguments and shared as a singleton with the host's services.
    /// </summary>
    public class RunArguments
    {
        public string InputFile;
        public bool Verbose;
        public bool Help;
    }
}
