/*
 * Reports, as a bit mask, which of the app's ports a firewall rule already admits; bit i stands
 * for scope.Ports[i], and any mismatch gives zero.
 */

internal static partial class LanFirewall
{
    private static int Covers(Scope scope, dynamic rule)
    {
        if (Broad(rule))
        {
            // A broad rule for any protocol covers bits 0 to 2, a TCP-only one covers bit 0, and
            // any other covers bits 1 and 2.
            if (rule.Protocol == Any)
                return 7;
            if (rule.Protocol == Tcp)
                return 1;
            return 6;
        }

        if (rule.Grouping != Group || rule.RemoteAddresses != scope.Subnet || rule.RemotePorts != "*"
            || !Same(rule.InterfaceTypes, "All") || !string.IsNullOrEmpty(rule.ServiceName)
            || rule.Profiles != scope.Profile || rule.EdgeTraversal)
            return 0;

        object[] interfaces = rule.Interfaces as object[];
        if (interfaces == null || interfaces.Length != 1 || !Same(interfaces[0] as string, scope.Adapter))
            return 0;

        for (int i = 0; i < scope.Ports.Length; i++)
        {
            // Port 0 needs a TCP rule and later ports need UDP; a rule that matches port 2 returns
            // 4.
            if (rule.Protocol != (i == 0 ? Tcp : Udp) || rule.LocalPorts != scope.Ports[i])
                continue;
            // Removing the host masks lets single addresses compare equal to the expected
            // destination list.
            if (((string)rule.LocalAddresses).Replace("/255.255.255.255", "") == Destinations(scope, i))
                return 1 << i;
        }
        return 0;
    }
}
