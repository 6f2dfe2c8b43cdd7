/*
 * Records a backup directory as a JSON inventory of relative names, sizes and SHA-256 hashes, and
 * later uses that inventory to rebuild an install directory. MarkBackupComplete walks work\backup
 * through Inventory and writes backup.complete.json by way of a ".new" staging file and a move, so
 * the marker appears only once its contents are written. Restore moves a "previous" directory back
 * whole when one exists. Otherwise, only if the install directory is also absent, it reads the
 * marker, checks the backup against it, copies into a fresh staging directory, checks again and
 * moves that into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace StudyGuard.Updates
{
    [DataContract]
    public sealed class UpdateSource
    {
        [DataMember(Name = "manifestUrl")] public string ManifestUrl = "";
        [DataMember(Name = "publicKeyXml")] public string PublicKeyXml = "";
    }

    [DataContract]
    public sealed class ReleaseEnvelope
    {
        [DataMember(Name = "payload")] public string Payload;
        [DataMember(Name = "signature")] public string Signature;
    }

    /// <summary>
    /// Fields map to the JSON keys version, url, sha256 and size through their DataMember names.
    /// </summary>
    [DataContract]
    public sealed class SignedRelease
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")] public long Size;
    }

    /// <summary>
    /// No Name argument is given, so the JSON keys are the field names; Name is a forward-slash
    /// path relative to the backup root and Sha256 is upper-case hex.
    /// </summary>
    [DataContract]
    public sealed class BackupFile
    {
        [DataMember] public string Name;
        [DataMember] public long Size;
        [DataMember] public string Sha256;
    }

    [DataContract]
    public sealed class BackupInventory
    {
        [DataMember] public List<BackupFile> Files;
    }

    public static class UpdateRecoveryFiles
    {
        /// <summary>
        /// An empty backup is refused. CreateNew throws if a staging file already exists, and
        /// File.Move throws if the marker already exists, so a completed marker is never
        /// overwritten.
        /// </summary>
        public static void MarkBackupComplete(string work)
        {
            string backup = Path.Combine(work, "backup");
            BackupInventory inventory = new BackupInventory { Files = Inventory(backup) };
            if (inventory.Files.Count == 0) throw new InvalidDataException("备份为空，不能标记为完成。");
            string marker = Path.Combine(work, "backup.complete.json");
            string staging = marker + ".new";
            using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(BackupInventory));
                serializer.WriteObject(output, inventory);
                // Flushing to disk before the move means the marker's contents are durable by the
                // time the marker becomes visible.
                output.Flush(true);
            }
            File.Move(staging, marker);
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack. It checks every directory and file
        /// with RejectReparseAncestors and throws past 10000 directories, 10000 files or 1 GiB in
        /// total.
        /// </summary>
        private static List<BackupFile> Inventory(string root)
        {
            UpdateSecurity.RejectReparseAncestors(root);
            if (!Directory.Exists(root)) throw new InvalidDataException("备份目录不存在。");
            List<BackupFile> files = new List<BackupFile>();
            long total = 0;
            int directories = 0;
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                UpdateSecurity.RejectReparseAncestors(directory);
                if (++directories > 10000) throw new InvalidDataException("备份目录数量超过限制。");
                foreach (string child in Directory.GetDirectories(directory))
                {
                    UpdateSecurity.RejectReparseAncestors(child);
                    pending.Push(child);
                }
                foreach (string path in Directory.GetFiles(directory))
                {
                    UpdateSecurity.RejectReparseAncestors(path);
                    long size = new FileInfo(path).Length;
                    total += size;
                    // The size is added before the check, so a file that pushes the total past
                    // 1,073,741,824 bytes, or a 10001st file, throws before it is hashed.
                    if (files.Count >= 10000 || total > 1024L * 1024L * 1024L) throw new InvalidDataException("备份数据超过限制。");
                    string hash;
                    using (FileStream input = File.OpenRead(path))
                    using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    // For root C:\w\backup and file C:\w\backup\bin\a.dll, the name becomes
                    // "bin/a.dll".
                    files.Add(new BackupFile
                    {
                        Name = path.Substring(root.Length).TrimStart('\\').Replace('\\', '/'),
                        Size = size,
                        Sha256 = hash
                    });
                }
            }
            // Sorting ignores case and uses ordinal order, so the result does not depend on the
            // order in which directories are enumerated.
            return files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Counts must be equal and every expected name must be distinct and match an actual file
        /// by size and hash. Together these mean no unlisted file in root goes unnoticed.
        /// </summary>
        private static void ValidateInventory(string root, BackupInventory expected)
        {
            if (expected == null || expected.Files == null || expected.Files.Count == 0 || expected.Files.Count > 10000)
                throw new InvalidDataException("备份清单无效。");
            List<BackupFile> actual = Inventory(root);
            if (actual.Count != expected.Files.Count) throw new InvalidDataException("备份文件数量不完整。");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BackupFile entry in expected.Files)
            {
                if (entry == null || !names.Add(entry.Name)) throw new InvalidDataException("备份清单包含重复条目。");
                UpdateSecurity.SafeEntryPath(root, entry.Name);
                BackupFile match = actual.FirstOrDefault(candidate => string.Equals(candidate.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
                if (match == null || match.Size != entry.Size || !string.Equals(match.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("备份完整性校验失败。");
            }
        }

        private static BackupInventory ReadCompleteBackup(string work)
        {
            string marker = Path.Combine(work, "backup.complete.json");
            UpdateSecurity.RejectReparseAncestors(marker);
            // A missing marker means MarkBackupComplete never finished. The size cap is 4L << 20,
            // which is 4 MiB.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 4L << 20)
                throw new InvalidDataException("备份尚未完成，拒绝恢复半成品备份。");
            BackupInventory inventory;
            using (FileStream input = File.OpenRead(marker))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(BackupInventory), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 100000 });
                inventory = (BackupInventory)serializer.ReadObject(input);
            }
            // The inventory is checked against the files now on disk, so changes made after
            // marking are caught before any copy.
            ValidateInventory(Path.Combine(work, "backup"), inventory);
            return inventory;
        }

        public static void Restore(string install, string work)
        {
            // Normalizing and trimming the trailing separator lets the equality and prefix tests
            // below compare like with like. For example, C:\app\ becomes C:\app.
            install = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
            work = Path.GetFullPath(work).TrimEnd(Path.DirectorySeparatorChar);
            // Rejects paths with no parent, identical directories, and either directory nested
            // inside the other, since the moves below would otherwise act on their own ancestors.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(install)) || string.IsNullOrEmpty(Path.GetDirectoryName(work)) ||
                string.Equals(install, work, StringComparison.OrdinalIgnoreCase) ||
                install.StartsWith(work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                work.StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("恢复目录范围无效。");
            UpdateSecurity.RejectReparseAncestors(install);
            UpdateSecurity.RejectReparseAncestors(work);
            string backup = Path.Combine(work, "previous");
            UpdateSecurity.RejectReparseAncestors(backup);
            // The current install, if any, is moved aside under a unique failed- name inside work
            // rather than deleted, and then previous takes its place.
            if (Directory.Exists(backup))
            {
                if (Directory.Exists(install)) Directory.Move(install, Path.Combine(work, "failed-" + Guid.NewGuid().ToString("N")));
                Directory.Move(backup, install);
                return;
            }
            // With no previous directory, an existing install is left untouched.
            if (Directory.Exists(install)) return;
            BackupInventory inventory = ReadCompleteBackup(work);
            // Copying into a uniquely named staging directory means install only appears once it
            // is fully populated. With overwrite set to false, File.Copy throws on any existing
            // target.
            string staging = Path.Combine(work, "restore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            foreach (BackupFile entry in inventory.Files)
            {
                string source = UpdateSecurity.SafeEntryPath(Path.Combine(work, "backup"), entry.Name);
                string target = UpdateSecurity.SafeEntryPath(staging, entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, false);
            }
            // The copied tree is validated against the same inventory before the final move.
            ValidateInventory(staging, inventory);
            Directory.Move(staging, install);
        }
    }
}
