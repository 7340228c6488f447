/*
 * Holds a host name and address, and finds the machine's address by resolving its own host name
 * through DNS.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CalnoLix
{
    public class NetworkConnection
    {
        public string Hostname { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Returns the first IPv4 entry in resolution order; IPv6 entries are skipped, and having
        /// none throws.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
