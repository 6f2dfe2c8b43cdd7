using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace StudyGuard
{
    /// <summary>
    /// Where the official installation lives. The setup program records the install folder as the
    /// string value HKLM\SOFTWARE\ZenveraStudyGuard\InstallDirectory in the 64-bit registry view
    /// (RegistryKeyPath / RegistryValueName / RegistryView below) and removes it on uninstall;
    /// without a record the default is %ProgramFiles%\ZenveraStudyGuard.
    /// </summary>
    public static class InstallationLocation
    {
        public const string RegistryKeyPath = @"SOFTWARE\ZenveraStudyGuard";
        public const string RegistryValueName = "InstallDirectory";
        public const RegistryView View = RegistryView.Registry64;
        public const string DefaultFolderName = "ZenveraStudyGuard";

        /// <summary>The recorded install folder, else the default one (which may not exist).</summary>
        public static string ResolveDirectory()
        {
            return Recorded() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DefaultFolderName);
        }

        /// <summary>The recorded install folder when it exists on disk; null when not installed.</summary>
        public static string ResolveExistingDirectory()
        {
            var directory = Recorded();
            return directory != null && Directory.Exists(directory) ? directory : null;
        }

        /// <summary>
        /// Full paths compared without case and without trailing separators; false when either is
        /// missing.
        /// </summary>
        public static bool SameDirectory(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try { return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return false; }
        }

        /// <summary>
        /// The per-machine folder where updates are staged, backed up and restored, kept apart from
        /// the install folder and on its volume, as whole folders are moved between the two:
        /// %ProgramData%\ZenveraStudyGuard\Updates when both are on one volume, else the install
        /// folder's name with ".Updates" beside it.
        /// </summary>
        public static string WorkRootFor(string installDirectory, string commonAppData)
        {
            string install = Normalize(installDirectory);
            if (string.Equals(Volume(install), Volume(commonAppData), StringComparison.OrdinalIgnoreCase)) return Path.Combine(commonAppData, DefaultFolderName, "Updates");
            return install + ".Updates";
        }

        /// <summary>The root of the mounted volume that holds path (the longest one that contains it).</summary>
        private static string Volume(string path)
        {
            string full = Path.GetFullPath(path);
            try
            {
                return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName)
                    .Where(root => full.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || SameDirectory(full, root))
                    .OrderByDescending(root => root.Length).FirstOrDefault() ?? Path.GetPathRoot(full);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return Path.GetPathRoot(full); }
        }

        private static string Recorded()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, View))
                using (var key = root.OpenSubKey(RegistryKeyPath))
                {
                    var value = key == null ? null : key.GetValue(RegistryValueName) as string;
                    return string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) ? null : value;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { return null; }
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
    }
}
