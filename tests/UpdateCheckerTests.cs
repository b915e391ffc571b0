using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using HWActionGroupUpdateChecker;
using Xunit;

namespace HWActionGroup.Tests
{
    public class UpdateCheckerTests
    {
        private static string Receipt(string content)
        {
            var path = Path.Combine(Path.GetTempPath(), "hw-receipt-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, content);
            return path;
        }

        private static string InstallDirectory(string version)
        {
            var directory = Path.Combine(World.Home, "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "HWActionGroup_Main.mse"), "old");
            File.WriteAllText(Path.Combine(directory, "HWActionGroup_InstalledVersion.txt"), version);
            return directory;
        }

        private static UpdateForm Run(string directory)
        {
            var form = new UpdateForm("1.84", new Version(1, 84), directory);
            form.Show();
            World.RunUntilClosed(form, 20);
            return form;
        }

        [Fact]
        public void QuietCheckWritesOnlyIntoAnEmptyReceiptInTheTempFolder()
        {
            World.Serve(new Dictionary<string, byte[]> { { "1.84", null }, { "1.85", World.Package("HWActionGroup_Main.mse") } });
            var receipt = Receipt("");
            World.Main("1.84", "--check", receipt);
            Assert.Equal("available", File.ReadAllText(receipt));

            var used = Receipt("x");
            World.Main("1.84", "--check", used);
            Assert.Equal("x", File.ReadAllText(used));

            var outside = Path.Combine(World.Home, "receipt");
            File.WriteAllText(outside, "");
            World.Main("1.84", "--check", outside);
            Assert.Equal("", File.ReadAllText(outside));

            World.Serve(new Dictionary<string, byte[]> { { "1.84", null } });
            receipt = Receipt("");
            World.Main("1.84", "--check", receipt);
            Assert.Equal("current", File.ReadAllText(receipt));
        }

        [Fact]
        public void WindowDownloadsAndAppliesTheNewerRelease()
        {
            World.Serve(new Dictionary<string, byte[]> { { "1.85", World.Package("HWActionGroup_Main.mse") } });
            var directory = InstallDirectory("1.84");
            var form = Run(directory);
            Assert.True(form.IsDisposed);
            Assert.Equal("-- HWActionGroup_Main.mse new", File.ReadAllText(Path.Combine(directory, "HWActionGroup_Main.mse")));
            Assert.Equal("1.85", File.ReadAllText(Path.Combine(directory, "HWActionGroup_InstalledVersion.txt")));
        }

        [Fact]
        public void AFailedUpdateLeavesTheFilesAndOffersRetry()
        {
            World.Serve(new Dictionary<string, byte[]> { { "1.85", World.Package("HWActionGroup_Main.mse", "extra.txt") } });
            var directory = InstallDirectory("1.84");
            using (var form = Run(directory))
            {
                Assert.False(form.IsDisposed);
                Assert.True(World.Find<Button>(form, "重试").Visible);
                Assert.Equal("old", File.ReadAllText(Path.Combine(directory, "HWActionGroup_Main.mse")));
                Assert.Equal("1.84", File.ReadAllText(Path.Combine(directory, "HWActionGroup_InstalledVersion.txt")));
            }
        }

        [Fact]
        public void AnInterruptedUpdateIsRecoveredOnTheNextStart()
        {
            World.Serve(new Dictionary<string, byte[]> { { "1.84", null } });
            var directory = InstallDirectory("1.85");
            var work = Path.Combine(directory, ".HWActionGroup-update");
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "ready"), "1");
            File.WriteAllText(Path.Combine(work, "HWActionGroup_Main.mse.bak"), "backup");
            File.WriteAllText(Path.Combine(work, "HWActionGroup_InstalledVersion.txt.bak"), "1.84");
            var form = Run(directory);
            Assert.True(form.IsDisposed);
            Assert.Equal("backup", File.ReadAllText(Path.Combine(directory, "HWActionGroup_Main.mse")));
            Assert.Equal("1.84", File.ReadAllText(Path.Combine(directory, "HWActionGroup_InstalledVersion.txt")));
            Assert.False(Directory.Exists(work));
        }

        [Fact]
        public void BadArgumentsShowTheInformationMessage()
        {
            var seen = World.Answer(null, DialogResult.OK);
            World.Main();
            Assert.Equal("会玩动作组 · 更新", seen.Single());
        }

        private static string Manifest(string version, string download, string packageUrl, string hash, long packageSize)
        {
            return "{\"version\":\"" + version + "\",\"downloadUrl\":\"" + download + "\",\"sha256\":\"" + hash + "\",\"sizeBytes\":5" +
                (packageUrl == null ? "" : ",\"updatePackage\":{\"url\":\"" + packageUrl + "\",\"sha256\":\"" + hash + "\",\"sizeBytes\":" + packageSize + "}") + "}";
        }

