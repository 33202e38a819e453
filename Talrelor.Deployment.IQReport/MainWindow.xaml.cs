/*
 * Builds or displays an HTML report on the installed software and its file checksums, shown in the
 * window's browser control. The constructor does the work: it opens the log, reads the command
 * line, and either loads an existing report (for an argument starting with -V) or calls Execute.
 * Execute's BackgroundWorker fills a template through ChecksumUtility, then replaces placeholders
 * with values from the static AppData counters and buffers. The constructor blocks until the
 * worker ends, inside the status dialog's ShowDialog or, in silent mode, a DoEvents loop, and in
 * silent mode it then exits with AppData.FailCount as the exit code. The window also adds an About
 * entry to its system menu and catches it through a message hook.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Application = System.Windows.Application;
using Microsoft.Win32;
using Talrelor.Deployment.IQReport.Properties;
using Talrelor.Automation;
using Talrelor.Deployment.ConfigureICSx64;

namespace Talrelor.Deployment.IQReport
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Membervariables
        /// <summary>
        /// Created anew by each Execute call; the silent branch of the constructor polls its IsBusy
        /// flag, so it must be set before that loop runs.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Status dialog shown modally while the report is built; the worker's completion handler
        /// closes it, which lets the constructor continue.
        /// </summary>
        public StatusWindow Sw;
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            // The system-menu hook is added on Loaded because the window handle it needs does not
            // exist yet during construction.
            Loaded += MainWindow_Loaded;

            Logger.OpenLogFile();

            string version = string.Empty;
            string dateFormat = @"yyyy/MM/dd hh:mm:ss tt";
            var dtStart = DateTime.Now;

            try
            {
                // A failure here is only logged, and version stays empty in the start line.
                version = FileVersionInfo
                    .GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }

            Logger.WriteToLog(string.Format(Properties.Resources.LoggingStarted, dtStart.ToString(dateFormat), version));

            //If we're running as an administrator then we  want to capture additional information
            if (Utilities.IsAnAdministrator()) { App.appData.AdminMode = true; }

            // Reset before any report step runs: Buffer becomes the #CONTENT# text and FailCount
            // the error count and the silent-mode exit code.
            AppData.Buffer = new System.Text.StringBuilder();
            AppData.FailCount = 0;
            // Binds the window to the shared data object whose CurrentProgressMessage the worker
            // steps update.
            DataContext = App.appData;

            bool createReport = false;
            if (App.AppArgs != null && App.AppArgs.Length > 0)
            {
                foreach (var t in App.AppArgs)
                {
                    // Matching is case-insensitive. Any argument that begins with -V selects view
                    // mode (for example -v or -VIEW), while silent mode needs exactly -S or -s, so
                    // -silent does not count.
                    if (t.ToUpper().StartsWith("-V")) { createReport = true; }
                    if (t.ToUpper() == "-S") { SilentMode = true; }
                }
            }

            if (createReport)
            {
                string driverFolder = Utilities.ICSInstalledDir;
                if (string.IsNullOrEmpty(driverFolder))
                {
                    try
                    {
                        // Fallback when no install folder is known: the value read here is climbed
                        // three directory levels. For example, C:\A\B\C\D gives C:\A\B\C, then
                        // C:\A\B, then C:\A.
                        string path = RegistryUtilEx.RegGetValue(@"SOFTWARE\Talrelor\DM", "CompanionPath");
                        if (!string.IsNullOrEmpty(path))
                        {
                            driverFolder = Directory.GetParent(Directory.GetParent(Directory.GetParent(path).ToString()).ToString()).ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Also catches a path too short to climb three levels, where GetParent
                        // returns null; the folder then stays empty and the report counts as
                        // missing.
                        Logger.WriteToAllLogs(ex.Message);
                    }
                }

                if (!string.IsNullOrEmpty(driverFolder) && System.IO.File.Exists(Path.Combine(driverFolder, @"Utilities\IQReport.html")))
                {
                    Title = $"{Path.Combine(driverFolder, @"Utilities\IQReport.html")} - {Properties.Resources.ReportViewer}";
                    webBrowser.Source = new Uri(new FileInfo(Path.Combine(driverFolder, @"Utilities\IQReport.html")).FullName);
                }
                else
                {
                    // In silent mode a missing report shows nothing and falls through to the
                    // common exit below, which ends with FailCount, still 0 here.
                    if (!SilentMode)
                    {
                        System.Windows.MessageBox.Show(Properties.Resources.ReportMissing, Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        Visibility = Visibility.Hidden;
                        Logger.WriteToLog(string.Format(Properties.Resources.LoggingStopped, DateTime.Now.ToString(dateFormat)));
                        Logger.CloseLogFile();
                        // Shutdown sets the exit code to -1, but it does not stop this
                        // constructor, so the return is what skips the rest.
                        Application.Current.Shutdown(-1);
                        return;
                    }
                }

            }
            else
            {
                if (App.appData.AdminMode)
                {
                    // In admin mode the checksum entries are checked on the UI thread before the
                    // report worker is started.
                    ChecksumUtility.ValidateChecksumEntries();
                }

                if (!string.IsNullOrEmpty(Utilities.ICSInstalledDir))
                {
                    // Execute only starts the worker and returns at once; the waiting happens
                    // below.
                    Execute();
                }
                else
                {
                    Logger.WriteToAllLogs(Properties.Resources.NoInstrumentDriver);
                    if (!SilentMode)
                    {
                        System.Windows.MessageBox.Show(Properties.Resources.NoInstrumentDriver, Properties.Resources.Title,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        Visibility = Visibility.Hidden;
                    }
                    Logger.WriteToLog(string.Format(Properties.Resources.LoggingStopped, DateTime.Now.ToString(dateFormat)));
                    Logger.CloseLogFile();

                    Application.Current.Shutdown(-1);
                    return;
                }

                if (!SilentMode)
                {
                    Sw = new StatusWindow();
                    Sw.textBlockStatus.Text = Properties.Resources.WaitMessage;
                    // Blocks here. The dialog's message loop also runs the worker's completion
                    // handler on this thread, and that handler closes the dialog.
                    Sw.ShowDialog();
                }
                else
                {
                    Visibility = Visibility.Hidden;
                    // IsBusy clears only when the completion posted back to this thread is
                    // processed, so the loop has to pump messages with DoEvents or it would never
                    // end.
                    while (_worker.IsBusy)
                    {
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // Names the base report, while the completion handler has loaded the timestamped
                // copy into the browser.
                Title = $"{Path.Combine(Utilities.ICSInstalledDir, @"Utilities\IQReport.html")} - {Properties.Resources.ReportViewer}";
            }
            Logger.WriteToLog(string.Format(Properties.Resources.LoggingStopped, DateTime.Now.ToString(dateFormat)));
            Logger.CloseLogFile();

            if(SilentMode)
            {
                // The exit code is the error count, so a run with 3 failures ends with code 3 and
                // a clean run with 0.
                Application.Current.Shutdown(AppData.FailCount);
            }
        }

        public void Execute()
        {
            try
            {
                _worker = new BackgroundWorker
                {
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = true
                };

                // Runs on a worker thread. Each report step has its own try block, so a step that
                // throws is logged and the later steps still run against the same report file.
                _worker.DoWork += (s, e) =>
                {
                    string txt = string.Empty;

                    try
                    {
                        using (var stream = GetType().Assembly.GetManifestResourceStream(@"Talrelor.Deployment.IQReport.HTML.IQReportTemplate.html"))
                        {
                            // If the embedded template is absent, txt stays empty and the header
                            // step receives an empty template.
                            if (stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    txt = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }

                    // The report is built in place at this fixed path under the install folder;
                    // the completion handler copies it from here.
                    string reportPath = Path.Combine(Utilities.ICSInstalledDir, @"Utilities\IQReport.html");

                    //Write the header info
                    try
                    {
                        App.appData.CurrentProgressMessage = Properties.Resources.WritingHeaderInfo;
                        ChecksumUtility.WriteHeaderInfoEx(txt, reportPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }

                    //Write the .NET info
                    try
                    {
                        App.appData.CurrentProgressMessage = Properties.Resources.WritingDotNetInfo;
                        ChecksumUtility.WriteDotNetFrameworkInfo(reportPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }

                    //Write the installed driver info
                    try
                    {
                        App.appData.CurrentProgressMessage = Properties.Resources.WritingInstalledInfo;
                        ChecksumUtility.WriteInstalledICSInfo(reportPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }

                    try
                    {
                        App.appData.CurrentProgressMessage = Properties.Resources.CreatingChecksumReport;
                        ChecksumUtility.CreateChecksumReportFromXml();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }

                    try
                    {

                        // The final pass runs only if the earlier steps created the file. It is
                        // read and written back as UTF-16 (Encoding.Unicode), keeping one encoding
                        // for the round trip.
                        if (File.Exists(reportPath))
                        {
                            App.appData.CurrentProgressMessage = Properties.Resources.WritingSummaryInfo;

                            // #CONTENT# is replaced first with the collected buffer, so any
                            // placeholder text inside that buffer is also replaced by the later
                            // calls.
                            string content = File.ReadAllText(reportPath, System.Text.Encoding.Unicode).Replace("#CONTENT#", AppData.Buffer.ToString());

                            content = content.Replace("#INSTALLED_FILES_TAG#", Properties.Resources.InstalledFiles);
                            content = content.Replace("#SYSTEM_INFORMATION#", Properties.Resources.SystemInformation);
                            content = content.Replace("#TITLE#", Properties.Resources.ReportTitle);
                            content = content.Replace("#NUM_FAILING_TAG#", Properties.Resources.NumberFailingFiles);
                            content = content.Replace("#NUM_FAILING#", Convert.ToString(AppData.NumOfFailingFiles));
                            content = content.Replace("#NUMBER_ERRORS_TAG#", Properties.Resources.NumberErrors);
                            content = content.Replace("#NUMBER_ERRORS#", Convert.ToString(AppData.FailCount));
                            content = content.Replace("#CHECKED_FILES_TAG#", Properties.Resources.CheckedFiles);
                            content = content.Replace("#CHECKED_FILES#", Convert.ToString(AppData.NumOfCheckedFiles));
                            content = content.Replace("#FAILING_FILES#", AppData.BufferError);
                            // Chosen by FailCount alone: 0 gives the no-changes text, and any
                            // positive count gives the changes text.
                            content = content.Replace("#DETECTED#", (AppData.FailCount > 0) ? Properties.Resources.ChangesDetected : Properties.Resources.NoChangedDetected);
                            content = content.Replace("#EXPAND_ALL_TAG#", Properties.Resources.ExpandAll);
                            content = content.Replace("#COLLAPSE_ALL_TAG#", Properties.Resources.CollapseAll);

                            File.WriteAllText(reportPath, content, System.Text.Encoding.Unicode);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }
                };

                _worker.ProgressChanged += (s, args) => { };
                // Raised on the UI thread. It copies the finished report to a name with a suffix
                // _MM-dd-yyyy_hh.mm.ss.tt, a 12-hour time with AM or PM, so each run keeps its own
                // copy.
                _worker.RunWorkerCompleted += (s, args) =>
                {
                    try
                    {

                        const string sTimeFormat = "hh.mm.ss.tt";
                        const string sDateFormat = "MM-dd-yyyy";

                        var date = DateTime.Now;
                        var dateTimeCreated = $"_{date.ToString(sDateFormat)}_{date.ToString(sTimeFormat)}";
                        var reportPath = Path.Combine(Utilities.ICSInstalledDir, @"Utilities\IQReport.html");
                        var targetpath = Path.Combine(Utilities.ICSInstalledDir, $@"Utilities\IQReport{dateTimeCreated}.html");

                        // File.Copy does not overwrite. If the target name already exists or the
                        // base report is absent, it throws, the error is logged and the browser
                        // keeps its previous page.
                        System.IO.File.Copy(reportPath, targetpath);

                        if (!SilentMode)
                        {
                            webBrowser.Source = new Uri(new FileInfo(targetpath).FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToAllLogs(ex.Message);
                    }
                    finally
                    {
                        if (!SilentMode)
                        {
                            // forceClose is set before Close; closing ends the ShowDialog that
                            // holds the constructor, also when the copy failed.
                            Sw.forceClose = true;
                            Sw.Close();
                        }
                    }

                };

                // Returns immediately; DoWork runs on a thread-pool thread.
                _worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }
        }

        public void SetStatusMessage(string message)
        {
            Action a = () =>
            {
                App.appData.CurrentProgressMessage = message;
                DataContext = App.appData;
            };

            // Dispatcher.Invoke runs the update synchronously on the UI thread, so worker code can
            // call this and continue only after the message is set.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, a);
        }

        /// <summary>
        /// When the print button is clicked, print the report
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    // Prints whatever page the browser currently shows. If nothing is loaded,
                    // Source is null, the access throws and the error is only logged.
                    string strPageHtmlPath = webBrowser.Source.LocalPath;
                    string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

                    p.StartInfo.FileName = systemFolder + @"\rundll32.exe";
                    p.StartInfo.Arguments = string.Format(@"{0}\mshtml.dll,PrintHTML ""{1}""", systemFolder, strPageHtmlPath);
                    // Disposing the Process object after Start releases only the handle; the print
                    // process keeps running on its own.
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }
        }

        public bool SilentMode { get; set; }

        private void ButtonOpen_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.FileName = "IQReport.html";
                dlg.DefaultExt = "*.html";
                dlg.Filter = "IQReport (*.html)|*.HTML";
                dlg.InitialDirectory = Path.Combine(Utilities.ICSInstalledDir, @"Utilities");

                var result = dlg.ShowDialog();

                // ShowDialog returns a nullable bool, so comparing with true treats both cancel
                // (false) and null as no selection.
                if (result == true)
                {
                    Title = $"{dlg.FileName} - {Properties.Resources.ReportViewer}";
                    webBrowser.Source = new Uri(new FileInfo(dlg.FileName).FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }

        }

        /// <summary>
        /// Zero until the window has a native handle, which is why only the Loaded handler uses it.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        #region AboutWindow
        public const int WM_SYSCOMMAND = 0x0112;
        public const int MF_SEPARATOR = 0x00000800;
        public const int MF_BYPOSITION = 0x00000400;
        public const int MF_STRING = 0x00000000;
        public const int _SettingsSysMenuID = 1000;
        public const int _AboutSysMenuID = 1001;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, Int32 wPosition, Int32 wFlags, Int32 wIDNewItem, string lpNewItem);

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // MF_BYPOSITION makes 5 a zero-based index, so the About entry becomes the sixth
                // item of the system menu.
                InsertMenu(GetSystemMenu(Handle, false), 5, MF_BYPOSITION, _AboutSysMenuID, Properties.Resources.HelpAbout);

                var source = HwndSource.FromHwnd(Handle);
                // HwndSource.FromHwnd can return null, in which case no hook is added and the menu
                // entry does nothing.
                source?.AddHook(WndProc); // hook into Window's messages
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }
        }

        /// <summary>
        /// Static, so it uses no window state. It reacts only to WM_SYSCOMMAND whose wParam equals
        /// the About id, opens a modeless AboutBox, and sets handled so default processing skips
        /// that command; all other messages pass through.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == WM_SYSCOMMAND)
                {
                    var iMsg = wParam.ToInt32();

                    if (iMsg == _AboutSysMenuID)
                    {
                        var about = new AboutBox();
                        about.Show();
                        handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToAllLogs(ex.Message);
            }

            return IntPtr.Zero;
        }
        #endregion
    }
}
