/*
 * Runs Setup end to end against a TestInstall sandbox. Each test uses mcs to build a tiny
 * executable into the instrument Bin folder, calls one Setup entry point, and then checks the
 * rebuilt assembly header, the .cks XML manifests and the log files. Logs are read through
 * TestInstall.Log, which closes the logger first, so a run must finish before its log is read.
 * Setup.SilentMode and the resource culture are static and shared between tests, so the test that
 * changes them restores them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Linq;
using Talrelor.Automation;
using Talrelor.Deployment.ConfigureICSx64;
using Talrelor.Deployment.ConfigureICSx64.Properties;
using Xunit;

namespace Talrelor.Tests
{
    public class SetupTests
    {
        [Fact]
        public void ConversionMarksAnyCpuExecutablesX86RebuildsAcqCksAndLogsExecuted()
        {
            using (var install = new TestInstall())
            {
                // The file is built with the default anycpu platform, so before conversion the
                // header reports AnyCpu and NeedsToRun is true. After conversion the same file
                // must report X86Required and NeedsToRun must be false.
                string exe = TestInstall.Compile(Path.Combine(install.IcsBin, "ACQUITYConsole.exe"));
                Assert.Equal(AssemblyMetaData.TargetPlatform.AnyCpu, AssemblyMetaData.ReadFile(exe).Platform);
                Assert.True(Setup.NeedsToRun());

                var setup = new Setup();
                setup.OpenLogFiles();
                setup.RunTalrelorCorFlags();
                setup.CloseLogFiles();

                Assert.True(AssemblyMetaData.ReadFile(exe).X86Required);
                Assert.False(Setup.NeedsToRun());
                // Single throws unless acq.cks lists exactly one File element. Its MD5 must match
                // the converted file, so the manifest has to be written after the header changed.
                var entry = XDocument.Load(Path.Combine(install.IcsBin, "acq.cks")).Root.Elements("File").Single();
                Assert.Equal("ACQUITYConsole.exe", (string)entry.Attribute("Name"));
                Assert.Equal(Utilities.GetMD5Checksum(exe), (string)entry.Attribute("MD5"));
                // Resources.Executed is a format string. Only the text before its first '{'
                // placeholder is fixed, so that prefix is searched for in both logs.
                Assert.Contains(Resources.Executed.Split('{')[0], install.Log(Constants.FileIcopLog));
                Assert.Contains(Resources.Executed.Split('{')[0], install.Log(Constants.FileIcsLog));
            }
        }

        [Fact]
        public void UpToDateSystemIsLoggedInItsLanguageAndNotInSilentMode()
        {
            using (var install = new TestInstall())
            {
                // The file is already x86, so there is nothing to convert and the up-to-date
                // message is expected in the icop log.
                TestInstall.Compile(Path.Combine(install.IcsBin, "ACQUITYServer.exe"), "x86");
                var setup = new Setup();
                try
                {
                    setup.OpenLogFiles();
                    setup.RunTalrelorCorFlags();
                    Assert.Contains(Resources.SystemIsUptoDate, install.Log(Constants.FileIcopLog));

                    // After the culture switch, the Ex entry point must log the Japanese text. The
                    // logs are reopened first because install.Log closed them.
                    InitializeResources.SetCulture(SupportedLanguage.Japanese);
                    setup.OpenLogFiles();
                    setup.RunTalrelorCorFlagsEx();
                    Assert.Contains(Resources.SystemIsUptoDateJA, install.Log(Constants.FileIcopLog));

                    // The icop log is deleted so that only the silent run's output is left. Log
                    // returns "" both for a missing file and for an empty one.
                    File.Delete(Path.Combine(install.Temp, Constants.FileIcopLog));
                    setup.SetSilentMode();
                    setup.OpenLogFiles();
                    setup.RunTalrelorCorFlags();
                    Assert.Equal("", install.Log(Constants.FileIcopLog));
                }
                finally
                {
                    // SilentMode and the culture are static, so they are reset here; otherwise
                    // they would carry into later tests.
                    Setup.SilentMode = false;
                    InitializeResources.SetCulture(SupportedLanguage.English);
                }
            }
        }

        [Fact]
        public void ConversionEndsEveryRunningCopyOfAnExecutable()
        {
            using (var install = new TestInstall())
            {
                string exe = Path.Combine(install.IcsBin, "ACQUITYServer.exe");
                // Two running copies of /bin/sleep, named ACQUITYServer, give two live processes
                // under the executable's name.
                string running = Path.Combine(install.Root, "ACQUITYServer");
                File.Copy("/bin/sleep", running);
                // Both entry points are tested in turn. Each pass compiles a fresh anycpu file,
                // because the previous pass already converted it.
                foreach (Action run in new Action[] { new Setup().RunTalrelorCorFlags, new Setup().RunTalrelorCorFlagsEx })
                {
                    TestInstall.Compile(exe);
                    Process[] copies = { Process.Start(running, "60"), Process.Start(running, "60") };
                    try
                    {
                        // The call runs on a background thread with a 30 second Join, so a
                        // conversion that waits forever on the processes fails the test instead of
                        // hanging it.
                        var thread = new Thread(() => run()) { IsBackground = true };
                        thread.Start();
                        Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
                        Assert.All(copies, copy => Assert.True(copy.HasExited));
                        Assert.True(AssemblyMetaData.ReadFile(exe).X86Required);
                    }
                    finally
                    {
                        // Any sleep still alive is killed, so a failed assertion leaves no
                        // processes behind.
                        Array.ForEach(copies, copy => { if (!copy.HasExited) copy.Kill(); });
                    }
                }
            }
        }

        [Fact]
        public void ConversionReSignsStrongNamedExecutables()
        {
            using (var install = new TestInstall())
            {
                // The helper folder gets a key pair made with sn and a copy of stubs/sn.exe, and
                // its path is stored under TalrelorKey as the helper path value.
                string helper = Path.Combine(install.Root, "Helper");
                Directory.CreateDirectory(helper);
                string key = Path.Combine(helper, "Talrelor.snk");
                TestInstall.Run("sn", "-q -k \"" + key + "\"");
                File.Copy(Path.Combine(TestInstall.RepositoryRoot, "stubs", "sn.exe"), Path.Combine(helper, "sn.exe"));
                TestInstall.SetValues(TestInstall.TalrelorKey, Constants.RegNameHelperPath, helper);
                string exe = TestInstall.Compile(Path.Combine(install.IcsBin, "AutoLoader.exe"), "anycpu", key);
                Assert.True(AssemblyMetaData.ReadFile(exe).Signed);

                new Setup().RunTalrelorCorFlags();

                Assert.True(AssemblyMetaData.ReadFile(exe).X86Required);
                // sn -v exits with 0 only when the strong-name signature verifies, so the file
                // must have been signed again after its header was changed.
                Assert.Equal(0, TestInstall.Run("sn", "-q -v \"" + exe + "\""));
            }
        }

        [Fact]
        public void ReCreateChecksumWritesTheBinAndTheSourceManifests()
        {
            using (var install = new TestInstall())
            {
                // The test expects pda.cks in both IcsBin and EmpowerBin, plus a separate
                // W2489.cks in IcsBin, each listing its own file.
                File.WriteAllText(Path.Combine(install.IcsBin, "AcquityPDA.dll"), "pda");
                File.WriteAllText(Path.Combine(install.IcsBin, "W2489.dll"), "2489");
                File.WriteAllText(Path.Combine(install.EmpowerBin, "AcquityPDARes.dll"), "res");

                new Setup().ReCreateChecksum();

                var pda = XDocument.Load(Path.Combine(install.IcsBin, "pda.cks")).Root.Elements("File").Single();
                Assert.Equal("AcquityPDA.dll", (string)pda.Attribute("Name"));
                Assert.Equal(Utilities.GetMD5Checksum(Path.Combine(install.IcsBin, "AcquityPDA.dll")), (string)pda.Attribute("MD5"));
                Assert.Equal("W2489.dll", (string)XDocument.Load(Path.Combine(install.IcsBin, "W2489.cks")).Root.Element("File").Attribute("Name"));
                Assert.Equal("AcquityPDARes.dll", (string)XDocument.Load(Path.Combine(install.EmpowerBin, "pda.cks")).Root.Element("File").Attribute("Name"));
            }
        }

        [Fact]
        public void ReCreateChecksumListsEachMatchingFileOnce()
        {
            using (var install = new TestInstall())
            {
                File.WriteAllText(Path.Combine(install.IcsBin, "AcquitySM.dll"), "a");
                File.WriteAllText(Path.Combine(install.IcsBin, "ECord.dll"), "b");
                File.WriteAllText(Path.Combine(install.IcsBin, "Other.dll"), "c");
                string manifest = Path.Combine(install.IcsBin, "sm.cks");

                // Patterns are separated by spaces. AcquitySM.dll matches both AcquitySM*.* and
                // Acquity*.dll but must appear once in the sorted list, and Other.dll matches
                // none.
                Utilities.ReCreateChecksum(manifest, "AcquitySM*.* Acquity*.dll ECord*.*");

                Assert.Equal(new[] { "AcquitySM.dll", "ECord.dll" },
                    XDocument.Load(manifest).Root.Elements("File").Select(f => (string)f.Attribute("Name")).OrderBy(n => n));
                // MD5 values are written as 32 lowercase hex digits.
                Assert.Matches("^[0-9a-f]{32}$", (string)XDocument.Load(manifest).Root.Element("File").Attribute("MD5"));
            }
        }
    }
}
