using System;
using System.Net.NetworkInformation;

namespace SC.Common
{
    /// <summary>
    /// Looks up facts about this host.
    /// </summary>
    public static class ClientHostInfo
    {
        /// <summary>
        /// The machine's DNS domain. A failed lookup throws when throwOnError is set and gives an
        /// empty string otherwise.
        /// </summary>
        public static string GetDNSDomain(bool throwOnError)
        {
            try
            {
                return IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception) when (!throwOnError)
            {
                return string.Empty;
            }
        }
    }
}
