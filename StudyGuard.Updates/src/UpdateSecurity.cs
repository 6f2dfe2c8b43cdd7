/*
 * Checks and fetches signed updates. VerifyEnvelope checks a JSON envelope's base64 payload
 * against its RSA signature using the packaged public key, and returns a release record holding an
 * HTTPS URL, a SHA-256 hash and a size. DownloadBytesAsync fetches over HTTPS with bounded
 * redirects, time and size. VerifyPackage then matches the downloaded file against that release's
 * size and hash. ValidateArchive and ExtractVerifiedArchive test every ZIP entry's name, type,
 * count and size before unpacking into a new directory. The shared size constants cap each stage,
 * and the path checks reject network paths and reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace StudyGuard.Updates
{
    public static class UpdateSecurity
    {
        /// <summary>
        /// 262144000 bytes is 250 MiB for a downloaded package; 629145600 bytes is 600 MiB for the
        /// sum of all declared and actually extracted entry sizes.
        /// </summary>
        public const long MaximumPackageBytes = 262144000, MaximumExpandedBytes = 629145600;
        /// <summary>
        /// 64 KiB cap, checked as a UTF-8 byte count in ReadJson and as a file length in
        /// ReadSource.
        /// </summary>
        public const int MaximumEnvelopeBytes = 65536;
        public const int MaximumEntries = 5000;
        public static readonly Version CurrentVersion = typeof(UpdateSecurity).Assembly.GetName().Version;
        public static string InstallDirectory { get { return InstallationLocation.ResolveDirectory(); } }
        public static string WorkRoot { get { return InstallationLocation.WorkRootFor(InstallDirectory, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); } }
        /// <summary>
        /// Oversized text is refused before parsing. MaxItemsInObjectGraph of 100 bounds how many
        /// objects one document can create. The strict UTF-8 encoder throws on unpaired surrogates
        /// rather than substituting characters.
        /// </summary>
        public static T ReadJson<T>(string text) { if (text == null || Encoding.UTF8.GetByteCount(text) > MaximumEnvelopeBytes) throw new InvalidDataException("更新信息过大或为空。"); using (var stream = new MemoryStream(new UTF8Encoding(false,true).GetBytes(text))) return (T)new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 100 }).ReadObject(stream); }
        public static string WriteJson<T>(T value) { using (var stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value); return Encoding.UTF8.GetString(stream.ToArray()); } }
        /// <summary>
        /// A missing file yields an empty, unconfigured source rather than an error, while an
        /// oversized file or one that parses to null throws; CanInitializeSource depends on this
        /// difference.
        /// </summary>
        public static UpdateSource ReadSource(string path) { if (!File.Exists(path)) return new UpdateSource(); if (new FileInfo(path).Length > MaximumEnvelopeBytes) throw new InvalidDataException("更新源配置过大。"); var source = ReadJson<UpdateSource>(File.ReadAllText(path, new UTF8Encoding(false,true))); if (source == null) throw new InvalidDataException("更新源配置无效。"); return source; }
        public static bool IsConfigured(UpdateSource source) { return source != null && !String.IsNullOrWhiteSpace(source.ManifestUrl) && !String.IsNullOrWhiteSpace(source.PublicKeyXml); }
        public static Uri RequireHttps(string text) { Uri uri; if (String.IsNullOrWhiteSpace(text) || text.Length > 4096 || text != text.Trim() || text.Any(char.IsControl) || !Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment) || uri.HostNameType != UriHostNameType.Dns) throw new InvalidDataException("更新地址必须为使用标准端口的 HTTPS 域名地址，不允许账号密码或片段。"); return uri; }
        /// <summary>
        /// Default overload refuses any release not strictly newer than installedVersion.
        /// </summary>
        public static SignedRelease VerifyEnvelope(string envelopeText, string publicKeyXml, Version installedVersion) { return VerifyEnvelope(envelopeText, publicKeyXml, installedVersion, true); }
        public static SignedRelease VerifyEnvelope(string envelopeText, string publicKeyXml, Version installedVersion, bool requireNewer)
        {
            if (installedVersion == null) throw new ArgumentNullException("installedVersion");
            var envelope = ReadJson<ReleaseEnvelope>(envelopeText);
            // Limits on the base64 text are applied before decoding. 24000 characters decode to at
            // most 18000 bytes, which is then cut to 16 KiB below; 1500 characters is ample for a
            // 512-byte signature from a 4096-bit key.
            if (envelope == null || String.IsNullOrEmpty(envelope.Payload) || envelope.Payload.Length > 24000 || String.IsNullOrEmpty(envelope.Signature) || envelope.Signature.Length > 1500) throw new InvalidDataException("更新签名清单格式无效。");
            byte[] payload, signature; try { payload = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); } catch (FormatException) { throw new InvalidDataException("更新清单编码无效。"); }
            if (payload.Length > 16 * 1024 || payload.Length == 0) throw new InvalidDataException("更新清单长度无效。");
            // Rejects XML that names any private-key element or contains "<!" (a DOCTYPE, comment
            // or CDATA) before the key is parsed.
            if (String.IsNullOrWhiteSpace(publicKeyXml) || publicKeyXml.Length > 8192 || Regex.IsMatch(publicKeyXml, @"<\s*(D|P|Q|DP|DQ|InverseQ)\s*>") || publicKeyXml.IndexOf("<!", StringComparison.Ordinal) >= 0) throw new InvalidDataException("安装包中的更新公钥无效，不得包含私钥。");
            // The key is imported into an ephemeral provider without persisting it. Verification
            // covers the exact decoded payload bytes with SHA-256, and keys outside 2048–4096 bits
            // fail like a bad signature.
            try { using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKeyXml); if (rsa.KeySize < 2048 || rsa.KeySize > 4096 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("更新签名验证失败，已拒绝安装。"); } }
            catch (CryptographicException) { throw new InvalidDataException("更新公钥或签名无效，已拒绝安装。"); }
            // The payload is parsed only after its signature checks out, so every field below
            // comes from signed bytes; strict decoding throws on invalid UTF-8.
            var release = ReadJson<SignedRelease>(new UTF8Encoding(false,true).GetString(payload));
            Version version;
            if (release == null || release.Version == null || !Regex.IsMatch(release.Version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5}$") || !Version.TryParse(release.Version, out version) || (requireNewer && version <= installedVersion)) throw new InvalidDataException("发布版本不高于当前版本，已拒绝降级或重复安装。");
            RequireHttps(release.Url);
            // The hash is 64 hex digits in either case; the size must be between 1 byte and
            // MaximumPackageBytes.
            if (release.Sha256 == null || !Regex.IsMatch(release.Sha256, @"^[a-fA-F0-9]{64}$") || release.Size < 1 || release.Size > MaximumPackageBytes) throw new InvalidDataException("更新包哈希或大小无效。");
            return release;
        }
        /// <summary>
        /// Returns true only when the installed source has neither URL nor key and the packaged
        /// source has both. A bad packaged URL or key throws instead of returning false.
        /// </summary>
        public static bool CanInitializeSource(string installedPath, string packagedPath)
        {
            var runtime = ReadSource(installedPath); var package = ReadSource(packagedPath);
            if (!String.IsNullOrWhiteSpace(runtime.ManifestUrl) || !String.IsNullOrWhiteSpace(runtime.PublicKeyXml) || !IsConfigured(package)) return false;
            RequireHttps(package.ManifestUrl);
            // PublicOnly confirms the packaged XML held no private parameters.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(package.PublicKeyXml); if (rsa.KeySize < 2048 || rsa.KeySize > 4096 || !rsa.PublicOnly) throw new InvalidDataException("更新公钥无效。"); }
            return true;
        }
        public static void VerifyPackage(string path, SignedRelease release)
        {
            if (release == null || !File.Exists(path)) throw new InvalidDataException("更新包不存在。");
            RejectReparseAncestors(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Comparing the length first avoids hashing a file that cannot match.
                if (stream.Length != release.Size || stream.Length > MaximumPackageBytes) throw new InvalidDataException("更新包长度与签名清单不符。");
                // BitConverter gives uppercase hex with dashes; after removing the dashes, an
                // ordinal case-insensitive compare accepts lowercase hashes in the manifest.
                using (var sha = SHA256.Create()) { var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); if (!String.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包哈希验证失败。"); }
            }
        }
        // FileStream can open through any symbolic link or junction on the Windows path.
        // Reject each existing ancestor path element first.
        public static void RejectReparseAncestors(string path)
        {
            // The full path removes relative segments. A leading double backslash covers UNC
            // shares and also \\?\ device paths.
            path = Path.GetFullPath(path); if (path.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidDataException("更新文件不可位于网络路径。");
            // Walks from the file up to the drive root; elements that do not exist yet are
            // skipped, so a partly created path still passes.
            for (var item = path; !String.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新路径不允许符号链接或目录联接。");
                // Stops when the parent equals the element; at the root GetDirectoryName returns
                // null, which also ends the loop.
                var parent = Path.GetDirectoryName(item); if (String.Equals(parent, item, StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        public static string SafeEntryPath(string root, string name)
        {
            // Only forward slashes separate parts, and a leading slash or a colon (drive or stream
            // syntax) is refused; names are limited to 200 characters.
            if (String.IsNullOrEmpty(name) || name.Length > 200 || name[0] == '/' || name.IndexOf('\\') >= 0 || name.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0 || name.Any(char.IsControl)) throw new InvalidDataException("更新包包含不安全路径。");
            // A trailing slash marks a directory entry: "lib/a/" becomes ["lib","a"]. "lib//a"
            // yields an empty part that the next check rejects.
            var logical = name.TrimEnd('/'); var parts = logical.Split('/');
            // Windows silently folds trailing dots/spaces and interprets DOS device names.  Reject them before
            // they can collide with a verified top-level file.
            if (parts.Any(part => String.IsNullOrEmpty(part) || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("更新包包含不可用的 Windows 文件名。");
            // The trailing separator stops a sibling like C:\dest2 from passing a prefix test for
            // C:\dest.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(rootFull, String.Join(Path.DirectorySeparatorChar.ToString(), parts)));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包路径越界。");
            return full;
        }
        public static void ValidateArchive(string zipPath, bool requireApplicationFiles)
        {
            using (var stream = File.OpenRead(zipPath)) using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count < 1 || archive.Entries.Count > MaximumEntries) throw new InvalidDataException("更新包文件数量无效。");
                // The temp root is used only for path arithmetic in SafeEntryPath; nothing is
                // written there. With trailing slashes trimmed and case ignored, a file "Lib" and
                // a directory "lib/" collide as duplicates.
                long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var root = Path.Combine(Path.GetTempPath(), "StudyGuard-ZipValidation");
                foreach (var entry in archive.Entries)
                {
                    SafeEntryPath(root, entry.FullName); if (!names.Add(entry.FullName.TrimEnd('/'))) throw new InvalidDataException("更新包包含重复文件名。");
                    // The upper 16 bits of ExternalAttributes carry a Unix mode when the archive
                    // has one; 0xF000 masks its file type.
                    var mode = (entry.ExternalAttributes >> 16) & 0xF000; // Unix type when present
                    // && binds tighter than ||: the entry is refused if its Unix type is neither
                    // regular file (0x8000) nor directory (0x4000), or if the Windows
                    // reparse-point attribute bit 0x400 is set.
                    if (mode != 0 && mode != 0x8000 && mode != 0x4000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("更新包不允许符号链接或特殊文件。");
                    // The subtraction form cannot overflow. With 500 MiB already counted, a 150
                    // MiB entry fails because 500 > 600 − 150.
                    if (entry.Length < 0 || entry.Length > MaximumExpandedBytes || total > MaximumExpandedBytes - entry.Length) throw new InvalidDataException("更新包解压大小超过限制。");
                    total += entry.Length;
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) && entry.Length != 0) throw new InvalidDataException("目录条目不得携带数据。");
                }
                // Required names are matched case-insensitively against entry names without
                // trailing slashes, so they must sit at these exact relative paths.
                if (requireApplicationFiles)
                foreach (var required in new[] { "StudyGuard.exe", "StudyGuard.Agent.exe", "StudyGuard.Watch.exe", "StudyGuard.Setup.exe", "StudyGuard.Updater.exe", "StudyGuard.Core.dll", "StudyGuard.Updates.dll", "assets/presence.html" })
                    if (!names.Contains(required)) throw new InvalidDataException("更新包缺少必要文件：" + required);
            }
        }
        public static void ExtractVerifiedArchive(string zipPath, string destination)
        {
            // Validation only trusts the declared sizes, so the extraction loop below counts
            // actual bytes again.
            ValidateArchive(zipPath, true);
            // Updates must be prepared in an empty destination; reuse could otherwise inherit a stale or malicious tree.
            if (Directory.Exists(destination)) throw new InvalidDataException("解压目标已存在，请重新开始更新。");
            // Reparse ancestors are checked before creation so the new tree cannot be redirected
            // elsewhere.
            RejectReparseAncestors(destination); Directory.CreateDirectory(destination);
            using (var stream = File.OpenRead(zipPath)) using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                long total = 0; foreach (var entry in archive.Entries)
                {
                    var path = SafeEntryPath(destination, entry.FullName);
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // CreateNew throws if a file already exists at the path.
                    using (var input = entry.Open()) using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 * 1024]; int n; long entryTotal = 0;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Stops as soon as an entry inflates beyond its declared length or the
                            // running total passes 600 MiB, before the chunk is written.
                            entryTotal += n; total += n; if (entryTotal > entry.Length || total > MaximumExpandedBytes) throw new InvalidDataException("解压数据超过声明大小。");
                            output.Write(buffer, 0, n);
                        }
                        // An entry that yields fewer bytes than it declared is also refused.
                        if (entryTotal != entry.Length) throw new InvalidDataException("更新文件解压不完整。");
                    }
                }
            }
        }
        // Bounds redirects and final response size; HTTP is rejected.
        public static async Task<byte[]> DownloadBytesAsync(string url, long limit, CancellationToken cancellation, IProgress<long> progress, string destination = null)
        {
            // The limit must be between 1 byte and MaximumPackageBytes.
            if (limit < 1 || limit > UpdateSecurity.MaximumPackageBytes) throw new ArgumentOutOfRangeException("limit");
            var uri = UpdateSecurity.RequireHttps(url);
            // This changes a process-wide setting, adding TLS 1.2 to the protocols every
            // connection may use.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are followed by hand so each hop passes RequireHttps. Without
            // decompression, the counted bytes are exactly the bytes received.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = System.Net.DecompressionMethods.None })
            using (var client = new HttpClient(handler))
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The three-minute deadline spans all hops and the body; the 30-second client
                // timeout applies to each request.
                cancel.CancelAfter(TimeSpan.FromMinutes(3)); client.Timeout = TimeSpan.FromSeconds(30);
                // Up to four requests: the original plus three redirects. A relative Location is
                // resolved against the current URI.
                for (int redirects = 0; redirects <= 3; redirects++)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    try {
                        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
                        try {
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                        {
                            if (redirects == 3 || response.Headers.Location == null) throw new InvalidDataException("更新地址重定向过多或无效。");
                            uri = UpdateSecurity.RequireHttps(new Uri(uri, response.Headers.Location).AbsoluteUri); continue;
                        }
                        // Any status outside 2xx and 3xx throws HttpRequestException here.
                        response.EnsureSuccessStatusCode();
                        // A declared length over the limit fails early; when no length is
                        // declared, the read loop enforces the limit.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > limit) throw new InvalidDataException("下载内容超过允许大小。");
                        // Disposing the response on cancellation unblocks a read that would
                        // otherwise ignore the token.
                        using (cancel.Token.Register(response.Dispose))
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (Stream output = destination == null ? (Stream)new MemoryStream() : new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[64 * 1024]; int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) > 0)
                            {
                                // The check runs before writing: with a limit of 100, 90 bytes
                                // written and a 20-byte chunk, 110 exceeds it and nothing more is
                                // written.
                                if (output.Length + n > limit) throw new InvalidDataException("下载内容超过允许大小。");
                                // Progress receives the cumulative byte count, not the chunk size.
                                output.Write(buffer, 0, n); if (progress != null) progress.Report(output.Length);
                            }
                            return destination == null ? ((MemoryStream)output).ToArray() : null;
                        }
                        } finally { response.Dispose(); }
                    }
                    finally { request.Dispose(); }
                }
                throw new InvalidDataException("更新下载失败。");
            }
        }
    }
}
