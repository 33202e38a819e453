/*
 * Checks the detection and helper methods of Utilities, RegistryUtilEx, GACUtilEx, Logger and
 * InitializeResources against a TestInstall sandbox. Tests add registry values and files one step
 * at a time and assert after each step, so every condition a method needs is shown to matter.
 * Dispose only removes TalrelorKey, so tests that write elsewhere (the MassLynx key, a service
 * key) delete those keys in finally. Static settings such as Logger.ValidationMode and the culture
 * are reset in finally too.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Talrelor.Automation;
using Talrelor.Deployment.ConfigureICSx64;
using Xunit;

namespace Talrelor.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void IsEmpowerNeedsTheKeyABinDirectoryAndEmpowerExe()
        {
            // TestInstall(false) leaves out the Empower key, so detection starts from nothing.
            using (var install = new TestInstall(false))
            {
                // While the key is absent, the ref overload must leave its argument untouched.
                string binDir = "unchanged";
                Assert.False(Utilities.IsEmpower());
                Assert.False(Utilities.IsEmpower(ref binDir));
                Assert.Equal("unchanged", binDir);

                // An empty BinDirectory still counts as not found.
                TestInstall.SetValues(TestInstall.TalrelorKey + @"\Empower", "BinDirectory", "");
                Assert.False(Utilities.IsEmpower());
                Assert.False(Utilities.IsEmpower(ref binDir));

                // With a real folder but no Empower.exe, detection still fails. The ref overload
                // already reports the folder it read, and GetEmpowerType gives "" rather than the
                // stored Client.
                TestInstall.SetValues(TestInstall.TalrelorKey + @"\Empower", "BinDirectory", install.EmpowerBin, "InstallType", "Client");
                Assert.False(Utilities.IsEmpower());
                Assert.False(Utilities.IsEmpower(ref binDir));
                Assert.Equal(install.EmpowerBin, binDir);
                Assert.Equal("", Utilities.GetEmpowerType());

                File.WriteAllText(Path.Combine(install.EmpowerBin, "Empower.exe"), "");
                Assert.True(Utilities.IsEmpower());
                Assert.Equal("Client", Utilities.GetEmpowerType());
                // Once Empower.exe exists, the instrument folder is expected to be Instruments
                // next to Empower's Bin folder.
                Assert.Equal(install.IcsDir, Utilities.GetICSInstallDir());
            }
        }

        [Fact]
        public void IcsFoundNeedsAnInstrumentInstalled()
        {
            // Empower is set up but no instrument is. An entry with Installed set to 0 is not
            // enough, while one set to 1 is.
            using (var install = new TestInstall(true, false))
            {
                Assert.False(Utilities.ICSFound());
                TestInstall.SetValues(TestInstall.TalrelorKey + @"\Instruments\Setup\PDA", "Installed", "0");
                Assert.False(Utilities.ICSFound());
                TestInstall.SetValues(TestInstall.TalrelorKey + @"\Instruments\Setup\TUV", "Installed", "1");
                Assert.True(Utilities.ICSFound());
                // Only NetEvaluator.exe under Utilities is expected in the list; the dll in Bin is
                // not.
                string exe = Path.Combine(install.IcsDir, "Utilities", "NetEvaluator.exe");
                File.WriteAllText(exe, "");
                File.WriteAllText(Path.Combine(install.IcsBin, "ACQUITYServer.dll"), "");
                Assert.Equal(new object[] { exe }, Utilities.GetICSList().ToArray());
            }
        }

        [Fact]
        public void MassLynxAndMillenniumAreFoundByTheirExecutables()
        {
            using (var install = new TestInstall(false, false))
            {
                try
                {
                    string massLynxDir = null;
                    // Both keys point at Root, which at first holds neither InletKernel.exe nor
                    // QuickSet.exe. Even so, the ref overload reports the folder it read from the
                    // key.
                    TestInstall.SetValues(Constants.MassLynxRegKey, "Mlynx", install.Root);
                    TestInstall.SetValues(TestInstall.TalrelorKey + @"\Millennium", "BinDirectory", install.Root);
                    Assert.False(Utilities.IsMassLynx());
                    Assert.False(Utilities.IsMassLynx(ref massLynxDir));
                    Assert.Equal(install.Root, massLynxDir);
                    Assert.False(Utilities.IsMillennium());

                    File.WriteAllText(Path.Combine(install.Root, "InletKernel.exe"), "");
                    File.WriteAllText(Path.Combine(install.Root, "QuickSet.exe"), "");
                    Assert.True(Utilities.IsMassLynx());
                    Assert.True(Utilities.IsMassLynx(ref massLynxDir));
                    Assert.True(Utilities.IsMillennium());
                }
                finally
                {
                    // The MassLynx key lies outside TalrelorKey, so Dispose would not remove it.
                    Registry.LocalMachine.DeleteSubKeyTree(Constants.MassLynxRegKey, false);
                }
            }
        }

        [Fact]
        public void SyncFilesCopiesTheNewerAlarmFileEitherWay()
        {
            using (var install = new TestInstall())
            {
                // One copy lives under Connections INSIGHT\Bin in the instrument folder and the
                // other under WinDir\IcsAppStore\Misc. SyncFiles copies whichever is newer over
                // the other.
                string local = Path.Combine(install.IcsDir, "Connections INSIGHT", "Bin", "AlarmSeverityCode.xml");
                string remote = Path.Combine(install.WinDir, "IcsAppStore", "Misc", "AlarmSeverityCode.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                Directory.CreateDirectory(Path.GetDirectoryName(remote));
                // At first only the local file exists, so the first sync must copy it out to the
                // remote path.
                File.WriteAllText(local, "local");

                Utilities.SyncFiles();
                Assert.Equal("local", File.ReadAllText(remote));

                File.WriteAllText(remote, "remote");
                // Moving the remote time a minute ahead makes it clearly newer than the local file
                // written moments before, so the copy goes the other way.
                File.SetLastWriteTime(remote, DateTime.Now.AddMinutes(1));
                Utilities.SyncFiles();
                Assert.Equal("remote", File.ReadAllText(local));
            }
        }

        [Fact]
        public void CompareTimeStampOrdersByLastWriteTime()
        {
            using (var install = new TestInstall(false, false))
            {
                string older = Path.Combine(install.Root, "older"), newer = Path.Combine(install.Root, "newer");
                File.WriteAllText(older, "");
                File.WriteAllText(newer, "");
                // The older file is set an hour back. A missing first file must compare as older,
                // and a file compared with itself gives 0.
                File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
                Assert.True(Utilities.CompareTimeStamp(newer, older) > 0);
                Assert.True(Utilities.CompareTimeStamp(older, newer) < 0);
                Assert.True(Utilities.CompareTimeStamp(Path.Combine(install.Root, "missing"), older) < 0);
                Assert.Equal(0, Utilities.CompareTimeStamp(newer, newer));
            }
        }

        [Fact]
        public void RegistryUtilExGetsSetsAndDeletes()
        {
            using (new TestInstall(false, false))
            {
                string key = TestInstall.TalrelorKey + @"\Test";
                // Overloads that take a hive use "HKLM". Reading an absent value gives "", and an
                // unknown hive such as "HKXX" reports false even though the key exists.
                Assert.False(RegistryUtilEx.RegKeyExist("HKLM", key));
                Assert.Equal("", RegistryUtilEx.RegGetValue(key, "Name"));

                RegistryUtilEx.RegSetValue(key + @"\Sub", "Name", "Value");
                Assert.True(RegistryUtilEx.RegKeyExist(key + @"\Sub"));
                Assert.False(RegistryUtilEx.RegKeyExist("HKXX", key));
                Assert.Equal("Value", RegistryUtilEx.RegGetValue(key + @"\Sub", "Name"));
                // Only Sub lies under Test, so exactly one subkey name comes back.
                Assert.Single(RegistryUtilEx.RegGetSubKeyNames(key));

                RegistryUtilEx.RegDeleteValue("HKLM", key + @"\Sub", "Name");
                Assert.Equal("", RegistryUtilEx.RegGetValue(key + @"\Sub", "Name"));
                RegistryUtilEx.RegDeleteSubKeyTree("HKLM", key);
                Assert.False(RegistryUtilEx.RegKeyExist("HKLM", key));
            }
        }

        [Fact]
        public void FindServiceLooksForTheServiceKey()
        {
            // The service key is written directly under HKLM's services path. It is removed in
            // finally because it is outside TalrelorKey.
            const string services = @"SYSTEM\CurrentControlSet\Services\";
            try
            {
                TestInstall.SetValues(services + "Spooler", "ImagePath", @"C:\Windows\spoolsv.exe");
                Assert.True(Utilities.FindService("Spooler"));
                Assert.False(Utilities.FindService("TalrelorFileService"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(services + "Spooler", false);
            }
        }

        [Fact]
        public void GacListHoldsTheDllsUnderTheTalrelorToken()
        {
            using (var install = new TestInstall(false, false))
            {
                // GAC_MSIL is laid out as a name folder, then a version__token folder, then the
                // files. Only the dll under the matching token is expected; the pdb beside it and
                // the dll under the other token are left out.
                string gac = Path.Combine(install.WinDir, "Assembly", "GAC_MSIL");
                string talrelor = Path.Combine(gac, "Talrelor.Common", "1.0.0.0__6c13fd0b3604de03");
                string other = Path.Combine(gac, "Other", "1.0.0.0__b77a5c561934e089");
                Directory.CreateDirectory(talrelor);
                Directory.CreateDirectory(other);
                File.WriteAllText(Path.Combine(talrelor, "Talrelor.Common.dll"), "");
                File.WriteAllText(Path.Combine(talrelor, "Talrelor.Common.pdb"), "");
                File.WriteAllText(Path.Combine(other, "Other.dll"), "");

                string found = (string)Assert.Single(GACUtilEx.GetTalrelorGACAssebmblyList());
                Assert.EndsWith("/1.0.0.0__6c13fd0b3604de03/Talrelor.Common.dll", found);
            }
        }

        [Fact]
        public void LoggerWritesEachLog()
        {
            using (var install = new TestInstall())
            {
                try
                {
                    // The plain line must start the icop log. The heading call, with both flags
                    // true, adds a tab, stars and a CFL-R tag with a bracketed part before the
                    // text.
                    Logger.OpenLogFile();
                    Logger.WriteToLog("plain");
                    Logger.WriteToLog("heading", true, true);
                    // With validation mode set through Setup, the ics log carries the CFL-V tag.
                    // WriteToAllLogsEx must also reach the ics error log and the Empower log.
                    new Setup().SetValidationMode(true);
                    Logger.WriteToAllLogsEx("everywhere");
                }
                finally
                {
                    // ValidationMode is static, so it is reset even if a write throws.
                    Logger.ValidationMode = false;
                }

                string icop = install.Log(Constants.FileIcopLog);
                Assert.StartsWith("plain", icop);
                Assert.Contains("\t******* CFL-R [", icop);
                Assert.Contains("]: heading", icop);
                Assert.Contains("CFL-V [", install.Log(Constants.FileIcsLog));
                Assert.Contains("]: everywhere", install.Log(Constants.FileIcsErrorLog));
                Assert.Contains("]: everywhere", install.Log(Constants.FileEmpowerLog));
            }
        }

        [Fact]
        public void LanguageIsTakenFromEmpowersSetupVersion()
        {
            using (new TestInstall())
            {
                try
                {
                    TestInstall.SetValues(TestInstall.TalrelorKey + @"\Empower", "SetupVersion", "7.5-K");
                    // The cached culture is a private static field, so reflection clears it and
                    // the culture is worked out again from the registry. Here a SetupVersion of
                    // 7.5-K must give ko and ko-KR.
                    typeof(InitializeResources).GetField("_culture", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                    Assert.Equal("ko", InitializeResources.NeutralCulture);
                    Assert.Equal("ko-KR", InitializeResources.Culture);
                }
                finally
                {
                    InitializeResources.SetCulture(SupportedLanguage.English);
                }
            }
        }
    }
}
