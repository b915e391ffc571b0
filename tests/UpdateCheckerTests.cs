using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        [Fact]
        public void ManifestRulesRejectBadVersionsAddressesAndHashes()
        {
            World.Serve(new Dictionary<string, byte[]>());
            var baseUrl = Environment.GetEnvironmentVariable("HW_UPDATE_BASE_URL");
            var hash = new string('a', 64);
            Func<string, string, string, string> manifest = (version, download, packageUrl) =>
                "{\"version\":\"" + version + "\",\"downloadUrl\":\"" + download + "\",\"sha256\":\"" + hash + "\",\"sizeBytes\":5" +
                (packageUrl == null ? "" : ",\"updatePackage\":{\"url\":\"" + packageUrl + "\",\"sha256\":\"" + hash + "\",\"sizeBytes\":5}") + "}";
            var setup = baseUrl + "releases/hw-action-group-1.85-setup.exe";
            var package = baseUrl + "releases/hw-action-group-1.85-update.zip";
            Assert.Equal(package, UpdateFeed.ParseManifest(manifest("1.85", setup, package)).Package.Url);
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(manifest("1.8", setup, null)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(manifest("1.85", "http://elsewhere.invalid/x.exe", null)));
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(manifest("1.85", setup, "http://elsewhere.invalid/x.zip")));
            hash = "xyz";
            Assert.Throws<InvalidDataException>(() => UpdateFeed.ParseManifest(manifest("1.85", setup, null)));
        }
    }
}
