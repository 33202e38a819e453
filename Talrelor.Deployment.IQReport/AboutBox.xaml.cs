/*
 * Fills the About window from resources and from the running assembly's file version; the OK
 * button closes it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace Talrelor.Deployment.IQReport
{
    /// <summary>
    /// The title and file version of IQReport.
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
            // Underscores are removed from the HelpAbout text, because a window title would show
            // them literally, while in a WPF menu an underscore marks an access key.
            Title = Properties.Resources.HelpAbout.Replace("_", "");
            textBlockTitle.Text = Properties.Resources.ReportViewer;
            textBlockVersion.Text = string.Format("{0} {1}", Properties.Resources.Version,
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
