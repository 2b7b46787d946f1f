/*
 * Reads AssemblyMetadata attributes from the executing assembly: a licence key whose presence
 * alone makes Required true, and a fallback key that uses a label when its attribute is absent.
 */
namespace RaceOverlay.Rendering
{
    using System;
    using System.Linq;
    using System.Reflection;

    internal static class AssemblyMetadataReader
    {
        /// <summary>
        /// Returns the value of the first attribute whose key matches, or null when none matches.
        /// </summary>
        private static String ReadMetadata(string key) => Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == key)?.Value;
        public static Boolean Required => LicenceKey != null;
        public static readonly String LicenceKey = ReadMetadata(Localization.Labels.XA());
        public static readonly String FallbackLicenceKey = ReadMetadata(Localization.Labels.Xa()) ?? Localization.Labels.XB();
    }
}
