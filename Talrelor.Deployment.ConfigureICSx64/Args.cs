using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// Parses "/name", "-name", "--name" switches with values given after "=" or as the next
    /// argument.
    /// </summary>
    class Args
    {
        /// <summary>
        /// Holds Command Line Parameters
        /// </summary>
        private StringDictionary Parameters = new StringDictionary();

        /// <summary>
        /// Constructor to construct arguments from command line
        /// </summary>
        /// <param name="Args">Command line arguments</param>
        public Args(string[] Args)
        {
            // Splits off a leading "/", "-" or "--" and the first "="; at most 3 parts, so later
            // "=" stay in the value.
            Regex splitter = new Regex(@"^-{1,2}|^/|=",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips at most one optional leading and one optional trailing quote, which need not
            // match.
            Regex remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;

            // Valid parameters forms:
            // {/,-,--}param{ ,=}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3="Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            foreach (string Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=)
                string[] Parts = splitter.Split(Txt, 3);
                // Text that does not start with "/", "-" or "--" is a value, even when it holds "=".
                if (Parts.Length > 1 && Parts[0].Length > 0) Parts = new string[] { Txt };

                // 1 part: plain value; 2 parts: switch alone; 3 parts: switch with "=value".
                switch (Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        if (Parameter != null)
                        {
                            // Assures that this isn't wrapped inside (optional) quotes
                            Parts[0] = remover.Replace(Parts[0], "$1");

                            // StringDictionary keys are case-insensitive, so "/Path" and "/path"
                            // set the same entry; a repeated switch keeps the last value.
                            Parameters[Parameter] = Parts[0];
                            Parameter = null;
                        }
                        // No parameter waiting for a value: store as free form parameter
                        else
                        {
                            // Find next free position in PARAMS array
                            int i = 0;
                            while (Parameters[String.Format("PARAM[{0}]", i)] != null) i++;
                            Parameters[String.Format("PARAM[{0}]", i)] = Parts[0];

                        }
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            // A switch followed by another switch gets the value "true".
                            Parameters[Parameter] = "true";
                        }
                        Parameter = Parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            Parameters[Parameter] = "true";
                        }
                        Parameter = Parts[1];
                        // Remove possible enclosing characters (",')
                        Parts[2] = remover.Replace(Parts[2], "$1");
                        Parameters[Parameter] = Parts[2];
                        Parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                // A switch given last on the line gets "true".
                Parameters[Parameter] = "true";
            }
        }

        /// <summary>
        /// Implement indexer to get properties using []
        /// </summary>
        /// <param name="Param">Parameter name</param>
        /// <returns>Parameter value, or null if not supplied</returns>
        public string this[string Param]
        {
            get
            {
                return Parameters[Param];
            }
            set
            {
                Parameters[Param] = value;
            }
        }
    }
}
