/*
 * Runs the built program as a separate dotnet process, then checks its exit code and console
 * output for the usage text and for argument errors. StartInfo builds the command, Run starts it,
 * and Finish waits for it, reads its output and fails the test if it hung. SendingTests reuses all
 * three helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyroNor.Utils.Emailer.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Starts the built Emailer.dll the way a user does: dotnet Emailer.dll ARGUMENTS.
		/// </summary>
		public static ProcessStartInfo StartInfo(params string[] arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			// The dll is expected beside the test assembly, in AppContext.BaseDirectory.
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Emailer.dll"));
			foreach (string argument in arguments)
			{
				// ArgumentList passes each argument as one item, so values with spaces need no
				// quoting.
				startInfo.ArgumentList.Add(argument);
			}
			return startInfo;
		}

		/// <summary>
		/// Runs the program to its end and gives its exit code and console output.
		/// </summary>
		public static (int ExitCode, string Output) Run(ProcessStartInfo startInfo)
		{
			using Process process = Process.Start(startInfo);
			// Finish must come first, because ExitCode can only be read once the process has
			// ended.
			string output = Finish(process);
			return (process.ExitCode, output);
		}

		/// <summary>
		/// Waits for the program to end, stopping it if it does not, and gives the rest of its output.
		/// </summary>
		public static string Finish(Process process)
		{
			// Waits at most 60 seconds. Kill(true) also ends child processes, so nothing keeps
			// running after a hang.
			bool ended = process.WaitForExit(60000);
			if (!ended)
			{
				process.Kill(true);
			}
			// Read after the kill, so the assert message can show what a hung program printed.
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(ended, "The program did not end:\n" + output);
			return output;
		}

		[Fact]
		public void NoArgumentsPrintsUsageAndExamples()
		{
			var (exitCode, output) = Run(StartInfo());

			Assert.Equal(0, exitCode);
			Assert.Contains("EMAILER [command line options]", output);
			Assert.Contains("[/confirm (Confirm arguments before sending)]", output);
			Assert.Contains("1. EMAILER /server:mail.server.com", output);
			Assert.Contains("2. EMAILER ", output);
			Assert.Contains("3. EMAILER ", output);
		}

		[Fact]
		public void InvalidArgumentsAreAllReported()
		{
			// Every fault is given at once, so the test shows that all of them are listed, exit
			// code 1 is returned and no send is started.
			var (exitCode, output) = Run(StartInfo("/server:localhost", "/to:a@x.test", "/from:me@x.test",
				"/html", "/plaintext", "/body:text", "/file:missing.txt", "/username:bob",
				"/priority:urgent", "/attachment:missing.png", "/port:abc"));

			Assert.Equal(1, exitCode);
			Assert.Contains("Cannot use /html and /plaintext together.", output);
			Assert.Contains("Cannot use /body and /file together.", output);
			Assert.Contains("You must use /username and /password together", output);
			Assert.Contains("Unknown value provided for /priority (urgent)", output);
			Assert.Contains("Could not find message file 'missing.txt'.", output);
			Assert.Contains("Could not find attachment 'missing.png'.", output);
			Assert.Contains("Please provide a valid number for the /port argument.", output);
			Assert.DoesNotContain("Sending e-mail message", output);
		}

		[Theory]
		[InlineData("/to:a@x.test", "/from:me@x.test")]
		[InlineData("/server:localhost", "/from:me@x.test")]
		[InlineData("/server:localhost", "/to:a@x.test")]
		public void MissingMandatoryArgumentIsReported(string first, string second)
		{
			// Each case leaves out one of /server, /to and /from.
			var (exitCode, output) = Run(StartInfo(first, second, "/body:text"));

			Assert.Equal(1, exitCode);
			Assert.Contains("You must provide values for mandatory arguments: /server, /to and /from.", output);
		}
	}
}
