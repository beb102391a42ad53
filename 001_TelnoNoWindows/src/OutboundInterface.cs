using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelnoNo.Windows;

internal static class OutboundInterface
{
    /// <summary>
    /// The adapter that carries the route to endpoint, or null. Connecting a UDP socket sends
    /// nothing; it only makes the OS pick the route, as SmartDiagnostics does.
    /// </summary>
    public static string? For(IPAddress endpoint)
    {
        try
        {
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new IPEndPoint(endpoint, 9));
            var source = ((IPEndPoint)socket.LocalEndPoint!).Address;
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.Equals(source)))?.Name;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
