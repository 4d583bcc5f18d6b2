using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cafe.Agent.Core;

/// <summary>
/// The appearance mode. In kiosk mode the shell is started with <c>--kiosk</c> and each user
/// account on the machine gets the policies that keep a customer inside it (no Task Manager, Run
/// box, Control Panel, lock, password change or log-off); turned off, those policies are removed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class KioskLockdown(RegistryKey machine, string subKey, IUserHives hives, Func<IEnumerable<string>> users)
{
    private const string Policies = @"Software\Microsoft\Windows\CurrentVersion\Policies\";
    private const string ModeValue = "Kiosk";

    // (policy key under Policies, value name); each set to 1 while locked down.
    private static readonly (string Key, string Name)[] Rules =
    [
        ("System", "DisableTaskMgr"),
        ("System", "DisableLockWorkstation"),
        ("System", "DisableChangePassword"),
        ("Explorer", "NoRun"),
        ("Explorer", "NoControlPanel"),
        ("Explorer", "NoLogoff"),
    ];

    public static KioskLockdown Machine() => new(Registry.LocalMachine, RegistryConfigurationSource.DefaultSubKey,
        new WindowsUserHives(), WindowsUserHives.Profiles);

    /// <summary>The mode last set; a machine never configured is a kiosk.</summary>
    public bool Enabled
    {
        get
        {
            using var key = machine.OpenSubKey(subKey);
            return key?.GetValue(ModeValue) is not int mode || mode != 0;
        }
    }

    /// <summary>
    /// Records the mode and applies its policies to every user account; returns how many accounts'
    /// hives were written. A hive that cannot be opened (a broken or locked profile) is skipped
    /// with a line on stderr, so one bad profile does not leave the others unchanged.
    /// </summary>
    public int Apply(bool kiosk)
    {
        using (var key = machine.CreateSubKey(subKey, writable: true))
            key.SetValue(ModeValue, kiosk ? 1 : 0, RegistryValueKind.DWord);
        var written = 0;
        foreach (var sid in users())
        {
            try
            {
                using var hive = hives.Open(sid);
                foreach (var (key, name) in Rules)
                {
                    using var policy = hive.Root.CreateSubKey(Policies + key, writable: true);
                    if (kiosk) policy.SetValue(name, 1, RegistryValueKind.DWord);
                    else policy.DeleteValue(name, throwOnMissingValue: false);
                }
                written++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                          or System.Security.SecurityException or System.ComponentModel.Win32Exception)
            {
                Console.Error.WriteLine($"Kiosk policy not applied for {sid}: {e.Message}");
            }
        }
        return written;
    }
}
