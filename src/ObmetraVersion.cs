using System;
using System.Reflection;

namespace TelleBex
{
    /// <summary>
    /// Single source of truth for the release number.
    ///
    /// The version is read from the assembly version (e.g. 3.0.38.0, displayed
    /// as "3.38"). Everything else derives from it.
    /// </summary>
    internal static class ObmetraVersion
    {
        public static readonly Version Assembly =
            typeof(ObmetraVersion).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

        // Build is zero-padded to two digits (3.0.5.0 -> "3.05").
        public static readonly string Display = $"{Assembly.Major}.{Assembly.Build:00}";

        /// <summary>
        /// Relies on Display being initialized above it; e.g. "v3.38".
        /// </summary>
        public static readonly string DisplayV = "v" + Display;

        /// Full 4-part form of the assembly version (e.g. 3.0.38.0).
        public static readonly string AssemblyString = Assembly.ToString();
    }
}
