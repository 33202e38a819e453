/*
 * Runs one job when the window is built. It opens the logs through Setup and registers four
 * localized error texts under their Constants keys. It then chooses the check, checksum or
 * CorFlags job from App.appParams, closes the logs and shuts the application down.
 */
using System.Windows;

namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// A hidden window: runs the job the command line asks for through Setup, then shuts down.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            Setup setup = new Setup();
            setup.OpenLogFiles();
            setup.AddResource(Constants.StrIciErrorConvertX64Unknown, Properties.Resources.ICI_Error_Convert_x64_Unknown);
            setup.AddResource(Constants.StrIciErrorConvertX64AccessDenied, Properties.Resources.ICI_Error_Convert_x64_Access_Denied);
            setup.AddResource(Constants.StrIciErrorConvertAssemblyX64Unknown, Properties.Resources.ICI_Error_Convert_Assembly_x64_Unknown);
            setup.AddResource(Constants.StrIciErrorNotx64Compatible, Properties.Resources.ICI_Error_Not_x64_Compatible);

            // Silent mode is set before any job starts, so it applies to whichever branch follows.
            if (App.appParams.Silent)
            {
                setup.SetSilentMode();
            }

            // CheckOnly takes priority over RecreateChecksum when both switches are given. The
            // CorFlags conversion runs only when neither is set.
            if (App.appParams.CheckOnly)
            {
                setup.SetValidationMode(true);
                setup.IsCompatibleWithx64();
            }
            else if (App.appParams.RecreateChecksum)
            {
                setup.ReCreateChecksum();
            }
            else
            {
                setup.RunTalrelorCorFlags();
            }

            // The logs are closed before Shutdown in every branch.
            setup.CloseLogFiles();
            Application.Current.Shutdown();
        }
    }
}
