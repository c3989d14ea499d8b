/*
 * Sends real HTTP requests to the shared server and checks routing. The first path segment picks
 * the service, which receives the rest of the path. A callback parameter wraps the answer as a
 * call, and a POST to /post carries the path in its body. The tests also check OPTIONS answers,
 * error statuses, and the raw sending of "binary:" and "direct:" answers.
 */
using System.IO;
using System.Net;
using Xunit;

namespace Lannetra.Service.Intranet.SecureHttp.Tests
{
    [Collection("Server")]
    public class RoutingTests
    {
        private readonly ServerFixture _fixture;

        public RoutingTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void GetAndPostReachTheServiceAndCallbackWrapsTheAnswer()
        {
            string expected = new TestService().WebGet("/hello");
            Assert.Equal(expected, _fixture.Get("/test/hello"));
            // The answer is the same as for plain "/hello", so the callback and "_" parameters are
            // removed before the service is called.
            Assert.Equal("cb_1.x(" + expected + ");", _fixture.Get("/test/hello?callback=cb_1.x&_=1"));
            using (HttpWebResponse response = _fixture.Send("POST", "/post", "/test/hello"))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(expected, reader.ReadToEnd());
            }
        }

        [Theory]
        [InlineData("GET", "/test/hello?callback=cb(1)", 400)]
        [InlineData("GET", "/unknown/hello", 400)]
        [InlineData("GET", "/test/s-status", 400)]
        [InlineData("POST", "/test/s-status", 400)]
        [InlineData("GET", "/secure/unknown", 500)]
        public void FailuresAnswerTheirStatus(string method, string path, int status)
        {
            using (HttpWebResponse response = method == "POST" ? _fixture.Send("POST", "/post", path) : _fixture.Send("GET", path))
            {
                Assert.Equal(status, (int)response.StatusCode);
            }
        }

        [Fact]
        public void OptionsAnswersCorsHeaders()
        {
            using (HttpWebResponse response = _fixture.Send("OPTIONS", "/test/hello"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("GET, POST", response.Headers["Access-Control-Allow-Methods"]);
            }
        }

        [Fact]
        public void BinaryAndDirectAnswersAreSentAsTheyAre()
        {
            using (HttpWebResponse response = _fixture.Send("GET", "/test/binary"))
            using (MemoryStream bytes = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(bytes);
                Assert.Equal("image/png", response.ContentType);
                // The base64 part of "binary:image/png:..." arrives decoded as bytes, and the
                // middle part becomes the content type.
                Assert.Equal(new byte[] { 137, 80, 0, 255 }, bytes.ToArray());
            }
            Assert.Equal("<p>direct</p>", _fixture.Get("/test/direct"));
        }
    }
}
