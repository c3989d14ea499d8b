/*
 * Tests the /secure commands on the shared server: ping, the encrypted channel, split URLs, and
 * the host URL and address. The channel test does the whole exchange. It opens a channel to get
 * its id and RSA public key, sends a random 16-byte key encrypted with that key, then sends a URL
 * encrypted with the shared key and decrypts the answer.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Lannetra.Service.Intranet.SecureHttp.Tests
{
    [Collection("Server")]
    public class SecureTests
    {
        private readonly ServerFixture _fixture;

        public SecureTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Many answers are JSON strings, so FromJson&lt;string&gt; gives back the unquoted value.
        /// </summary>
        private static T FromJson<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Only the public modulus and exponent are imported, both base64. Passing false selects
        /// PKCS#1 v1.5 padding rather than OAEP, and the result is returned as base64.
        /// </summary>
        private static string RsaEncrypt(byte[] key, string modulus, string exponent)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                return Convert.ToBase64String(rsa.Encrypt(key, false));
            }
        }

        [Fact]
        public void PingAnswersVersionAndUtcDate()
        {
            string answer = _fixture.Get("/secure/ping");
            Assert.Contains("\"version\": \"7.3.1\"", answer);
            Assert.Contains("\"date\": \"" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "\"", answer);
        }

        [Fact]
        public void SecureChannelForwardsEncryptedUrlAndEncryptsTheAnswer()
        {
            SecureChannelInfo info = FromJson<SecureChannelInfo>(_fixture.Get("/secure/openchannel"));
            byte[] key = new byte[16];
            new Random().NextBytes(key);
            string channelKey = RsaEncrypt(key, info.PublicKeyModulus, info.PublicKeyExponent);
            // Base64 can contain "+", "/" and "=", so the key must be escaped to survive as a
            // query value.
            Assert.Equal("ok", FromJson<string>(_fixture.Get("/secure/" + info.ChannelId + "/channelkey?key=" + Uri.EscapeDataString(channelKey))));

            Encryption client = new Encryption("client");
            // The same 16 bytes are wrapped with the client's own public key, because
            // SetSymmetricKey takes the key in that form. Client and server then share one key.
            client.SetSymmetricKey(RsaEncrypt(key, client.PublicKeyModulus, client.PublicKeyExponent));
            // The non-ASCII characters check that UTF-8 text survives encryption and transport.
            // "/test" still picks the service, which sees "/Grüße €".
            string url = Uri.EscapeDataString(client.SymmetricEncrypt("/test/Grüße \u20ac"));
            string expected = new TestService().WebGet("/Grüße \u20ac");
            Assert.Equal(expected, client.SymmetricDecrypt(FromJson<string>(_fixture.Get("/secure/" + info.ChannelId + "/url?url=" + url))));
            // The urlfn form with a file name gives the same answer text as url.
            Assert.Equal(expected, client.SymmetricDecrypt(FromJson<string>(_fixture.Get("/secure/" + info.ChannelId + "/urlfn/report.pdf?url=" + url))));
        }

        [Fact]
        public void SplitPartsJoinIntoOneUrl()
        {
            // "first" starts a URL and returns a guid, "next" appends to it, and "last" finishes
            // and runs it. Here "/te" + "st/spl" + "it" joins to "/test/split", so the service
            // sees "/split".
            string guid = FromJson<string>(_fixture.Get("/secure/split?first=" + Uri.EscapeDataString("/te")));
            Assert.Equal(guid, FromJson<string>(_fixture.Get("/secure/split?guid=" + guid + "&next=" + Uri.EscapeDataString("st/spl"))));
            Assert.Equal(new TestService().WebGet("/split"), _fixture.Get("/secure/split?guid=" + guid + "&last=it"));

            // The joined "/test/s-status" is refused with 400, the same as a direct request.
            guid = FromJson<string>(_fixture.Get("/secure/split?first=" + Uri.EscapeDataString("/test/s-")));
            using (HttpWebResponse response = _fixture.Send("GET", "/secure/split?guid=" + guid + "&last=status"))
            {
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            }

            // The joined "/secure/ping" runs a secure command rather than a service.
            guid = FromJson<string>(_fixture.Get("/secure/split?first=" + Uri.EscapeDataString("/secure/")));
            Assert.Contains("\"version\": \"7.3.1\"", _fixture.Get("/secure/split?guid=" + guid + "&last=ping"));
        }

        [Fact]
        public void HostUrlAndHttpAddress()
        {
            Assert.Equal("https://relay.example.test/bus/", _fixture.Server.GetHostUrl().ToString());
            // The address has to end in the same port that the fixture sends its requests to.
            Assert.EndsWith(":" + _fixture.Server.Port, _fixture.Server.GetHttpAddress());
        }
    }
}
