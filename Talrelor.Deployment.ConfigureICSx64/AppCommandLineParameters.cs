namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// The switches of the command line, as CommandLineParser reads them.
    /// </summary>
    public struct AppCommandLineParameters
    {
        public bool Silent;
        public bool CheckOnly;
        public bool RecreateChecksum;
        public string Language;
    }
}
