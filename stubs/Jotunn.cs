// Stand-in for Jotunn, the modding library the plugin depends on: its GUID, the network-compatibility
// attribute and the configuration-manager attributes class that it ships. No behaviour of its own.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

/// <summary>Tags that a configuration manager reads from a setting's description.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
