/*
 * Builds an HTML IQ report in stages and checks installed files against XML checksum manifests.
 * WriteHeaderInfoEx must run first: it creates the report from a template, and
 * WriteDotNetFrameworkInfo and WriteInstalledICSInfo then read the file back and each replace one
 * placeholder. CreateChecksumReportFromXml appends its sections to the shared static AppData
 * buffers and counters, not to the file. ValidateChecksumEntries re-checks the same manifests but
 * only writes warnings. Both read through ReadManifest and compare through CurrentChecksum and
 * CheckEntry, and every table cell passes through Row, which HTML-encodes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Talrelor.Automation;
using Talrelor.Deployment.ConfigureICSx64;
using Talrelor.Deployment.IQReport.Properties;

namespace Talrelor.Deployment.IQReport
{
    /// <summary>
    /// Writes the parts of the IQ report and checks the installed files against the checksum
    /// manifests (*.cks) of the ICS Bin folder.
    /// </summary>
    static class ChecksumUtility
    {
        /// <summary>
        /// Subkeys of this path whose names start with v are read as framework versions, and their
        /// values are fetched by passing the same path to RegistryUtilEx.
        /// </summary>
        private const string NdpRegKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        /// <summary>
        /// Fills the template's header with the report's date, machine, user and OS and writes
        /// the page to reportPath.
        /// </summary>
        public static void WriteHeaderInfoEx(string template, string reportPath)
        {
            // Row encodes each value, so a machine or user name containing < or & cannot break the
            // table markup.
            string table = "<table>"
                + Row("td", Resources.ReportDateAndTime, DateTime.Now.ToString())
                + Row("td", Resources.MachineName, Environment.MachineName)
                + Row("td", Resources.UserName, Environment.UserName)
                + Row("td", Resources.OS, Environment.OSVersion.ToString())
                + "</table>";
            // This overwrites any existing report, so it has to be the first step. The file is
            // written as UTF-16, which is the encoding FillPlaceholder reads and writes in later
            // steps.
            File.WriteAllText(reportPath, template.Replace("#HEADER_INFO#", table), Encoding.Unicode);
        }

        /// <summary>
        /// Lists the installed .NET Framework versions in the page.
        /// </summary>
        public static void WriteDotNetFrameworkInfo(string reportPath)
        {
            List<string> versions = new List<string>();
            using (RegistryKey ndp = Registry.LocalMachine.OpenSubKey(NdpRegKey))
            {
                if (ndp != null)
                {
                    // The match on v ignores case. For each key, both the key's own Version and
                    // its Full subkey's Version are added, so one framework can produce two rows.
                    foreach (string name in ndp.GetSubKeyNames().Where(name => name.StartsWith("v", StringComparison.OrdinalIgnoreCase)))
                    {
                        versions.Add(RegistryUtilEx.RegGetValue(NdpRegKey + "\\" + name, "Version"));
                        versions.Add(RegistryUtilEx.RegGetValue(NdpRegKey + "\\" + name + "\\Full", "Version"));
                    }
                }
            }
            // Empty values are dropped. If nothing remains, a single NotApplicable row stands in
            // for the list.
            versions.RemoveAll(version => version == String.Empty);
            if (versions.Count == 0)
            {
                versions.Add(Resources.NotApplicable);
            }

            // Every row has the same NETFramework label, so two versions give two rows with that
            // label and their own version numbers.
            string table = "<table>" + string.Concat(versions.Select(version => Row("td", Resources.NETFramework, version))) + "</table>";
            FillPlaceholder(reportPath, "#DOTNET_INFO#", table);
        }

        /// <summary>
        /// Lists the installed products whose publisher is Talrelor in the page.
        /// </summary>
        public static void WriteInstalledICSInfo(string reportPath)
        {
            StringBuilder table = new StringBuilder("<table>");
            table.Append(Row("th", Resources.InstrumentDriver, Resources.Version, Resources.InstallLocation, Resources.InstalledDateTime));
            // Both uninstall roots are searched and a root that does not exist is skipped. A
            // product registered under both roots gets two rows.
            foreach (string root in new[] { Constants.UninstallRegKeyRoot32, Constants.UninstallRegKeyRoot64 })
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(root))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }

                    foreach (string product in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey key = uninstall.OpenSubKey(product))
                        {
                            // Convert.ToString turns a missing value into an empty string, so a
                            // product without a Publisher fails the test below instead of
                            // throwing.
                            string publisher = Convert.ToString(key.GetValue("Publisher"));
                            if (publisher.ToUpper().Contains(Constants.StrTalrelor))
                            {
                                // An absent or empty InstallDate shows the UnknownDate text rather
                                // than a blank cell.
                                string installDate = Convert.ToString(key.GetValue("InstallDate"));
                                table.Append(Row("td",
                                    Convert.ToString(key.GetValue("DisplayName")),
                                    Convert.ToString(key.GetValue("DisplayVersion")),
                                    Convert.ToString(key.GetValue("InstallLocation")),
                                    installDate == String.Empty ? Resources.UnknownDate : installDate));
                            }
                        }
                    }
                }
            }
            // The closing tag is added only after both roots are searched. The whole table then
            // replaces the placeholder in the report file.
            FillPlaceholder(reportPath, "#INSTALLED_ICS_INFO#", table.Append("</table>").ToString());
        }

        /// <summary>
        /// Adds a collapsible section to AppData.Buffer for each manifest, with a row for each of
        /// its files, and counts the checked and the failing files.
        /// </summary>
        public static void CreateChecksumReportFromXml()
        {
            // A missing Bin folder or no .cks file counts as a single failure and adds one message
            // instead of any sections.
            string[] manifests = GetManifests();
            if (manifests.Length == 0)
            {
                AppData.FailCount++;
                AppData.Buffer.AppendFormat("<p>{0}</p>", WebUtility.HtmlEncode(string.Format(Resources.UnableToFindCks, ManifestFolder)));
                return;
            }

            // The loop index numbers the sections, so the heading's toggle('cksN') and the table
            // id cksN match; for example, the third manifest gets cks2.
            for (int section = 0; section < manifests.Length; section++)
            {
                string manifest = manifests[section];
                AppData.Buffer.AppendFormat("<h3 onclick=\"toggle('cks{0}')\">{1}</h3>", section, WebUtility.HtmlEncode(Path.GetFileName(manifest)));
                // If a manifest fails to load or parse, it adds one failure and its message. Its
                // heading is already in the buffer, but rows built before the error are lost,
                // because the table is appended only when the loop finishes.
                try
                {
                    StringBuilder table = new StringBuilder();
                    table.AppendFormat("<table class=\"cks\" id=\"cks{0}\">", section);
                    table.Append(Row("th", Resources.FileName, Resources.Size, Resources.DateModified, Resources.Version, Resources.CRC, Resources.Result));
                    foreach (KeyValuePair<string, string> entry in ReadManifest(manifest))
                    {
                        // Names in the manifest are relative to the manifest's own folder.
                        string file = Path.Combine(Path.GetDirectoryName(manifest), entry.Key);
                        string checksum = CurrentChecksum(file);
                        string result = CheckEntry(checksum, entry.Value);
                        // Every entry counts as checked. A changed or missing file also raises
                        // both NumOfFailingFiles and FailCount, and adds an encoded "path: result"
                        // line to BufferError.
                        AppData.NumOfCheckedFiles++;
                        if (result != Resources.Verified)
                        {
                            AppData.NumOfFailingFiles++;
                            AppData.FailCount++;
                            AppData.BufferError += WebUtility.HtmlEncode(string.Format("{0}: {1}", file, result)) + "<br/>";
                        }

                        // A null checksum means the file is missing, so its size, date, version
                        // and CRC cells stay blank. For present files, the CRC column shows the
                        // current MD5.
                        if (checksum != null)
                        {
                            FileInfo info = new FileInfo(file);
                            table.Append(Row("td", entry.Key, info.Length.ToString(), info.LastWriteTime.ToString(),
                                FileVersionInfo.GetVersionInfo(file).FileVersion, checksum, result));
                        }
                        else
                        {
                            table.Append(Row("td", entry.Key, "", "", "", "", result));
                        }
                    }
                    AppData.Buffer.Append(table.Append("</table>"));
                }
                catch (Exception ex)
                {
                    AppData.FailCount++;
                    AppData.Buffer.AppendFormat("<p>{0}</p>", WebUtility.HtmlEncode(ex.Message));
                }
            }
        }

        /// <summary>
        /// Writes each changed or missing file of the manifests to the event log as a warning.
        /// </summary>
        public static void ValidateChecksumEntries()
        {
            // Follows the same manifest and comparison path as the report but writes only to the
            // logs, leaving AppData unchanged. An unreadable manifest is logged, and the next one
            // is checked.
            foreach (string manifest in GetManifests())
            {
                try
                {
                    foreach (KeyValuePair<string, string> entry in ReadManifest(manifest))
                    {
                        string file = Path.Combine(Path.GetDirectoryName(manifest), entry.Key);
                        string result = CheckEntry(CurrentChecksum(file), entry.Value);
                        if (result != Resources.Verified)
                        {
                            Logger.EventLogWriteEntry(string.Format("{0}: {1}", file, result), EventLogEntryType.Warning, 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToAllLogs(ex.Message);
                }
            }
        }

        /// <summary>
        /// Recomputed on every access. When ICSInstalledDir is empty, Path.Combine gives the
        /// relative path Bin, resolved against the current directory.
        /// </summary>
        private static string ManifestFolder
        {
            get { return Path.Combine(Utilities.ICSInstalledDir, "Bin"); }
        }

        /// <summary>
        /// An absent folder gives an empty array, which the report turns into the UnableToFindCks
        /// failure.
        /// </summary>
        private static string[] GetManifests()
        {
            return Directory.Exists(ManifestFolder) ? Directory.GetFiles(ManifestFolder, "*.cks") : new string[0];
        }

        /// <summary>
        /// The Name and MD5 of each File entry of a manifest.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadManifest(string manifest)
        {
            XmlDocument document = new XmlDocument();
            document.Load(manifest);
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
            // Only File elements directly under a Checksums root are read. GetAttribute returns an
            // empty string for a missing Name or MD5, so an existing file whose entry lacks an MD5
            // reads as Changed.
            foreach (XmlElement file in document.SelectNodes("/Checksums/File"))
            {
                entries.Add(new KeyValuePair<string, string>(file.GetAttribute("Name"), file.GetAttribute("MD5")));
            }
            return entries;
        }

        /// <summary>
        /// The MD5 that a file has now, or null when it is missing.
        /// </summary>
        private static string CurrentChecksum(string file)
        {
            return File.Exists(file) ? Utilities.GetMD5Checksum(file) : null;
        }

        /// <summary>
        /// Verified, Changed or FilesMissing for one entry of a manifest, from the file's current
        /// MD5 (null when missing) and the one the manifest holds.
        /// </summary>
        private static string CheckEntry(string checksum, string md5)
        {
            // The missing-file test comes first, so a missing file is reported as FilesMissing and
            // never compared.
            if (checksum == null)
            {
                return Resources.FilesMissing;
            }
            // The comparison ignores case; for example, "A1B2" against "a1b2" gives Verified.
            return string.Equals(checksum, md5, StringComparison.OrdinalIgnoreCase) ? Resources.Verified : Resources.Changed;
        }

        private static void FillPlaceholder(string reportPath, string placeholder, string html)
        {
            // Rewrites the whole file with every occurrence of the placeholder replaced. If the
            // template lacks the placeholder, the content stays the same.
            File.WriteAllText(reportPath, File.ReadAllText(reportPath, Encoding.Unicode).Replace(placeholder, html), Encoding.Unicode);
        }

        private static string Row(string cellTag, params string[] cells)
        {
            // Each cell is encoded and wrapped in the given tag; for example, Row("td", "a<b")
            // gives <tr><td>a&lt;b</td></tr>.
            return "<tr>" + string.Concat(cells.Select(cell => string.Format("<{0}>{1}</{0}>", cellTag, WebUtility.HtmlEncode(cell)))) + "</tr>";
        }
    }
}
