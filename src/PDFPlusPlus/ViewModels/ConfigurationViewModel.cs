using EasyPDF;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// The program settings the tools read, from EasyPDF.Configuration.
    /// </summary>
    public class ConfigurationViewModel
    {
        public static ConfigurationViewModel instance = new ConfigurationViewModel();

        private static Configuration Settings => Configuration.Instance;

        /// <summary>
        /// The criminal-law options are shown.
        /// </summary>
        public bool UICrimEnabled => Settings.getBool("criminallaw");

        /// <summary>
        /// Stamps are placed so they read right on the printed page, whatever the page's orientation.
        /// </summary>
        public bool StampPrintWiseOrientation => Settings.getBool(nameof(StampPrintWiseOrientation));

        public bool TrytoRecompress => Settings.getBool(nameof(TrytoRecompress));

        /// <summary>
        /// The stamp template used when a file names none; null for the default one.
        /// </summary>
        public string Template => Settings.getConfiguration(nameof(Template)).Length > 0 ? Settings.getConfiguration(nameof(Template)) : null;

        public bool LegalBinderEnabled => Settings.getBool(nameof(LegalBinderEnabled));

        public string DefaultAnnexline => Settings.DefaultAnnexline;
    }
}
