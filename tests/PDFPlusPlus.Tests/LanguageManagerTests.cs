/*
 * Tests the LanguageManager singleton's get and set against a fresh settings file, and the static
 * switch-text lookup in LanguageIndex.
 */
using EasyPDF;
using System.IO;
using System.Reflection;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class LanguageManagerTests
    {
        /// <summary>
        /// Instance is shared, so this helper uses reflection to replace its private config field
        /// with a Configuration on a new random path. Defaults and stored values then come from
        /// that file alone, and renaming the field breaks these tests.
        /// </summary>
        private static LanguageManager ManagerOnNewSettings()
        {
            var manager = LanguageManager.Instance;
            var settings = new Configuration(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json"));
            typeof(LanguageManager).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, settings);
            return manager;
        }

        [Fact]
        public void WithNothingSetTheLanguageIsEnglish()
        {
            Assert.Equal(Language.ENGLISH, ManagerOnNewSettings().GetLanguage());
        }

        [Fact]
        public void ALanguageSetIsTheLanguageGotBack()
        {
            var manager = ManagerOnNewSettings();

            manager.SetLanguage(Language.GERMAN);

            Assert.Equal(Language.GERMAN, manager.GetLanguage());
        }

        [Fact]
        public void TheSwitchTextComesFromTheStringTableAndAnUnknownIndexGivesTheErrorText()
        {
            Assert.Equal("Restart the program to switch to German.", LanguageIndex.GetSwitchText((int)Language.GERMAN));
            // An index with no entry in the table falls back to the error text.
            Assert.Equal("The language could not be changed.", LanguageIndex.GetSwitchText(7));
        }
    }
}
