namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// The languages InitializeResources.SetCulture can be set to.
    /// </summary>
    public enum SupportedLanguage
    {
        English,
        Japanese,
        Korean,
        Chinese,
        Pseudo
    }
}
