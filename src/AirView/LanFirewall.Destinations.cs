/*
 * Builds a rule's comma-separated destination list: the scope's address, sometimes followed by one
 * multicast address.
 */

internal static partial class LanFirewall
{
    private static string Destinations(Scope scope, int index)
    {
        // Index 2 appends an address for any service, index 1 only for dlna, and other indexes
        // return the bare address.
        return scope.Address + (index == 2 ? ",224.0.0.251"
            : scope.Service == "dlna" && index == 1
                ? ",239.255.255.250" : "");
    }
}
