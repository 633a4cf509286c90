/*
 * Checks how ProtocolParser cuts incoming text into packages and values, collecting each
 * measurement it raises into a list in order. A shared builder gives an enabled parser with
 * angle-bracket packages, two active values and one inactive. Each test adjusts the timeout, the
 * protocol or Enabled, feeds chunks with AddData and compares the whole list.
 */
using System.Collections.Generic;
using System.Threading;
using Telvatec.Mdm.Interface;
using Xunit;

namespace Telvatec.Tests
{
    public class ProtocolParserTests
    {
        private static ProtocolParser Parser(List<string> values, int? timeout = null)
        {
            var parser = new ProtocolParser
            {
                Protocol = new ProtocolDefinition
                {
                    Timeout = timeout,
                    PackageRegex = "<[^>]*>",
                    Values = new[]
                    {
                        new ValueDefintion { Name = "Length", ValueRegex = "L(?<Value>[0-9]+)", DoCommand = new[] { "insert(right,3,.)", "insert(left,0,+)" } },
                        new ValueDefintion { Name = "Time", ValueRegex = "T(?<Value>[0-9]+)", DoCommand = new[] { "convertfromunixtimestamp()" } },
                        new ValueDefintion { Name = "Unused", ValueRegex = "U(?<Value>[0-9]+)" }
                    }
                },
                Enabled = true,
                ActiveProtocolValues = new[] { "Length", "Time" }
            };
            parser.NewMeasurementEvent += (s, e) => values.Add(e.Measurement);
            return parser;
        }

        [Fact]
        public void PackagesSplitAcrossChunksAndJoinedInOneAreEachParsed()
        {
            var values = new List<string>();
            var parser = Parser(values);
            // No closing bracket yet, so nothing may be reported before the rest arrives.
            parser.AddData("<L12345 T");
            Assert.Empty(values);
            parser.AddData("3600 U1>x<L7><L250>");
            // L12345 gets a dot three places from the right and then a plus, giving +12.345. T3600
            // is one hour past the Unix epoch. The inactive U1 and the stray x between packages
            // add nothing. L7 stays +7, and L250 gives +.250.
            Assert.Equal(new[] { "+12.345", "01.01.1970 01:00:00", "+7", "+.250" }, values);
            parser.AddData("<T0>");
            Assert.Equal("01.01.1970 00:00:00", values[4]);
        }

        [Fact]
        public void PackageWithoutValueDefinitionsIsPassedWhole()
        {
            var values = new List<string>();
            var parser = Parser(values);
            // With no Values, the whole match is reported, carriage return included. The
            // unterminated 5 is kept back.
            parser.Protocol = new ProtocolDefinition { PackageRegex = "[0-9]+\\r" };
            parser.AddData("12\r34\r5");
            Assert.Equal(new[] { "12\r", "34\r" }, values);
        }

        [Fact]
        public void PartialPackageIsDroppedAfterTheTimeout()
        {
            var values = new List<string>();
            var parser = Parser(values, 100);
            parser.AddData("<L1");
            // This sleeps past the 100 ms timeout, so <L1 is dropped. Otherwise the next chunk
            // would complete <L1000> and report +1.000 first.
            Thread.Sleep(400);
            parser.AddData("000><L2000>");
            Assert.Equal(new[] { "+2.000" }, values);
        }

        [Fact]
        public void DisabledParserPassesTheRawText()
        {
            var values = new List<string>();
            var parser = Parser(values);
            parser.Enabled = false;
            parser.AddData("<L1");
            Assert.Equal(new[] { "<L1" }, values);
        }
    }
}
