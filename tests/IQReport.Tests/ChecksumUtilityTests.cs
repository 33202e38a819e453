/*
 * Exercises ChecksumUtility, which reads the .cks manifests in the instrument Bin folder, compares
 * each listed file with its stored MD5 and collects HTML rows and counters in the static AppData
 * fields. xUnit creates a new instance for each test, so the field initializer gives every test a
 * fresh TestInstall and the constructor zeroes AppData. WriteFile and WriteManifest build the
 * inputs. Manifests store each file's current MD5, so a file changed or deleted afterwards no
 * longer matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Automation;
using Talrelor.Deployment.IQReport;
using Talrelor.Deployment.IQReport.Properties;
using Xunit;

namespace Talrelor.Tests
{
    public class ChecksumUtilityTests : IDisposable
    {
        /// <summary>
        /// Framework version keys live outside TalrelorKey, so the one test that writes them also
        /// removes them.
        /// </summary>
        const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup";
        readonly TestInstall install = new TestInstall();

        public ChecksumUtilityTests()
        {
            // AppData is static, so every counter and buffer is reset here; otherwise counts from
            // earlier tests would add up.
            AppData.Buffer = new StringBuilder();
            AppData.FailCount = AppData.NumOfFailingFiles = AppData.NumOfCheckedFiles = 0;
            AppData.BufferError = string.Empty;
        }

        public void Dispose()
        {
            install.Dispose();
        }

        string WriteFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(install.IcsBin, name), text);
            return Path.Combine(install.IcsBin, name);
        }

        void WriteManifest(string name, params string[] files)
        {
            // The MD5 is taken when the manifest is written, so any later edit to a listed file
            // makes it fail.
            new XDocument(new XElement("Checksums", files.Select(file => new XElement("File",
                new XAttribute("Name", Path.GetFileName(file)), new XAttribute("MD5", Utilities.GetMD5Checksum(file))))))
                .Save(Path.Combine(install.IcsBin, name));
        }

        [Fact]
        public void ReportPageHoldsTheHeaderTheFrameworksAndTheTalrelorProducts()
        {
            string template;
            // The HTML template is read from the IQReport assembly's embedded resource.
            using (var reader = new StreamReader(typeof(ChecksumUtility).Assembly.GetManifestResourceStream("Talrelor.Deployment.IQReport.HTML.IQReportTemplate.html")))
            {
                template = reader.ReadToEnd();
            }
            string report = Path.Combine(install.IcsDir, "Utilities", "IQReport.html");
            try
            {
                // Before any framework keys exist, the framework section must show NotApplicable.
                // The report is written in UTF-16 (Encoding.Unicode), so it is read back the same
                // way.
                ChecksumUtility.WriteHeaderInfoEx(template, report);
                ChecksumUtility.WriteDotNetFrameworkInfo(report);
                Assert.Contains("<td>" + Resources.NotApplicable + "</td>", File.ReadAllText(report, Encoding.Unicode));

                TestInstall.SetValues(NdpKey + @"\NDP\v2.0.50727", "Version", "2.0.50727.4927");
                TestInstall.SetValues(NdpKey + @"\NDP\v4\Full", "Version", "4.8.09032");
                // One entry under the 32-bit uninstall root is published as Talrelor, and one
                // under the 64-bit root is not. Only the first must appear, showing UnknownDate
                // because no install date is set.
                TestInstall.SetValues(Talrelor.Deployment.ConfigureICSx64.Constants.UninstallRegKeyRoot32 + "ICS",
                    "Publisher", "Talrelor Corporation", "DisplayName", "ACQUITY ICS", "DisplayVersion", "1.70", "InstallLocation", install.IcsDir);
                TestInstall.SetValues(Talrelor.Deployment.ConfigureICSx64.Constants.UninstallRegKeyRoot64 + "Other",
                    "Publisher", "Other Inc", "DisplayName", "Other Product");
                ChecksumUtility.WriteHeaderInfoEx(template, report);
                ChecksumUtility.WriteDotNetFrameworkInfo(report);
                ChecksumUtility.WriteInstalledICSInfo(report);

                string page = File.ReadAllText(report, Encoding.Unicode);
                Assert.Contains("<td>" + Environment.MachineName + "</td>", page);
                Assert.Contains("<td>" + Resources.UserName + "</td><td>" + Environment.UserName + "</td>", page);
                Assert.Contains("<td>2.0.50727.4927</td>", page);
                Assert.Contains("<td>4.8.09032</td>", page);
                Assert.Contains("<tr><td>ACQUITY ICS</td><td>1.70</td><td>" + install.IcsDir + "</td><td>" + Resources.UnknownDate + "</td></tr>", page);
                Assert.DoesNotContain("Other Product", page);
                // Every _INFO# placeholder must be filled in, while #CONTENT# stays for the
                // checksum section.
                Assert.DoesNotContain("_INFO#", page);
                Assert.Contains("#CONTENT#", page);
            }
            finally
            {
                // These keys lie outside TalrelorKey, so Dispose would not remove them.
                Registry.LocalMachine.DeleteSubKeyTree(NdpKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(Talrelor.Deployment.ConfigureICSx64.Constants.UninstallRegKeyRoot32 + "ICS", false);
                Registry.LocalMachine.DeleteSubKeyTree(Talrelor.Deployment.ConfigureICSx64.Constants.UninstallRegKeyRoot64 + "Other", false);
            }
        }

        [Fact]
        public void UnchangedFilesAreVerified()
        {
            WriteManifest("acq.cks", WriteFile("ACQUITYConsole.exe", "console"), WriteFile("ACQUITYServer.exe", "server"));

            ChecksumUtility.CreateChecksumReportFromXml();

            Assert.Equal(2, AppData.NumOfCheckedFiles);
            Assert.Equal(0, AppData.FailCount);
            Assert.Equal(0, AppData.NumOfFailingFiles);
            Assert.Equal("", AppData.BufferError);
            string buffer = AppData.Buffer.ToString();
            // Manifest sections are numbered from cks0. The id ties each clickable heading to its
            // table.
            Assert.Contains("<h3 onclick=\"toggle('cks0')\">acq.cks</h3><table class=\"cks\" id=\"cks0\">", buffer);
            // 7 is the byte length of "console".
            Assert.Contains("<tr><td>ACQUITYConsole.exe</td><td>7</td>", buffer);
            Assert.Contains("<td>" + Utilities.GetMD5Checksum(Path.Combine(install.IcsBin, "ACQUITYServer.exe")) + "</td><td>" + Resources.Verified + "</td></tr>", buffer);
        }

        [Fact]
        public void ChangedAndMissingFilesFail()
        {
            string changed = WriteFile("AcquityPDA.dll", "pda");
            string missing = WriteFile("AcquityPDA.exe", "exe");
            WriteManifest("pda.cks", changed, missing, WriteFile("AcquityPDA.ini", "ini"));
            // After the manifest is written, the dll gains a byte and the exe is deleted. Two of
            // three files then fail while the ini still matches, and the missing file's row has
            // empty cells.
            File.AppendAllText(changed, "!");
            File.Delete(missing);

            ChecksumUtility.CreateChecksumReportFromXml();

            Assert.Equal(3, AppData.NumOfCheckedFiles);
            Assert.Equal(2, AppData.NumOfFailingFiles);
            Assert.Equal(2, AppData.FailCount);
            Assert.Contains(changed + ": " + Resources.Changed, AppData.BufferError);
            Assert.Contains(missing + ": " + Resources.FilesMissing, AppData.BufferError);
            Assert.Contains("<tr><td>AcquityPDA.exe</td><td></td><td></td><td></td><td></td><td>" + Resources.FilesMissing + "</td></tr>", AppData.Buffer.ToString());
        }

        [Fact]
        public void NoManifestAndAnUnreadableManifestCountAsErrors()
        {
            // With no manifest at all, one failure is counted and the message names the Bin
            // folder.
            ChecksumUtility.CreateChecksumReportFromXml();
            Assert.Equal(1, AppData.FailCount);
            Assert.Contains(string.Format(Resources.UnableToFindCks, Path.Combine(install.IcsDir, "Bin")), AppData.Buffer.ToString());

            // Counters carry over between calls, so FailCount goes from 1 to 2. The unreadable
            // bsm.cks adds a failure but no checked files, while tuv.cks is still checked.
            WriteFile("bsm.cks", "not xml");
            WriteManifest("tuv.cks", WriteFile("AcquityTUV.dll", "tuv"));
            ChecksumUtility.CreateChecksumReportFromXml();
            Assert.Equal(2, AppData.FailCount);
            Assert.Equal(1, AppData.NumOfCheckedFiles);
            Assert.Equal(0, AppData.NumOfFailingFiles);
        }

        [Fact]
        public void ValidateChecksumEntriesWritesAWarningForAChangedFile()
        {
            string eventLog = Path.Combine(install.Root, "EventLog");
            // MONO_EVENTLOG_TYPE with a local: prefix makes Mono's EventLog write entries as files
            // under that folder, which are read back here. It is cleared in finally.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            try
            {
                string changed = WriteFile("AcquityTUV.dll", "tuv");
                WriteManifest("tuv.cks", changed, WriteFile("AcquityTUV.ini", "ini"));
                File.AppendAllText(changed, "!");

                ChecksumUtility.ValidateChecksumEntries();

                string entries = string.Join("\n", Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains(changed + ": " + Resources.Changed, entries);
                // The unchanged ini file must not be reported.
                Assert.DoesNotContain("AcquityTUV.ini", entries);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void IcsInstalledDirIsEmptyWithoutAnInstalledInstrument()
        {
            // ICSInstalledDir gives the instrument folder while an installed instrument is
            // registered, and "" once the Instruments key is removed.
            Assert.Equal(install.IcsDir, Utilities.ICSInstalledDir);
            Registry.LocalMachine.DeleteSubKeyTree(TestInstall.TalrelorKey + @"\Instruments", false);
            Assert.Equal("", Utilities.ICSInstalledDir);
        }
    }
}
