using System;
using System.Collections.Generic;
using System.IO;

namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// Writes all reports straight to the console, one line per assembly after any header.
    /// </summary>
    class ReportGen
    {
        // The different formats this class supports.
        public enum OutputFormat { Full, Normal, Short, Csv };

        /// <summary>
        /// Using the contents of the list - generate a report in the format
        /// specified
        /// </summary>
        /// <param name="format">Format to generate the report in</param>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        public static void GenerateReport(OutputFormat format, List<AssemblyMetaData> data, bool includePath)
        {
            switch (format)
            {
                case OutputFormat.Full:
                    GenerateFullReport(data, includePath);
                    break;

                case OutputFormat.Normal:
                    GenerateNormalReport(data, includePath);
                    break;

                case OutputFormat.Short:
                    GenerateShortReport(data, includePath);
                    break;

                case OutputFormat.Csv:
                    GenerateCsvReport(data, includePath);
                    break;

                default:
                    // Only reachable with a value cast from an integer outside the four defined
                    // formats.
                    throw new Exception("Unexpected enum format");
            }
        }

        /// <summary>
        /// Generate a report which contains comma separated values
        /// </summary>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        private static void GenerateCsvReport(List<AssemblyMetaData> data, bool includePath)
        {
            // Write the header for the report
            WriteCsvHeader();

            // Write the body of the report
            foreach (AssemblyMetaData item in data)
            {
                WriteCsvItem(item, includePath);
            }
        }

        /// <summary>
        /// Write the header for the Csv report
        /// </summary>
        private static void WriteCsvHeader()
        {
            // The column order here must match the argument order in WriteCsvItem, because the
            // values are written without quoting.
            Console.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}",
                                "Assembly",
                                "Version",
                                "Machine",
                                "PE Header Ver",
                                "Debug Dirs",
                                "Managed",
                                "TGT Platform",
                                "CLR Version",
                                "CLR Flags",
                                "IL Only",
                                "Signed",
                                "32bit Required",
                                "Native Entry Point");
        }

        /// <summary>
        /// Write a row of a csv report - this contains all the data for one assembly
        /// </summary>
        /// <param name="item">Item to use in report</param>
        private static void WriteCsvItem(AssemblyMetaData item, bool includePath)
        {
            string path = includePath ? item.AssemblyPath : Path.GetFileName(item.AssemblyPath);
            if (item.Managed)
            {
                Console.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}",
                                    path,
                                    item.FileVersion,
                                    item.Machine,
                                    item.PEHeaderVer,
                                    item.DebugHeaderCount,
                                    item.Managed ? "X" : "",
                                    item.Platform,
                                    string.Format("{0}.{1}", item.ClrMajorVersion, item.ClrMinorVersion),
                                    string.Format("0x0{0}", item.Flags.ToString("X")),
                                    item.ILOnly ? "X" : "",
                                    item.Signed ? "X" : "",
                                    item.X86Required ? "X" : "",
                                    item.NativeEntryPoint ? "X" : "");
            }
            else // Unmanaged
            {
                // Unmanaged rows fill only the leading cells and leave the CLR columns empty, so
                // every row has 13 fields.
                Console.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}",
                    path,
                    item.FileVersion,
                    item.Machine,
                    item.PEHeaderVer,
                    item.DebugHeaderCount,
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "");
            }
        }

        /// <summary>
        /// Generate a report which contains much of the metadata information
        /// </summary>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        private static void GenerateFullReport(List<AssemblyMetaData> data, bool includePath)
        {
            foreach (AssemblyMetaData item in data)
            {
                WriteFullItem(item, includePath);
            }
        }

        /// <summary>
        /// Enum.GetName returns null for a value with no matching member, which prints as an empty
        /// field. The CLR details are printed only for managed files.
        /// </summary>
        private static void WriteFullItem(AssemblyMetaData item, bool includePath)
        {
            Console.WriteLine(includePath ? item.AssemblyPath : Path.GetFileName(item.AssemblyPath));
            Console.WriteLine("\tVersion={0}", item.FileVersion);
            Console.WriteLine("\tMachine={0}", Enum.GetName(typeof(AssemblyMetaData.MachineType), item.Machine));
            Console.WriteLine("\tPEHeaderVer={0}", Enum.GetName(typeof(AssemblyMetaData.PEHeaderVersion), item.PEHeaderVer));
            Console.WriteLine("\tDebug Directory Count={0}", item.DebugHeaderCount);
            Console.WriteLine("\tManaged={0}", item.Managed);

            if (item.Managed)
            {
                Console.WriteLine("\tTargetPlatform={0}", Enum.GetName(typeof(AssemblyMetaData.TargetPlatform), item.Platform));
                Console.WriteLine("\tCLR Version={0}.{1}", item.ClrMajorVersion, item.ClrMinorVersion);
                Console.WriteLine("\tCLR Flags=0x0{0}", item.Flags.ToString("X"));

                if (item.ILOnly)
                {
                    Console.WriteLine("\t  IL Only");
                }

                if (item.X86Required)
                {
                    Console.WriteLine("\t  32bit Required");
                }

                if (item.ILLibrary)
                {
                    Console.WriteLine("\t  ILLibrary");
                }

                if (item.Signed)
                {
                    Console.WriteLine("\t  Signed");
                }

                if (item.NativeEntryPoint)
                {
                    Console.WriteLine("\t  NativeEntryPoint");
                }
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Generate a normally formatted report which contains a large portion of the metadata
        /// </summary>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        private static void GenerateNormalReport(List<AssemblyMetaData> data, bool includePath)
        {
            int longestFilename = GetLongestFilename(data, includePath);

            WriteNormalHeader(longestFilename + 2);

            foreach (AssemblyMetaData item in data)
            {
                WriteNormalItem(item, longestFilename + 2, includePath);
            }
        }

        /// <summary>
        /// Every row is offset by fileNameColumnWidth - 1 spaces so the box lines up with the
        /// metadata columns.
        /// </summary>
        private static void WriteNormalHeader(int fileNameColumnWidth)
        {
            string dosHeader = "|     DOS Header     |    Other    |         CLR Header          |";
            string otherInfoHeader1 = "| Machine | PE Ver   | TgtPlatform | IL Only | Force32 | Signed  |";

            for (int i = 0; i < fileNameColumnWidth - 1; i++)
            {
                Console.Write(" ");
            }

            for (int i = 0; i < dosHeader.Length; i++)
            {
                Console.Write("-");
            }

            Console.WriteLine();

            for (int i = 0; i < fileNameColumnWidth - 1; i++)
            {
                Console.Write(" ");
            }

            Console.WriteLine(dosHeader);

            for (int i = 0; i < fileNameColumnWidth - 1; i++)
            {
                Console.Write(" ");
            }

            for (int i = 0; i < dosHeader.Length; i++)
            {
                Console.Write("-");
            }

            Console.WriteLine();
            Console.Write("Filename");

            // "Filename" is 8 characters, so width - 9 spaces bring the line to width - 1
            // characters. For example, a width of 22 gives 13 spaces and 21 characters.
            for (int i = 0; i < fileNameColumnWidth - 9; i++)
            {
                Console.Write(" ");
            }

            Console.WriteLine(otherInfoHeader1);

            for (int i = 0; i < fileNameColumnWidth - 1; i++)
            {
                Console.Write("-");
            }

            for (int i = 0; i < dosHeader.Length; i++)
            {
                Console.Write("-");
            }

            Console.WriteLine();
        }

        private static void WriteNormalItem(AssemblyMetaData item, int fileNameColumnWidth, bool includePath)
        {
            // Builds a left-aligned composite format, for example "{0,-22} " for a width of 22. A
            // name longer than the width is not cut; it pushes the rest of the row right.
            string fmtString = "{0,-" + fileNameColumnWidth.ToString() + "} ";

            string path = item.AssemblyPath;

            if (!includePath)
            {
                path = Path.GetFileName(item.AssemblyPath);
            }

            Console.Write(fmtString, path);
            // The fixed widths 9, 10, 13, 9, 9 and 10 follow the header cells. Changing a label in
            // otherInfoHeader1 means changing these widths too.
            Console.Write(string.Format("{0,-9} ", Enum.GetName(typeof(AssemblyMetaData.MachineType), item.Machine)));
            Console.Write(string.Format("{0,-10} ", Enum.GetName(typeof(AssemblyMetaData.PEHeaderVersion), item.PEHeaderVer)));

            // Unmanaged files print one marker in place of all the CLR columns.
            if (!item.Managed)
            {
                Console.Write("*Unmanaged* ");
            }
            else // Managed
            {
                Console.Write(string.Format("{0,-13} ", Enum.GetName(typeof(AssemblyMetaData.TargetPlatform), item.Platform)));

                if (item.ILOnly)
                {
                    Console.Write(string.Format("{0,-9} ", "IL Only"));
                }
                else
                {
                    Console.Write(string.Format("{0,-9} ", "Mixed"));
                }

                if (item.X86Required)
                {
                    Console.Write(string.Format("{0,-9} ", "Force32"));
                }
                else
                {
                    Console.Write(string.Format("{0,-9} ", "---"));
                }

                if (item.Signed)
                {
                    Console.Write(string.Format("{0,-10} ", "Signed"));
                }
                else
                {
                    Console.Write(string.Format("{0,-10} ", "Unsigned"));
                }
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Generate a short report which just contains the target platform of each file along with its name
        /// </summary>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        private static void GenerateShortReport(List<AssemblyMetaData> data, bool includePath)
        {
            int longestFilename = GetLongestFilename(data, includePath);

            WriteShortHeader(longestFilename + 2);

            foreach (AssemblyMetaData item in data)
            {
                WriteShortItem(item, longestFilename + 2, includePath);
            }
        }

        private static void WriteShortHeader(int fileNameColumnWidth)
        {
            string header = "TgtPlatform ";

            Console.Write("Filename");

            // Pads after the 8-character "Filename" to width - 1 columns, then the dashes run the
            // filename width plus the header length.
            for (int i = 0; i < fileNameColumnWidth - 9; i++)
            {
                Console.Write(" ");
            }

            Console.WriteLine(header);

            for (int i = 0; i < fileNameColumnWidth - 1; i++)
            {
                Console.Write("-");
            }

            for (int i = 0; i < header.Length; i++)
            {
                Console.Write("-");
            }

            Console.WriteLine();
        }

        private static void WriteShortItem(AssemblyMetaData item, int fileNameColumnWidth, bool includePath)
        {
            string fmtString = "{0,-" + fileNameColumnWidth.ToString() + "} ";

            string path = item.AssemblyPath;

            if (!includePath)
            {
                path = Path.GetFileName(item.AssemblyPath);
            }

            Console.Write(string.Format(fmtString, path));

            if (!item.Managed)
            {
                // The leading space here differs from the managed branch. Any column change must
                // keep the two in step.
                Console.Write(" *Unmanaged* ");
            }
            else
            {
                Console.Write("{0,-12}", Enum.GetName(typeof(AssemblyMetaData.TargetPlatform), item.Platform));
            }

            Console.WriteLine();
        }

        /// <summary>
        /// Utility function to determine the longest filename in the list of 
        /// AssemblyMetaData - this is used when formatting the output report
        /// </summary>
        /// <param name="data">List of data to use in the report</param>
        /// <param name="includePath">Whether to include the path to the assembly in the report</param>
        /// <returns>Returns the length of the longest file name string</returns>
        private static int GetLongestFilename(List<AssemblyMetaData> data, bool includePath)
        {
            int longestLength = 0;

            foreach (AssemblyMetaData item in data)
            {
                if (includePath)
                {
                    if (item.AssemblyPath.Length > longestLength)
                        longestLength = item.AssemblyPath.Length;

                    continue;
                }

                // Not including the path
                int len = Path.GetFileName(item.AssemblyPath).Length;
                if (len > longestLength)
                {
                    longestLength = len;
                }
            }

            return longestLength;
        }
    }
}
