/*
 * Tests SecureHttpImpl.WebGetMatch, which matches a URL against a template with {name}
 * placeholders and returns the unescaped values by name.
 */
using System.Collections.Generic;
using Xunit;

namespace Lannetra.Service.Intranet.SecureHttp.Tests
{
    public class WebGetMatchTests
    {
        [Fact]
        public void TakesAndUnescapesParameters()
        {
            Dictionary<string, string> parameters;
            // "%2B" and "%2F" decode to "+" and "/" after matching, so escaped separators are
            // allowed inside values.
            Assert.True(SecureHttpImpl.WebGetMatch("/ab-c/channelkey?key=x%2By%2Fz", "/{channel}/channelkey?key={key}", out parameters));
            Assert.Equal("ab-c", parameters["channel"]);
            Assert.Equal("x+y/z", parameters["key"]);
        }

        [Theory]
        [InlineData("/pong", "/ping")]
        [InlineData("/split?guid=1&last=2", "/split?first={urlpart}")]
        [InlineData("/split?guid=a/b&next=c", "/split?guid={guid}&next={urlpart}")]
        [InlineData("/c/url?url=x/y", "/{channel}/url?url={url}")]
        [InlineData("/c/url?url=x?y", "/{channel}/url?url={url}")]
        [InlineData("/c/url?url=x&y", "/{channel}/url?url={url}")]
        public void RejectsWhatDoesNotFit(string url, string template)
        {
            Dictionary<string, string> parameters;
            Assert.False(SecureHttpImpl.WebGetMatch(url, template, out parameters));
        }

        [Fact]
        public void LastValueInBracesKeepsSeparators()
        {
            Dictionary<string, string> parameters;
            // A last value wrapped in braces keeps its "/", "?", "&" and inner braces, which the
            // rejected cases above do not allow.
            Assert.True(SecureHttpImpl.WebGetMatch("/c/url?url={a/{b?c}&d}", "/{channel}/url?url={url}", out parameters));
            Assert.Equal("{a/{b?c}&d}", parameters["url"]);
        }
    }
}
