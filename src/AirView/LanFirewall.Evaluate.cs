/*
 * Checks the program's enabled inbound firewall rules on its current profile and returns 0 when
 * every required port is allowed, 1 when traffic is blocked or a port is uncovered, 2 when
 * resolution fails and 4 on a conflicting block rule. In configure mode it adds allow rules for
 * uncovered ports and then disables its own block rules.
 */
using System.Collections.Generic;

static partial class LanFirewall {
    static int Evaluate(string address, bool configure, string service) {
        var scope = Resolve(address, service);
        if (scope == null) return 2;
        dynamic fw = Create("HNetCfg.FwPolicy2");
        if (fw.BlockAllInboundTraffic[scope.Profile]) return 1;
        dynamic rules = fw.Rules;
        int covered = 0;
        var foreign = new HashSet<int>();
        var managed = new List<object>();
        var blocked = new HashSet<int>();
        foreach (dynamic r in rules) {
            if (!Same(r.ApplicationName, scope.Program) || !r.Enabled || r.Direction != Inbound || (r.Profiles & scope.Profile) == 0) { continue; }
            var proto = (int)r.Protocol;
            if (proto != Tcp && proto != Udp && proto != Any) { continue; }
            if (proto == Udp && service == "phone") { continue; }
            if (r.Action == Block) {
                // A block rule is accepted only when configuring, when it is the first for its
                // protocol and when IsAutomaticBlock approves it; any other block rule is a
                // conflict.
                if (!configure || !blocked.Add(proto) || !IsAutomaticBlock(scope, r)) { return 4; }
                managed.Add(r);
            } else {
                int covers = Covers(scope, r);
                if (covers == 0 || r.Grouping != Group || Broad(r)) { foreign.Add(proto); }
                covered |= covers;
            }
        }
        // One bit per port, matching the masks that Covers returns; for example, three ports give
        // 0b111 = 7.
        int ports = (1 << scope.Ports.Length) - 1;
        if (!configure) {
            return (covered & ports) == ports ? 0 : 1;
        }
        if (managed.Count != 0 && (foreign.Contains(Any) || blocked.Overlaps(foreign) || fw.DefaultInboundAction[scope.Profile] != Block)) { return 4; }
        for (int i = 0; i < scope.Ports.Length; i++) {
            if ((covered & 1 << i) == 0) { rules.Add(MakeRule(scope, i)); }
        }
        foreach (dynamic r in managed) { r.Enabled = false; }
        return 0;
    }
}
