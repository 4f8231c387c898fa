using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;


namespace SydaRen.CommonComponents.Helpers
{
    /// <summary>
    /// A Helper Class for TCPIP Operations
    /// </summary>
    public class TCPIPHelper
    {
        /// <summary>
        /// Return all ip addresses used by the local device
        /// </summary>
        /// <param name="networkInterfaces">An array of network interfaces, in case of a predefined list of network interfces.</param>
        /// <param name="operationalStatus">An array of operational statuses, in case of a predefined list of operationl statuses.</param>
        /// <param name="includeLoopBack">Include loopback addresses in the result.</param>
        /// <returns></returns>
        public static IPAddress[] GetAllIPAddress(NetworkInterface[] networkInterfaces = null, OperationalStatus[] operationalStatus = null, bool includeLoopBack = false)
        {
            // Collects unicast IPv4 addresses, with no duplicates.
            List<IPAddress> ipAddresses = new List<IPAddress>();
            // Starts empty, so an empty array argument gives no interfaces rather than every
            // interface.
            NetworkInterface[] networkInterface = new NetworkInterface[0];
            if (networkInterfaces == null)
                networkInterface = NetworkInterface.GetAllNetworkInterfaces();
            else if (networkInterfaces.Length > 0)
                networkInterface = networkInterfaces;

            // A null or empty status filter means interfaces in any state are kept.
            if (operationalStatus != null && operationalStatus.Length > 0)
            {
                networkInterface = networkInterface.Where(c => operationalStatus.Contains(c.OperationalStatus)).ToArray();
            }

            foreach (NetworkInterface networkInerface in networkInterface)
            {
                // Read IP information from every network interface.
                IPInterfaceProperties properties = networkInerface.GetIPProperties();

                foreach (IPAddressInformation addressInformation in properties.UnicastAddresses)
                {
                    // Keep IP4 Addresses only
                    if (addressInformation.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    // Check loop back addresses
                    if (IPAddress.IsLoopback(addressInformation.Address) && !includeLoopBack)
                        continue;


                    ipAddresses.Add(addressInformation.Address);
                }
            }

            // Convert and return the list
            return ipAddresses.Distinct().ToArray();
        }

        /// <summary>
        /// Convert and return the device's active IP address
        /// </summary>
        /// <returns></returns>
        public static IPAddress[] GetActiveIPAddress()
        {
            // Only Ethernet and Wi-Fi interfaces that are up are used; loopback and IPv6 addresses
            // are skipped.
            List<IPAddress> ipAddresses = new List<IPAddress>();
            // Get all network interfaces
            NetworkInterface[] networkInterface = NetworkInterface.GetAllNetworkInterfaces();
            // Order by type
            networkInterface = networkInterface.Where(c => c.NetworkInterfaceType == NetworkInterfaceType.Ethernet || c.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                                               .Where(c => c.OperationalStatus == OperationalStatus.Up)
                                               .OrderBy(c => c.NetworkInterfaceType)
                                               .ToArray();

            foreach (NetworkInterface networkInerface in networkInterface)
            {
                // Read IP information from every network interface.
                IPInterfaceProperties properties = networkInerface.GetIPProperties();
                foreach (IPAddressInformation addressInformation in properties.UnicastAddresses)
                {
                    // Keep IP4 Addresses only
                    if (addressInformation.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    // Check loop back addresses
                    if (IPAddress.IsLoopback(addressInformation.Address))
                        continue;

                    ipAddresses.Add(addressInformation.Address);
                }
            }

            // Unlike GetAllIPAddress, duplicates are not removed here.
            return ipAddresses.ToArray();
        }

        /// <summary>
        /// Send a Ping operation to an ip address and determine success or failure
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsPingSuccessfull(IPAddress ipAddress)
        {
            // A null reply counts as failure. Errors from GetPingReply still propagate as
            // exceptions.
            PingReply reply = GetPingReply(ipAddress);
            if (reply != null)
                return reply.Status == IPStatus.Success;
            else
                return false;
        }

        /// <summary>
        /// Send a ping operation to an IP address and determine success or failure
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static bool IsPingSuccessfull(string address)
        {
            PingReply reply = GetPingReply(address);
            if (reply != null)
                return reply.Status == IPStatus.Success;
            else
                return false;
        }

        /// <summary>
        /// Send a Ping operation
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static PingReply GetPingReply(string address)
        {
            IPAddress ipAddress = null;
            try
            {
                // The text must be a literal IP address; host names are not resolved here.
                ipAddress = IPAddress.Parse(address);
            }
            catch (Exception)
            {
                // The parse error is replaced by a generic exception and the cause is lost.
                throw new Exception("Invalid IP Address");
            }

            return GetPingReply(ipAddress);
        }

        /// <summary>
        /// Send a Ping operation
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static PingReply GetPingReply(IPAddress ipAddress)
        {
            PingReply reply = null;

            try
            {
                // Ping.Send with only an address uses the library's default timeout and buffer.
                using (Ping ping = new Ping())
                    reply = ping.Send(ipAddress);
            }
            catch (PingException)
            {
                // throw the exception to parent method
                throw new Exception("Ping Operation Failure");
            }

            return reply;
        }

    }
}
