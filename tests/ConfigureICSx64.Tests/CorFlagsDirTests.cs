/*
 * Runs CorFlagsDir's Main end to end over a folder built in the constructor. The folder holds an
 * AnyCpu and an x86 executable, another in a subfolder, an unmanaged copy, a text file and a tiny
 * dll. Each test captures console output through Run, which also checks the exit code. Rows picks
 * out report lines and sorts them, so the expected order does not depend on the file system.
 */
using System;
using System.IO;
using System.Linq;
using Talrelor.Deployment.ConfigureICSx64;
using Xunit;

namespace Talrelor.Tests
{
    public class CorFlagsDirTests : IDisposable
    {
        /// <summary>
        /// xUnit builds the class and calls Dispose once per test, so each test works in its own
        /// install.
        /// </summary>
        readonly TestInstall install = new TestInstall(false, false);
        readonly string folder;

        public CorFlagsDirTests()
        {
            folder = Path.Combine(install.Root, "scan");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            string any = TestInstall.Compile(Path.Combine(folder, "any.exe"));
            TestInstall.Compile(Path.Combine(folder, "x86.exe"), "x86");
            TestInstall.Compile(Path.Combine(folder, "sub", "deep.exe"));

            // A copy whose CLR directory entry is zeroed reads as an unmanaged image.
            byte[] bytes = File.ReadAllBytes(any);
            // This is the offset of the CLR header directory entry in a PE32 image: e_lfanew at
            // 0x3C, plus 4 bytes of signature and 20 of file header, plus 0x60 to the data
            // directories, plus 14 entries of 8 bytes. The next line clears its address and size.
            int clrEntry = BitConverter.ToInt32(bytes, 0x3C) + 24 + 0x60 + 112;
            Array.Clear(bytes, clrEntry, 8);
            File.WriteAllBytes(Path.Combine(folder, "native.exe"), bytes);
            // Neither of these two files yields metadata, so both stay out of every report.
            File.WriteAllText(Path.Combine(folder, "readme.txt"), new string('x', 2048));
            File.WriteAllBytes(Path.Combine(folder, "small.dll"), new byte[100]);
        }

        public void Dispose()
        {
            install.Dispose();
        }

        string Run(int exitCode, params string[] args)
        {
            // Output is redirected to capture the report and restored in finally, even when the
            // exit-code assertion fails, so later tests still write to the real console.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(exitCode, Program.Main(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static string[] Rows(string report, string marker)
        {
            // Lines are split on \n and trimmed, which also drops a trailing \r, then sorted; for
            // example, any.exe, native.exe and x86.exe come back in that order.
            return report.Split('\n').Where(line => line.Contains(marker)).Select(line => line.Trim()).OrderBy(line => line).ToArray();
        }

        [Fact]
        public void NormalReportHasARowForEachExecutableOfTheFolder()
        {
            string report = Run(0, "/path=" + folder);
            string[] rows = Rows(report, ".exe");
            // There are three top-level executables. deep.exe appears only with /s, and the text
            // file and the small dll add no rows.
            Assert.Equal(3, rows.Length);
            Assert.Matches(@"^any\.exe +I386 +PE32 +AnyCpu +IL Only +--- +Unsigned$", rows[0]);
            // The unmanaged copy shows only its machine type and header kind, followed by
            // *Unmanaged*.
            Assert.Matches(@"^native\.exe +I386 +PE32 +\*Unmanaged\*$", rows[1]);
            Assert.Matches(@"^x86\.exe +I386 +PE32 +x86 +IL Only +Force32 +Unsigned$", rows[2]);
            Assert.DoesNotContain("readme", report);
            Assert.DoesNotContain("small", report);
        }

        [Fact]
        public void SubfoldersPathsAndFilterFollowTheSwitches()
        {
            // With /s, the subfolder's deep.exe makes four rows.
            Assert.Equal(4, Rows(Run(0, "/path=" + folder, "/s", "/format=short"), ".exe").Length);
            Assert.Single(Rows(Run(0, "/path=" + folder, "/s", "/filter=deep*", "/format=short"), "deep.exe"));
            // /includePath prints the full path. Runs of spaces are collapsed so that the row
            // compares as the path plus the platform.
            Assert.Equal(new[] { Path.Combine(folder, "x86.exe") + " x86" },
                Rows(Run(0, "/path=" + folder, "/filter=x86*", "/includePath", "/format=short"), ".exe").Select(row => string.Join(" ", row.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))));
        }

        [Fact]
        public void FullAndCsvReportsListTheClrHeader()
        {
            string full = Run(0, "/path=" + folder, "/format=full");
            // Full format prints the file name on its own line, followed by tab-indented fields.
            Assert.Contains("x86.exe" + Environment.NewLine + "\tVersion=", full);
            Assert.Contains("\tTargetPlatform=x86", full);
            Assert.Contains("\t  32bit Required", full);
            Assert.Contains("\tManaged=False", full);

            string[] lines = Run(0, "/path=" + folder, "/format=csv").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // There are four non-empty lines for the three readable files, so one line is not a
            // file row. All lines have 13 comma-separated fields.
            Assert.Equal(4, lines.Length);
            Assert.All(lines, line => Assert.Equal(13, line.Split(',').Length));
            string[] native = lines.Single(line => line.StartsWith("native.exe,")).Split(',');
            // For the unmanaged image, field 4 still holds the debug header count and field 5 is
            // empty.
            Assert.Equal(AssemblyMetaData.ReadFile(Path.Combine(folder, "native.exe")).DebugHeaderCount.ToString(), native[4]);
            Assert.Equal("", native[5]);
            string[] x86 = lines.Single(line => line.StartsWith("x86.exe,")).Split(',');
            // For x86.exe, fields 5, 9 and 11 hold an X, field 6 names the platform and field 10
            // is empty.
            Assert.Equal(new[] { "X", "x86", "X", "", "X" }, new[] { x86[5], x86[6], x86[9], x86[10], x86[11] });
        }

        [Fact]
        public void HelpAndABadFormatPrintTheUsage()
        {
            Assert.Contains("Usage:  CorFlagsDir [options]", Run(0, "/?"));
            // A bad format returns exit code 1 and prints the error before the usage text.
            string bad = Run(1, "/format=wide");
            Assert.StartsWith("Invalid output format specified on the command line: wide", bad);
            Assert.Contains("Usage:  CorFlagsDir [options]", bad);
        }
    }
}
