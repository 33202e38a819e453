using System;
using System.Globalization;
using System.Threading;
using Talrelor.Automation;

namespace Talrelor.Deployment.ConfigureICSx64
{
    class InitializeResources : IDisposable
    {
        #region Private Members

        private static string _neutralCulture;
        private static string _culture;

        #endregion

        #region Constructors

        public InitializeResources()
        {

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set the culture info of the appropriate resources
        /// 
        /// DO NOT REMOVE
        /// </summary>
        public static void SetCulture()
        {
            // The neutral culture is set first and then replaced by the specific one; zh-CHS and
            // zh-CHT cannot be created as specific cultures, so they map to zh-CN and zh-TW.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(NeutralCulture, true);
            if (Culture == "zh-CHS") // chinese simplified
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (Culture == "zh-CHT") // chinese traditional
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Culture, true);
            }
        }

        /// <summary>
        /// Set the culture info for the test harness to test the resources
        /// 
        /// DO NOT REMOVE
        /// </summary>
        /// <param name="neutral">Neutral culture name</param>
        /// <param name="culture">Specific culture name</param>
        public static void SetCulture(string neutral, string culture)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(neutral, true);
            if (culture == "zh-CHS") // chinese simplified
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (culture == "zh-CHT") // chinese traditional
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture, true);
            }
        }

        /// <summary>
        /// SetCulture
        /// 
        /// Set the culture of the software as per the user request.
        /// </summary>
        /// <param name="language">Language selected by the user</param>
        public static void SetCulture(SupportedLanguage language)
        {
            // Overwrites any language taken from the command line or registry with the caller's
            // choice.
            SetLanguageCode(language);
            Thread.CurrentThread.CurrentUICulture = 
                new CultureInfo(_neutralCulture, true);
            if (_culture == "zh-CHS") // chinese simplified
            {
                Thread.CurrentThread.CurrentUICulture = 
                    CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (_culture == "zh-CHT") // chinese traditional
            {
                Thread.CurrentThread.CurrentUICulture = 
                    CultureInfo.CreateSpecificCulture("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = 
                    new CultureInfo(_culture, true);
            }
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// GetCulture
        /// 
        /// This method retrieves the culture set as per the user selection as
        /// specified in the command line options.
        /// This method is private because public methods calls this method for
        /// getting the culture information.
        /// 
        /// </summary>
        private static void GetCulture()
        {
            // Resolved once: the first read of NeutralCulture or Culture fixes both for the
            // process unless SetLanguageCode later overwrites them.
            if (_culture == null)
            {
                // culture
                _neutralCulture = "en";
                _culture = "en-CA";

                AppCommandLineParameters parameters = new AppCommandLineParameters();
                // Uses the process command line directly, so the /L- switch is read here even if
                // the caller never parsed it.
                CommandLineParser.ParseCommandLine(Environment.GetCommandLineArgs(), ref parameters);

                if (!ApplyLanguageCode(parameters.Language))
                {
                    // don't have the command line parameter
                    // take it from the Empower if it is installed
                    string productInstalled = string.Empty;
                    if (Utilities.IsEmpower(ref productInstalled))
                    {
                        // Get the language from registry
                        string subKey = "SOFTWARE\\Talrelor\\Empower";
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, false))
                        {
                            if (key != null)
                            {
                                // get the value of the SetupVersion 
                                // the string contains an appended version of language

                                string setupVersion = (string)key.GetValue("SetupVersion", String.Empty);
                                if (setupVersion.ToUpper().EndsWith("-J"))
                                {
                                    ApplyLanguageCode("J");
                                }
                                else if (setupVersion.ToUpper().EndsWith("-K"))
                                {
                                    ApplyLanguageCode("K");
                                }
                                else if (setupVersion.ToUpper().EndsWith("-C"))
                                {
                                    ApplyLanguageCode("C");
                                }
                                else if (setupVersion.ToUpper().EndsWith("-X"))
                                {
                                    ApplyLanguageCode("X");
                                }
                            }
                        }
                    }
                }
            }
        }

        private static bool ApplyLanguageCode(string code)
        {
            // Null, empty or unknown codes return false so the caller falls back to the installed
            // product's language.
            if (string.IsNullOrEmpty(code)) return false;
            switch (code.ToUpper())
            {
                case "E":
                    // "E" returns true, which stops the registry lookup and keeps English.
                    break; // not necessary because it is default but stated here for UI consistency.
                case "J":
                    _neutralCulture = "ja";
                    _culture = "ja-JP";
                    break;
                case "K":
                    _neutralCulture = "ko";
                    _culture = "ko-KR";
                    break;
                case "C":
                    _neutralCulture = "zh-CHS";
                    _culture = "zh-CHS";
                    break;
                case "X":
                    // "X" is a pseudo-language that uses en-US resources.
                    _neutralCulture = "en-US";
                    _culture = "en-US";
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Property NeutralCulture
        /// 
        /// This property to GET culture information and cannot be invoked by the applications 
        /// to SET language. The user should set by report tool.
        /// 
        /// Language parameter value will be defined like the following: (en, fr, ja, or ko ur en-US, zh_CHS, zh_CHT)
        /// </summary>
        public static string NeutralCulture
        {
            get
            {
                GetCulture();
                return _neutralCulture;
            }
        }


        /// <summary>
        /// Property Culture
        /// 
        /// This property to GET culture information and cannot be invoked by the applications 
        /// to SET language. The user should set by setup wizard.
        /// 
        /// Language parameter value will be defined like the following: (en, fr, ja, or ko ur en-US, zh_CHS, zh_CHT)
        /// </summary>
        public static string Culture
        {
            get
            {
                GetCulture();
                return _culture;
            }
        }

        /// <summary>
        /// SetLanguageCode
        /// 
        /// This method sets the oceale and the culture to be applied to 
        /// the Resource Manager.  The resource manager is to assign
        /// the resources for the correct culture.
        /// 
        /// The parameter, language, is the next parameter that is passed to the setup
        /// as the translation set. (EN-English E, JA-Japanese J, KO-Korean K, and ZH-Chinese C)
        /// </summary>
        /// <param name="language">Language selected by the user</param>
        private static void SetLanguageCode(SupportedLanguage language)
        {
            // Defaults are set first so an unlisted language ends up as English.
            _neutralCulture = "en";
            _culture = "en-CA";

            switch (language)
            {
                case SupportedLanguage.Japanese: // Japanese language is selected
                    _neutralCulture = "ja";
                    _culture = "ja-JP";
                    break;
                case SupportedLanguage.Korean: // Korean language is selected
                    _neutralCulture = "ko";
                    _culture = "ko-KR";
                    break;
                case SupportedLanguage.Chinese: // Chinese language is selected
                    _neutralCulture = "zh-CHS";
                    _culture = "zh-CHS";
                    break;
                case SupportedLanguage.Pseudo:
                    _neutralCulture = "en-US";
                    _culture = "en-US";
                    break;
                case SupportedLanguage.English:
                default:
                    break; // English does not need to apply any language codes
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
