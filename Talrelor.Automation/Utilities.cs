/*
 * Detects which Talrelor software is installed and keeps one alarm-severity XML file matched
 * between the instrument folder and a folder under the Windows directory. Each Is… method opens an
 * HKLM key read-only and reads a directory value. It returns true only when the expected .exe
 * exists in that folder, and the ref overloads also pass the folder back. GetICSInstallDir and
 * SyncFiles use IsEmpower(ref) to choose the instrument folder, and SyncFiles runs only after
 * ICSFound finds an installed instrument. ICSFound, GetICSInstallDir, SyncFiles and
 * CompareTimeStamp swallow exceptions and fall back to false, empty or zero; the Is… methods and
 * GetMD5Checksum let exceptions reach the caller.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using Talrelor.Deployment.ConfigureICSx64;


namespace Talrelor.Automation
{
    partial class Utilities
    {
        [DllImport("kernel32.dll")]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        /// <summary>
        /// Fills lpszPath with the shell folder for the CSIDL value in nFolder; passing false for
        /// fCreate means a missing folder is not created.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        [DllImport("Setupapi.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void InstallHinfSection(
            [In] IntPtr hwnd,
            [In] IntPtr ModuleHandle,
            [In, MarshalAs(UnmanagedType.LPWStr)] string CmdLineBuffer,
            int nCmdShow);

        [DllImport("user32.dll")]
        public static extern int SendMessage(int hwnd, uint msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Starts from true and clears it when the key is missing or BinDirectory is absent or
        /// empty, so the file check runs only when a directory was read; the answer is then whether
        /// Empower.exe exists in that directory.
        /// </summary>
        public static bool IsEmpower()
        {
            bool ret = true;
            string installDir = String.Empty;
            string subKey = Path.Combine(Constants.TalrelorRegKey, "Empower");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    ret = false;
                }
                else
                {
                    // The cast throws if BinDirectory is stored as a non-string type, and nothing
                    // here catches it.
                    installDir = (string)key.GetValue("BinDirectory");
                    if (installDir == null || installDir == String.Empty)
                    {
                        ret = false;
                        // Normalises null to empty because the test below compares only against
                        // String.Empty.
                        installDir = String.Empty;
                    }
                    key.Close();
                }
            }
            
            if (installDir != String.Empty && ret)
            {
                ret = false;
                string exeName = "Empower.exe";
                string fileName = Path.Combine(installDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Same test as IsEmpower(), but BinDirectory is written to empowerBinDir before
        /// Empower.exe is checked, so a caller can get a directory back even when the result is
        /// false; a missing key or an empty value leaves the caller's string as it was.
        /// </summary>
        public static bool IsEmpower(ref string empowerBinDir)
        {
            bool ret = false;
            // First check the BinDirectory key value
            string subKey = Path.Combine(Constants.TalrelorRegKey, "Empower");
            string empowerInstallDir = String.Empty;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    ret = false;
                }
                else
                {
                    empowerInstallDir = (string)key.GetValue("BinDirectory");
                    if (empowerInstallDir == String.Empty)
                    {
                        ret = false;
                    }
                    else
                    {
                        empowerBinDir = empowerInstallDir;
                    }
                    key.Close();
                }
            }

            // The null test is needed because a missing value leaves empowerInstallDir null rather
            // than empty.
            if (empowerInstallDir != null && empowerInstallDir != String.Empty)
            {
                ret = false;
                string exeName = "Empower.exe";
                string fileName = Path.Combine(empowerInstallDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns true when Empower.exe is found in the registered Empower bin directory.
        /// If the Empower key holds a non-empty InstallType value, it is passed back in 'installType';
        /// otherwise 'installType' is left unchanged.
        /// </summary>
        /// <param name="installType"></param>
        /// <returns></returns>
        public static bool IsAnyEmpowerSoftware(ref string installType)
        {
            bool ret = false;


            string subKey = Path.Combine(Constants.TalrelorRegKey, "Empower");
            string empowerInstallType = String.Empty;
            string binDir = String.Empty;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    ret = false; // Could not find the key, so empower is not found on the box.
                }
                else
                {
                    // If key is found, then could be a full install or a client install
                    empowerInstallType = (string)key.GetValue("InstallType");
                    binDir = (string)key.GetValue("BinDirectory");
                    if (String.IsNullOrEmpty(empowerInstallType))
                    {
                        // This false does not settle the result: whenever BinDirectory is
                        // non-empty the Empower.exe check below replaces it, so an absent
                        // InstallType with an existing exe still returns true.
                        ret = false;
                    }
                    else
                    {
                        installType = empowerInstallType;
                    }
                    key.Close();
                }
            }

            //check for the server or 90/10 by searching for an .exe
            if (binDir != null && binDir != String.Empty)
            {
                ret = false;
                string exeName = "Empower.exe";
                string fileName = Path.Combine(binDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads InstallType again, but only after IsAnyEmpowerSoftware confirms Empower.exe, and
        /// discards that method's own copy. Returns empty when the exe is not found; otherwise
        /// returns whatever InstallType holds, which is null if the value is absent.
        /// </summary>
        public static string GetEmpowerType()
        {
            string empowerType = String.Empty;
            string unnecessaryStr = String.Empty;
            if (IsAnyEmpowerSoftware(ref unnecessaryStr))
            {
                string subKey = Path.Combine(Constants.TalrelorRegKey, "Empower");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
                {
                    if (key != null)
                    {
                        empowerType = (string)key.GetValue("InstallType");
                        key.Close();
                    }                    
                }
            }
            return empowerType;
        }
        
        /// <summary>
        /// True when the Mlynx value under SOFTWARE\Velrevel names a folder holding
        /// InletKernel.exe.
        /// </summary>
        public static bool IsMassLynx()
        {
            bool ret = false;
            string installDir = String.Empty;
            string subKey = Constants.MassLynxRegKey;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key != null)
                {
                    installDir = (string)key.GetValue("Mlynx");
                    if (installDir == String.Empty)
                    {
                        ret = false;
                    }
                    key.Close();
                }
            }

            // An absent Mlynx value leaves installDir null, so both tests guard the combine; ret
            // stays false unless InletKernel.exe is found.
            if (installDir != null && installDir != String.Empty)
            {
                string exeName = "InletKernel.exe";
                string fileName = Path.Combine(installDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes the Mlynx value to massLynxBinDir before InletKernel.exe is checked, so the
        /// caller can receive a folder even when false is returned.
        /// </summary>
        public static bool IsMassLynx(ref string massLynxBinDir)
        {
            bool ret = false;
            string installDir = String.Empty;
            string subKey = Constants.MassLynxRegKey;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key != null)
                {
                    installDir = (string)key.GetValue("Mlynx");
                    if (installDir == String.Empty)
                    {
                        ret = false;
                    }
                    else
                    {
                        massLynxBinDir = installDir;
                    }
                    key.Close();
                }
            }

            if (installDir != null && installDir != String.Empty)
            {
                string exeName = "InletKernel.exe";
                string fileName = Path.Combine(installDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Looks for QuickSet.exe in the BinDirectory value under the Millennium subkey of
        /// Constants.TalrelorRegKey; a missing key or value returns false.
        /// </summary>
        public static bool IsMillennium()
        {
            bool ret = false;
            string quickSetInstallDir = String.Empty;
            string subKey = Path.Combine(Constants.TalrelorRegKey, "Millennium");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    ret = false;
                }
                else
                {
                    quickSetInstallDir = (string)key.GetValue("BinDirectory");
                    if (quickSetInstallDir == String.Empty)
                    {
                        ret = false;
                    }
                    key.Close();
                }
            }

            if ( quickSetInstallDir != null && quickSetInstallDir != String.Empty )
            {
                ret = false;
                string exeName = "QuickSet.exe";
                string fileName = Path.Combine(quickSetInstallDir, exeName);
                if (File.Exists(fileName))
                {
                    ret = true;
                }
            }
            return ret;
        }

        public static string GetSpecialFolderPath(int nFolder)
        {
            // 260 characters matches the MAX_PATH buffer the shell function expects. The bool
            // result is ignored, so on failure the builder stays empty and an empty string is
            // returned.
            StringBuilder sb = new StringBuilder(260);
            SHGetSpecialFolderPath(System.IntPtr.Zero, sb, nFolder, false);
            return sb.ToString();
        }

        public static bool ICSFound()
        {
            bool ret = false;
            // The trailing backslash lets each subkey name be appended directly below to form that
            // instrument's key path.
            string instrSetupRegPath = Path.Combine(Constants.TalrelorRegKey, @"Instruments\Setup\");
            try
            {
                string[] subKeys = RegistryUtilEx.RegGetSubKeyNames(instrSetupRegPath);
                if (subKeys != null)
                {
                    //traverse all the keys and find what instruments are installed
                    for (int i = 0; i < subKeys.Length; i++)
                    {
                        string val = RegistryUtilEx.RegGetValue(instrSetupRegPath + subKeys[i], "Installed");
                        // Installed is compared as the string "1"; the first instrument marked
                        // installed ends the scan with true.
                        if (val == "1") //installed
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            
            // An exception from the registry helpers leaves ret as it was, so a failure before any
            // match yields false.
            return ret;
        }
        /// <summary>
        /// Any exception while building the path returns an empty string rather than throwing.
        /// </summary>
        public static string GetICSInstallDir()
        {
            string icsHlpDir = String.Empty;
            try
            {
                string empowerBinDir = String.Empty;
                if (Utilities.IsEmpower(ref empowerBinDir))
                {
                    icsHlpDir = Path.Combine(Directory.GetParent(empowerBinDir).FullName, "Instruments");
                }
                else
                {
                    // SpecialFolder.ProgramFiles follows the process bitness, so a 32-bit process
                    // on 64-bit Windows gets the x86 Program Files folder.
                    Environment.SpecialFolder specFolder = Environment.SpecialFolder.ProgramFiles;
                    string progFilesDir = Environment.GetFolderPath(specFolder);
                    icsHlpDir = Path.Combine(progFilesDir, @"Talrelor Instruments");
                }
            }
            catch (System.Exception)
            {
            }
            return icsHlpDir;
        }
        /// <summary>
        /// Two-way sync by last write time: whichever copy of AlarmSeverityCode.xml is newer
        /// overwrites the other. Nothing happens unless ICSFound reports an installed instrument
        /// and the local copy exists.
        /// </summary>
        public static void SyncFiles()
        {
            if (ICSFound())
            {
                try
                {
                    string empowerBinDir = string.Empty;
                    // Same choice as GetICSInstallDir: with Empower, the Instruments folder beside
                    // the parent of its bin directory; otherwise Talrelor Instruments under
                    // Program Files. For a bin directory of C:\Empower\Bin this gives
                    // C:\Empower\Instruments.
                    string localPath = IsEmpower(ref empowerBinDir) ? Path.Combine(Directory.GetParent(empowerBinDir).FullName, "Instruments") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Talrelor Instruments");
                    // If WinDir is unset, Path.Combine throws and the outer catch ends the sync
                    // silently.
                    string remotePath = Path.Combine(Environment.GetEnvironmentVariable("WinDir"), @"IcsAppStore\Misc");
                    string fileName = "AlarmSeverityCode.xml";
                    string localFileName = Path.Combine(localPath, string.Format(@"Connections INSIGHT\Bin\{0}", fileName));
                    string remoteFileName = Path.Combine(remotePath, fileName);
                    if (File.Exists(localFileName))
                    {
                        // A positive result means the remote file was written later. If the remote
                        // file does not exist, FileInfo reports the earliest file time for it, so
                        // this test fails and the local copy is pushed out below instead.
                        if (CompareTimeStamp(remoteFileName, localFileName) > 0)
                        {
                            try
                            {
                                if (File.Exists(localFileName))
                                {
                                    // Clearing attributes such as read-only lets File.Copy
                                    // overwrite the target.
                                    File.SetAttributes(localFileName, FileAttributes.Normal);
                                }
                                File.Copy(remoteFileName, localFileName, true);
                            }
                            catch (Exception)
                            {
                                //Sync has failed, ignore
                            }
                        }
                        // Evaluated after any copy above; equal times leave both files untouched.
                        if (CompareTimeStamp(localFileName, remoteFileName) > 0)
                        {
                            try
                            {
                                if (File.Exists(remoteFileName))
                                {
                                    File.SetAttributes(remoteFileName, FileAttributes.Normal);
                                }
                                // Creates the remote file when it is absent, provided the
                                // IcsAppStore\Misc folder exists; otherwise the inner catch
                                // ignores the failure.
                                File.Copy(localFileName, remoteFileName, true);
                            }
                            catch (Exception)
                            {
                                //Sync has failed, ignore
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the sign of comparing path1's last write time with path2's. For example, path1
        /// written at 10:05 and path2 at 10:00 gives a positive result. Any exception gives 0,
        /// which SyncFiles treats as equal, so nothing is copied.
        /// </summary>
        public static int CompareTimeStamp(string path1, string path2)
        {
            int timecompare = 0;
            try
            {
                FileInfo fileInfo1 = new FileInfo(path1);
                FileInfo fileInfo2 = new FileInfo(path2);
                DateTime time1 = fileInfo1.LastWriteTime;
                DateTime time2 = fileInfo2.LastWriteTime;
                timecompare = time1.CompareTo(time2);
            }
            catch (Exception)
            {
            }
            return timecompare;
        }

        /// <summary>
        /// MD5 of the file's bytes as 32 lower-case hex digits, the form the *.cks manifests hold.
        /// </summary>
        public static string GetMD5Checksum(string fileName)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(fileName))
            {
                // BitConverter yields pairs such as "9E-10-7D"; dropping the dashes and
                // lower-casing gives the manifest form. There is no catch here, so a missing or
                // locked file throws to the caller.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

    }
}
