/*
 * Validates a requested address and service and turns them into a Scope that records the program,
 * adapter, subnet, ports and network profile. Resolve checks the service name and that the address
 * is a canonical private IPv4 address, then checks the program file. It next finds the matching
 * Ethernet or Wi-Fi adapter that is up, confirms it through GetIfEntry2 and ProfileFor, and
 * derives the subnet from the adapter's mask. Any failed check gives null, which SubnetMask turns
 * into an empty string.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class LanFirewall
{
    const int Inbound = 1, Allow = 1, Block = 0, Tcp = 6, Udp = 17, Any = 256;
    /// <summary>
    /// These are the profile values ProfileFor returns; a result of 0 from it means no connected
    /// network matched the adapter.
    /// </summary>
    const int Private = 2, Public = 4;
    const string Group = "AirView 悦投 · 家庭网络";
    const string PolicyKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

    [DllImport("iphlpapi.dll")]
    static extern uint GetIfEntry2(ref IfRow row);

    internal static string SubnetMask(string address)
    {
        try
        {
            Scope scope = Resolve(address, "phone");
            return scope == null ? "" : scope.Subnet.Split('/')[1];
        }
        catch { return ""; }
    }

    /// <summary>
    /// Looks through the connections for a connected one on the given adapter and maps its
    /// category: 1 gives Private, 0 gives Public, and any other category or no match gives 0.
    /// </summary>
    static int ProfileFor(Guid adapter)
    {
        dynamic manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")));
        IEnumerable connections = manager.GetNetworkConnections();
        foreach (INetworkConnection connection in connections)
        {
            if (connection.GetAdapterId() != adapter || !connection.IsConnected()) continue;
            dynamic network = connection.GetNetwork();
            int category = network.GetCategory();
            switch (category)
            {
                case 1: return Private;
                case 0: return Public;
                default: return 0;
            }
        }
        return 0;
    }

    static Scope Resolve(string address, string service)
    {
        if (service != "airplay" && service != "phone" && service != "dlna") return null;
        IPAddress requested;
        if (!IPAddress.TryParse(address, out requested) || requested.AddressFamily != AddressFamily.InterNetwork
            || requested.ToString() != address) return null;
        byte[] requestedBytes = requested.GetAddressBytes();
        // This is the prefix of the private block the address falls in: 10/8, 172.16 to 172.31 as
        // /12 (240 keeps the top four bits of the second byte), or 192.168/16. Any other address
        // gives 0 and is rejected.
        int prefix = requestedBytes[0] == 10 ? 8 : requestedBytes[0] == 172 && (requestedBytes[1] & 240) == 16 ? 12 : requestedBytes[0] == 192 && requestedBytes[1] == 168 ? 16 : 0;
        if (prefix == 0) return null;
        string program = service == "airplay"
            ? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receiver", AirView.ReceiverFile))
            : Application.ExecutablePath;
        if (!File.Exists(program) || new DriveInfo(Path.GetPathRoot(program)).DriveType == DriveType.Network) return null;
        // Walks from the file up to the drive root, where GetDirectoryName returns null, and
        // rejects the program if any step is a reparse point.
        for (string path = program; path != null; path = Path.GetDirectoryName(path))
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast
                || nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
            IPInterfaceProperties properties = nic.GetIPProperties();
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                if (!unicast.Address.Equals(requested)) continue;
                IfRow row = new IfRow { Index = properties.GetIPv4Properties().Index };
                // Skips the address unless GetIfEntry2 returns 0, the lowest bit of Flags is set,
                // and the row's GUID equals the adapter's Id.
                if (GetIfEntry2(ref row) != 0 || (row.Flags & 1) == 0 || row.Id != new Guid(nic.Id)) continue;
                int profile = ProfileFor(row.Id);
                if (profile == 0) return null;
                byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                uint bits = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(mask, 0));
                // The mask must be at least as long as the block's prefix (for 192.168, bits >=
                // 0xFFFF0000), at most /30, and contiguous. Only then is ~bits plus one a power of
                // two, so for 0xFFFFFF00 the check is 0xFF & 0x100, which is 0.
                if (bits < unchecked((uint)(-1 << (32 - prefix))) || bits > 4294967292u || (~bits & ~bits + 1) != 0) return null;
                byte[] network = requested.GetAddressBytes();
                for (int i = 0; i < network.Length; i++) network[i] &= mask[i];
                return new Scope
                {
                    Program = program, Adapter = nic.Name, Address = address, Service = service,
                    Ports = service == "phone" ? new[] { "7190" } : service == "dlna" ? new[] { "7191", "1900" } : new[] { "7100-7101", "7100-7102", "5353" },
                    Profile = profile, Subnet = new IPAddress(network) + "/" + unicast.IPv4Mask
                };
            }
        }
        return null;
    }

    static object Create(string progId)
    {
        // The true argument makes an unregistered ProgID throw instead of returning null.
        return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
    }

    static bool Same(string a, string b)
    {
        // Ordinal, case-insensitive comparison.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
