using System.ComponentModel;
using System.Text;

namespace Talrelor.Deployment.IQReport
{
    /// <summary>
    /// The state of one report run: the progress message the status window shows, and the
    /// report body and counts that ChecksumUtility builds.
    /// </summary>
    public class AppData : INotifyPropertyChanged
    {
        private string _currentProgressMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        public static StringBuilder Buffer = new StringBuilder();
        public static int FailCount;
        public static int NumOfFailingFiles;
        public static int NumOfCheckedFiles;
        public static string BufferError = string.Empty;

        public bool AdminMode { get; set; }

        public string CurrentProgressMessage
        {
            get { return _currentProgressMessage; }
            set
            {
                _currentProgressMessage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentProgressMessage)));
            }
        }
    }
}
