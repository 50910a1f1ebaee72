/*
 * Tests how Toolbox reads an annex label and number from a file name, and how it steps numbers up
 * or down within bounds.
 */
using PDFPlusPlus.BusinessLogic;
using Xunit;

namespace PDFPlusPlus.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void AnAnnexLabelAndNumberAreReadFromTheStartOfAFileNameOnly()
        {
            // "Bilag 3 - Brev.pdf" gives "Bilag" and "3", and "annex12b.pdf" gives "12b" without
            // any space. A label in the middle of the name is refused.
            Assert.True(Toolbox.AnalyseFileName("Bilag 3 - Brev.pdf", out string title, out string number));
            Assert.Equal(("Bilag", "3"), (title, number));
            Assert.True(Toolbox.AnalyseFileName("annex12b.pdf", out _, out number));
            Assert.Equal("12b", number);
            Assert.False(Toolbox.AnalyseFileName("Brev til Bilag 3.pdf", out _, out _));
        }

        [Fact]
        public void NumbersStepWithinTheirBoundsAndTextWithoutANumberStays()
        {
            Assert.Equal("Bilag 10", Toolbox.IncrementNumber("Bilag 9"));
            // With bounds 1 and 7, 7 stays 7 going up and 1 stays 1 going down. Without bounds, 0
            // does not drop below zero.
            Assert.Equal("7", Toolbox.IncrementNumber("7", 1, 7));
            Assert.Equal("1", Toolbox.DecrementNumber("1", 1, 7));
            Assert.Equal("0", Toolbox.DecrementNumber("0"));
            Assert.Equal("abc", Toolbox.IncrementNumber("abc"));
        }
    }
}
