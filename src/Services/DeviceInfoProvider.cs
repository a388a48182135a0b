/*
 * Gathers descriptive facts about this machine: its name, OS text, hardware maker and model from
 * WMI, the assembly version, and the first usable IPv4 network interface. Each lookup that can
 * fail catches exceptions and returns placeholder values instead of throwing.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MidaLix.Services
{
    public static class DeviceInfoProvider
    {
        public static string MachineName => Environment.MachineName;
        public static string OsDescription => RuntimeInformation.OSDescription;
        /// <summary>
        /// Only the prefix changes, so "Microsoft Windows ..." reads as "Windows ...".
        /// </summary>
        public static string OsVersionShort => RuntimeInformation.OSDescription
            .Replace("Microsoft Windows", "Windows").Trim();

        public static (string Manufacturer, string Model) Hardware()
        {
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                using var results = s.Get();
                // Returns from the first result row; if there are no rows, the loop ends and empty
                // strings come back.
                foreach (var o in results)
                {
                    using (o)
                    {
                        return ((o["Manufacturer"]?.ToString() ?? "").Trim(),
                                (o["Model"]?.ToString() ?? "").Trim());
                    }
                }
            }
            catch (Exception) { /* fall through to empty strings */ }
            return ("", "");
        }

        public static string AppVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        public static (string Type, string Name, string Ip) Network()
        {
            try
            {
                // Skips interfaces that are down, loopback or tunnel; the first remaining one in
                // enumeration order that has a non-loopback IPv4 address wins.
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    var ip = n.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily
                                             == System.Net.Sockets.AddressFamily.InterNetwork
                                             && !IPAddress.IsLoopback(a.Address));
                    if (ip is null) continue;
                    // Any other interface type falls back to its enum name.
                    var type = n.NetworkInterfaceType switch
                    {
                        NetworkInterfaceType.Ethernet => "Ethernet",
                        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                        _ => n.NetworkInterfaceType.ToString()
                    };
                    return (type, n.Name, ip.Address.ToString());
                }
            }
            catch (Exception) { }
            // Returned when no interface qualifies or enumeration throws.
            return ("No network", "—", "—");
        }
    }
}
