/*
 * Checks whether an inbound block rule matches an entry the firewall stored for this program in
 * the registry policy key. The rule is screened by its own properties first, then each value whose
 * name embeds the program path has its pipe-separated fields compared with the rule.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal static partial class LanFirewall
{
    private static bool IsAutomaticBlock(Scope scope, dynamic rule)
    {
        // Only a rule with a specific protocol, exactly the scope's profile and no grouping can
        // qualify.
        if (!Broad(rule) || rule.Protocol == Any || rule.Profiles != scope.Profile || !string.IsNullOrEmpty(rule.Grouping))
            return false;

        string queryUser = rule.Protocol == Tcp ? "TCP Query User" : "UDP Query User";
        string profile = scope.Profile == Public ? "Public" : "Private";

        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey))
        {
            if (key == null)
                return false;

            // Values are named "<protocol> Query User{GUID}<program path>".
            foreach (string name in key.GetValueNames())
            {
                Guid id;
                // For "TCP Query User" (14 characters) and a 20-character path, only 72-character
                // names pass; the GUID must be in braces.
                if (name.Length == queryUser.Length + 38 + scope.Program.Length
                    && name.StartsWith(queryUser, StringComparison.OrdinalIgnoreCase)
                    && Guid.TryParseExact(name.Substring(queryUser.Length, 38), "B", out id)
                    && name.EndsWith(scope.Program, StringComparison.OrdinalIgnoreCase))
                {
                    string data = key.GetValue(name) as string;
                    if (data == null)
                        continue;

                    // A set ignores field order and case, but each expected field must appear
                    // whole.
                    var fields = new HashSet<string>(data.Split('|'), StringComparer.OrdinalIgnoreCase);
                    if (fields.Contains("App=" + scope.Program)
                        && fields.Contains("Name=" + rule.Name)
                        && fields.Contains("Desc=" + rule.Description)
                        && fields.Contains("Action=Block")
                        && fields.Contains("Dir=In")
                        && fields.Contains("Active=TRUE")
                        && fields.Contains("Protocol=" + rule.Protocol)
                        && fields.Contains("Profile=" + profile))
                    {
                        return true;
                    }
                }
            }
        }

        // Reached when no value matches all eight fields.
        return false;
    }
}
