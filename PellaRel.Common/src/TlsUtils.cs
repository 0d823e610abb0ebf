/*
 * Returns the TLS 1.1 and TLS 1.2 flags combined with bitwise OR, so a SecurityProtocolType
 * setting can allow both versions.
 */
using System.Net;

namespace PellaRel.Common
{
    public static class TlsUtils
    {
        private static SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
        private static SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;

        public static SecurityProtocolType GetTlsSecurityProtocol()
        {
            return (TlsUtils.Tls11 | TlsUtils.Tls12);
        }
    }
}
