using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cafe.Agent.Core;

/// <summary>
/// Machine configuration written by the installer. Takes precedence over
/// appsettings.json so the installed agent does not depend on a file beside
/// the executable.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryConfigurationSource : IConfigurationSource
{
    public const string DefaultSubKey = @"SOFTWARE\CafeAgent";

    private readonly RegistryKey root;
    private readonly string subKey;

    public RegistryConfigurationSource(RegistryKey root, string subKey)
    {
        this.root = root;
        this.subKey = subKey;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(root, subKey);

    private sealed class Provider : ConfigurationProvider
    {
        private readonly RegistryKey root;
        private readonly string subKey;

        public Provider(RegistryKey root, string subKey)
        {
            this.root = root;
            this.subKey = subKey;
        }

        public override void Load()
        {
            Dictionary<string, string?> values = new(StringComparer.OrdinalIgnoreCase);
            // A missing key leaves Data empty, so the other configuration sources supply every
            // value.
            using (RegistryKey? key = root.OpenSubKey(subKey))
            {
                if (key is not null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        // The options object reads flat names (Agent:PcName);
                        // only string values are taken. Empty or whitespace
                        // values are ignored, so they do not override the
                        // agent's own fallback.
                        if (key.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value))
                        {
                            // Registry value names become keys under the Agent section, e.g. value
                            // ServerUrl binds to Agent:ServerUrl.
                            values["Agent:" + name] = value;
                        }
                    }
                }

                Data = values;
            }
        }
    }
}

/// <summary>The stored machine configuration.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AgentConfigStore
{
    private readonly RegistryKey root;
    private readonly string subKey;
    private readonly bool protect;

    public AgentConfigStore(RegistryKey root, string subKey, bool protect = true)
    {
        this.root = root;
        this.subKey = subKey;
        this.protect = protect;
    }

    public static AgentConfigStore Machine() =>
        new(Registry.LocalMachine, RegistryConfigurationSource.DefaultSubKey);

    /// <summary>
    /// Writes only the given values; null or blank leaves the stored value
    /// untouched, so one command can replace just the server URL or just
    /// the key.
    /// </summary>
    public void Write(string? serverUrl, string? agentKey)
    {
        using (root.CreateSubKey(subKey, writable: true)
               ?? throw new InvalidOperationException($"Cannot create {subKey}")) { }
        // SetAccessControl changes the DACL through this handle, so it needs the change-permissions right.
        using RegistryKey key = root.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                                    RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions)
                                ?? throw new InvalidOperationException($"Cannot open {subKey}");
        // The ACL is applied on every write, so a key that already existed also gets its
        // permissions reset.
        if (protect)
        {
            key.SetAccessControl(ProtectedSecurity());
        }

        if (!string.IsNullOrWhiteSpace(serverUrl))
        {
            // Value names come from nameof on AgentOptions, so they match what the registry
            // provider maps under Agent:.
            key.SetValue(nameof(AgentOptions.ServerUrl), serverUrl.Trim(), RegistryValueKind.String);
        }

        if (!string.IsNullOrWhiteSpace(agentKey))
        {
            key.SetValue(nameof(AgentOptions.AgentKey), agentKey.Trim(), RegistryValueKind.String);
        }
    }

    /// <summary>Deletes the machine configuration (component removal).</summary>
    public void Remove() => root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);

    /// <summary>
    /// The key holds the CP key in plain text and is merged on top of
    /// appsettings.json, so ordinary users must not be able to replace a
    /// value: SYSTEM + Administrators only.
    /// </summary>
    public static RegistrySecurity ProtectedSecurity()
    {
        RegistrySecurity security = new();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (WellKnownSidType sid in new[]
                 {
                     WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid
                 })
        {
            // ContainerInherit only: registry keys have no leaf objects, so ObjectInherit does not
            // apply.
            security.AddAccessRule(new RegistryAccessRule(
                new SecurityIdentifier(sid, null),
                RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }
}

public static class RegistryConfigurationExtensions
{
    public static IConfigurationBuilder AddAgentRegistry(this IConfigurationBuilder builder)
    {
        // Off Windows no source is added, and configuration comes only from the earlier sources.
        if (OperatingSystem.IsWindows())
        {
            // Added last: the registry has the highest precedence.
            builder.Add(new RegistryConfigurationSource(Registry.LocalMachine,
                RegistryConfigurationSource.DefaultSubKey));
        }

        return builder;
    }
}
