/*
 * Checks two things: that the static temp-file namer gives unique names, and that a setting
 * written through one Configuration instance can be read by a new instance on the same path.
 */
using EasyPDF;
using System.IO;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// An extension given with or without its dot gets exactly one dot. An empty extension
        /// gives a name with no extension.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("pdf", ".pdf")]
        [InlineData(".pdf", ".pdf")]
        public void TempFileNamesAreUniqueInTheTempFolderWithTheGivenExtension(string ext, string expected)
        {
            string first = Configuration.GetUniqTempFilename(ext);
            string second = Configuration.GetUniqTempFilename(ext);

            Assert.NotEqual(first, second);
            Assert.Equal(Configuration.appTempFolder, Path.GetDirectoryName(first));
            Assert.Equal(expected, Path.GetExtension(first));
        }

        [Fact]
        public void ASettingWrittenByOneInstanceIsReadByANewOne()
        {
            // A new random folder keeps this settings file apart from any other settings.
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");

            new Configuration(file).setConfigurations("DefaultSecondline", "Advokat A");
            var later = new Configuration(file);

            Assert.Equal("Advokat A", later.getConfiguration("DefaultSecondline"));
            // A key that was never set reads as an empty string, not null.
            Assert.Equal("", later.getConfiguration("neverSet"));
        }
    }
}
