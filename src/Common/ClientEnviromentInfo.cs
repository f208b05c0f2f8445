/*
 * Builds one snapshot of this machine: host, user domain and OS strings come from Environment.
 * Then the interfaces are walked in the order the system lists them, and the first usable one
 * fills all network fields together. A value that adapter lacks, such as a second DNS server,
 * becomes an empty string. If no adapter qualifies, the network fields stay null.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SC.Common
{
    /// <summary>
    /// Host, network and operating system values of this machine. The network values are those of
    /// the first interface that is up, is not loopback and has an IPv4 address.
    /// </summary>
    public class ClientEnviromentInfo
    {
        public string HostName { get; private set; }
        public string Domain { get; private set; }
        public string MacAddress { get; private set; }
        public string IPAddress { get; private set; }
        public string SubnetMask { get; private set; }
        public string DefaultGateway { get; private set; }
        public string PreferredDNS { get; private set; }
        public string AlternateDNS { get; private set; }
        public string OS { get; private set; }
        public string ServicePack { get; private set; }

        /// <summary>
        /// Reads the values. A failed network lookup throws when throwOnError is set and leaves
        /// the network values empty otherwise.
        /// </summary>
        public static ClientEnviromentInfo GetEnviromentInfo(bool throwOnError)
        {
            // The Environment values are set before the try, so they are present even when the
            // network walk fails and the error is swallowed.
            ClientEnviromentInfo info = new ClientEnviromentInfo
                                            {
                                                HostName = Environment.MachineName,
                                                Domain = Environment.UserDomainName,
                                                OS = Environment.OSVersion.VersionString,
                                                ServicePack = Environment.OSVersion.ServicePack
                                            };
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    // An adapter with only IPv6 addresses is skipped here, and the walk goes on to
                    // the next one.
                    UnicastIPAddressInformation address = properties.UnicastAddresses.FirstOrDefault(a => IsIPv4(a.Address));
                    if (address == null)
                        continue;

                    // Each MAC byte becomes two uppercase hex digits joined by dashes, so bytes
                    // 0x00, 0x1A, 0xFF give "00-1A-FF"; an adapter without a physical address
                    // gives an empty string.
                    info.MacAddress = string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                    info.IPAddress = address.Address.ToString();
                    info.SubnetMask = Convert.ToString(address.IPv4Mask);
                    // Convert.ToString of a null object gives an empty string, so an adapter with
                    // no IPv4 gateway yields "" rather than null.
                    info.DefaultGateway = Convert.ToString(properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(IsIPv4));
                    IPAddress[] dnsServers = properties.DnsAddresses.Where(IsIPv4).ToArray();
                    info.PreferredDNS = Convert.ToString(dnsServers.ElementAtOrDefault(0));
                    // With one IPv4 DNS server, AlternateDNS is empty; servers past the second are
                    // ignored.
                    info.AlternateDNS = Convert.ToString(dnsServers.ElementAtOrDefault(1));
                    break;
                }
            }
            catch (Exception) when (!throwOnError)
            {
            }
            return info;
        }

        private static bool IsIPv4(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
