/*
 * Checks what ArgumentsParser.Parse puts in the StringDictionary it returns: which names and
 * values it keeps, under which keys, and which arguments it drops.
 */
using System.Collections.Specialized;
using Xunit;

namespace SyroNor.Utils.Emailer.Tests
{
	public class ArgumentsParserTests
	{
		[Fact]
		public void NamesAndValuesInEachForm()
		{
			StringDictionary parsed = ArgumentsParser.Parse(new[] { "/Server:mail.test", "-port=2525", "--ssl", "/subject", "Hello there", "/body:\"Hi, it's me\"", "-html", "/file", "C:\\Mail\\body.txt" });

			// Looked up as SERVER though given as Server, because StringDictionary keys ignore
			// case.
			Assert.Equal("mail.test", parsed["SERVER"]);
			Assert.Equal("2525", parsed["port"]);
			Assert.Equal("true", parsed["ssl"]);
			Assert.Equal("Hello there", parsed["subject"]);
			Assert.Equal("Hi, it's me", parsed["body"]);
			Assert.Equal("true", parsed["html"]);
			Assert.Equal("C:\\Mail\\body.txt", parsed["file"]);
			Assert.Equal(7, parsed.Count);
		}

		[Fact]
		public void PlainValueWithoutFlagIsDroppedAndFirstOfRepeatedNameKept()
		{
			// Each /to after the first is ignored, whether its value comes after a colon, as the
			// next argument or in quotes.
			StringDictionary parsed = ArgumentsParser.Parse(new[] { "stray", "/to:a@x.test", "/to:b@x.test", "/to", "c@x.test", "/to:'d@x.test'" });

			Assert.Equal("a@x.test", parsed["to"]);
			Assert.Equal(1, parsed.Count);
		}
	}
}
