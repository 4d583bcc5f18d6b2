using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cafe.Agent.Service;

/// <summary>
/// The agent's entries in the installed-apps list (HKLM\…\Uninstall, 64- and 32-bit views): those
/// whose DisplayName starts with the product's name. Windows lists an entry unless its
/// <c>SystemComponent</c> DWORD is 1, so hiding sets that value and showing removes it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UninstallEntry
{
    private const string Product = "CafeAgent";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Hidden = "SystemComponent";

    private UninstallEntry()
    {
    }

    public static UninstallEntry Machine() => new();

    /// <summary>Shows or hides the entries; the number of entries that changed.</summary>
    public int SetVisible(bool visible)
    {
        int changed = 0;
        // On a 32-bit Windows both views are the same key: the second pass then finds nothing left
        // to change, so nothing is counted twice.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) continue;
            foreach (string name in uninstall.GetSubKeyNames())
            {
                using RegistryKey? entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is not string display
                    || !display.StartsWith(Product, StringComparison.OrdinalIgnoreCase))
                    continue;
                bool hidden = entry.GetValue(Hidden) is int n && n == 1;
                if (hidden != visible) continue;
                // Opened for writing only once a change is due: most entries are never touched.
                using RegistryKey? writable = uninstall.OpenSubKey(name, writable: true);
                if (writable is null) continue;
                if (visible) writable.DeleteValue(Hidden, throwOnMissingValue: false);
                else writable.SetValue(Hidden, 1, RegistryValueKind.DWord);
                changed++;
            }
        }

        return changed;
    }
}
