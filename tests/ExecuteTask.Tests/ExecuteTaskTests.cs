/*
 * Each test starts ExecuteTask.exe as a child process under mono, feeds it standard input,
 * captures its output, error and exit code, and asserts on the exact console text. Every test
 * instance gets its own temporary event-log folder through MONO_EVENTLOG_TYPE; EventLog reads that
 * folder back and Dispose removes it. The cases cover usage, task help, property and context
 * parsing, commit, rollback, pause, safe mode, event logging and argument errors, with exit code
 * 255 marking a failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ExecuteTask.Tests
{
	public class ExecuteTaskTests : IDisposable
	{
		/// <summary>
		/// The Guid makes the folder unique to each instance, so tests running side by side never
		/// read each other's log files.
		/// </summary>
		readonly string eventLogFolder = Path.Combine(Path.GetTempPath(), "ExecuteTask.Tests." + Guid.NewGuid());

		class Result
		{
			public int ExitCode;
			public string Output;
			public string Error;
		}

		/// <summary>
		/// Starts ExecuteTask.exe under mono in the test's output folder, with the file event log in
		/// a folder of this test's own.
		/// </summary>
		Result Run(string input, params string[] args)
		{
			// Arguments are joined with single spaces and are not quoted, so an argument
			// containing a space would reach the child as two.
			var info = new ProcessStartInfo("mono", "ExecuteTask.exe " + string.Join(" ", args))
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			// The value "local:" followed by a path selects mono's file-based event log under that
			// folder rather than a system log.
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;

			using (var process = Process.Start(info))
			{
				// Standard error is read asynchronously before any input is written, so a child
				// that fills its error pipe cannot block while this side waits on standard output.
				var error = process.StandardError.ReadToEndAsync();

				process.StandardInput.Write(input);
				// Closing input signals end of stream to the child, so it never waits for more
				// lines than the test supplied.
				process.StandardInput.Close();

				var output = process.StandardOutput.ReadToEnd();

				process.WaitForExit();

				// The process has exited by this point, so waiting on error.Result returns the
				// complete error stream.
				return new Result { ExitCode = process.ExitCode, Output = output, Error = error.Result };
			}
		}

		public void Dispose()
		{
			if (Directory.Exists(eventLogFolder))
				Directory.Delete(eventLogFolder, true);
		}

		/// <summary>
		/// This joins every file under the log folder in the order GetFiles returns them. It throws
		/// if nothing ever created the folder.
		/// </summary>
		string EventLog()
		{
			return string.Concat(Directory.GetFiles(eventLogFolder, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
		}

		[Fact]
		public void UsageExitsZeroOnlyWhenAsked()
		{
			var bare = Run("");
			var asked = Run("", "/?");

			Assert.Contains("USAGE:", bare.Output);
			// With no arguments the usage text still prints, but the exit code is 255; only an
			// explicit /? exits 0.
			Assert.Equal(255, bare.ExitCode);
			Assert.Contains("USAGE:", asked.Output);
			Assert.Equal(0, asked.ExitCode);
		}

		[Fact]
		public void TaskHelpShowsDescriptionAndInheritedParameters()
		{
			var byAttribute = Run("", "/?", "greet");
			// Here the /? switch follows the task name. FailTask has no TaskHelpText, so its
			// description must come from its static HelpText property.
			var byProperty = Run("", "Fail", "/?");

			Assert.Equal(0, byAttribute.ExitCode);
			Assert.Contains("Greet:  ExecuteTask.Tests.GreetTask", byAttribute.Output);
			Assert.Contains("DESCRIPTION:\n   Greets the context's env.", byAttribute.Output);
			// The task's own properties are listed before inherited ones: Times and Shout first,
			// then Label from TestTask.
			Assert.Contains("PARAMETERS:\n   Times:  Int32\n   Shout:  Boolean\n   Label:  String", byAttribute.Output);
			Assert.Equal(0, byProperty.ExitCode);
			Assert.Contains("DESCRIPTION:\n   Always fails.", byProperty.Output);
			Assert.Contains("Label:  String", byProperty.Output);
		}

		[Fact]
		public void RunSetsPropertiesAndContextThenCommits()
		{
			// The task name matches regardless of case, and the success line echoes it as typed.
			// Times=2 with Shout=true yields two HELLO lines, and $env fills Context["env"].
			var byShortName = Run("", "gReEt", "Times=2", "Shout=true", "Label=x", "$env=test");
			// A type name and an assembly name, separated by a comma with no space, also selects
			// the task.
			var byQualifiedName = Run("", "ExecuteTask.Tests.GreetTask,ExecuteTask.Tests", "Times=1", "$env=prod");

			Assert.Equal("Information:  HELLO test\nInformation:  HELLO test\nInformation:  Committed x\nExecution succeeded for gReEt.\n", byShortName.Output);
			Assert.Equal(0, byShortName.ExitCode);
			Assert.Contains("Information:  hello prod", byQualifiedName.Output);
			Assert.Equal(0, byQualifiedName.ExitCode);
		}

		[Fact]
		public void UnwritableEventLogNeitherStopsTheSearchNorIsClaimed()
		{
			var junk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Junk.dll");

			// A file where the log's folder belongs stands in for an event source that cannot be created.
			File.WriteAllText(eventLogFolder, "");
			// A .dll file that is not an assembly sits in the output folder, and it must not stop
			// the search for Greet.
			File.WriteAllText(junk, "not an assembly");

			try
			{
				var result = Run("", "Greet", "Times=abc");

				Assert.StartsWith("An error occured while setting property Times to value 'abc'.\n", result.Error);
				// When the log could not be written, the error text must not claim that the
				// failure was recorded there.
				Assert.DoesNotContain("recorded in the Windows event log", result.Error);
				Assert.Equal(255, result.ExitCode);
			}
			finally
			{
				File.Delete(junk);
				// eventLogFolder is a file here, so Dispose's Directory.Exists check skips it;
				// this line removes it instead.
				File.Delete(eventLogFolder);
			}
		}

		[Fact]
		public void FailedExecutionRollsBack()
		{
			// Rollback runs after Execute returns false. The Error event goes to standard error,
			// while Information and the failure line go to standard output.
			var result = Run("", "Fail", "Label=x");

			Assert.Equal("Error:  Broken x\n", result.Error);
			Assert.Equal("Information:  Rolled back x\nExecution failed for Fail.\n", result.Output);
			Assert.Equal(255, result.ExitCode);
		}

		[Fact]
		public void RollbackSwitchRollsBackAfterALineAndPauseEnds()
		{
			// The one newline on standard input answers the rollback prompt. /R then calls
			// Rollback instead of Commit, and /pause leaves its prompt as the final output.
			var result = Run("\n", "Greet", "/R", "Times=1", "Label=x", "$env=a", "/pause");

			Assert.Contains("Press any key to rollback actions performed by Greet.\nInformation:  Rolled back x\n", result.Output);
			Assert.DoesNotContain("Committed", result.Output);
			Assert.EndsWith("Press any key to continue . . . ", result.Output);
			Assert.Equal(0, result.ExitCode);
		}

		[Fact]
		public void SafeModeReportsAndLogsTaskException()
		{
			// The /s switch reports the exception with the command line echoed back, writes it to
			// the event log, and exits 255.
			var result = Run("", "Throw", "/s");

			Assert.Contains("An exception occurred while executing `Throw /s`.", result.Error);
			Assert.Contains("Exception:\nBoom", result.Error);
			Assert.Contains("Boom", EventLog());
			Assert.Equal(255, result.ExitCode);
		}

		[Fact]
		public void UnhandledTaskExceptionIsLogged()
		{
			var result = Run("", "Throw");

			Assert.Contains("Boom", EventLog());
			// Without /s the test requires only a nonzero exit code, but the exception must still
			// reach the event log.
			Assert.NotEqual(0, result.ExitCode);
		}

		[Theory]
		[InlineData("Greet Times", "Invalid property name=value format: Times")]
		[InlineData("Greet =1", "Invalid property name=value format: =1")]
		[InlineData("Greet Nope=1", "Property Nope is not valid for Greet.")]
		[InlineData("Greet Times=abc", "An error occured while setting property Times to value 'abc'.")]
		[InlineData("Nope", "Nope in not a valid type name.")]
		[InlineData("System.String", "System.String in not a subclass of OBSAVEL.Deployment.DeploymentTask.")]
		[InlineData("NoCtor", "NoCtor does not have a public default constructor.")]
		public void ArgumentErrorsQuit(string args, string message)
		{
			// Each case is one command split on spaces, and only the first line of standard error
			// must match exactly.
			var result = Run("", args.Split(' '));

			Assert.StartsWith(message + "\n", result.Error);
			Assert.Equal(255, result.ExitCode);
		}

		[Fact]
		public void FailedValidationIsReportedAndTaskStillRuns()
		{
			// A false Validate is only reported: Execute and Commit still run. Because Label is
			// unset, the output reads "Committed " with a trailing space.
			var result = Run("", "Greet", "Times=0");

			Assert.Equal("Validation failed for Greet.\nInformation:  Committed \nExecution succeeded for Greet.\n", result.Output);
			Assert.Equal(0, result.ExitCode);
		}
	}
}
