using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Talrelor.Deployment.ConfigureICSx64;

namespace Talrelor.Automation
{
    /// <summary>
    /// The part of Utilities that only ConfigureICSx64 calls.
    /// </summary>
    partial class Utilities
    {
        /// <summary>
        /// Full paths of every executable in the Bin and Utilities folders of the ICS install.
        /// </summary>
        public static ArrayList GetICSList()
        {
            ArrayList fileList = new ArrayList();
            foreach (string folder in new[] { "Bin", "Utilities" })
            {
                string path = Path.Combine(GetICSInstallDir(), folder);
                if (Directory.Exists(path))
                {
                    fileList.AddRange(Directory.GetFiles(path, "*.exe"));
                }
            }
            return fileList;
        }

        /// <summary>
        /// True when the service is registered with the service manager.
        /// </summary>
        public static bool FindService(string serviceName)
        {
            return RegistryUtilEx.RegKeyExist("HKLM", @"SYSTEM\CurrentControlSet\Services\" + serviceName);
        }

        public static void StopService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }

        public static void StartService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
        }

        /// <summary>
        /// Re-signs each strong-named file of the list with sn.exe and Talrelor.snk from the folder
        /// that the HelperPath value names. Failures are logged and the next file is taken.
        /// </summary>
        public static void ReSign(ArrayList files)
        {
            string helperPath = RegistryUtilEx.RegGetValue(Constants.TalrelorRegKey, Constants.RegNameHelperPath);
            foreach (string file in files)
            {
                try
                {
                    AssemblyMetaData metaData = File.Exists(file) ? AssemblyMetaData.ReadFile(file) : null;
                    if (metaData == null || !metaData.Signed)
                    {
                        continue;
                    }

                    using (Process sn = new Process())
                    {
                        sn.StartInfo.FileName = Path.Combine(helperPath, "sn.exe");
                        sn.StartInfo.Arguments = string.Format("-R \"{0}\" \"{1}\"", file, Path.Combine(helperPath, "Talrelor.snk"));
                        sn.StartInfo.UseShellExecute = false;
                        sn.StartInfo.CreateNoWindow = true;
                        sn.Start();
                        sn.WaitForExit();
                        if (sn.ExitCode != 0)
                        {
                            Logger.WriteToErrorLog(string.Format("sn.exe -R {0} exited with {1}", file, sn.ExitCode));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the manifest checksumFile for the files of its folder that match any of the
        /// space-separated patterns, each file once.
        /// </summary>
        public static void ReCreateChecksum(string checksumFile, string patterns)
        {
            string folder = Path.GetDirectoryName(checksumFile);
            if (!Directory.Exists(folder))
            {
                return;
            }

            List<string> names = new List<string>();
            foreach (string pattern in patterns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string file in Directory.GetFiles(folder, pattern))
                {
                    if (!names.Contains(Path.GetFileName(file)))
                    {
                        names.Add(Path.GetFileName(file));
                    }
                }
            }

            new XDocument(new XElement("Checksums", names.Select(name => new XElement("File",
                new XAttribute("Name", name),
                new XAttribute("MD5", GetMD5Checksum(Path.Combine(folder, name))))))).Save(checksumFile);
        }

        /// <summary>
        /// Each table maps a manifest name to its patterns: the first is written into the ICS Bin
        /// folder, the second into Empower's bin directory.
        /// </summary>
        public static void ReCreateChecksum(Hashtable binPkgChecksums, Hashtable sourcePkgChecksums)
        {
            string binDir = Path.Combine(GetICSInstallDir(), "Bin");
            foreach (DictionaryEntry entry in binPkgChecksums)
            {
                ReCreateChecksum(Path.Combine(binDir, (string)entry.Key), (string)entry.Value);
            }

            string empowerBinDir = String.Empty;
            if (IsEmpower(ref empowerBinDir))
            {
                foreach (DictionaryEntry entry in sourcePkgChecksums)
                {
                    ReCreateChecksum(Path.Combine(empowerBinDir, (string)entry.Key), (string)entry.Value);
                }
            }
        }

        public static void UpdateInstallLog(string message)
        {
            Logger.WriteToAllLogs(message);
        }

        /// <summary>
        /// The text Setup.AddResource stored under key, or null when there is none.
        /// </summary>
        public static object GetResourceValue(string key)
        {
            object value;
            return App.ResourceDictionary.TryGetValue(key, out value) ? value : null;
        }
    }
}
