/*
 * Checks two shared helpers: splitting a host text into host and port, with 3389 given when no
 * port is written, and reading an enum value's Description attribute, which falls back to the
 * value's name or, with GetDescription(true), to null.
 */
using System.ComponentModel;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    public class LibraryTests
    {
        [Theory]
        [InlineData("srv01", "srv01", 3389)]
        [InlineData("srv01:3390", "srv01", 3390)]
        [InlineData("[fe80::1]:3390", "fe80::1", 3390)]
        public void ParseHostAndPortGivesTheDefaultPortWhenNoneIsWritten(string text, string host, int port)
        {
            // In the bracketed IPv6 case the brackets are dropped, so the colons inside the
            // address aren't taken for the port separator: "[fe80::1]:3390" gives "fe80::1" and
            // 3390.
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
