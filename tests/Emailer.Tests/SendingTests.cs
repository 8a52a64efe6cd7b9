/*
 * Runs the program against the smtp-server.js script, started with node on a free loopback port,
 * then checks both the program's output and the transcript the script printed. Each test creates a
 * MailServer and sends through ProgramTests.Run with the server, port and sender already filled
 * in. Only after the program ends does the test call Received, which kills the script and returns
 * all it wrote. The MailServer constructor waits until the script is listening, so the program
 * never starts first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SyroNor.Utils.Emailer.Tests
{
	/// <summary>
	/// Sends through the mail server stand-in, stubs/smtp-server.js, and checks what it received.
	/// The tests of this class run one after another, so only one of them makes the certificate.
	/// </summary>
	public class SendingTests
	{
		static readonly string Stubs = FindStubs();

		static string FindStubs()
		{
			DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);
			// Walks up from the test output directory until it reaches a folder that holds
			// stubs/smtp-server.js.
			while (!File.Exists(Path.Combine(directory.FullName, "stubs", "smtp-server.js")))
			{
				directory = directory.Parent;
			}
			return Path.Combine(directory.FullName, "stubs");
		}

		static int FreePort()
		{
			// Port 0 lets the system pick a free port. The listener is stopped at once, so the
			// script can take the port, or, in NoServerListeningIsReported, nothing does.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string Base64(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// The stand-in, started on a free port; Received stops it and gives all it printed.
		/// </summary>
		sealed class MailServer : IDisposable
		{
			/// <summary>
			/// Field initialisers run before the constructor body, so Port is already set when the
			/// node arguments are built.
			/// </summary>
			public readonly int Port = FreePort();
			readonly Process process;

			public MailServer(params string[] userAndPassword)
			{
				ProcessStartInfo startInfo = new ProcessStartInfo("node") { RedirectStandardOutput = true };
				startInfo.ArgumentList.Add(Path.Combine(Stubs, "smtp-server.js"));
				startInfo.ArgumentList.Add(Port.ToString());
				foreach (string argument in userAndPassword)
				{
					startInfo.ArgumentList.Add(argument);
				}
				process = Process.Start(startInfo);
				// Blocks until the script prints its first line, so no test connects before it
				// listens.
				Assert.Equal("Listening on 127.0.0.1:" + Port, process.StandardOutput.ReadLine());
			}

			public string Received()
			{
				// Killing the script closes its output, which lets ReadToEnd return everything it
				// printed so far.
				process.Kill();
				return process.StandardOutput.ReadToEnd();
			}

			public void Dispose()
			{
				process.Kill();
				process.Dispose();
			}
		}

		static ProcessStartInfo StartInfo(MailServer server, params string[] arguments)
		{
			return ProgramTests.StartInfo(new[] { "/server:localhost", "/port:" + server.Port, "/from:me@x.test" }.Concat(arguments).ToArray());
		}

		static (int ExitCode, string Output) Send(MailServer server, params string[] arguments)
		{
			return ProgramTests.Run(StartInfo(server, arguments));
		}

		[Fact]
		public void SendsToAllRecipientsWithHeaders()
		{
			using MailServer server = new MailServer();
			var (exitCode, output) = Send(server, "/to:a@x.test;b@x.test", "/cc:c@x.test", "/bcc:d@x.test",
				"/subject:Hello there", "/body:Hi, this is my message", "/priority:high");
			string received = server.Received();

			Assert.Equal(0, exitCode);
			Assert.Contains("E-mail sent successfully!", output);
			Assert.Contains("User: (none)", received);
			Assert.Contains("MAIL FROM: me@x.test", received);
			foreach (string recipient in new[] { "a", "b", "c", "d" })
			{
				// The newline after the address shows that no NOTIFY parameter follows when
				// /deliveryreport is not given.
				Assert.Contains("RCPT TO: " + recipient + "@x.test\n", received);
			}
			Assert.Contains("To: a@x.test, b@x.test", received);
			Assert.Contains("Cc: c@x.test", received);
			// The Bcc address is sent as a RCPT TO but kept out of the headers.
			Assert.DoesNotContain("Bcc:", received);
			Assert.Contains("Subject: Hello there", received);
			Assert.Contains("X-Priority: 1", received);
			// The body appears in the transcript Base64-encoded, so the expected text is encoded
			// the same way.
			Assert.Contains(Base64("Hi, this is my message"), received);
		}

		[Fact]
		public void SendsHtmlFileWithAttachments()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			string message = Path.Combine(folder, "message.html");
			string one = Path.Combine(folder, "one.txt");
			string two = Path.Combine(folder, "two.log");
			File.WriteAllText(message, "<b>Hello</b>");
			File.WriteAllText(one, "first attachment");
			File.WriteAllText(two, "second attachment");

			using MailServer server = new MailServer();
			var (exitCode, _) = Send(server, "/to:a@x.test", "/file:" + message, "/html", "/attachment:" + one + ";" + two);
			string received = server.Received();

			Assert.Equal(0, exitCode);
			Assert.Contains("Content-Type: text/html; charset=utf-8", received);
			Assert.Contains(Base64("<b>Hello</b>"), received);
			Assert.Contains("name=one.txt", received);
			Assert.Contains(Base64("first attachment"), received);
			Assert.Contains("name=two.log", received);
			Assert.Contains(Base64("second attachment"), received);
			Directory.Delete(folder, true);
		}

		[Fact]
		public void AuthenticatesWithDomainOverTls()
		{
			using MailServer server = new MailServer("CORP\\bob", "secret");
			ProcessStartInfo startInfo = StartInfo(server, "/to:a@x.test", "/body:text",
				"/username:bob", "/password:secret", "/domain:CORP", "/ssl");
			// OpenSSL reads SSL_CERT_FILE for trusted certificates, so this makes the program
			// trust the localhost certificate kept in stubs.
			startInfo.Environment["SSL_CERT_FILE"] = Path.Combine(Stubs, "localhost.crt");
			var (exitCode, _) = ProgramTests.Run(startInfo);
			string received = server.Received();

			Assert.Equal(0, exitCode);
			// The script sees the domain and the user joined by a backslash, matching the
			// credentials it was started with.
			Assert.Contains("User: CORP\\bob", received);
			Assert.Contains("TLS: yes", received);
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			using MailServer server = new MailServer("CORP\\bob", "secret");
			// The script only accepts secret, so it refuses the login and the program exits with 1
			// before any MAIL FROM.
			var (exitCode, output) = Send(server, "/to:a@x.test", "/body:text", "/username:bob", "/password:wrong", "/domain:CORP");

			Assert.Equal(1, exitCode);
			Assert.Contains("authentication Required", output);
			Assert.DoesNotContain("MAIL FROM", server.Received());
		}

		[Fact]
		public void DeliveryReportIsRequestedForEachRecipient()
		{
			using MailServer server = new MailServer();
			var (exitCode, _) = Send(server, "/to:a@x.test;b@x.test", "/body:text", "/deliveryreport");
			string received = server.Received();

			Assert.Equal(0, exitCode);
			// With /deliveryreport, every RCPT TO asks for success, failure and delay notices.
			Assert.Contains("RCPT TO: a@x.test NOTIFY=SUCCESS,FAILURE,DELAY", received);
			Assert.Contains("RCPT TO: b@x.test NOTIFY=SUCCESS,FAILURE,DELAY", received);
		}

		[Theory]
		[InlineData('n', false)]
		[InlineData('y', true)]
		public void ConfirmSendsOnlyOnYes(char key, bool sent)
		{
			using MailServer server = new MailServer();
			// Console.ReadKey needs a terminal, which script gives the program
			ProcessStartInfo startInfo = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
			// -q keeps script quiet, -e passes on the command's exit code and -c gives the
			// command. The typescript file goes to /dev/null.
			startInfo.ArgumentList.Add("-qec");
			startInfo.ArgumentList.Add("dotnet '" + Path.Combine(AppContext.BaseDirectory, "Emailer.dll") + "' /server:localhost /port:"
				+ server.Port + " /from:me@x.test /to:a@x.test /body:confirmed /confirm");
			startInfo.ArgumentList.Add("/dev/null");
			using Process process = Process.Start(startInfo);

			StringBuilder question = new StringBuilder();
			// Reads one character at a time, because the prompt ends without a newline and
			// ReadLine would not return while the program waits for a key. A read of -1 means the
			// program ended before it asked.
			while (!question.ToString().Contains("(Y/N)? "))
			{
				int character = process.StandardOutput.Read();
				Assert.NotEqual(-1, character);
				question.Append((char)character);
			}
			process.StandardInput.Write(key);
			process.StandardInput.Flush();
			string output = ProgramTests.Finish(process);

			// The exit code is 0 for both yes and no. Only whether the mail is sent depends on the
			// key.
			Assert.Equal(0, process.ExitCode);
			Assert.Contains("To: a@x.test", question.ToString());
			Assert.Equal(sent, output.Contains("E-mail sent successfully!"));
			Assert.Equal(sent, server.Received().Contains(Base64("confirmed")));
		}

		[Fact]
		public void NoServerListeningIsReported()
		{
			// Nothing listens on this free port, so the connection fails and the program reports
			// the failed send.
			var (exitCode, output) = ProgramTests.Run(ProgramTests.StartInfo("/server:localhost", "/port:" + FreePort(),
				"/from:me@x.test", "/to:a@x.test", "/body:text"));

			Assert.Equal(1, exitCode);
			Assert.Contains("Failure sending mail.", output);
		}
	}
}
