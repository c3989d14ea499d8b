using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

        [Theory]
        [InlineData("/secure/unknown", "HTTP/1.1 500")]
        [InlineData("/test/badbinary", "")]
        public void ConnectionEndsAfterAFailure(string path, string answerStart)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", _fixture.Server.Port))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;
                byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: test\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // ReadToEnd throws at the read timeout when the server holds the connection open
                string answer = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                Assert.StartsWith(answerStart, answer);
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
                Assert.Equal(new byte[] { 137, 80, 0, 255 }, bytes.ToArray());
            }
            Assert.Equal("<p>direct</p>", _fixture.Get("/test/direct"));
        }
    }
}
