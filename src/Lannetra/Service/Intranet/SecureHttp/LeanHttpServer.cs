/*
 * Runs a blocking HTTP listener on one port for any host name and passes each request to a
 * subclass through HandleGetRequest, on a task of its own. Listen loops until the listener stops,
 * and StopServer or Dispose ends it from another thread. HttpAddress works out, once, which local
 * address clients should use. It pings the machine's own host name and scans the network
 * interfaces, then caches the result with the port appended.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Service.Intranet.SecureHttp
{
    public abstract class LeanHttpServer : IDisposable
    {
        private readonly HttpListener _listener;
        /// <summary>
        /// Cached address and port string; null until HttpAddress is first read.
        /// </summary>
        private string _httpAddress;
        private readonly int _port;
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Called for every request whatever its HTTP method; Listen closes the response output
        /// stream after it returns, or aborts the response if it throws.
        /// </summary>
        public abstract void HandleGetRequest(HttpListenerContext context);

        protected LeanHttpServer(int port)
        {
            _port = port;
            _listener = new HttpListener();
            // The * wildcard accepts requests for any host name on the given port.
            _listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void Listen()
        {
            _listener.Start();
            Console.WriteLine("Listening...");
            // After StopServer the blocking GetContext throws, the catch below logs it, and the
            // next pass finds IsListening false and returns; this is the only way out of the loop.
            while (true)
            {
                if (!_listener.IsListening)
                {
                    return;
                }
                try
                {
                    HttpListenerContext context = _listener.GetContext();
                    Uri url = context.Request.Url;
                    // Each request runs on its own task so that GetContext can be called again at
                    // once; the context is also passed as the task state.
                    Task.Factory.StartNew(_ =>
                    {
                        try
                        {
                            // The query string is left out of the logged URL; only the scheme,
                            // authority and path are written.
                            string urlRaw = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}", url.Scheme, Uri.SchemeDelimiter, url.Authority, url.AbsolutePath);
                            _log.Info(CultureInfo.InvariantCulture, context.Request.HttpMethod + " " + urlRaw + " " + context.Request.UserAgent);
                            HandleGetRequest(context);
                            context.Response.OutputStream.Close();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(CultureInfo.InvariantCulture, "exception while processing a request, retrying. ", ex);
                            // Abort resets the connection instead of finishing the response.
                            context.Response.Abort();
                        }
                    }, context);
                }
                catch (Exception ex)
                {
                    _log.Error(CultureInfo.InvariantCulture, "exception while listening, retrying. ", ex);
                }
            }
        }

        public virtual void StopServer()
        {
            _listener.Stop();
        }

        public string HttpAddress
        {
            get
            {
                // The address is computed on the first read only, and later reads return the
                // cached string, so network changes made after that are not picked up.
                if (_httpAddress == null)
                {
                    ComputeAddress();
                }
                return _httpAddress;
            }
        }

        private void ComputeAddress()
        {
            // Pings the machine's own host name to learn which address that name resolves to, then
            // looks for an interface that owns this address and has no DHCP server. It falls back
            // to the host name when no interface matches or when anything throws.
            string hostName = Dns.GetHostName();
            IPAddress localIp = null;
            try
            {
                PingReply reply;
                using (Ping p = new Ping())
                {
                    PingOptions options = new PingOptions {DontFragment = true};

                    byte[] buffer = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
                    // Ping timeout in milliseconds.
                    int timeout = 120;
                    reply = p.Send(hostName, timeout, buffer, options);
                }

                if (reply.Status == IPStatus.Success)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, "Ping reply IP: {0}", reply.Address);
                    Log<LeanHttpServer>.Info(CultureInfo.InvariantCulture, msg);

                    NetworkInterface[] allInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface ni in allInterfaces)
                    {
                        if (ni.OperationalStatus == OperationalStatus.Up)
                        {
                            // Only interfaces that are up and are neither tunnel nor loopback
                            // adapters are considered.
                            if (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            {
                                IPInterfaceProperties properties = ni.GetIPProperties();
                                bool hasGateway = properties.GatewayAddresses.Count > 0;

                                bool hasNameServer = false;
                                // A name server counts only if one of its addresses has a non-zero
                                // byte, so all-zero entries are ignored; WINS servers are checked
                                // only when no DNS server qualified.
                                foreach (IPAddress dnsAddress in properties.DnsAddresses)
                                {
                                    byte[] bytes = dnsAddress.GetAddressBytes();
                                    foreach (byte b in bytes)
                                    {
                                        if (b != 0)
                                        {
                                            hasNameServer = true;
                                            break;
                                        }
                                    }
                                }
                                if (!hasNameServer)
                                {
                                    foreach (IPAddress winsAddress in properties.WinsServersAddresses)
                                    {
                                        byte[] bytes = winsAddress.GetAddressBytes();
                                        foreach (byte b in bytes)
                                        {
                                            if (b != 0)
                                            {
                                                hasNameServer = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                bool hasDhcp = false;
                                string dhcpServers = string.Empty;
                                foreach (IPAddress dhcpServerAddress in properties.DhcpServerAddresses)
                                {
                                    byte[] dhcpIp = dhcpServerAddress.GetAddressBytes();
                                    if (dhcpIp.Length >= 4)
                                    {
                                        foreach (byte b in dhcpIp)
                                        {
                                            dhcpServers = dhcpServers + b.ToString(CultureInfo.InvariantCulture) + ".";
                                            if (b != 255)
                                            {
                                                hasDhcp = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                bool isPingResult = false;

                                foreach (UnicastIPAddressInformation uni in properties.UnicastAddresses)
                                {
                                    string msg2 = string.Format(CultureInfo.InvariantCulture, "Name: {0}, IP: {1}, hasGateway: {2}, hasNs: {3}, hasDhcp: {4}, dhcpServers: {5}", ni.Name, uni.Address, hasGateway, hasNameServer, hasDhcp, dhcpServers);
                                    Log<LeanHttpServer>.Info(CultureInfo.InvariantCulture, msg2);

                                    // The match is an ordinal, case-insensitive prefix test on the
                                    // address text, not a comparison of addresses.
                                    if (uni.Address.ToString().StartsWith(reply.Address.ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        isPingResult = true;
                                        Log<LeanHttpServer>.Info(CultureInfo.InvariantCulture, "Same as Ping reply");
                                    }
                                }

                                // An interface is used only if it has a gateway and a name server,
                                // has no DHCP server and owns the pinged address; its first IPv4
                                // unicast address is taken. A later matching interface overwrites
                                // an earlier choice, because the interface loop does not stop.
                                if (hasNameServer && hasGateway && !hasDhcp && isPingResult)
                                {
                                    foreach (UnicastIPAddressInformation uni in properties.UnicastAddresses)
                                    {
                                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            localIp = uni.Address;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log<LeanHttpServer>.Error(CultureInfo.InvariantCulture, "Failed to guess interface", ex);
            }

            _httpAddress = localIp == null ? hostName : localIp.ToString();
            _httpAddress = _httpAddress + ":" + _port.ToString(CultureInfo.InvariantCulture);
            Log<LeanHttpServer>.Info(CultureInfo.InvariantCulture, "Using ip:port " + _httpAddress);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed listener is released here; with disposing false the method does
            // nothing.
            if (disposing)
            {
                _listener.Close();
            }
        }
    }
}
