/*
 * Turns raw command-line tokens into the scan settings the tool reads. The constructor parses the
 * tokens once through Args, checks the output format, and writes free-form and /s values back into
 * that same Args store as path and filter entries. The read-only properties then look up that
 * store on each access and fall back to defaults when a key is absent. Args keeps keys in a
 * StringDictionary, so lookups such as "includePath" match regardless of case.
 */
using System;
using System.IO;

namespace Talrelor.Deployment.ConfigureICSx64
{
    class CommandLineOptions
    {
        #region Private Members
        /// <summary>
        /// The constructor writes derived path, filter and PARAM entries back into this store, so
        /// the properties see the rewritten values rather than the raw tokens.
        /// </summary>
        private Args _args; 
        private ReportGen.OutputFormat _outputFormat = ReportGen.OutputFormat.Normal;
        #endregion

        #region Public Methods
        /// <summary>
        /// Apply command line Arguments in the constructor
        /// </summary>
        /// <param name="args">Command line arguments</param>
        public CommandLineOptions(string[] args)
        {
            _args = new Args(args);

            // Set output format from command line
            if (String.IsNullOrEmpty(_args["format"]))
            {
                _outputFormat = ReportGen.OutputFormat.Normal;
            }
            else
            {
                // Matching ignores case through ToLower, and "full" and "long" are aliases. A bare
                // /format with no value arrives here as "true", because Args stores that for a
                // switch without a value, so it falls to the default branch and throws.
                string format = _args["format"].ToLower();
                switch (format)
                {
                    case "full":
                    case "long":
                        _outputFormat = ReportGen.OutputFormat.Full;
                        break;
                    case "short":
                        _outputFormat = ReportGen.OutputFormat.Short;
                        break;
                    case "csv":
                        _outputFormat = ReportGen.OutputFormat.Csv;
                        break;
                    case "normal":
                        _outputFormat = ReportGen.OutputFormat.Normal;
                        break;
                    default:
                        throw new Exception(string.Format("Invalid output format specified on the command line: {0}", format));
                }
            }


            // Convert 'S' switch into 'path' if path isn't specified
            if (!String.IsNullOrEmpty(_args["s"]) &&
                (!_args["s"].Equals("true")))
            {
                // Find next open position in PARAMS array
                int i = 0;
                while (_args[string.Format("PARAM[{0}]", i)] != null) i++;
                // Only a real value given with /s is moved. For example, "/s C:\Data" or
                // "/s=C:\Data" makes s equal "C:\Data", which is appended as the next free PARAM
                // entry; a bare /s holds "true" and is skipped. The s key itself stays set, so
                // RecurseSubDirectories still reports true.
                _args[string.Format("PARAM[{0}]", i)] = _args["s"];
            }

            // Convert first free form Parameter to filter or path
            if (_args["PARAM[0]"] != null)
            {
                // Only PARAM[0] is considered and later free-form values are ignored. It is also
                // dropped when both path and filter were given explicitly.
                string param = _args["PARAM[0]"];
                if (_args["path"] == null || _args["filter"] == null)
                {
                    if (_args["path"] != null)
                    {
                        // Path already supplied, so free form param is filter
                        _args["filter"] = param;
                    }
                    else if (_args["filter"] != null)
                    {
                        // Filter already supplied, so free form param is path
                        _args["path"] = param;
                    }
                    else
                    {
                        // Heuristics guessing
                        bool wildcard = param.Contains("*");
                        // Only a backslash counts as a separator. For example, "*.dll" becomes the
                        // filter, "C:\Data" becomes the path, and "C:\Data\*.dll" is split at the
                        // last backslash into path "C:\Data\" (separator kept) and filter "*.dll".
                        bool pathsep = param.Contains("\\");
                        if (wildcard && !pathsep)
                        {
                            _args["filter"] = param;
                        }
                        else if (!wildcard)
                        {
                            _args["path"] = param;
                        }
                        else if (pathsep && wildcard)
                        {
                            _args["path"] = param.Substring(0, param.LastIndexOf("\\") + 1);
                            _args["filter"] = param.Substring(param.LastIndexOf("\\") + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Print command line help
        /// </summary>
        public void DisplayUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage:  CorFlagsDir [options]");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  /path          Path to scan for assemblies.  (Default=Current Directory)");
            Console.WriteLine("  /filter        Filter to for search.         (Default=*.*)");
            Console.WriteLine("  /s             Recurse sub directories       (Default=false)");
            Console.WriteLine("  /includePath   Writes full path for files    (Default=false)");
            Console.WriteLine("  /format=");
            Console.WriteLine("      full       Full output format");
            Console.WriteLine("      normal     Normal output format (Default)");
            Console.WriteLine("      short      Short output format");
            Console.WriteLine("      csv        Full output in CSV table");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine("  CorFlagsDir /path=c:\\Talrelor\\Everest /s /format=csv");
            Console.WriteLine();
        }
        #endregion

        #region Public Properties
        public string Filter
        {
            get
            {
                if (_args["filter"] != null)
                    return _args["filter"];
                // Used when neither /filter nor a converted free-form value set a filter.
                return "*.*";
            }
        }

        public ReportGen.OutputFormat Format
        {
            get
            {
                return _outputFormat;
            }
        }

        public bool Help
        {
            get
            {
                // Any value counts, so both /? and /help=false request help.
                return (_args["?"] != null || _args["help"] != null);
            }
        }

        public bool IncludePath
        {
            get
            {
                return _args["includePath"] != null;
            }
        }

        public bool RecurseSubDirectories
        {
            get
            {
                // True for any value of s, including a path that was also copied into PARAM.
                return _args["s"] != null;
            }
        }

        public string ScanPath
        {
            get
            {
                if (_args["path"] != null)
                    return _args["path"];
                // The current directory is read on each access, so a later change of working
                // directory changes the result.
                return Directory.GetCurrentDirectory();
            }
        }
        #endregion
    }
}
