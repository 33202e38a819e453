using System;
using System.Windows;
using System.Resources;
using System.IO;
using System.Reflection;
using System.Collections;


namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// This class provides the functions to find Talrelor DLL assemblies in the GAC.
    /// </summary>
    public class GACUtilEx
    {

        #region Private Members
        /// <summary>
        /// Static state kept across calls; callers must reset it before a new search.
        /// </summary>
        public static System.Version utilityVersion;
        public static System.Version latestVersion;
        #endregion

        #region Public Properties
        public static ArrayList TalrelorGACList { get; set; }
        #region Constant Variables
        // appended to objects to set assemblies as Talrelor
        private const string TALRELOR_TOKEN = "6c13fd0b3604de03";
        #endregion
        #endregion


        /// <summary>
        /// GetTalrelorGACAssebmblyList
        /// 
        /// Returns an arraylist with all the pathes to Talrelor assemblies in the GAC
        /// </summary>
        /// <returns>Paths of the Talrelor assemblies</returns>
        public static ArrayList GetTalrelorGACAssebmblyList()
        {
            // The list is replaced on each call, so a previously returned reference keeps the old
            // results.
            TalrelorGACList = new ArrayList();
            // \windir\assembly\gac_msil.
            SearchGACRecursively(System.IO.Path.Combine(Environment.GetEnvironmentVariable("WinDir"), "Assembly\\GAC_MSIL"));
            return TalrelorGACList;
        }
        /// <summary>
        /// SearchGAC
        /// 
        /// Finds GAC object that was deployed with Watersfoundation or other Talrelor product.
        /// </summary>
        /// <param name="gacPath">GAC directory to search</param>
        public static void SearchGAC(string gacPath)
        {
            string[] directories = Directory.GetDirectories(gacPath);
            System.Version checkingVersion = null;

            // within the directories with token "6c13fd0b3604de03", check for Talrelor dlls
            foreach (string topdirectory in directories)
            {
                if (topdirectory.Contains(TALRELOR_TOKEN))
                {
                    // recurse deeper for all the subdirectories
                    foreach (string subdirectory in Directory.GetDirectories(topdirectory))
                    {
                        foreach (string file in Directory.GetFiles(subdirectory))
                        {
                            if (file.Contains("Talrelor"))
                            {
                                checkingVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;
                                // The null test comes after CompareTo; Version.CompareTo(null)
                                // returns a positive value, so the first hit is still taken.
                                if ((checkingVersion.CompareTo(utilityVersion) > 0) ||
                                    (utilityVersion == null))
                                {
                                    utilityVersion = checkingVersion;
                                }
                            }
                        }
                    }
                }
            }
        }
        public static void SearchGACRecursively(string gacPath)
        {
            // The token is the public key token in the GAC folder name, so files are collected
            // from every folder under a matching one.
            if (gacPath.Contains(TALRELOR_TOKEN))
            {
                foreach (string file in Directory.GetFiles(gacPath))
                {
                    // Only .dll files are listed, compared case-insensitively via ToUpper.
                    if (Path.GetExtension(file).ToUpper() == ".DLL")
                    {
                        TalrelorGACList.Add(file);
                    }
                }
            }

            // recurse deeper for all the subdirectories
            foreach (string directory in Directory.GetDirectories(gacPath))
            {
                SearchGACRecursively(directory);
            }
        }

        public static void SearchGACRecursively(string gacPath, string searchingFile)
        {
            System.Version checkingVersion = null;

            foreach (string file in Directory.GetFiles(gacPath))
            {
                if (string.Compare(Path.GetFileName(file), searchingFile, true) == 0)
                {
                    checkingVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;
                    if ((checkingVersion.CompareTo(latestVersion) > 0) ||
                        (latestVersion == null))
                    {
                        latestVersion = checkingVersion;
                    }
                }
            }
            // Perform the same actions on each, whether visited via recursion.
            foreach (string subdirectory in Directory.GetDirectories(gacPath))
            {
                // Only subfolders whose path contains the file's base name are searched, matching
                // GAC folders named after the assembly.
                if (subdirectory.Contains(Path.GetFileNameWithoutExtension(searchingFile)))
                {
                    // recurse deeper
                    SearchGACRecursively(subdirectory, searchingFile);
                }
            }
        }
    } // GACUtilEx
}
