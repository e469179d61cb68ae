/*
 * Checks the program's enabled inbound firewall rules on its current profile and returns 0 when
 * every required port is allowed, 1 when traffic is blocked or a port is uncovered, 2 when
 * resolution fails and 4 on a conflicting block rule. In configure mode it adds allow rules for
 * uncovered ports and then disables its own block rules.
 */
using System;
using System.Collections.Generic;

static partial class LanFirewall {
    static int Evaluate(string address, bool configure, string service) {
        var s = Resolve(address, service);
        if (s == null) return 2;
        dynamic fw = Create("HNetCfg.FwPolicy2");
        if (fw.BlockAllInboundTraffic[s.Profile]) return 1;
        dynamic rules = fw.Rules;
        int others = 0;
        var remotes = new HashSet<int>();
        var managed = new List<object>();
        var edge = new HashSet<int>();
        foreach (dynamic r in rules) {
            if (!Same(r.ApplicationName, s.Program) || !r.Enabled || r.Direction != 1 || (r.Profiles & s.Profile) == 0) { continue; }
            var proto = (int)r.Protocol;
            if (proto != Tcp && proto != Udp && proto != Any) { continue; }
            if (proto == Udp && service == "phone") { continue; }
            if (r.Action == 0) {
                // A block rule is accepted only when configuring, when it is the first for its
                // protocol and when IsAutomaticBlock approves it; any other block rule is a
                // conflict.
                if (!configure || !edge.Add(proto) || !IsAutomaticBlock(s, r)) { return 4; }
                managed.Add(r);
            } else {
                int covers = Covers(s, r);
                if (covers == 0 || r.Grouping != Group || Broad(r)) { remotes.Add(proto); }
                others |= covers;
            }
        }
        // One bit per port, matching the masks that Covers returns; for example, three ports give
        // 0b111 = 7.
        int ports = (1 << s.Ports.Length) - 1;
        if (!configure) {
            return (others & ports) == ports ? 0 : 1;
        }
        if (managed.Count != 0 && (remotes.Contains(Any) || edge.Overlaps(remotes) || fw.DefaultInboundAction[s.Profile] != 0)) { return 4; }
        for (int i = 0; i < s.Ports.Length; i++) {
            if ((others & 1 << i) == 0) { rules.Add(MakeRule(s, i)); }
        }
        foreach (dynamic r in managed) { r.Enabled = false; }
        return 0;
    }
}
