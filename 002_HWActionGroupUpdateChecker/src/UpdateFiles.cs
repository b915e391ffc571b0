/*
 * Installs a newer version of a plug-in script into an install directory as a small journaled
 * transaction, holding an exclusive lock file. Apply validates the new version text and first
 * finishes any earlier interrupted run. It then stages the script from the zip and the version
 * text into a work directory, backs up both installed files, writes a ready marker, replaces the
 * installed files, and renames a pending marker to committed. RecoverInterruptedUpdate reads those
 * markers. GetInstalledVersion and Apply call it first, and Apply calls it again after a failure:
 * ready without committed restores the backups, and the work directory is then cleared.
 * HasPlainItem checks paths and rejects links and unexpected item kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace HWActionGroupUpdateChecker
{
    internal static class UpdateFiles
    {
        /// <summary>
        /// Allows a major number with no leading zero of up to nine digits, which fits Version's
        /// int, and exactly two minor digits. So "3.07" passes, while "03.07" and "3.7" fail. \A
        /// and \z keep a trailing newline from matching.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"\A(?:0|[1-9][0-9]{0,8})\.[0-9]{2}\z");
        private const string MainName = "HWActionGroup_Main.mse";
        private const string VersionName = "HWActionGroup_InstalledVersion.txt";
        private const string WorkName = ".HWActionGroup-update";
        private const string LockName = ".HWActionGroup-update.lock";
        /// <summary>
        /// Markers in the work directory. ready means both backups are on disk and replacement may
        /// start. committed means both files are installed. committed.tmp is written and then
        /// renamed, so committed only appears complete.
        /// </summary>
        private const string ReadyName = "ready";
        private const string CommittedName = "committed";
        private const string PendingCommitName = "committed.tmp";
        /// <summary>
        /// Scratch copy used by RestoreFile, so the backup itself stays intact until cleanup.
        /// </summary>
        private const string RestoreName = "restore.tmp";
        /// <summary>
        /// 26,214,400 bytes. This caps both the zip file and the declared and actual uncompressed
        /// size of its entry.
        /// </summary>
        private const int MaxZipBytes = 25 * 1024 * 1024;
        /// <summary>
        /// The only names CleanWorkDirectory deletes; anything else left in the directory makes its
        /// final Directory.Delete fail.
        /// </summary>
        private static readonly string[] WorkFiles =
        {
            ReadyName, CommittedName, PendingCommitName, RestoreName,
            MainName + ".new", VersionName + ".new",
            MainName + ".bak", VersionName + ".bak"
        };

        /// <summary>
        /// Recovers under the lock before reading, so the returned text reflects restored files
        /// rather than a half-applied update.
        /// </summary>
        internal static string GetInstalledVersion(string installDirectory)
        {
            var root = GetInstallRoot(installDirectory);
            using (OpenUpdateLock(root))
            {
                RecoverInterruptedUpdate(root);
                return ReadInstalledVersion(root);
            }
        }

        /// <summary>
        /// versionText is checked against VersionPattern before anything on disk is touched. The
        /// call returns quietly when the installed version is equal or newer.
        /// </summary>
        internal static void Apply(
            string zipPath,
            string installDirectory,
            string versionText)
        {
            var newVersion = ParseVersion(versionText);
            var root = GetInstallRoot(installDirectory);
            using (OpenUpdateLock(root))
            {
                RecoverInterruptedUpdate(root);
                var currentVersion = ParseVersion(ReadInstalledVersion(root));
                // Example: installed "1.09" and offered "1.10" compare as 1.9 < 1.10, so the
                // update proceeds; offered "1.09" returns here.
                if (newVersion.CompareTo(currentVersion) <= 0)
                {
                    // A concurrent process may have completed this exact update between version polls.
                    return;
                }

                var work = Path.Combine(root, WorkName);
                // Recovery above has removed any earlier work directory, and every staged file is
                // opened with CreateNew, so leftovers would throw instead of being reused.
                Directory.CreateDirectory(work);
                try
                {
                    StageMain(zipPath, Path.Combine(work, MainName + ".new"));
                    WriteText(Path.Combine(work, VersionName + ".new"), versionText);
                    BackUp(root, work, MainName);
                    BackUp(root, work, VersionName);
                    // ready is written only after both backups are flushed. A crash before this
                    // point leaves the installed files untouched, and recovery only deletes the
                    // staged files.
                    WriteText(Path.Combine(work, ReadyName), "1");
                    // From here until committed exists, recovery restores both backups, so the
                    // script and the version file never stay mismatched.
                    ReplaceFile(root, work, MainName, ".new");
                    ReplaceFile(root, work, VersionName, ".new");
                    var pendingCommit = Path.Combine(work, PendingCommitName);
                    WriteText(pendingCommit, "1");
                    File.Move(pendingCommit, Path.Combine(work, CommittedName));
                }
                catch (Exception stageFailure)
                {
                    // No committed marker exists yet, so this rolls back to the backups. If
                    // recovery itself throws, its IOException replaces the original failure.
                    RecoverInterruptedUpdate(root);
                    // Bad package or version data passes through unchanged; other failures become
                    // an IOException carrying the original as inner exception.
                    if (stageFailure is InvalidDataException)
                    {
                        throw;
                    }
                    throw new IOException(
                        "写入插件更新失败。请检查安装目录权限或稍后重试。",
                        stageFailure);
                }

                try
                {
                    // Cleanup failure is ignored because committed is already on disk; the next
                    // recovery sees it and only deletes files.
                    CleanWorkDirectory(work);
                }
                catch (IOException)
                {
                    // Stale files are safely recognized and removed on the next run.
                }
                catch (UnauthorizedAccessException)
                {
                    // The committed update has already been installed.
                }
            }
        }

        /// <summary>
        /// Walks from the given directory up to the volume root, requiring each level to exist as a
        /// real directory rather than a link. For example, C:\A\B checks C:\A\B, C:\A and C:\, and
        /// returns C:\A\B.
        /// </summary>
        private static string GetInstallRoot(string installDirectory)
        {
            var directory = new DirectoryInfo(Path.GetFullPath(installDirectory));
            var root = directory.FullName;
            while (directory != null)
            {
                if (!HasPlainItem(directory.FullName, true))
                {
                    throw new IOException("找不到会玩动作组安装目录。");
                }
                directory = directory.Parent;
            }
            return root;
        }

        /// <summary>
        /// FileShare.None makes a second opener get an IOException while the handle is held, and
        /// disposing the handle releases the lock. The lock file itself is never deleted.
        /// HasPlainItem throws first if a link or directory sits at this path.
        /// </summary>
        private static FileStream OpenUpdateLock(string root)
        {
            var path = Path.Combine(root, LockName);
            HasPlainItem(path, false);
            try
            {
                return new FileStream(
                    path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException failure)
            {
                throw new IOException(
                    "插件正在更新，或安装目录暂时无法写入。请稍后重试。",
                    failure);
            }
        }

        private static Version ParseVersion(string text)
        {
            Version result;
            // null, a pattern mismatch or a TryParse failure all give InvalidDataException.
            if (text == null || !VersionPattern.IsMatch(text) ||
                !Version.TryParse(text, out result))
            {
                throw new InvalidDataException("插件版本号格式无效。");
            }
            return result;
        }

        /// <summary>
        /// The file may hold at most 32 bytes. The text is validated by parsing, but the trimmed
        /// text, not the Version, is returned.
        /// </summary>
        private static string ReadInstalledVersion(string root)
        {
            var path = Path.Combine(root, VersionName);
            RequireFile(path);
            string result;
            using (var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 32)
                {
                    throw new InvalidDataException("已安装的插件版本记录格式无效。");
                }
                using (var reader = new StreamReader(
                    stream, Encoding.UTF8, false))
                {
                    // With BOM detection off, a leading BOM survives decoding and is trimmed here
                    // explicitly.
                    result = reader.ReadToEnd().TrimStart('\uFEFF').Trim();
                }
            }
            ParseVersion(result);
            return result;
        }

        private static void StageMain(string zipPath, string stagedPath)
        {
            RequireFile(zipPath);
            using (var zipStream = new FileStream(
                zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An empty file or one over the cap is rejected before the zip reader parses it.
                if (zipStream.Length <= 0 || zipStream.Length > MaxZipBytes)
                {
                    throw new InvalidDataException("插件更新包大小无效。");
                }

                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Exactly one entry is allowed, and its full name must equal MainName, so
                    // entries inside folders are rejected.
                    if (archive.Entries.Count != 1)
                    {
                        throw new InvalidDataException("插件更新包应只包含一个主脚本文件。");
                    }
                    var entry = archive.Entries[0];
                    // The upper 16 bits of ExternalAttributes are masked with 61440; the result
                    // must be 0 or 32768. The entry is also rejected if the low attributes mark a
                    // directory or a reparse point.
                    var unixMode = entry.ExternalAttributes >> 16;
                    var fileMode = unixMode & 61440;
                    if (entry.FullName != MainName || entry.Length <= 0 ||
                        entry.Length > MaxZipBytes || (entry.ExternalAttributes & (int)(FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                        (fileMode != 0 && fileMode != 32768))
                    {
                        throw new InvalidDataException("插件更新包中的主脚本名称、属性或大小无效。");
                    }

                    using (var input = entry.Open())
                    using (var output = new FileStream(
                        stagedPath, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        // Bytes are counted while copying, so output that runs past or short of
                        // the declared Length is rejected. For example, with Length 1000, a first
                        // read of 1200 bytes throws before anything is written.
                        var buffer = new byte[8192];
                        var total = 0L;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            total += read;
                            if (total > entry.Length)
                            {
                                throw new InvalidDataException("主脚本解压大小与更新包不符。");
                            }
                            output.Write(buffer, 0, read);
                        }
                        if (total != entry.Length)
                        {
                            throw new InvalidDataException("主脚本解压大小与更新包不符。");
                        }
                        // Flushed to disk so the staged script is durable before the ready marker
                        // exists.
                        output.Flush(true);
                    }
                }
            }
        }

        /// <summary>
        /// CreateNew in CopyFile makes an existing backup throw rather than be overwritten.
        /// </summary>
        private static void BackUp(string root, string work, string name)
        {
            var source = Path.Combine(root, name);
            RequireFile(source);
            CopyFile(source, Path.Combine(work, name + ".bak"));
        }

        private static void ReplaceFile(
            string root, string work, string name, string suffix)
        {
            var installed = Path.Combine(root, name);
            RequireFile(installed);
            // A null backup name means the staged file simply takes the installed file's place and
            // is consumed.
            File.Replace(Path.Combine(work, name + suffix), installed, null);
        }

        private static void RecoverInterruptedUpdate(string root)
        {
            var work = Path.Combine(root, WorkName);
            // A missing work directory means no update was in progress.
            if (!HasPlainItem(work, true))
            {
                return;
            }
            try
            {
                // Ready without committed means replacement may be partial, so both files are
                // restored. Committed, or no ready, needs only cleanup.
                if (HasPlainItem(Path.Combine(work, ReadyName), false) &&
                    !HasPlainItem(Path.Combine(work, CommittedName), false))
                {
                    RestoreFile(root, work, MainName);
                    RestoreFile(root, work, VersionName);
                }
                CleanWorkDirectory(work);
            }
            catch (Exception failure)
            {
                // The message names the work directory so the backups can be found by hand.
                throw new IOException(
                    "无法完成上一次插件更新的恢复。备份目录：" + work,
                    failure);
            }
        }

        private static void RestoreFile(string root, string work, string name)
        {
            var backup = Path.Combine(work, name + ".bak");
            RequireFile(backup);
            var installed = Path.Combine(root, name);
            var hasInstalled = HasPlainItem(installed, false);
            // An installed file already equal to its backup is left alone, so running recovery
            // again after a crash mid-restore does no extra work.
            if (hasInstalled && FilesMatch(backup, installed))
            {
                return;
            }

            var restoring = Path.Combine(work, RestoreName);
            if (HasPlainItem(restoring, false))
            {
                File.Delete(restoring);
            }
            // The backup is copied to restore.tmp, which is swapped in, so the backup survives a
            // crash here for the next recovery.
            CopyFile(backup, restoring);
            if (hasInstalled)
            {
                File.Replace(restoring, installed, null);
            }
            else
            {
                File.Move(restoring, installed);
            }
        }

        private static bool FilesMatch(string first, string second)
        {
            using (var firstStream = new FileStream(
                first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var secondStream = new FileStream(
                second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var hash = SHA256.Create())
            {
                // Unequal lengths short-circuit before any hashing; equal lengths compare SHA-256
                // digests.
                if (firstStream.Length != secondStream.Length)
                {
                    return false;
                }
                return Convert.ToBase64String(hash.ComputeHash(firstStream)) ==
                    Convert.ToBase64String(hash.ComputeHash(secondStream));
            }
        }

        private static void CopyFile(string source, string target)
        {
            using (var input = new FileStream(
                source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(
                target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
        }

        private static void WriteText(string path, string text)
        {
            // GetBytes emits no BOM, and the flush forces the marker or text to disk before the
            // next step.
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        private static void CleanWorkDirectory(string work)
        {
            foreach (var name in WorkFiles)
            {
                var path = Path.Combine(work, name);
                if (HasPlainItem(path, false))
                {
                    File.Delete(path);
                }
            }
            // A non-recursive delete, so it fails if the directory holds any name outside
            // WorkFiles.
            Directory.Delete(work);
        }

        private static void RequireFile(string path)
        {
            if (!HasPlainItem(path, false))
            {
                throw new IOException("找不到插件更新所需的文件：" + Path.GetFileName(path));
            }
        }

        /// <summary>
        /// Returns false only when the item is missing. It throws if the item is a reparse point or
        /// is a file where a directory was expected, or the reverse. Other errors, such as denied
        /// access, propagate unchanged.
        /// </summary>
        private static bool HasPlainItem(string path, bool directory)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }

            var isDirectory = (attributes & FileAttributes.Directory) != 0;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || isDirectory != directory)
            {
                throw new IOException("插件更新路径包含链接或意外的文件类型：" + Path.GetFileName(path));
            }
            return true;
        }
    }
}
