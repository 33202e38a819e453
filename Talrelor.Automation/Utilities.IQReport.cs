using System;
using System.Security.Principal;

namespace Talrelor.Automation
{
    /// <summary>
    /// The part of Utilities that only IQReport calls.
    /// </summary>
    partial class Utilities
    {
        public static bool IsAnAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// The ICS install folder when an instrument is installed, otherwise an empty string.
        /// </summary>
        public static string ICSInstalledDir
        {
            get { return ICSFound() ? GetICSInstallDir() : String.Empty; }
        }
    }
}
