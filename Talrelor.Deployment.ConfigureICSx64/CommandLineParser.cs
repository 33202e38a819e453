using System;
using System.Globalization;

namespace Talrelor.Deployment.ConfigureICSx64
{
    // This class manages the command line parameters to the program.
    class CommandLineParser
    {
        // /S:  silent, the program performs the action without displaying messages.
        // /C:  check only.
        // /L-: language selection.
        // /R:  regenerate checksum files.

        /// <summary>
        /// Interpret specific command line parameters
        /// </summary>
        /// <param name="arguments">Command line arguments</param>
        /// <param name="parameters">Receives the interpreted parameters</param>
        public static void ParseCommandLine(string[] arguments, ref AppCommandLineParameters parameters)
        {
            // Reset first so an empty string means no /L- switch, which ApplyLanguageCode treats
            // as "not given".
            parameters.Language = "";
            foreach (string argument in arguments)
            {
                if (argument == string.Empty) continue; // ignore empty arguments

                // if silent mode
                if (argument.ToUpper().StartsWith("/S", true, CultureInfo.InvariantCulture))
                {
                    parameters.Silent = true;
                }

                // if scan mode
                if (argument.ToUpper() == "/C")
                {
                    parameters.CheckOnly = true;
                }

                // if language selection
                if (argument.ToUpper().StartsWith("/L-", true, CultureInfo.InvariantCulture))
                {
                    // Only the first character after "/L-" is kept, e.g. "/L-JA" gives "J"; "/L-"
                    // alone leaves an empty string.
                    parameters.Language = argument.Substring(3);
                    if (parameters.Language != "")
                    {
                        parameters.Language = parameters.Language[0].ToString();
                    }
                }
                // if regenerate checksum files is requested
                if (argument.ToUpper() == "/R")
                {
                    parameters.RecreateChecksum = true;
                }
            }

        }
    }
}
