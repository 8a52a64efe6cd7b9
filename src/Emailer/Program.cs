using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.IO;

using SyroNor.Utils;
using System.Collections.Specialized;

namespace SyroNor.Utils.Emailer
{
	/// <summary>
	/// Entry point for the mailer. The constants are the lowercase argument names produced by the
	/// parser. Values that hold lists use ';' between items.
	/// </summary>
	class Program
	{
		const string SERVER = "server";
		const string TO = "to";
		const string FROM = "from";
		const string SUBJECT = "subject";
		const string BODY = "body";
		const string FILE = "file";
		const string PORT = "port";
		const string DOMAIN = "domain";
		const string USERNAME = "username";
		const string PASSWORD = "password";
		const string ATTACHMENT = "attachment";
		const string HTML = "html";
		const string PLAINTEXT = "plaintext";
		const string CONFIRM = "confirm";
		const string PRIORITY = "priority";
		const string SSL = "ssl";
		const string CC = "cc";
		const string BCC = "bcc";
		const string DELIVERY = "deliveryreport";
		const char SPLITTER = ';';

		/// <summary>
		/// Send an e-mail message from the commandline with the provided parameters.
		/// </summary>
		/// <param name="arguments">Optional arguments with server name, to, from, etc.</param>
		/// <returns>Zero if the e-mail message was sent successfully.</returns>
		[STAThread]
		static int Main(string[] arguments)
		{
			// Assume there is no error when the program exits
			int exitCode = 0;
			Console.ResetColor();
			Console.Title = "Command Line E-mailer";
			Console.WriteLine("SyroNor.NET - Command Line E-mailer (Copyright 2008)");
			Console.WriteLine("Send e-mail messages from the command prompt.");
			Console.WriteLine("Created by Jane Doe - www.mailtools.example");
			Console.WriteLine(); // Skip a line

			// Wrap in a try block so we can handle all exceptions in one place
			try
			{
				// With no arguments the program only prints usage and exits with 0.
				if (arguments.Length == 0)
				{
					// No arguments, show application usage information
					WriteUsage();
				}
				else
				{
					// Convert the provided arguments to an easy to find dictionary
					StringDictionary parsedArguments = ArgumentsParser.Parse(arguments);

					// Validation prints its own messages, so nothing more is written here.
					if (!ValidateArguments(parsedArguments))
					{
						// Arguments failed - User messages written out for: Missing, Invalid
						exitCode = 1;
					}
					else
					{
						// If the confirm argument was provided the user must confirm first
						if (parsedArguments.ContainsKey(CONFIRM))
						{
							// If the user answers N, no mail is sent and the exit code stays 0.
							if (WriteConfirmation(parsedArguments))
							{
								exitCode = SendEmail(parsedArguments);
							}
						}
						else
						{
							exitCode = SendEmail(parsedArguments);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Catch all other exceptions like: File not exists, access, etc.
				exitCode = 1;

				// This waits for a key so the message can be read before the window closes.
				Console.WriteLine(e.Message);		// Don't leave the user guessing
				Console.ReadKey(true);				// Wait for a key press to leave in case the user fell in
			}
			finally
			{
				// Cleanup after ourselves
				Console.ResetColor();
			}

			// Return the result of our actions, zero is good
			return exitCode;
		}

		/// <summary>
		/// Validate the arguments provided by the user.
		/// </summary>
		/// <param name="args">Arguments and values provided by the user.</param>
		/// <returns>True if all the arguments are valid and satisfies requirements.</returns>
		static bool ValidateArguments(StringDictionary args)
		{
			// Every check runs, so the user sees all problems at once rather than only the first.
			// The result is true only if none of them fail.
			Console.ForegroundColor = ConsoleColor.Red;
			bool valid = true;

			// Check for arguments that result in a conflict
			if (args.ContainsKey(HTML) && args.ContainsKey(PLAINTEXT))
			{
				Console.WriteLine(string.Format("Cannot use /{0} and /{1} together. /{1} is the default.", HTML, PLAINTEXT));
				valid = false;
			}
			
			// File and Body cannot be used together
			if (args.ContainsKey(BODY) && args.ContainsKey(FILE))
			{
				Console.WriteLine(string.Format("Cannot use /{0} and /{1} together. You must use one or the other.", BODY, FILE));
				valid = false;
			}

			// Username and password should be used together
			if (args.ContainsKey(USERNAME) && !args.ContainsKey(PASSWORD) || args.ContainsKey(PASSWORD) && !args.ContainsKey(USERNAME))
			{
				Console.WriteLine("You must use /{0} and /{1} together for mail server authentication.", USERNAME, PASSWORD);
				valid = false;
			}

			// Priority must be valid
			if (args.ContainsKey(PRIORITY) && args[PRIORITY].Length > 1
				&& !Enum.IsDefined(typeof(MailPriority), args[PRIORITY].Substring(0, 1).ToUpper() + args[PRIORITY].Substring(1).ToLower()))
			{
				Console.WriteLine(string.Format("Unknown value provided for /{0} ({1}), use High, Low or Normal.", PRIORITY, args[PRIORITY]));
				valid = false;
			}

			// Check if provided file exists
			if (args.ContainsKey(FILE) && !File.Exists(args[FILE]))
			{
				Console.WriteLine(string.Format("Could not find message file '{0}'.", args[FILE]));
				valid = false;
			}

			// Check if each provided attachment exist
			if (args.ContainsKey(ATTACHMENT))
			{
				// An empty segment, for example from a trailing ';', fails File.Exists and is
				// reported as a missing attachment.
				string[] attachmentList = args[ATTACHMENT].Split(new char[] { SPLITTER });

				foreach (string attachment in attachmentList)
				{
					if (!File.Exists(attachment))
					{
						Console.WriteLine(string.Format("Could not find attachment '{0}'.", attachment));
						valid = false;
					}
				}
			}

			// Check if port has a valid numeric value
			if (args.ContainsKey(PORT))
			{
				// This check is what allows SendEmail to use Convert.ToInt32 on the same value. No
				// range check is made, so values such as 0 or negative numbers pass this point.
				if (!int.TryParse(args[PORT], out _))
				{
					Console.WriteLine(string.Format("Please provide a valid number for the /{0} argument.", PORT));
					valid = false;
				}
			}

			// If all the others are fine, verify if all the mandatory arguments are in order
			if (valid)
			{
				if (!args.ContainsKey(SERVER) || !args.ContainsKey(TO) || !args.ContainsKey(FROM))
				{
					Console.WriteLine(string.Format("You must provide values for mandatory arguments: /{0}, /{1} and /{2}.", SERVER, TO, FROM));
					valid = false;
				}
			}

			// Reset value to normal
			Console.ResetColor();
			return valid;
		}

		/// <summary>
		/// Send the e-mail message using the collection of provided arguments.
		/// </summary>
		/// <param name="args">Arguments provided on the command line and parsed into a StringDictionary</param>
		/// <returns>zero if successful.</returns>
		static int SendEmail(StringDictionary args)
		{
			// All errors while building or sending the message are caught here and give exit code
			// 1, so exceptions do not reach Main.
			Console.ForegroundColor = ConsoleColor.Green;
			Console.WriteLine("Sending e-mail message, please wait for a response...");

			try
			{
				// Prepare server and port
				using SmtpClient client = new SmtpClient();
				client.Host = args[SERVER];
				if (args.ContainsKey(PORT))
				{
					client.Port = Convert.ToInt32(args[PORT]);
				}

				// SSL
				if (args.ContainsKey(SSL))
				{
					client.EnableSsl = true;
				}

				// Credentials
				if (args.ContainsKey(USERNAME) || args.ContainsKey(PASSWORD))
				{
					// Validation has already ensured that username and password come together, so
					// both lookups below find a value.
					client.UseDefaultCredentials = false;
					if (args.ContainsKey(DOMAIN))
					{
						client.Credentials = new NetworkCredential(args[USERNAME], args[PASSWORD], args[DOMAIN]);
					}
					else
					{
						client.Credentials = new NetworkCredential(args[USERNAME], args[PASSWORD]);
					}
				}

				// Build the e-mail object
				using MailMessage mail = new MailMessage(args[FROM], args[TO].Replace(SPLITTER, ','));
				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				// Content type
				if (args.ContainsKey(HTML))
				{
					mail.IsBodyHtml = true;
				}

				// Attachments
				if (args.ContainsKey(ATTACHMENT))
				{
					string[] attachmentList = args[ATTACHMENT].Split(new char[] { SPLITTER });
					foreach (string attachment in attachmentList)
					{
						// Validation checked that every path exists. A file removed since then
						// makes the Attachment constructor throw, which gives exit code 1.
						mail.Attachments.Add(new Attachment(attachment));
					}
				}

				if (args.ContainsKey(SUBJECT))
				{
					mail.Subject = args[SUBJECT];
				}

				// Body text from file
				if (args.ContainsKey(FILE))
				{
					// Validation forbids using /file and /body together. If both were set, the
					// /body text below would overwrite the file contents.
					mail.Body = File.ReadAllText(args[FILE]);
				}

				// Body text next
				if (args.ContainsKey(BODY))
				{
					mail.Body = args[BODY];
				}

				// Priority
				if (args.ContainsKey(PRIORITY))
				{
					// Enum.Parse ignores case here, so "low" and "LOW" both give Low.
					mail.Priority = (MailPriority)Enum.Parse(typeof(MailPriority), args[PRIORITY], true);
				}

				// Carbon Copy Receipients
				if (args.ContainsKey(CC))
				{
					mail.CC.Add(args[CC].Replace(SPLITTER, ','));
				}

				// Blind Carbon Copy Receipients
				if (args.ContainsKey(BCC))
				{
					mail.Bcc.Add(args[BCC].Replace(SPLITTER, ','));
				}

				// Request a delivery report
				if (args.ContainsKey(DELIVERY))
				{
					// The report is requested for success, failure and delay. Whether any report
					// comes back depends on the server.
					mail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure | DeliveryNotificationOptions.Delay;
				}

				// Send the message using the configured SMTP client
				client.Send(mail);

				Console.WriteLine();
				Console.WriteLine("E-mail sent successfully!");
				return 0;
			}
			catch (Exception e)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine();
				Console.WriteLine(e.Message);
				return 1;
			}
			finally
			{
				Console.ResetColor();		// Cleanup
			}
		}

		/// <summary>
		/// Write all the collected configuration information for the user to review it before sending the message.
		/// </summary>
		/// <param name="args">Arguments provided on the command line and parsed into a StringDictionary</param>
		/// <returns>True if the user decided to send the e-mail message.</returns>
		static bool WriteConfirmation(StringDictionary args)
		{
			Console.WriteLine("Please review the parsed message details and confirm before sending.");
			Console.WriteLine();

			Console.ForegroundColor = ConsoleColor.DarkGray;
			Console.WriteLine("Server: " + args[SERVER]);
			Console.WriteLine("To: " + args[TO]);
			Console.WriteLine("From: " + args[FROM]);
			if (args.ContainsKey(CC))
			{
				Console.WriteLine("CC: " + args[CC]);
			}

			if (args.ContainsKey(BCC))
			{
				Console.WriteLine("BCC: " + args[BCC]);
			}

			if (args.ContainsKey(SUBJECT))
			{
				Console.WriteLine("Subject: " + args[SUBJECT]);
			}

			if (args.ContainsKey(BODY))
			{
				Console.WriteLine("Body: " + args[BODY]);
			}

			if (args.ContainsKey(PRIORITY))
			{
				// A priority value that does not parse throws here. Main catches it and returns 1.
				Console.WriteLine("Priority: " + Enum.Parse(typeof(MailPriority), args[PRIORITY], true).ToString());
			}

			if (args.ContainsKey(FILE))
			{
				// The whole message file is read and printed between quotes after its path.
				Console.WriteLine("File: " + args[FILE] + string.Format(" \"{0}\"", File.ReadAllText(args[FILE])));
			}

			if (args.ContainsKey(DOMAIN))
			{
				Console.WriteLine("Domain: " + args[DOMAIN]);
			}

			if (args.ContainsKey(USERNAME))
			{
				Console.WriteLine("Username: " + args[USERNAME]);
			}

			if (args.ContainsKey(PASSWORD))
			{
				Console.WriteLine("Password: " + args[PASSWORD]);
			}

			if (args.ContainsKey(ATTACHMENT))
			{
				// The count is the number of ';'-separated entries, including any empty ones.
				Console.WriteLine("Attachments: (" + args[ATTACHMENT].Split(new char[] { SPLITTER }).Length + ") " + args[ATTACHMENT]);
			}

			if (args.ContainsKey(HTML))
			{
				Console.WriteLine("Type: HTML");
			}
			else
			{
				Console.WriteLine("Type: Plain Text");
			}

			if (args.ContainsKey(SSL))
			{
				Console.WriteLine("SSL: Yes");
			}

			if (args.ContainsKey(DELIVERY))
			{
				Console.WriteLine("Delivery Report: Yes");
			}

			Console.ResetColor();
			Console.WriteLine();

			// Ask for confirmation
			ConsoleKeyInfo key;

			// Only Y or N, in either case, ends the loop. Any other key asks the question again.
			while (true)
			{
				Console.Write("Do you want to continue sending this e-mail (Y/N)? ");
				key = Console.ReadKey(false);
				Console.WriteLine();

				if (key.KeyChar.ToString().ToLowerInvariant() == "y")
				{
					// Success!
					return true;
				}
				else if (key.KeyChar.ToString().ToLowerInvariant() == "n")
				{
					// Fail!
					return false;
				}
			}
		}

		/// <summary>
		/// Write usage instructions to the console.
		/// </summary>
		static void WriteUsage()
		{
			Console.WriteLine("EMAILER [command line options]");
			Console.WriteLine(string.Format("/{0}:<server> ", SERVER));
			Console.WriteLine(string.Format("/{0}:<to addresses>", TO));
			Console.WriteLine(string.Format("/{0}:<from address>", FROM));
			Console.WriteLine(string.Format("[/{0}:<CC addresses>]", CC));
			Console.WriteLine(string.Format("[/{0}:<BCC addresses>]", BCC));
			Console.WriteLine(string.Format("[/{0}:<subject text>]", SUBJECT));
			Console.WriteLine(string.Format("[/{0}:<body text> | /{1}:<body text file>]", BODY, FILE));
			Console.WriteLine(string.Format("[/{0}:<High|Normal|Low>]", PRIORITY));
			Console.WriteLine(string.Format("[/{0}:<smtp port>]", PORT));
			Console.WriteLine(string.Format("[/{0}:<domain name>]", DOMAIN));
			Console.WriteLine(string.Format("[/{0}:<server username>]", USERNAME));
			Console.WriteLine(string.Format("[/{0}:<server password>]", PASSWORD));
			// Attachment paths are separated by ';', the same separator used for the address
			// lists.
			Console.WriteLine(string.Format("[/{0}:<file1;file2;file3>]", ATTACHMENT));
			Console.WriteLine(string.Format("[/{0} | /{1} (default)]", HTML, PLAINTEXT));
			Console.WriteLine(string.Format("[/{0}]", SSL));
			Console.WriteLine(string.Format("[/{0}]", DELIVERY));
			Console.WriteLine(string.Format("[/{0} (Confirm arguments before sending)]", CONFIRM));
			Console.WriteLine();
			Console.WriteLine("Examples:");
			Console.WriteLine("1. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com /{2}:sender@mail.com /{3}:\"Hello there!\" /{4}:\"Hi, this is my message...\""
				, SERVER, TO, FROM, SUBJECT, BODY);
			Console.WriteLine("2. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com;recipient2@mail.com /{2}:sender@mail.com /{3}:C:\\Mail\\Message.txt /{4} /{5}"
				, SERVER, TO, FROM, FILE, HTML, SSL);
			Console.WriteLine("3. EMAILER /{0}:mail.server.com /{1}:recipient@mail.com /{2}:sender@mail.com /{3}:C:\\Mail\\Message.txt /{4}:C:\\Pic1.jpg;C:\\Mail\\Logs.log /{5}"
				, SERVER, TO, FROM, FILE, ATTACHMENT, CONFIRM);
			Console.WriteLine();
		}
	}
}
