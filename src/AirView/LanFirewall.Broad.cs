static partial class LanFirewall
{
    // True when a firewall rule applies to every scope (Any/*/empty).
    static bool Broad(dynamic rule)
    {
        // Members bind at run time on the dynamic rule; addresses must equal "*" exactly, and
        // ports are checked only when Protocol differs from Any.
        return rule.LocalAddresses == "*" && rule.RemoteAddresses == "*" && rule.Interfaces == null &&
               Same(rule.InterfaceTypes, "All") &&
               string.IsNullOrEmpty(rule.ServiceName) &&
               (rule.Protocol == Any || (rule.LocalPorts == "*" && rule.RemotePorts == "*"));
    }
}
