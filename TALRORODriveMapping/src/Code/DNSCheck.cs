/*
 * Reports whether a reverse DNS lookup of the given address succeeds, treating any thrown
 * exception as failure.
 */
using System;
using System.Net;

namespace TALRORO.DriveMapping.Code
{
    public class DNSCheck
    {

        public static bool Ceck(string host)
        {
            bool ok = false;
            try
            {
                // Takes an IP address string, not a host name.
                IPHostEntry dns_test = System.Net.Dns.GetHostByAddress(host);
                ok = dns_test != null;
            }
            catch (Exception)
            {
            }

            return ok;
        }
    }
}
