/*
 * Picks the TCP port for a named service. It first tries a port stored in an XML file under the
 * data directory, then the default port, checking either with a test bind, and finally takes any
 * free port from the system. The file is written only when no port was stored, so a stored port
 * that is busy is replaced for the current run only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Microsoft.Win32;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Service.Intranet.SecureHttp
{
    public static class PortProvider
    {
        public static int GetPort(int defaultPort, string type)
        {
            int port = 0;
            bool createFile = false;
            string filename = ReadPortFromSettingsFile(type, ref port);
            if (port == 0)
            {
                port = defaultPort;
                createFile = true;
            }
            // CheckPortAvailable returns 0 when the bind fails; binding port 0 then lets the
            // system assign any free port, and that port is returned.
            port = CheckPortAvailable(port);
            if (port == 0)
            {
                port = CheckPortAvailable(0); // get a free port
            }
            if (createFile)
            {
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.CreateElement(type);
                doc.AppendChild(node);
                XmlNode n = doc.CreateElement("Port");
                n.InnerText = port.ToString(CultureInfo.InvariantCulture);
                node.AppendChild(n);
                // The saved file has a root element named after type, holding one Port child with
                // the number; any existing file is deleted before saving.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                doc.Save(filename);
            }
            return port;
        }

        public static string ReadPortFromSettingsFile(string type, ref int port)
        {
            string dir;
            // The data directory comes from the first registry key if it exists, otherwise from
            // the second key's root value plus a Daten folder; if neither key exists, reg is null
            // and the call throws.
            using (RegistryKey hklm = Registry.LocalMachine)
            {
                string regPath = "SOFTWARE\\Tallatix\\Tallatix professional\\Verzeichnisse";
                RegistryKey reg = hklm.OpenSubKey(regPath);
                if (reg != null)
                {
                    dir = (string) reg.GetValue("Daten");
                }
                else
                {
                    regPath = "SOFTWARE\\Tallatix\\Server\\Verzeichnisse";
                    reg = hklm.OpenSubKey(regPath);
                    dir = (string) reg.GetValue("DatenRoot");
                    dir = Path.Combine(dir, "Daten");
                }
                reg.Close();
            }
            string subdir = Path.Combine(dir, "FabricHostService");
            Directory.CreateDirectory(subdir);
            string filename = Path.Combine(subdir, type + ".xml");
            if (File.Exists(filename))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);
                // port is left unchanged when the file is missing, so callers pass 0 to detect
                // that case.
                port = Convert.ToInt32(doc.DocumentElement.SelectSingleNode("Port").InnerText, CultureInfo.InvariantCulture);
            }
            return filename;
        }

        private static Int32 CheckPortAvailable(Int32 port)
        {
            try
            {
                IPEndPoint localEp = new IPEndPoint(IPAddress.Any, port);
                // The socket is closed right after binding, so the port is only known to be free
                // at that moment.
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    s.Bind(localEp);
                    port = ((IPEndPoint)s.LocalEndPoint).Port;
                }
            }
            catch (SocketException)
            {
                Log<SecureHttpImpl>.Error(CultureInfo.InvariantCulture, "could not open port: " + port.ToString(CultureInfo.InvariantCulture));
                return 0;
            }
            return port;
        }
    }
}
