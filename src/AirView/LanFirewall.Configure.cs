/*
 * Checks whether firewall rules let a service accept connections from an address and, as
 * administrator, changes them and rechecks.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal static partial class LanFirewall
{
    /// <summary>
    /// Read-only pass; any exception becomes 1.
    /// </summary>
    internal static int Inspect(string address, string service = "airplay")
    {
        try { return Evaluate(address, false, service); }
        catch { return 1; }
    }

    /// <summary>
    /// Returns 3 for non-administrators before changing anything; a 0 becomes 1 if the read-only
    /// recheck fails.
    /// </summary>
    internal static int Configure(string address, string service = "airplay")
    {
        try
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                if (!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator)) return 3;
            int result = Evaluate(address, true, service);
            return result == 0 && Inspect(address, service) != 0 ? 1 : result;
        }
        catch { return 1; }
    }

    private sealed class Scope
    {
        public string Program, Adapter, Address, Subnet, Service;
        public string[] Ports;
        public int Profile;
    }

    /// <summary>
    /// COM binds these methods by declaration order, so keep that order.
    /// </summary>
    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface INetworkConnection
    {
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetwork();
        [return: MarshalAs(UnmanagedType.VariantBool)] bool IsConnectedToInternet();
        [return: MarshalAs(UnmanagedType.VariantBool)] bool IsConnected();
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
    }

    /// <summary>
    /// Reads three fields at fixed offsets in a 1352-byte row.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1352)]
    private struct IfRow
    {
        [FieldOffset(8)] public int Index;
        [FieldOffset(12)] public Guid Id;
        [FieldOffset(1152)] public byte Flags;
    }
}
