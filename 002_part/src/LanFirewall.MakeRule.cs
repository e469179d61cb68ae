/*
 * Fills one enabled firewall rule object from a Scope, using the TCP port at index 0 and the UDP
 * port otherwise, and returns it.
 */
using System;
using System.Net.Sockets;

static partial class LanFirewall
{
    private static object MakeRule(Scope scope, int index)
    {
        dynamic rule = Create("HNetCfg.FWRule");
        // Twelve hex digits of a fresh GUID give each rule a distinct name, even when the same
        // port is added twice.
        rule.Name = "AirView 悦投 · " + (index == 0 ? "TCP " : "UDP ") + scope.Ports[index] + " · " + Guid.NewGuid().ToString("N").Substring(0, 12);
        rule.Grouping = Group;
        rule.ApplicationName = scope.Program;
        // ProtocolType.Tcp casts to 6, the IANA protocol number the rule expects.
        rule.Protocol = index == 0 ? (int)ProtocolType.Tcp : Udp;
        rule.LocalPorts = scope.Ports[index];
        rule.LocalAddresses = Destinations(scope, index);
        rule.RemoteAddresses = scope.Subnet;
        rule.Interfaces = new object[] { scope.Adapter };
        rule.Profiles = scope.Profile;
        rule.Direction = 1;
        rule.Action = 1;
        rule.EdgeTraversal = false;
        rule.Enabled = true;
        return rule;
    }
}
