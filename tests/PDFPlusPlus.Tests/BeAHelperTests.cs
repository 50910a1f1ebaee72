/*
 * Checks the string extension ConvertToBEAFilename, which maps runs of disallowed characters to
 * one underscore and shortens long names.
 */
using beAEasyBinder;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class BeAHelperTests
    {
        [Fact]
        public void AShortNameKeepsItsExtensionAndDisallowedCharactersBecomeOneUnderscore()
        {
            Assert.Equal("Bilag_3_-_Brev.pdf", "Bilag 3 - Brev.pdf".ConvertToBEAFilename());
            // Two spaces and an ampersand in a row collapse into a single underscore.
            Assert.Equal("a_b.pdf", "a  &b.pdf".ConvertToBEAFilename());
        }

        [Fact]
        public void ALongStemIsCutSoStemAndExtensionFit84Characters()
        {
            string result = (new string('x', 100) + ".pdf").ConvertToBEAFilename();

            // Of the 84 characters, ".pdf" takes four, so an 80-character stem remains.
            Assert.Equal(new string('x', 80) + ".pdf", result);
        }
    }
}
