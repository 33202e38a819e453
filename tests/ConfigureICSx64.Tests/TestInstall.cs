/*
 * Provides the sandbox each test uses and the helpers they share. The constructor lays out folders
 * under a temp root named with a fresh GUID, points the WinDir and TEMP environment variables at
 * them and writes values under HKLM TalrelorKey. Dispose closes the logger, then deletes that key
 * tree and the folder. Compile and Run start external tools (mcs, sn) and wait for them to exit.
 * Environment variables, the registry and the logger are process-wide, so test parallelization is
 * turned off for the whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Talrelor.Deployment.ConfigureICSx64;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrelor.Tests
{
    /// <summary>
    /// A throw-away install: temporary folders, WinDir and TEMP pointed at them, and the Mono
    /// registry keys of Empower and of one installed instrument. Dispose removes all of it.
    /// </summary>
    class TestInstall : IDisposable
    {
        public const string TalrelorKey = @"SOFTWARE\Talrelor";
        public readonly string Root, EmpowerBin, IcsDir, IcsBin, WinDir, Temp;

        /// <summary>
        /// Passing false for empower leaves out both Empower.exe and its key. Passing false for
        /// instrument leaves out the installed ACQUITY entry, so a test can start from a system
        /// that has neither.
        /// </summary>
        public TestInstall(bool empower = true, bool instrument = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "talrelor-" + Guid.NewGuid().ToString("N"));
            EmpowerBin = Path.Combine(Root, "Empower", "Bin");
            IcsDir = Path.Combine(Root, "Empower", "Instruments");
            IcsBin = Path.Combine(IcsDir, "Bin");
            WinDir = Path.Combine(Root, "Windows");
            Temp = Path.Combine(Root, "Temp");
            foreach (string dir in new[] { EmpowerBin, IcsBin, Path.Combine(IcsDir, "Utilities"), WinDir, Temp })
            {
                Directory.CreateDirectory(dir);
            }
            // These settings are process-wide and Dispose does not restore them, so each new
            // TestInstall overwrites the previous one's values.
            Environment.SetEnvironmentVariable("WinDir", WinDir);
            Environment.SetEnvironmentVariable("TEMP", Temp);

            if (empower)
            {
                File.WriteAllText(Path.Combine(EmpowerBin, "Empower.exe"), "");
                SetValues(TalrelorKey + @"\Empower", "BinDirectory", EmpowerBin, "SetupVersion", "1.0", "InstallType", "Server");
            }
            if (instrument)
            {
                SetValues(TalrelorKey + @"\Instruments\Setup\ACQUITY", "Installed", "1");
            }
        }

        /// <summary>
        /// Arguments come as name, value pairs, so an odd count indexes past the array and throws.
        /// CreateSubKey opens the key, or creates it together with any missing parents.
        /// </summary>
        public static void SetValues(string key, params string[] namesAndValues)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    k.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// The logger is closed before reading so the file can be read back as written. The icop
        /// log lives in Temp and every other log in WinDir, and a missing file reads as "".
        /// </summary>
        public string Log(string name)
        {
            Logger.CloseLogFile();
            string folder = name == Constants.FileIcopLog ? Temp : WinDir;
            return File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : "";
        }

        /// <summary>
        /// Compiles a small program with Mono's mcs for the platform given (anycpu, x86, x64).
        /// </summary>
        public static string Compile(string file, string platform = "anycpu", string keyFile = null)
        {
            string source = file + ".cs";
            // What the program prints is never checked. Only the assembly header produced for the
            // platform and the optional key file is examined, and the source file is removed after
            // the build.
            File.WriteAllText(source, "class P { static void Main() { System.Console.WriteLine(\"ICS\"); } }");
            string key = keyFile == null ? "" : " -keyfile:\"" + keyFile + "\"";
            Run("mcs", string.Format("-nologo -platform:{0}{1} -out:\"{2}\" \"{3}\"", platform, key, file, source));
            File.Delete(source);
            return file;
        }

        public static int Run(string program, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// The checkout's root folder, found upwards from the test assembly.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                {
                    // Walks up one folder at a time until one holding stubs is found. TrimEnd
                    // drops a trailing separator, because GetDirectoryName on a path ending in one
                    // returns the same folder.
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                }
                return dir;
            }
        }

        public void Dispose()
        {
            Logger.CloseLogFile();
            // With false, a missing key is not an error, so a test that already removed it still
            // disposes cleanly.
            Registry.LocalMachine.DeleteSubKeyTree(TalrelorKey, false);
            Directory.Delete(Root, true);
        }
    }
}
