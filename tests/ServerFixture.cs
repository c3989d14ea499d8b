/*
 * Serves as the xUnit collection fixture, so one SecureHttpImpl with a "test" service serves every
 * class marked [Collection("Server")] and is disposed after all of them. Tests share its state,
 * such as open channels and split guids. Send and Get are the request helpers. TestService echoes
 * the path it receives and can also give binary and direct answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Lannetra.Service.Intranet.SecureHttp.Tests
{
    // Does the host's part, as example/ does: the data folder, one service by name, one server for all tests.
    public sealed class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Tallatix\\Tallatix professional\\Verzeichnisse"))
            {
                if (key.GetValue("Daten") == null)
                {
                    key.SetValue("Daten", Path.Combine(Path.GetTempPath(), "Tallatix", "Daten"));
                }
                // The folder is read back after the optional write, so it also holds a value that
                // was already set. PortProviderTests build their file path from it.
                DataFolder = (string)key.GetValue("Daten");
            }
            Server = new SecureHttpImpl(new Dictionary<string, IRestService> { { "test", new TestService() } });
        }

        public SecureHttpImpl Server { get; private set; }

        public string DataFolder { get; private set; }

        public HttpWebResponse Send(string method, string path, string body = null)
        {
            // Requests go over plain http to the IPv4 loopback address on the server's port.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Server.Port + path);
            request.Method = method;
            // A body is written only when one is given. The GET and OPTIONS calls send none.
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A WebException that carries a response is returned as the response, so tests can
                // check statuses such as 400 and 500. Failures that have no response still throw.
                return (HttpWebResponse)ex.Response;
            }
        }

        public string Get(string path)
        {
            using (HttpWebResponse response = Send("GET", path))
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // Get asserts 200, so it suits only calls that are expected to succeed.
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class TestService : IRestService
    {
        public string WebGet(string url)
        {
            // The "binary:type:base64" and "direct:" forms are the ones RoutingTests expect to be
            // sent raw.
            if (url.StartsWith("/binary", StringComparison.Ordinal))
            {
                return "binary:image/png:" + Convert.ToBase64String(new byte[] { 137, 80, 0, 255 });
            }
            if (url.StartsWith("/direct", StringComparison.Ordinal))
            {
                return "direct:<p>direct</p>";
            }
            // Any other URL is echoed inside a JSON object, so tests can see which path reached
            // the service.
            return "{\"command\":" + SecureHttpImpl.SerializeToJson(url) + "}";
        }
    }

    /// <summary>
    /// Binds the name "Server" to one shared fixture instance. Classes in the same collection do
    /// not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
