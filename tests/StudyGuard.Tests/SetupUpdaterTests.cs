using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using StudyGuard.Updates;
using Xunit;

namespace StudyGuard.Tests
{
    /// <summary>The setup's and the updater's file steps, on temporary folders.</summary>
    public sealed class SetupUpdaterTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "sg-setup-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private string Folder(string name, params string[] files)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(folder, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return folder;
        }

        private const string Source = "{\"manifestUrl\":\"https://updates.example/m.json\",\"publicKeyXml\":\"<RSAKeyValue/>\"}";

        [Fact]
        public void InstallCopiesPackageAndKeepsInstalledUpdateSource()
        {
            string package = Folder("package", "StudyGuard.exe", "new", "assets/parent-guide.html", "guide", "updates.json", Source);
            string installed = Source.Replace("updates.example", "installed.example");
            string install = Folder("install", "StudyGuard.exe", "old", "updates.json", installed);

            SetupProgram.CopyProgramFiles(package, install);

            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "StudyGuard.exe")));
            Assert.Equal("guide", File.ReadAllText(Path.Combine(install, "assets", "parent-guide.html")));
            Assert.Equal(installed, File.ReadAllText(Path.Combine(install, "updates.json")));
            // A repair started from the install folder has nothing to copy.
            SetupProgram.CopyProgramFiles(install + Path.DirectorySeparatorChar, install);
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "StudyGuard.exe")));
        }

        [Fact]
        public void InstallFolderMustBeNewEmptyOrThisProgram()
        {
            Assert.Null(SetupProgram.ValidateInstallDirectory(Path.Combine(root, "new", "ZenveraStudyGuard")));
            Assert.Null(SetupProgram.ValidateInstallDirectory(Folder("empty")));
            Assert.Null(SetupProgram.ValidateInstallDirectory(Folder("old", "StudyGuard.exe", "old")));
            Assert.NotNull(SetupProgram.ValidateInstallDirectory(Folder("documents", "homework.docx", "x")));
            Assert.NotNull(SetupProgram.ValidateInstallDirectory("relative" + Path.DirectorySeparatorChar + "folder"));
            Assert.NotNull(SetupProgram.ValidateInstallDirectory(" "));
        }

        [Fact]
        public void UninstallRemovesInstallFolder()
        {
            string install = Folder("install", "StudyGuard.exe", "x", "assets/ui/index.html", "x", "updates.json", Source);

            Assert.Empty(SetupProgram.RemoveProgramFiles(install));
            Assert.False(Directory.Exists(install));
        }

        /// <summary>A staged release.zip with the files every package must hold, and its signed release.</summary>
        private SignedRelease Stage(string work, string version)
        {
            string payload = Folder("payload-" + version);
            foreach (string name in new[] { "StudyGuard.exe", "StudyGuard.Agent.exe", "StudyGuard.Watch.exe", "StudyGuard.Setup.exe", "StudyGuard.Updater.exe", "StudyGuard.Core.dll", "StudyGuard.Updates.dll", "assets/presence.html" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(payload, name)));
                File.WriteAllText(Path.Combine(payload, name), version);
            }
            Directory.CreateDirectory(work);
            string zip = Path.Combine(work, "release.zip");
            ZipFile.CreateFromDirectory(payload, zip);
            using (var stream = File.OpenRead(zip))
                return new SignedRelease { Version = version, Url = "https://updates.example/r.zip", Size = stream.Length, Sha256 = Convert.ToHexString(SHA256.HashData(stream)) };
        }

        [Fact]
        public void UpdateFromStagedPackageReplacesInstallAndKeepsUpdateSource()
        {
            string install = Folder("install", "StudyGuard.exe", "1.0", "updates.json", Source);
            string work = Path.Combine(root, "work");
            var release = Stage(work, "2.0");
            int stopped = 0, started = 0;

            UpdaterProgram.Unpack(work, release);
            UpdaterProgram.Replace(install, work, () => stopped++, () => started++, new Progress<string>());

            Assert.Equal("2.0", File.ReadAllText(Path.Combine(install, "StudyGuard.exe")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(install, "assets", "presence.html")));
            Assert.Equal(Source, File.ReadAllText(Path.Combine(install, "updates.json")));
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(work, "previous", "StudyGuard.exe")));
            Assert.True(File.Exists(Path.Combine(work, "backup.complete.json")));
            Assert.Equal(1, stopped);
            Assert.Equal(1, started);
        }

        [Fact]
        public void FailedUpdateIsRestoredAndGuardStartedAgain()
        {
            string install = Folder("install", "StudyGuard.exe", "1.0");
            string work = Path.Combine(root, "work");
            UpdaterProgram.Unpack(work, Stage(work, "2.0"));
            int started = 0;
            // The new service does not start; the second start is the old one's.
            Action start = () => { if (++started == 1) throw new InvalidOperationException("服务无法启动"); };

            var error = Assert.Throws<InvalidOperationException>(() => UpdaterProgram.Replace(install, work, () => { }, start, new Progress<string>()));

            Assert.Contains("已恢复原版本", error.Message);
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(install, "StudyGuard.exe")));
            Assert.False(File.Exists(Path.Combine(install, "StudyGuard.Agent.exe")));
            Assert.Equal(2, started);
        }

        [Fact]
        public void PackageNotMatchingSignedReleaseIsNotUnpacked()
        {
            string work = Path.Combine(root, "work");
            var release = Stage(work, "2.0");
            release.Sha256 = new string('0', 64);

            Assert.Throws<InvalidDataException>(() => UpdaterProgram.Unpack(work, release));
            Assert.False(Directory.Exists(Path.Combine(work, "payload")));
        }
    }
}
