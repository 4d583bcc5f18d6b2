using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Cafe.Agent.Core.Connection;

namespace Cafe.Agent.Core;

/// <summary>
/// PC name and MAC of this machine. MAC is the identifier shared with the
/// PXE boot and DHCP reservation, so derive it from the adapter that routes
/// towards the CP instead of from the alphabetically first interface — a
/// virtual switch / Hyper-V / VPN adapter often sorts before the real NIC.
/// </summary>
public sealed class MachineIdentity : IMachineIdentity
{
    private readonly AgentOptions options;

    public MachineIdentity(AgentOptions options) => this.options = options;

    /// <summary>
    /// A configured name wins only when it has non-blank text, and it is trimmed; otherwise the OS
    /// machine name is used.
    /// </summary>
    public string PcName() => !string.IsNullOrWhiteSpace(options.PcName)
        ? options.PcName.Trim()
        : Environment.MachineName;

    public string MacAddress(Uri serverUrl)
    {
        // A configured MAC overrides detection entirely and is only normalized, not checked for
        // length or hex digits.
        if (!string.IsNullOrWhiteSpace(options.MacAddress))
        {
            return Normalize(options.MacAddress);
        }

        // Fallback order: the route towards the CP, then the first physical adapter that is up;
        // with neither, startup fails rather than reporting an empty MAC.
        NetworkInterface nic = InterfaceTowards(serverUrl)
                               ?? FirstPhysical()
                               ?? throw new InvalidOperationException("No network interface with a MAC address");
        return Format(nic.GetPhysicalAddress());
    }

    // The adapter the OS would use to reach the CP: connecting a UDP socket
    // sends no packet but locks down the route, then the NIC owning that
    // local address is the one the PXE boot and DHCP reservation refer to.
    private static NetworkInterface? InterfaceTowards(Uri serverUrl)
    {
        try
        {
            // Only IPv4 is tried; a host that resolves only to IPv6 yields null and falls through
            // to FirstPhysical.
            IPAddress? remote = Dns.GetHostAddresses(serverUrl.DnsSafeHost)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (remote is null)
            {
                return null;
            }

            using System.Net.Sockets.Socket socket = new(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            socket.Connect(remote, serverUrl.Port);
            // After Connect the socket is bound to the local address the routing table picked for
            // the CP.
            IPAddress local = ((IPEndPoint)socket.LocalEndPoint!).Address;
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => HasMac(n) && n.GetIPProperties().UnicastAddresses
                    .Any(u => u.Address.Equals(local)));
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Resolution or routing failure is not fatal here, since the caller still has the
            // physical-adapter fallback.
            return null;
        }
    }

    // Wi-Fi one notch below; virtual and loopback adapters never reach a CP,
    // so keep their MAC out of selection entirely.
    private static NetworkInterface? FirstPhysical() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && HasMac(n)
                    && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                        or NetworkInterfaceType.Wireless80211
                        or NetworkInterfaceType.GigabitEthernet)
        .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        .FirstOrDefault();

    /// <summary>
    /// Six bytes excludes adapters with no hardware address (empty) and those with longer
    /// link-layer addresses.
    /// </summary>
    private static bool HasMac(NetworkInterface n) => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                      && n.GetPhysicalAddress().GetAddressBytes().Length == 6;

    /// <summary>
    /// Lower-case, colon separated: bytes 00 1A 2B 3C 4D 5E give "00:1a:2b:3c:4d:5e".
    /// </summary>
    internal static string Format(PhysicalAddress mac) => string.Join(':',
        mac.GetAddressBytes().Select(b => b.ToString("x2")));

    /// <summary>
    /// Brings a configured "00-1A-2B-3C-4D-5E" to the same form Format produces, so both sources
    /// compare equal.
    /// </summary>
    internal static string Normalize(string mac) => mac.Trim().Replace('-', ':').ToLowerInvariant();
}
