using System.ComponentModel;
using System.Windows;

namespace Talrelor.Deployment.IQReport
{
    /// <summary>
    /// Shows the progress of the report run; it cannot be closed until forceClose is set.
    /// </summary>
    public partial class StatusWindow : Window
    {
        public bool forceClose;

        public StatusWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.Title;
            DataContext = App.appData;
            Closing += (sender, e) => e.Cancel = !forceClose;
        }
    }
}
