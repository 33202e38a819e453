/*
 * Tests the three command-line readers. CommandLineParser fills AppCommandLineParameters for
 * ConfigureICSx64, and Args splits switches from free values. CommandLineOptions turns Args into
 * CorFlagsDir's scan path, filter, switches and report format, including its defaults and its
 * error on an unknown format.
 */
using System;
using Talrelor.Deployment.ConfigureICSx64;
using Xunit;

namespace Talrelor.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ParserReadsEachSwitchAndTheFirstLetterOfTheLanguage()
        {
            var parameters = new AppCommandLineParameters();
            // The empty argument is ignored. /L-JA keeps only the J after the dash, and a bare /L-
            // gives an empty language and sets no other flag.
            CommandLineParser.ParseCommandLine(new[] { "/s", "", "/C", "/R", "/L-JA" }, ref parameters);
            Assert.True(parameters.Silent);
            Assert.True(parameters.CheckOnly);
            Assert.True(parameters.RecreateChecksum);
            Assert.Equal("J", parameters.Language);

            parameters = new AppCommandLineParameters();
            CommandLineParser.ParseCommandLine(new[] { "/L-" }, ref parameters);
            Assert.False(parameters.Silent || parameters.CheckOnly || parameters.RecreateChecksum);
            Assert.Equal("", parameters.Language);
        }

        [Fact]
        public void ArgsTakesEveryFormOfItsComment()
        {
            // The input covers the -, -- and / prefixes, name=value with and without double
            // quotes, and a switch followed by a value in single quotes. It also covers a switch
            // with no value and a free value between switches.
            var args = new Args(new[] { "-param1", "value1", "--param2", "/param3=\"Test-:-work\"", "/param4=happy", "-param5", "'nice'", "-param6", "'--=nice=--'", "free", "/last" });
            Assert.Equal("value1", args["param1"]);
            // A switch with no value that is followed by another switch reads as "true".
            Assert.Equal("true", args["param2"]);
            // Lookups ignore case, so param3 is found as PARAM3, and the double quotes are
            // stripped.
            Assert.Equal("Test-:-work", args["PARAM3"]);
            Assert.Equal("happy", args["param4"]);
            Assert.Equal("nice", args["param5"]);
            Assert.Equal("--=nice=--", args["param6"]);
            // A quoted value after a switch is only a value, never a name of its own.
            Assert.Null(args["nice"]);
            // A free value is stored under the name PARAM[0].
            Assert.Equal("free", args["PARAM[0]"]);
            Assert.Equal("true", args["last"]);
            Assert.Null(args["missing"]);
        }

        [Fact]
        public void OptionsTurnTheFreeParameterIntoPathOrFilter()
        {
            // A free parameter with a wildcard is split into its folder, with the trailing
            // backslash kept, and its pattern. /s turns on recursion, and the format name CSV is
            // matched regardless of case.
            var both = new CommandLineOptions(new[] { @"C:\Talrelor\*.dll", "/s", "/format=CSV" });
            Assert.Equal(@"C:\Talrelor\", both.ScanPath);
            Assert.Equal("*.dll", both.Filter);
            Assert.True(both.RecurseSubDirectories);
            Assert.Equal(ReportGen.OutputFormat.Csv, both.Format);

            // When /path is given, the free parameter becomes the filter; when /filter is given,
            // it becomes the path.
            var filter = new CommandLineOptions(new[] { "/path=folder", "*.exe", "/includePath" });
            Assert.Equal("folder", filter.ScanPath);
            Assert.Equal("*.exe", filter.Filter);
            Assert.True(filter.IncludePath);

            var path = new CommandLineOptions(new[] { "/filter=*.exe", "bin", "/format=long" });
            Assert.Equal("bin", path.ScanPath);
            // long is accepted as another name for the Full format.
            Assert.Equal(ReportGen.OutputFormat.Full, path.Format);
            Assert.Equal("bin", new CommandLineOptions(new[] { "bin" }).ScanPath);

            // With no path or filter, the scan covers the current directory with *.* in Normal
            // format.
            var defaults = new CommandLineOptions(new[] { "/?" });
            Assert.True(defaults.Help);
            Assert.Equal("*.*", defaults.Filter);
            Assert.Equal(ReportGen.OutputFormat.Normal, defaults.Format);
            Assert.Equal(Environment.CurrentDirectory, defaults.ScanPath);
        }

        [Fact]
        public void OptionsRefuseAnUnknownFormat()
        {
            // The thrown message contains the format in lower case even though Wide was given.
            var ex = Assert.Throws<Exception>(() => new CommandLineOptions(new[] { "/format=Wide" }));
            Assert.Contains("wide", ex.Message);
        }
    }
}
