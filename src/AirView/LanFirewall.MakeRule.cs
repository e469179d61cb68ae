/*
 * Fills one enabled firewall rule object from a Scope, using the TCP port at index 0 and the UDP
 * port otherwise, and returns it.
 */
using System;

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
        rule.Protocol = index == 0 ? Tcp : Udp;
        rule.LocalPorts = scope.Ports[index];
        rule.LocalAddresses = Destinations(scope, index);
        rule.RemoteAddresses = scope.Subnet;
        rule.Interfaces = new object[] { scope.Adapter };
        rule.Profiles = scope.Profile;
        rule.Direction = Inbound;
        rule.Action = Allow;
        rule.EdgeTraversal = false;
        rule.Enabled = true;
        return rule;
    }
}
