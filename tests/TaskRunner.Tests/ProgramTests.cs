/*
 * Runs the program's Main end to end on temporary YAML task files while capturing the console. The
 * tests check the report on standard output and the progress and failure lines on standard error.
 * They also check exit codes for help, bad options and bad or missing files, host logging set
 * through Serilog arguments, and email delivery to a local test SMTP server. The shared Run helper
 * swaps the console writers and restores them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using netDumbster.smtp;
using Xunit;

// The tests swap Console.Out and Console.Error, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskRunner.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The tasks cover several cases: one passes only when an environment variable reaches the
        /// shell, one fails yet its child still runs, a group set to Reporting None is hidden, and
        /// one fails with no error text.
        /// </summary>
        private const string Tasks = @"
tasks:
  - label: passes
    command: test ""$TASKRUNNER_TEST"" = yes
  - label: group
    tasks:
      - label: writes error
        command: echo ' broken ' >&2; exit 1
        tasks:
          - label: runs anyway
            command: echo out
      - label: hidden
        reporting: None
        tasks:
          - label: hidden child
            command: ""true""
  - label: silent failure
    command: exit 3
";

        /// <summary>
        /// Each depth adds two spaces of indent, and error text follows its task without indent.
        /// The group passes although its child fails, the "hidden" group and its child are left
        /// out, and "true" is quoted so YAML keeps it a string.
        /// </summary>
        private const string Report = @"✅ passes
✅ group
  ❌ writes error
broken
    ✅ runs anyway
❌ silent failure
Exit code 3
";

        /// <summary>
        /// Writes the YAML to a temporary file and runs Main on it, with the console captured.
        /// </summary>
        private static (int ExitCode, string Out, string Error) Run(string yaml, params string[] arguments)
        {
            // A relative path: the host's configuration would read an absolute one as a key.
            var file = Guid.NewGuid() + ".yml";
            // The file is written to the current directory and removed in finally, even when Main
            // throws.
            File.WriteAllText(file, yaml);
            // Setting "\n" makes WriteLine output match the expected strings on every platform.
            var output = new StringWriter { NewLine = "\n" };
            var error = new StringWriter { NewLine = "\n" };
            // The original writers are kept so that finally can restore them for later tests.
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // "FILE" is replaced by the temporary path; every other argument passes through
                // unchanged.
                var exitCode = Program.Main(arguments.Select(a => a == "FILE" ? file : a).ToArray());
                return (exitCode, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                File.Delete(file);
            }
        }

        [Fact]
        public void ReportsEachTaskByDepth()
        {
            // The "passes" task fails unless its shell sees this variable of the test process.
            Environment.SetEnvironmentVariable("TASKRUNNER_TEST", "yes");

            var (exitCode, output, error) = Run(Tasks, "FILE");

            // Failing tasks still give exit code 0 here; only option and file errors give -1 in
            // these tests.
            Assert.Equal(0, exitCode);
            Assert.Equal(Report, output);
            Assert.Equal("writes error: broken\nsilent failure: Exit code 3\n", error);
        }

        [Fact]
        public void VerboseWritesProgressToStandardError()
        {
            Environment.SetEnvironmentVariable("TASKRUNNER_TEST", "yes");

            var (exitCode, output, error) = Run(Tasks, "-v", "-i", "FILE");

            Assert.Equal(0, exitCode);
            Assert.Equal(Report, output);
            // With "-v", each command is echoed before it runs, followed by its failure line or
            // its output, here "out".
            Assert.Contains("writes error: echo ' broken ' >&2; exit 1\nwrites error: broken\nruns anyway: echo out\nout\n", error);
        }

        [Theory]
        [InlineData]
        [InlineData("-h")]
        public void HelpListsTheOptions(params string[] arguments)
        {
            // The theory runs once with no arguments and once with "-h"; both print help on
            // standard output with exit code 0.
            var (exitCode, output, _) = Run("", arguments);

            Assert.Equal(0, exitCode);
            Assert.Contains("-i, --inputfile=VALUE", output);
        }

        [Fact]
        public void MissingOptionValueIsAnError()
        {
            var (exitCode, output, _) = Run("", "-i");

            Assert.Equal(-1, exitCode);
            // Option errors go to standard output, not standard error.
            Assert.Equal("Missing required value for option '-i'.\nTry -h/--help for more information.\n", output);
        }

        [Theory]
        [InlineData("tasks:\n  - label: x\n    bogus: 1\n", "Property 'bogus' not found")]
        [InlineData("tasks: [\n", "did not find expected node")]
        public void BadFileIsAnError(string yaml, string message)
        {
            var (exitCode, output, error) = Run(yaml, "FILE");

            Assert.Equal(-1, exitCode);
            // A file that cannot be read prints nothing on standard output; the YAML error text
            // goes to standard error.
            Assert.Equal("", output);
            Assert.Contains(message, error);
        }

        [Fact]
        public void MissingFileIsAnError()
        {
            var (exitCode, _, error) = Run("", "no-such-file.yml");

            Assert.Equal(-1, exitCode);
            // Only the missing path is written to standard error.
            Assert.Equal("no-such-file.yml\n", error);
        }

        [Fact]
        public void SerilogArgumentShowsTheHostLog()
        {
            var log = Guid.NewGuid() + ".log";
            // Arguments in "--Key=Value" form reach the host configuration and add a console sink
            // and a buffered file sink.
            var (exitCode, output, _) = Run("", "FILE", "--Serilog:WriteTo:0:Name=Console",
                "--Serilog:WriteTo:1:Name=File", $"--Serilog:WriteTo:1:Args:path={log}", "--Serilog:WriteTo:1:Args:buffered=true");

            Assert.Equal(0, exitCode);
            Assert.Contains("Application started", output);
            // A buffered sink is written out only when the logger is disposed at the end of the run.
            Assert.Contains("Application started", File.ReadAllText(log));
            File.Delete(log);
        }

        [Theory]
        [InlineData("exit 1", "❌")]
        [InlineData("true", "✅")]
        public void EmailsTheReportToEachRecipient(string nestedCommand, string indicator)
        {
            // The server's port goes into the YAML, so delivery needs no fixed port.
            using var server = SimpleSmtpServer.Start();
            var yaml = $"email:\n  hostname: 127.0.0.1\n  port: {server.Configuration.Port}\n  from: runner@example.com\n  to: [a@example.com, b@example.com]\n"
                + $"tasks:\n  - label: group\n    tasks:\n      - label: nested\n        command: {nestedCommand}\n";

            var (exitCode, output, _) = Run(yaml, "FILE");

            // The nested failure still gives exit code 0, and the report goes only by email, so
            // standard output stays empty.
            Assert.Equal(0, exitCode);
            Assert.Equal("", output);
            // Single() requires exactly one recipient per message, and Order() makes the check
            // independent of send order.
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, server.ReceivedEmail.Select(m => m.ToAddresses.Single().Address).Order());
            // The subject's indicator follows the nested task's outcome even though the group
            // itself has no command.
            Assert.All(server.ReceivedEmail, m => Assert.StartsWith($"{indicator} Taskrunner {Environment.MachineName}", m.Subject));
            // The nested task appears with two spaces of indent in the first message part.
            Assert.All(server.ReceivedEmail, m => Assert.Contains($"  {indicator} nested", m.MessageParts[0].BodyData));
        }

        [Fact]
        public void FailedSendWritesTheReportToStandardError()
        {
            // Port 0 asks the system for a free port, and stopping the listener at once leaves
            // nothing there, so the send fails.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var number = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();

            var (_, output, error) = Run($"email:\n  hostname: 127.0.0.1\n  port: {number}\n  from: runner@example.com\n  to: [a@example.com]\ntasks:\n  - label: passes\n    command: \"true\"\n", "FILE");

            Assert.Equal("", output);
            // After a failed send the report goes to standard error, after the error text, and
            // ends with a blank line.
            Assert.EndsWith("\n✅ passes\n\n", error);
        }

        [Fact]
        public void EmailWithoutRecipientsReportsToTheConsole()
        {
            // The email section has no recipients, so the report falls back to standard output.
            var (_, output, _) = Run("email:\n  hostname: 127.0.0.1\ntasks:\n  - label: passes\n    command: \"true\"\n", "FILE");

            Assert.Equal("✅ passes\n", output);
        }
    }
}
