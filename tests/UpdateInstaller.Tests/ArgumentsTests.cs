using UpdateInstaller;
using Xunit;

namespace UpdateInstaller.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void ParsesEqualsColonAndQuotedForms()
        {
            var a = new Arguments(new[] { "-id=\"abc\"", "/exe:app.exe", "--path", "x.msi" });
            Assert.Equal("abc", a["id"]);
            Assert.Equal("app.exe", a["exe"]);
            Assert.Equal("x.msi", a["path"]);
        }
    }
}
