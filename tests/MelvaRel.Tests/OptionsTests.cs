/*
 * Checks that Parse reads every flag and its value, and that a --debug-port value that isn't a
 * number, or is above 65535, leaves DebugPort at 0, so debugging stays off.
 */
using Xunit;

namespace MelvaRel.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ReadsEachOption()
        {
            Options opts = Options.Parse(new[] { "--dev", "--url", "https://wellano.example/dashboard", "--debug-port", "9222", "--uninstall" });
            Assert.Equal("https://wellano.example/dashboard", opts.Url);
            Assert.True(opts.Dev);
            Assert.Equal(9222, opts.DebugPort);
            Assert.True(opts.Uninstall);
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("70000")]
        public void BadPortLeavesDebuggingOff(string port)
        {
            Options opts = Options.Parse(new[] { "--debug-port", port });
            Assert.Equal(0, opts.DebugPort);
        }
    }
}
