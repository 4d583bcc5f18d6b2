using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cafe.Agent.Core;

/// <summary>
/// Users' registry hives by SID: a signed-in user's hive is already under HKEY_USERS; anyone
/// else's NTUSER.DAT is loaded there for the purpose (which needs the backup and restore
/// privileges an elevated process holds) and unloaded when the hive is disposed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUserHives : IUserHives
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>The SIDs of the machine's user profiles (S-1-5-21-…; service profiles are left out).</summary>
    internal static IEnumerable<string> Profiles()
    {
        using var list = Registry.LocalMachine.OpenSubKey(ProfileList);
        return list?.GetSubKeyNames().Where(sid => sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)).ToList()
               ?? [];
    }

    public UserHive Open(string sid)
    {
        if (Registry.Users.OpenSubKey(sid, writable: true) is { } loaded) return new UserHive(loaded);

        string file;
        using (var profile = Registry.LocalMachine.OpenSubKey(ProfileList + "\\" + sid))
        {
            var folder = profile?.GetValue("ProfileImagePath") as string
                         ?? throw new IOException($"No profile folder for {sid}");
            file = Path.Combine(Environment.ExpandEnvironmentVariables(folder), "NTUSER.DAT");
        }
        EnablePrivilege("SeBackupPrivilege");
        EnablePrivilege("SeRestorePrivilege");
        // A name of our own under HKEY_USERS, so a later real logon of the user never meets it.
        var name = "CafeAgent_" + sid;
        var error = RegLoadKey(Registry.Users.Handle, name, file);
        if (error != 0) throw new Win32Exception(error, $"RegLoadKey {file}");
        var root = Registry.Users.OpenSubKey(name, writable: true);
        if (root is null)
        {
            RegUnLoadKey(Registry.Users.Handle, name);
            throw new IOException($"Loaded hive {name} cannot be opened");
        }
        return new UserHive(root, () => RegUnLoadKey(Registry.Users.Handle, name));
    }

    private static void EnablePrivilege(string privilege)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "OpenProcessToken");
        try
        {
            var state = new TokenPrivileges { Count = 1, Attributes = SePrivilegeEnabled };
            if (!LookupPrivilegeValue(null, privilege, out state.Luid)
                || !AdjustTokenPrivileges(token, false, ref state, 0, nint.Zero, nint.Zero)
                // AdjustTokenPrivileges succeeds even when the token lacks the privilege; that shows
                // only as ERROR_NOT_ALL_ASSIGNED.
                || Marshal.GetLastPInvokeError() != 0)
                throw new Win32Exception(Marshal.GetLastPInvokeError(), privilege);
        }
        finally { CloseHandle(token); }
    }

    private const uint TokenAdjustPrivileges = 0x0020, TokenQuery = 0x0008, SePrivilegeEnabled = 0x0002;

    /// <summary>TOKEN_PRIVILEGES with room for one LUID_AND_ATTRIBUTES.</summary>
    // Pack 4: the LUID is two DWORDs, so it sits at offset 4 where a C# long would be padded to 8.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegLoadKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle key, string subKey, string file);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegUnLoadKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle key, string subKey);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivileges state,
        uint length, nint previous, nint returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
