/*
 * Sets the data folder under the machine registry key only when no value is there yet, then runs a
 * SecureHttpImpl with one service named "echo" until Enter is pressed. Leaving the using block
 * disposes the server. EchoService answers each URL with a JSON object that holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannetra.Service.Intranet.SecureHttp;
using Microsoft.Win32;

namespace Example
{
    // Does the host's part: the data folder in the registry, one service of its own, start and stop.
    public static class Program
    {
        public static void Main()
        {
            // CreateSubKey opens the key or creates it. Writing under LocalMachine needs rights to
            // change machine-wide registry settings.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Tallatix\\Tallatix professional\\Verzeichnisse"))
            {
                // A folder that is already set is kept, so running this never replaces an existing
                // configuration.
                if (key.GetValue("Daten") == null)
                {
                    key.SetValue("Daten", Path.Combine(Path.GetTempPath(), "Tallatix", "Daten"));
                }
            }
            // The routing tests show that the dictionary key is the first path segment, so a
            // request to "/echo/x" reaches this service with "/x".
            Dictionary<string, IRestService> services = new Dictionary<string, IRestService> { { "echo", new EchoService() } };
            using (SecureHttpImpl secureHttp = new SecureHttpImpl(services))
            {
                Console.WriteLine("Address: " + secureHttp.GetHttpAddress());
                Console.WriteLine("Host URL: " + secureHttp.GetHostUrl());
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }

    public class EchoService : IRestService
    {
        public string WebGet(string url)
        {
            return "{\"echo\": " + SecureHttpImpl.SerializeToJson(url) + "}";
        }
    }
}