        private static string Url(string file)
        {
            return World.BaseUrl + "releases/hw-action-group-1.85-" + file;
        }

        [Fact]
        public void ManifestRulesRejectBadVersionsAddressesAndHashes()
        {
            var hash = new string('a', 64);
            Assert.Equal(Url("update.zip"), UpdateFeed.ParseManifest(Manifest("1.85", Url("setup.exe"), Url("update.zip"), hash, 5)).Package.Url);
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(Manifest("1.8", World.BaseUrl + "releases/hw-action-group-1.8-setup.exe", null, hash, 5)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(Manifest("1.85", "http://elsewhere.invalid/x.exe", null, hash, 5)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(Manifest("1.85", Url("setup.exe"), "http://elsewhere.invalid/x.zip", hash, 5)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(Manifest("1.85", Url("setup.exe"), null, "xyz", 5)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(Manifest("1.85", Url("setup.exe"), Url("update.zip"), hash, 25 * 1024 * 1024 + 1)));
        }

        [Fact]
        public void FeedRefusesAnotherContentTypeAndAnOversizeManifest()
        {
            var json = Encoding.UTF8.GetBytes(Manifest("1.85", Url("setup.exe"), null, new string('a', 64), 5));
            Func<UpdateRelease> read = () => UpdateFeed.ReadLatestAsync().GetAwaiter().GetResult();
            Func<string> refused = () => Assert.Throws<InvalidDataException>(read).Message;
            UpdateRelease release = null;
            World.Respond("Content-Type: application/json; charset=utf-8", json, () => release = read());
            Assert.Equal("1.85", release.VersionText);
            World.Respond("Content-Type: text/html", json, () => refused());
            World.Respond("Content-Type: application/json\r\nContent-Length: 16385", json, () => Assert.Equal("版本清单过大。", refused()));
            var padded = json.Concat(Enumerable.Repeat((byte)' ', 16 * 1024)).ToArray();
            World.Respond("Content-Type: application/json", padded, () => Assert.Equal("版本清单过大。", refused()));
        }

        [Fact]
        public void PackageDownloadChecksTheSizeAndTheHash()
        {
            var bytes = World.Package("HWActionGroup_Main.mse");
            World.Serve(new Dictionary<string, byte[]> { { "1.85", bytes } });
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            Func<string, long, string> download = (packageHash, size) =>
            {
                var zip = Path.GetTempFileName();
                var package = UpdateFeed.ParseManifest(Manifest("1.85", Url("setup.exe"), Url("update.zip"), packageHash, size)).Package;
                UpdateFeed.DownloadPackageAsync(package, zip, new Progress<int>()).GetAwaiter().GetResult();
                return zip;
            };
            Func<string, long, string> refused = (packageHash, size) => Assert.Throws<InvalidDataException>(() => download(packageHash, size)).Message;
            Assert.Equal(bytes, File.ReadAllBytes(download(hash, bytes.Length)));
            Assert.Equal("更新包大小与发布清单不一致。", refused(hash, bytes.Length + 1));
            Assert.Equal("更新包校验失败，请重试。", refused(new string('a', 64), bytes.Length));
            World.Respond("Content-Type: application/zip", bytes.Take(bytes.Length - 1).ToArray(), () => Assert.Equal("更新包下载不完整，请重试。", refused(hash, bytes.Length)));
            World.Respond("Content-Type: application/zip", bytes.Concat(new byte[1]).ToArray(), () => Assert.Equal("更新包实际大小超出发布清单。", refused(hash, bytes.Length)));
        }

        [Fact]
        public void ApplyLeavesAnEqualVersionAndRefusesOtherEntriesAndBadVersions()
        {
            var zip = Path.Combine(World.Home, "update-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(zip, World.Package("HWActionGroup_Main.mse"));
            var directory = InstallDirectory("1.84");
            UpdateFiles.Apply(zip, directory, "1.84");
            Assert.Equal("old", File.ReadAllText(Path.Combine(directory, "HWActionGroup_Main.mse")));
            Assert.Throws<InvalidDataException>(() => UpdateFiles.Apply(zip, directory, "1.9"));
            File.WriteAllBytes(zip, World.Package("other.mse"));
            Assert.Throws<InvalidDataException>(() => UpdateFiles.Apply(zip, directory, "1.85"));
            Assert.Equal("1.84", File.ReadAllText(Path.Combine(directory, "HWActionGroup_InstalledVersion.txt")));
        }
    }
}
