/*
 * Scans a folder for files that match a filter, reads each one's PE and CLR header data with
 * AssemblyMetaData.ReadFile, and passes the collected list to ReportGen in the requested format. A
 * bad command line prints the error and the usage text and returns 1. The help switch prints the
 * usage and returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// CorFlagsDir: reports the PE and CLR headers of the assemblies found in a folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            CommandLineOptions options;
            try
            {
                options = new CommandLineOptions(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The options failed to build, so a separate instance made from an empty argument
                // array is used only to print the usage text.
                new CommandLineOptions(new string[0]).DisplayUsage();
                return 1;
            }

            if (options.Help)
            {
                options.DisplayUsage();
                return 0;
            }

            List<AssemblyMetaData> data = new List<AssemblyMetaData>();
            SearchOption searchOption = options.RecurseSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // The search goes into subfolders only with the recurse switch. With the default
            // filter *.* every file is tried, not just executables.
            foreach (string file in Directory.GetFiles(options.ScanPath, options.Filter, searchOption))
            {
                try
                {
                    AssemblyMetaData metaData = AssemblyMetaData.ReadFile(file);
                    // A null result and an exception both leave the file out of the report, so
                    // text files and tiny files add no rows.
                    if (metaData != null)
                    {
                        data.Add(metaData);
                    }
                }
                catch (Exception)
                {
                    // not a readable executable: left out of the report
                }
            }

            ReportGen.GenerateReport(options.Format, data, options.IncludePath);
            return 0;
        }
    }
}
