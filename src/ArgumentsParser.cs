using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace SyroNor.Utils
{
	/// <summary>
	/// Turns a command-line argument array into a case-insensitive name/value map. A flag given
	/// without a value is stored as "true".
	/// </summary>
	public class ArgumentsParser
	{
		/// <summary>
		/// Takes an array of arguments and composes a StringDictionary collection with all the parsed arguments.
		/// </summary>
		/// <returns>A StringDictionary collection - Argument names forced as lowercase.</returns>
		public static StringDictionary Parse(string[] args)
		{
			// Collection that receives the parsed arguments
			StringDictionary Parameters = new StringDictionary();
			// By default the argument list does not start with an argument
			string PreviousArgumentAwaitingValue = null;

			// Create regular expressions to parse the arguments and extract unwanted string formatting
			Regex Splitter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Removes at most one leading and one trailing quote, either single or double. For
			// example, "'abc'" gives abc and "\"abc" gives abc.
			Regex TrimmingQuotesExtractor = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			// Loop through the arguments
			foreach (string argument in args)
			{
				// Parse the argument. Only one with a - or / prefix is split, so a plain value may hold : or =
				string[] parsedArgument = argument.StartsWith("-") || argument.StartsWith("/") ? Splitter.Split(argument, 3) : new string[] { argument };

				// Ok we found a name after the / or - characters
				switch (parsedArgument.Length)
				{
					// There is no prefix, so this is a plain value. It belongs to
					// the preceding flag if one is pending. Otherwise it is dropped.
					case 1:
						// If there was no PreviousArgument then this value is not attached to any argument
						if (PreviousArgumentAwaitingValue != null)
						{
							// This argument is added with a value
							if (!Parameters.ContainsKey(PreviousArgumentAwaitingValue))
							{
								// Make sure any quotes are removed form the value
								parsedArgument[0] = TrimmingQuotesExtractor.Replace(parsedArgument[0], "$1");

								// All is well, store the argument and value
								Parameters.Add(PreviousArgumentAwaitingValue.ToLowerInvariant(), parsedArgument[0]);
							}

							// Clean up and prepare for next argument
							PreviousArgumentAwaitingValue = null;
						}

						break;
					// This is a bare flag such as "/html" or "-ssl". It stays pending so that a
					// following plain value can attach to it.
					case 2:
						// We found an argument with a - or / prefix, this means there still might be a value 
						// to drop into the dictionary as a key/value pair based on what follows the = or :

						// First make sure any previously parsed argument without a value is also stored
						if (PreviousArgumentAwaitingValue != null && !Parameters.ContainsKey(PreviousArgumentAwaitingValue))
						{
							// A pending flag is followed by another flag, so the pending one had
							// no value and is recorded as "true".
							Parameters.Add(PreviousArgumentAwaitingValue.ToLowerInvariant(), "true");
						}

						// Now remember this argument, it might still have a value...
						PreviousArgumentAwaitingValue = parsedArgument[1];
						break;
					case 3:
						// Looks like another argument was also provided so drop the current argument into the dictionary
						if (PreviousArgumentAwaitingValue != null && !Parameters.ContainsKey(PreviousArgumentAwaitingValue))
						{
							Parameters.Add(PreviousArgumentAwaitingValue.ToLowerInvariant(), "true");
						}

						// Parse out the new argument and remember it to wait for a possible value
						PreviousArgumentAwaitingValue = parsedArgument[1];
						if (!Parameters.ContainsKey(PreviousArgumentAwaitingValue))
						{
							// Add the value to the argument
							// Make sure any quotes are removed form the value
							parsedArgument[2] = TrimmingQuotesExtractor.Replace(parsedArgument[2], "$1");

							// All is well, store the argument and value
							Parameters.Add(PreviousArgumentAwaitingValue.ToLowerInvariant(), parsedArgument[2]);
						}
						// Clean up and prepare for the next argument
						PreviousArgumentAwaitingValue = null;

						break;
				}
			}

			// Was there a last argument without a value? 
			if (PreviousArgumentAwaitingValue != null && !Parameters.ContainsKey(PreviousArgumentAwaitingValue))
			{
				// A trailing bare flag is still pending after the loop and is recorded as "true".
				Parameters.Add(PreviousArgumentAwaitingValue.ToLowerInvariant(), "true");
			}
			return Parameters;
		}
	}
}
