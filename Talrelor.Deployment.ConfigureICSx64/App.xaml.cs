/*
 * Stores the startup arguments in static fields and, when any exist, has CommandLineParser fill
 * appParams from them.
 */
using System.Collections.Generic;
using System.Windows;

namespace Talrelor.Deployment.ConfigureICSx64
{
    public partial class App : Application
    {
        public static AppCommandLineParameters appParams;

        public static string[] Args; 
        public static bool ValidCommandLineArgs;

        public static IDictionary<object, object> ResourceDictionary = new Dictionary<object, object>();

        private void app_Startup(object sender, StartupEventArgs e)
        {
            // With no arguments, Args and appParams are left untouched.
            if (e.Args.Length == 0)
            {
                ValidCommandLineArgs = false;
                return;
            }

            Args = e.Args;
            ValidCommandLineArgs = true;
            // Passing by ref lets the parser assign the static field itself.
            CommandLineParser.ParseCommandLine(e.Args, ref appParams);
        }
    }
}
