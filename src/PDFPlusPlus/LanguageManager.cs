/*
 * Keeps one lazily created instance whose constructor sets the current thread's culture and UI
 * culture from the stored language. GetLanguage and SetLanguage read and write the "myLanguage"
 * configuration key as the LangCode of a Language member.
 */
using EasyPDF;
using PDFPlusPlus.Helpers;
using System;
using System.Globalization;
using System.Linq;

namespace PDFPlusPlus
{
    public class LanguageManager
    {
        private static LanguageManager _instance;
        EasyPDF.Configuration config;

        /// <summary>
        /// Each call builds a new instance, so the stored language is applied again to the calling
        /// thread.
        /// </summary>
        public static void Init()
        {
            _instance = new LanguageManager();
        }

        public static LanguageManager Instance
        {
            get
            {
                if (_instance == null)
                {
                  Init();
                }
                return _instance;
            }
        }

        private LanguageManager()
        {
            // Any failure, such as a code that CultureInfo rejects, is swallowed and the thread's
            // culture stays as it was; an empty code also leaves it unchanged.
            try
            {
                var lng = GetLanguage();
                var attribute = lng.GetAttribute<LanguageInfoAttribute>();
                var langCode = attribute.LangCode;
                if (!String.IsNullOrEmpty(langCode))
                {
                    CultureInfo culture = new CultureInfo(langCode);
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                }
            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// get language setting from configuration
        /// </summary>
        public Language GetLanguage()
        {
            if (config == null)
            {
                config = EasyPDF.Configuration.Instance;
            }

            // A blank or unknown code gives ENGLISH; codes are compared exactly and
            // case-sensitively.
            var langCode = config.getConfiguration("myLanguage");
            if (String.IsNullOrWhiteSpace(langCode))
            {
                return Language.ENGLISH;
            }
            foreach (Language value in Enum.GetValues(typeof(Language)))
            {
                var attribute = value.GetAttribute<LanguageInfoAttribute>();
                if (attribute.LangCode.Equals(langCode))
                {
                    return value;
                }
            }
            return Language.ENGLISH;
        }
        /// <summary>
        /// save language setting to configuration
        /// </summary>
        public void SetLanguage(Language value)
        {
            if (config == null)
            {
                config = EasyPDF.Configuration.Instance;
            }
            var attribute = value.GetAttribute<LanguageInfoAttribute>();
            // This only stores the code; the thread culture changes when a LanguageManager is next
            // constructed.
            config.setConfigurations("myLanguage", attribute.LangCode);

        }
    }
}
