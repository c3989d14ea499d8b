/*
 * Implements the secure HTTP entry point: it starts the shared listener and routes each GET URL by
 * template in WebGet. A client opens a channel to get a token and an RSA public key, sends its
 * symmetric key RSA-encrypted, then sends service URLs encrypted with that key and gets encrypted
 * JSON answers. Long URLs can be sent in pieces through the split routes. The channel and split
 * dictionaries, the timer, the mutex and the server are static, so all instances share them. A
 * timer drops channels that have been idle for more than four hours.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using NetFwTypeLib;

namespace Lannetra.Service.Intranet.SecureHttp
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SecureHttpImpl : ISecureHttp, IRestService, IDisposable
    {
        /// <summary>
        /// A named system mutex, so it also serialises against other processes that open the same
        /// name; the owning thread can acquire it recursively.
        /// </summary>
        private static Mutex _mutex;
        private static Timer _timer;
        private static SecureHttpServer _httpServer;
        /// <summary>
        /// Maps each channel token to its Encryption; OpenSecureChannel adds entries and OnTimer
        /// removes them.
        /// </summary>
        private static Dictionary<string, Encryption> _secureChannelDictionary;
        /// <summary>
        /// Maps each split-upload GUID to the URL text collected so far.
        /// </summary>
        private static Dictionary<string, string> _splitsDictionary;
        private readonly Dictionary<string, IRestService> services;

        public int Port { get; set; }

        public SecureHttpImpl()
        {
            Start();
        }

        public SecureHttpImpl(Dictionary<string, IRestService> services)
        {
            this.services = services;
            Start();
            // Runs after Start because the rule uses the Port that Start sets.
            AddFirewallRule();
        }

        private void AddFirewallRule()
        {
            try
            {
                Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(policyType);

                bool ruleExists = false;
                try
                {
                    // A missing rule makes this lookup throw; the inner catch logs it and leaves
                    // ruleExists false, so the rule gets created.
                    ruleExists = firewallPolicy.Rules.Item("Tallatix myCenter HTTP port") != null;
                }
                catch (Exception ex)
                {
                    Log<SecureHttpImpl>.Error(CultureInfo.InvariantCulture, "Error while checking fw rule existance " + ex, ex);
                }
                // An existing rule with this name is left as it is, even if it names another port.
                if (!ruleExists)
                {
                    Type t = Type.GetTypeFromProgID("HNetCfg.FWRule");
                    INetFwRule rule = (INetFwRule)Activator.CreateInstance(t);
                    rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                    rule.Description = "Erlaubt Zugriff auf die Tallatix myCenter API über das HTTP Protokoll.";
                    rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                    rule.Enabled = true;
                    rule.InterfaceTypes = "All";
                    rule.Name = "Tallatix myCenter HTTP port";
                    rule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                    rule.LocalPorts = Port.ToString(CultureInfo.InvariantCulture);
                    firewallPolicy.Rules.Add(rule);
                }
            }
            catch (Exception ex)
            {
                Log<SecureHttpImpl>.Error(CultureInfo.InvariantCulture, "Error while adding fw rules " + ex, ex);
            }
        }

        ~SecureHttpImpl()
        {
            Dispose(false);
        }

        /// <summary>
        /// The static objects are created on first use only, while the port and the server are set
        /// up again on every call, so a newer instance replaces the shared _httpServer.
        /// </summary>
        private void Start()
        {
            if (_mutex == null)
            {
                _mutex = new Mutex(false, "Lannetra.Service.SecureHttp");
            }
            if (_secureChannelDictionary == null)
            {
                _secureChannelDictionary = new Dictionary<string, Encryption>();
            }
            if (_splitsDictionary == null)
            {
                _splitsDictionary = new Dictionary<string, string>();
            }

            if (_timer == null)
            {
                _timer = new Timer(OnTimer, null, 60 * 10 * 1000, 60 * 10 * 1000); //every 10 min.
            }
            Port = PortProvider.GetPort(2994, "SecureHttp");
            try
            {
                _httpServer = new SecureHttpServer(Port, this, services);
                // Listen blocks until the listener stops, so it gets a thread of its own.
                Thread t = new Thread(_httpServer.Listen);
                t.Start();
            }
            catch (SocketException ex)
            {
                Log<SecureHttpImpl>.Error(CultureInfo.InvariantCulture, "could not open port: " + Port.ToString(CultureInfo.InvariantCulture), ex);
                throw;
            }
        }

        internal static Mutex Mutex
        {
            get { return _mutex; }
        }

        private void OnTimer(object state)
        {
            try
            {
                // Expired tokens are collected first and removed afterwards, because removing from
                // a Dictionary while enumerating its keys throws.
                Mutex.WaitOne();
                List<string> outdated = new List<string>();
                foreach (string token in _secureChannelDictionary.Keys)
                {
                    Encryption encryption = _secureChannelDictionary[token];
                    // The idle time counts from the last encrypt, decrypt or creation.
                    if ((DateTime.Now - encryption.LastActiveTime).TotalHours > 4.0)
                    {
                        outdated.Add(token);
                    }
                }
                foreach (string token in outdated)
                {
                    _secureChannelDictionary.Remove(token);
                }
            }
            finally
            {
                Mutex.ReleaseMutex();
            }
        }

        public string GetHttpAddress()
        {
            // Returns the address of whichever server Start created last.
            return _httpServer.HttpAddress;
        }

        #region HTTP Get Routines

        public static string WebConnectionString
        {
            get
            {
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                foreach (string key in appSettings.AllKeys)
                {
					// Every app setting, value included, is printed to the console during the
					// search.
					Console.WriteLine("Key: {0} Value: {1}", key, appSettings[key]);
					if (key == "ServiceBusUrl")
					{
                        string connectionString = appSettings[key];
                        if (!connectionString.EndsWith("/", StringComparison.Ordinal))
                        {
                            connectionString += "/";
                        }
                        return (IsHttps(connectionString) ? "https://" : "http://") + connectionString;
                    }
				}
                // Reached only when no ServiceBusUrl key exists.
                throw new ArgumentException("ServiceBusUrl not found in app settings");
            }
        }

        private static bool IsHttps(string value)
        {
            return !value.Contains("localhost");
        }

        public Uri GetHostUrl()
        {
            try
            {
                return new Uri(WebConnectionString);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public static SecureChannelInfo OpenSecureChannel()
        {
            try
            {
                Mutex.WaitOne();
                // The GUID string serves both as the channel token and as part of the RSA key
                // container name.
                string token = Guid.NewGuid().ToString();
                Encryption encryption = new Encryption(token);
                _secureChannelDictionary.Add(token, encryption);
                return new SecureChannelInfo(token, encryption.PublicKeyModulus, encryption.PublicKeyExponent);
            }
            finally
            {
                Mutex.ReleaseMutex();
            }
        }

        public static void SetChannelKey(string channelToken, string encryptedSymmetricKey)
        {
            try
            {
                Mutex.WaitOne();
                // An unknown token throws KeyNotFoundException; the finally still releases the
                // mutex.
                _secureChannelDictionary[channelToken].SetSymmetricKey(encryptedSymmetricKey);
            }
            finally
            {
                Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Matches a URL against a template with {name} placeholders and returns their unescaped
        /// values. Literal text before a placeholder is compared ignoring case; a trailing literal
        /// with no placeholder must match exactly and with case. A placeholder followed by more
        /// template text takes URL characters up to the next template character and may not contain
        /// '/'. parameters stays null when the template has no placeholders, and an empty url ends
        /// the loop at once and counts as a match.
        /// </summary>
        public static bool WebGetMatch(string url, string template, out Dictionary<string, string> parameters)
        {
            parameters = null;
            Dictionary<string, string> dict = null;
            while (url.Length > 0)
            {
                //template: da muss ich die Sonderzeichen ({}) erkennen und abschneiden
                //sonst: 1:1 vergleich
                int x = template.IndexOf('{');
                if (x < 0)
                {
                    if (!url.Equals(template))
                    {
                        return false;
                    }
                    url = string.Empty;
                    template = string.Empty;
                }
                else if (url.Length < x)
                {
                    // The URL is too short to hold the literal text that comes before the
                    // placeholder.
                    return false;
                }
                else
                {
                    if (!url.Substring(0, x).Equals(template.Substring(0, x), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return false;
                    }
                    url = url.Substring(x);
                    template = template.Substring(x);

                    //template: suche endung {xyz} und schneide
                    int y = template.IndexOf('}');
                    if (y < 0)
                    {
                        return false;
                    }
                    // Example: url "/abc/channelkey?key=XYZ" against
                    // "/{channel}/channelkey?key={key}". The "/" prefix matches, channel takes
                    // "abc" up to the next '/', the 16-character literal "/channelkey?key="
                    // matches, and key, as the last placeholder, takes "XYZ".
                    string parameterName = template.Substring(1, y - 1);
                    template = template.Substring(y + 1);

                    //suche nächstes vorkommen von template.var_end_char in url
                    string value = null;
                    if (template.Length > 0)
                    {
                        char endChar = template[0];
                        int endValue = url.IndexOf(endChar);
                        if (endValue < 0)
                        {
                            return false;
                        }
                        value = url.Substring(0, endValue);
                        url = url.Substring(endValue);
                        if (value.Contains('/'))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        //nimm url bis / ? & auser gekapselt
                        int startPos = 0;
                        // A last value that begins with '{' may contain '/', '?' or '&' inside its
                        // balanced braces; only the text after the closing brace is checked. For
                        // example "{a/b}" is accepted and "x/y" is not.
                        if ((url.Length > 0) && (url[0] == '{'))
                        {
                            int level = 1;
                            int p;
                            for (p = 1; url.Length > p; p++)
                            {
                                char ch = url[p];
                                if (ch == '{')
                                {
                                    level++;
                                }
                                else if (ch == '}')
                                {
                                    level--;
                                    if (level == 0)
                                    {
                                        break;
                                    }
                                }
                            }
                            startPos = p;
                        }

                        int endValue = url.IndexOfAny(new char[] { '/', '?', '&' }, startPos);
                        if (endValue >= 0)
                        {
                            return false;
                        }
                        value = url;
                        url = string.Empty;
                    }
                    // Values are percent-decoded after the slash checks, so an escaped slash (%2F)
                    // passes them and is restored here.
                    value = Uri.UnescapeDataString(value);
                    if (dict == null)
                    {
                        dict = new Dictionary<string, string>();
                    }
                    // A template that names the same placeholder twice makes Add throw
                    // ArgumentException.
                    dict.Add(parameterName, value);
                }
            }
            parameters = dict;
            return true;
        }

        #endregion

        #region Data contracts

        /// <summary>
        /// A string argument comes back as a quoted JSON string, so ok becomes "ok" with its
        /// quotes.
        /// </summary>
        public static string SerializeToJson(object something)
        {
            if (something == null)
            {
                return "null";
            }
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(something.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, something);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        #endregion

        public static string MyCenterVersion
        {
            get
            {
                return ConfigurationManager.AppSettings["ServiceVersion"];
            }
        }

        public string WebGet(string url)
        {
            string content = null;
            try
            {
                // The whole request, nested service calls included, runs while holding the mutex,
                // so requests are handled one at a time.
                Mutex.WaitOne();
                //version and date
                Dictionary<string, string> parameters;
                // Templates are tried in this order and the first match wins.
                if (WebGetMatch(url, "/ping", out parameters))
                {
                    // The ping answer is built by hand from the ServiceVersion app setting and
                    // today's UTC date in yyyy-MM-dd form.
                    content =
                        "{" +
                        "   \"version\": \"" + MyCenterVersion + "\",\n" +
                        "  \"date\": \"" + DateTime.UtcNow.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo) + "\"\n" +
                        "} ";
                }
                //open a secure channel
                else if (WebGetMatch(url, "/openchannel", out parameters))
                {
                    content = SerializeToJson(OpenSecureChannel());
                }
                //set a symmetrical key on a channel
                else if (WebGetMatch(url, "/{channel}/channelkey?key={key}", out parameters))
                {
                    SetChannelKey(parameters["channel"], parameters["key"]);
                    content = SerializeToJson("ok");
                }

                //community request encrypted
                else if (WebGetMatch(url, "/{channel}/url?url={url}", out parameters) ||
                         WebGetMatch(url, "/{channel}/urlfn/{filename}?url={url}", out parameters))
                {
                    string channel = parameters["channel"];
                    // An unknown channel token throws KeyNotFoundException here, before the inner
                    // try, so only the outer catch sees it.
                    Encryption encryption = _secureChannelDictionary[channel];
                    // Timeouts pass straight up without being logged here; other exceptions are
                    // logged and then rethrown as well.
                    try
                    {
                        string plainUrl = encryption.SymmetricDecrypt(parameters["url"]);
                        // Everything from password= to the end of the URL is masked in the log;
                        // for example "/x?user=a&password=p&y=1" is logged as
                        // "/x?user=a&password=*****".
                        string toLog = Regex.Replace(plainUrl, @"password=.*", "password=*****");
                        Log<SecureHttpImpl>.Info(CultureInfo.InvariantCulture,
                            "Forwarding plain URL " + toLog);
                        // Substring(1) drops the first character of the decrypted URL before it is
                        // handed to the service handler.
                        content = SecureHttpServer.HandleServiceRequest(plainUrl.Substring(1));
                        // Results that start with binary: or direct: are returned unencrypted; any
                        // other result is encrypted with the channel key, Base64-encoded and
                        // wrapped as a JSON string.
                        if (!content.StartsWith("binary:", StringComparison.Ordinal) &&
                            !content.StartsWith("direct:", StringComparison.Ordinal))
                        {
                            content = encryption.SymmetricEncrypt(content);
                            content = SerializeToJson(content);
                        }
                    }
                    catch (TimeoutException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log<SecureHttpImpl>.Error(CultureInfo.InvariantCulture,
                            "Exception while processing request: ", ex);
                        content = "Exception: " + ex.Message;
                        content = encryption.SymmetricEncrypt(content);
                        content = SerializeToJson(content);
                        throw;
                    }
                }
                //start of a split url
                else if (WebGetMatch(url, "/split?first={urlpart}", out parameters))
                {
                    // Example of a split upload: first=/ab returns a GUID g, guid=g&next=cd
                    // appends to it, and guid=g&last=ef yields /abcdef and removes the entry.
                    string guid = Guid.NewGuid().ToString();
                    _splitsDictionary[guid] = parameters["urlpart"];
                    content = SerializeToJson(guid);
                }
                //middle of a split url
                else if (WebGetMatch(url, "/split?guid={guid}&next={urlpart}", out parameters))
                {
                    string guid = parameters["guid"];
                    // An unknown guid throws KeyNotFoundException, because += reads the entry
                    // first.
                    _splitsDictionary[guid] += parameters["urlpart"];
                    content = SerializeToJson(guid);
                }
                //last half of a split url
                else if (WebGetMatch(url, "/split?guid={guid}&last={urlpart}", out parameters))
                {
                    string guid = parameters["guid"];
                    string fullurl = _splitsDictionary[guid] + parameters["urlpart"];
                    _splitsDictionary.Remove(guid);
                    // A URL that begins with /secure has those 7 characters removed and goes
                    // through WebGet again, so /secure/openchannel becomes /openchannel.
                    if (fullurl.StartsWith("/secure", StringComparison.Ordinal))
                    {
                        fullurl = fullurl.Substring(7);
                        // The mutex is released before the nested WebGet, which takes and releases
                        // it itself, and taken again in the finally, so the outer finally still
                        // has one hold to release.
                        Mutex.ReleaseMutex();
                        try
                        {
                            content = WebGet(fullurl);
                        }
                        finally
                        {
                            Mutex.WaitOne();
                        }
                    }
                    else if (!SecureHttpServer.AbortRequest(fullurl.Substring(1)))
                    {
                        // Otherwise the URL without its first character goes to the service
                        // handler, unless AbortRequest returns true, in which case content stays
                        // null.
                        content = SecureHttpServer.HandleServiceRequest(fullurl.Substring(1));
                    }

                }
                //wrong request
                else
                {
                    // An unmatched URL throws, and the catch below rethrows it, so the caller gets
                    // the exception.
                    throw new ArgumentException(url);
                }
            }
            catch (Exception ex)
            {
                content = SerializeToJson("Exception: " + ex.Message);
                throw;
            }
            finally
            {
                Mutex.ReleaseMutex();
            }
            return content;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose stops the shared server; the finalizer path returns at
            // once.
            if (!disposing)
            {
                return;
            }

            _httpServer.StopServer();
        }

        #endregion
    }
}
