using System.ComponentModel;
using System.IO;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class LibraryTests
    {
        // Fields filled the way App.DoStartup declares its options.
        string m_HostName;
        bool m_MultiMon;
        int m_Width = 800;
        UrlSchemeRegistration m_UriRegistration;

        CommandLineParser Parser(StringWriter output)
        {
            var description = new CommandDescription
            {
                Options = CommandLineParser.Options(CommandLineOption.Create(this, () => m_HostName, "server:port", "v"),
                    CommandLineOption.Create(this, () => m_MultiMon, "Use all the monitors"),
                    CommandLineOption.Create(this, () => m_Width, "RDP session width"),
                    CommandLineOption.Create(this, () => m_UriRegistration, "Register URI scheme")),
                MinArgs = 0,
                MaxArgs = 1,
                Description = "[options]* [blazeFile]"
            };
            return new CommandLineParser(null, description) { Output = output };
        }

        [Fact]
        public void CommandLineFillsTheOwnersFields()
        {
            var parser = Parser(new StringWriter());
            Assert.True(parser.Execute(new[] { "/v:srv01:3390", "/MULTIMON", "-Width:1024", "/UriRegistration:CurrentUser", "a.blaze" }));
            Assert.Equal("srv01:3390", m_HostName);
            Assert.True(m_MultiMon);
            Assert.Equal(1024, m_Width);
            Assert.Equal(UrlSchemeRegistration.CurrentUser, m_UriRegistration);
            Assert.Equal(new[] { "a.blaze" }, parser.CurrentArguments);
        }

        [Fact]
        public void BadOptionWritesTheErrorAndTheUsage()
        {
            var output = new StringWriter();
            Assert.False(Parser(output).Execute(new[] { "/bogus" }));
            Assert.Contains("bogus", output.ToString());
            Assert.Contains("Use all the monitors", output.ToString());
        }

        [Theory]
        [InlineData("srv01", "srv01", 3389)]
        [InlineData("srv01:3390", "srv01", 3390)]
        [InlineData("[fe80::1]:3390", "fe80::1", 3390)]
        public void ParseHostAndPortGivesTheDefaultPortWhenNoneIsWritten(string text, string host, int port)
        {
            NetworkUtilities.ParseHostAndPort(text, 3389, out string parsedHost, out int parsedPort);
            Assert.Equal(host, parsedHost);
            Assert.Equal(port, parsedPort);
        }

        enum Sample
        {
            [Description("Described")]
            WithText,
            Plain
        }

        [Fact]
        public void GetDescriptionReadsTheAttributeAndFallsBack()
        {
            Assert.Equal("Described", Sample.WithText.GetDescription());
            Assert.Equal("Plain", Sample.Plain.GetDescription());
            Assert.Null(Sample.Plain.GetDescription(true));
        }
    }
}
