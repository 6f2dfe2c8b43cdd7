using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using StudyGuard.Updates;
using Xunit;

namespace StudyGuard.Tests
{
    public class UpdateSecurityTests : IDisposable
    {
        static readonly string[] Required = { "StudyGuard.exe", "StudyGuard.Agent.exe", "StudyGuard.Watch.exe", "StudyGuard.Setup.exe", "StudyGuard.Updater.exe", "StudyGuard.Core.dll", "StudyGuard.Updates.dll", "assets/presence.html" };
        readonly string folder = Path.Combine(Path.GetTempPath(), "sg-update-" + Guid.NewGuid().ToString("N"));

        public UpdateSecurityTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        string Zip(params string[] extraEntries)
        {
            var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var name in Required.Concat(extraEntries))
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("content of " + name);
            return path;
        }

        static SignedRelease ReleaseFor(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
                return new SignedRelease { Version = "9.0.0.0", Url = "https://updates.example/p.zip", Size = stream.Length, Sha256 = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant() };
        }

        [Fact]
        public void GoodPackageIsHashCheckedAndExtracted()
        {
            var zip = Zip("docs/readme.txt");
            UpdateSecurity.VerifyPackage(zip, ReleaseFor(zip));
            var target = Path.Combine(folder, "payload");
            UpdateSecurity.ExtractVerifiedArchive(zip, target);
            Assert.Equal("content of StudyGuard.exe", File.ReadAllText(Path.Combine(target, "StudyGuard.exe")));
            Assert.Equal("content of docs/readme.txt", File.ReadAllText(Path.Combine(target, "docs", "readme.txt")));
            Assert.Throws<InvalidDataException>(() => UpdateSecurity.ExtractVerifiedArchive(zip, target));
        }

        [Fact]
        public void PackageWithOtherHashOrSizeIsRefused()
        {
            var zip = Zip();
            var release = ReleaseFor(zip);
            release.Sha256 = new string('0', 64);
            Assert.Equal("更新包哈希验证失败。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyPackage(zip, release)).Message);
            release = ReleaseFor(zip);
            release.Size++;
            Assert.Equal("更新包长度与签名清单不符。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyPackage(zip, release)).Message);
            Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyPackage(zip + ".missing", ReleaseFor(zip)));
        }

        [Theory]
        [InlineData("../evil.txt")]
        [InlineData("/abs.txt")]
        [InlineData("a/../../evil.txt")]
        [InlineData("con.txt")]
        [InlineData("dir/name. ")]
        [InlineData("a:b.txt")]
        [InlineData("STUDYGUARD.EXE")]
        public void UnsafeEntryRefusesTheWholeArchive(string entry)
        {
            var zip = Zip(entry);
            Assert.Throws<InvalidDataException>(() => UpdateSecurity.ValidateArchive(zip, false));
            var target = Path.Combine(folder, "payload");
            Assert.Throws<InvalidDataException>(() => UpdateSecurity.ExtractVerifiedArchive(zip, target));
            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public void LinksAndMissingApplicationFilesAreRefused()
        {
            var zip = Path.Combine(folder, "link.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
            Assert.Equal("更新包不允许符号链接或特殊文件。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.ValidateArchive(zip, false)).Message);

            var partial = Path.Combine(folder, "partial.zip");
            using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create)) archive.CreateEntry("StudyGuard.exe");
            UpdateSecurity.ValidateArchive(partial, false);
            Assert.StartsWith("更新包缺少必要文件：", Assert.Throws<InvalidDataException>(() => UpdateSecurity.ValidateArchive(partial, true)).Message);
        }

        [Fact]
        public void SafeEntryPathStaysUnderTheRoot()
        {
            Assert.Equal(Path.Combine(folder, "assets", "presence.html"), UpdateSecurity.SafeEntryPath(folder, "assets/presence.html"));
            Assert.Throws<InvalidDataException>(() => UpdateSecurity.SafeEntryPath(folder, "a\\b.txt"));
        }

        static string Envelope(string payload, string signature)
        {
            return "{\"payload\":\"" + payload + "\",\"signature\":\"" + signature + "\"}";
        }

        [Fact]
        public void MalformedEnvelopeIsRefusedBeforeTheSignatureCheck()
        {
            const string key = "<RSAKeyValue><Modulus>AQAB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":\"9.0.0.0\"}"));
            var version = new Version(1, 0, 0, 0);
            Assert.Equal("更新签名清单格式无效。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyEnvelope(Envelope("", "AAAA"), key, version)).Message);
            Assert.Equal("更新签名清单格式无效。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyEnvelope(Envelope(new string('A', 24004), "AAAA"), key, version)).Message);
            Assert.Equal("更新清单编码无效。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyEnvelope(Envelope("***", "AAAA"), key, version)).Message);
            Assert.Equal("安装包中的更新公钥无效，不得包含私钥。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyEnvelope(Envelope(payload, "AAAA"), key.Replace("</Exponent>", "</Exponent><D>AQAB</D>"), version)).Message);
            Assert.Equal("更新信息过大或为空。", Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyEnvelope(null, key, version)).Message);
            Assert.ThrowsAny<Exception>(() => UpdateSecurity.VerifyEnvelope("{not json", key, version));
            Assert.Throws<ArgumentNullException>(() => UpdateSecurity.VerifyEnvelope(Envelope(payload, "AAAA"), key, null));
        }

        [Fact]
        public void UpdateAddressesMustBePlainHttps()
        {
            Assert.Equal("updates.example", UpdateSecurity.RequireHttps("https://updates.example/m.json").Host);
            foreach (var bad in new[] { "http://updates.example/m.json", "https://203.0.113.5/m.json", "https://u:p@updates.example/", "https://updates.example:8443/", "https://updates.example/#x", " https://updates.example/" })
                Assert.Throws<InvalidDataException>(() => UpdateSecurity.RequireHttps(bad));
        }

        [Fact]
        public void MissingSourceIsEmptyAndUnconfigured()
        {
            var source = UpdateSecurity.ReadSource(Path.Combine(folder, "updates.json"));
            Assert.False(UpdateSecurity.IsConfigured(source));
            File.WriteAllText(Path.Combine(folder, "updates.json"), "{\"manifestUrl\":\"https://updates.example/m.json\",\"publicKeyXml\":\"<RSAKeyValue/>\"}");
            Assert.True(UpdateSecurity.IsConfigured(UpdateSecurity.ReadSource(Path.Combine(folder, "updates.json"))));
        }

        [Fact]
        public void RestorePutsThePreviousVersionBack()
        {
            var install = Path.Combine(folder, "install");
            var work = Path.Combine(folder, "work");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "StudyGuard.exe"), "new");
            Directory.CreateDirectory(Path.Combine(work, "previous"));
            File.WriteAllText(Path.Combine(work, "previous", "StudyGuard.exe"), "old");
            UpdateRecoveryFiles.Restore(install, work);
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "StudyGuard.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Directory.GetDirectories(work, "failed-*").Single(), "StudyGuard.exe")));
            Assert.Throws<InvalidDataException>(() => UpdateRecoveryFiles.Restore(install, Path.Combine(install, "work")));
        }
    }
}
