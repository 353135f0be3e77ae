/*
 * Checks the installer's argument parser: -, -- and / prefixes with =, :, or a following argument,
 * quotes stripped, case-insensitive keys, "true" for a bare flag, null when missing.
 */
using UpdateInstaller;
using Xunit;

namespace UpdateInstaller.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ParsesEqualsColonSpaceAndQuotedForms()
        {
            var a = new Arguments(new[] { "-id=\"abc\"", "/EXE:'app.exe'", "--path", "x.msi", "-flag" });
            Assert.Equal("abc", a["id"]);
            Assert.Equal("app.exe", a["exe"]);
            Assert.Equal("x.msi", a["path"]);
            Assert.Equal("true", a["flag"]);
            Assert.Null(a["missing"]);
        }

        [Fact]
        public void TheFirstValueOfARepeatedKeyWins()
        {
            var a = new Arguments(new[] { "-id=1", "-id=2" });
            Assert.Equal("1", a["id"]);
        }
    }
}
