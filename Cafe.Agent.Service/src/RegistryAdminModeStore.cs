using System.Runtime.Versioning;
using Cafe.Agent.Core;
using Microsoft.Win32;

namespace Cafe.Agent.Service;

/// <summary>
/// Admin mode kept as the DWORD <c>AdminMode</c> under HKLM\SOFTWARE\Policies\CafeAgent: only
/// administrators and SYSTEM may write there, so a customer cannot switch it on to be allowed an
/// uninstall, and it outlives the service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryAdminModeStore : IAdminModeStore
{
    private const string SubKey = @"SOFTWARE\Policies\CafeAgent";
    private const string Value = "AdminMode";

    private RegistryAdminModeStore()
    {
    }

    public static RegistryAdminModeStore Machine() => new();

    public bool Load()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(SubKey);
            return key?.GetValue(Value) is int n && n != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public void Save(bool enabled)
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKey, writable: true);
        key.SetValue(Value, enabled ? 1 : 0, RegistryValueKind.DWord);
    }
}
