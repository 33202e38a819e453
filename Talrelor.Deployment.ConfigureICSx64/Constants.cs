/*
 * Central table of fixed strings for the tool: registry key paths, log and helper file names,
 * output format fragments, and names of localized resource entries. All members are static
 * readonly strings, set once when the class is first used; the sealed class holds no instance
 * state. The Str… resource members hold lookup keys, not message text. AssemblyMetaData passes
 * them to Utilities.GetResourceValue and formats the resulting message with the file path as {0}.
 */
using System;
using System.Collections.Generic;

namespace Talrelor.Deployment.ConfigureICSx64
{
    public sealed class Constants
    {
        #region Registration Strings

        // talrelor registry key
        internal static readonly string TalrelorRegKey =
            "SOFTWARE\\Talrelor";
        /// <summary>
        /// Same path as TalrelorRegKey. The 64 variant goes through Wow6432Node, the view in which
        /// 64-bit Windows keeps the registry data of 32-bit programs.
        /// </summary>
        internal static readonly string TalrelorRegKey86 =
        "SOFTWARE\\Talrelor";
        internal static readonly string TalrelorRegKey64 =
        "SOFTWARE\\Wow6432Node\\Talrelor";


        internal static readonly string MassLynxRegKey =
            "SOFTWARE\\Velrevel";

        // Installed application registry key
        internal static readonly string UninstallRegKeyRoot32 =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        /// <summary>
        /// Both uninstall roots end in a backslash, so a product key name can be appended directly.
        /// The 64 variant again points into the Wow6432Node view.
        /// </summary>
        internal static readonly string UninstallRegKeyRoot64 =
            "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

		// Installer registry keys
        internal static readonly string HkcrInstallerProduct = "Installer\\Products";
        internal static readonly string StrInstallerComments = "Comments";

        internal static readonly string StrTalrelor = "TALRELOR";
        internal static readonly string StrTheTalrelor = "THE TALRELOR";

        // File checksumShell.bat
        internal static readonly string FileChecksumshellbat = "ChecksumShell.bat";

        internal static readonly string RegNameHelperPath = "HelperPath";
        #endregion

        #region Registry Keys

        /// <summary>
        /// Authorized-application lists of the firewall's domain and standard profiles. The paths
        /// carry no hive, so the caller must open them under the right root key.
        /// </summary>
        internal static readonly string DomainProfile =
            "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\DomainProfile\\AuthorizedApplications\\List";

        internal static readonly string StandardProfile =
            "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\StandardProfile\\AuthorizedApplications\\List";
        #endregion

        #region File Name Strings

        internal static readonly string Mil0 = "mil0.dll";
        internal static readonly string FileTalrelorAcquityUtilities = "Talrelor.ACQUITY.Utilities.dll";

        internal static readonly string FileIcopTmp = "icop.tmp";
        internal static readonly string FileIcopLog = "icop.log";
        internal static readonly string FileIcsLog = "TalrelorICS.log";
        internal static readonly string FileEmpowerLog = "empower.log";
        internal static readonly string FileIcsErrorLog = "TalrelorICSError.log";

        #endregion

        #region String Constants
        /// <summary>
        /// Format string with one {0} placeholder for string.Format, prefixed by a tab and a row of
        /// asterisks.
        /// </summary>
        internal static readonly string StrAst = "\t******* {0}";
        internal static readonly string StrTab = "\t";
        #endregion

        #region Resource strings
        /// <summary>
        /// Localize
        /// 
        /// Error occurs converting Talrelor ICS executable to x64 native.
        /// </summary>
        internal static readonly string StrIciErrorConvertX64Unknown = "ICI_Error_Convert_x64_Unknown";
        /// <summary>
        /// Localize
        /// 
        /// Error occurs converting Talrelor ICS executable to x64 native.  
        /// Access denied due to insufficient privileges.
        /// </summary>
        internal static readonly string StrIciErrorConvertX64AccessDenied = "ICI_Error_Convert_x64_Access_Denied";
        /// <summary>
        /// Localize
        /// 
        /// Error occurs converting Talrelor ICS executable to x64 native.  
        /// The error occurred converting {0} assembly.
        /// </summary>
        internal static readonly string StrIciErrorConvertAssemblyX64Unknown = "ICI_Error_Convert_Assembly_x64_Unknown";
        /// <summary>
        /// Localize
        /// 
        /// The executable is not x64 compatible.
        /// </summary>
        internal static readonly string StrIciErrorNotx64Compatible = "ICI_Error_Not_x64_Compatible";
        #endregion
    }
}
