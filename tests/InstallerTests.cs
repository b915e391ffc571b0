extern alias Installer;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mono.Cecil;
using Xunit;
using InstallerForm = Installer::HWActionGroupInstaller.InstallerForm;

namespace HWActionGroup.Tests
{
    public class InstallerTests
    {
        private static Form Open(Form form, params string[] checkedVersions)
        {
            form.Show();
            foreach (var box in World.All(form).OfType<CheckBox>().Where(b => b.Text.StartsWith("3ds Max ")))
                box.Checked = checkedVersions.Contains(box.Text.Substring(8));
            return form;
        }

        private static void Click(Form form, string text)
        {
            World.Find<Button>(form, text).PerformClick();
        }

        [Fact]
        public void OpeningListsTheVersionsFoundInTheUserFolders()
        {
            using (var form = Open(new InstallerForm()))
            {
                Assert.Equal(new[] { "3ds Max 2024", "3ds Max 2025" }, World.All(form).OfType<CheckBox>().Select(b => b.Text).Where(t => t.StartsWith("3ds Max")).ToArray());
                Assert.Contains(World.All(form).OfType<TextBox>(), t => t.Text == World.Root("2025"));
            }
        }

        [Fact]
        public void InstallWritesTheFilesTheAutoStartAndTheIniSettingThenUninstallKeepsTheData()
        {
            var root = World.Root("2024");
            File.WriteAllText(Path.Combine(root, "3dsmax.ini"), "[Directories]\r\nTemp=x\r\n[MAXScript]\r\nLoadStartupScripts=0\r\nOther=y\r\n");
            using (var form = Open(new InstallerForm(), "2024"))
            {
                var seen = World.Answer(form, DialogResult.Yes);
                Click(form, "安装");
                var scripts = Path.Combine(root, "scripts", "HWActionGroup");
                foreach (var name in new[] { "HWActionGroup_Main.mse", "HWActionGroup_Menu.mse", "Uninstall.mse", "HWActionGroupUpdateChecker.exe", "额外插件/ReadMe.txt", "SkinBoneTools_Data.txt" })
                    Assert.True(File.Exists(Path.Combine(scripts, name)), name);
                Assert.Equal("1.84", File.ReadAllText(Path.Combine(scripts, "HWActionGroup_InstalledVersion.txt")));
                Assert.True(File.Exists(Path.Combine(root, "usermacros", "HWActionGroup.mcr")));
                Assert.True(File.Exists(Path.Combine(root, "scripts", "startup", "HWTools_AutoStart.ms")));
                Assert.Contains("Enabled=1", File.ReadAllText(Path.Combine(root, "HWToolsAutoStart.ini")));
                Assert.Equal("[Directories]\r\nTemp=x\r\n[MAXScript]\r\nLoadStartupScripts=1\r\nOther=y\r\n", File.ReadAllText(Path.Combine(root, "3dsmax.ini")));
                Assert.Single(seen);

                File.WriteAllText(Path.Combine(scripts, "SkinBoneTools_Data.txt"), "mine");
                Click(form, "卸载");
                Assert.False(Directory.Exists(scripts));
                Assert.True(File.Exists(Path.Combine(root, "scripts", "startup", "HWActionGroup_RemoveMenuOnce.ms")));
                Assert.False(File.Exists(Path.Combine(root, "scripts", "startup", "HWTools_AutoStart.ms")));

                Click(form, "安装");
                Assert.Equal("mine", File.ReadAllText(Path.Combine(scripts, "SkinBoneTools_Data.txt")));
                Assert.False(File.Exists(Path.Combine(root, "scripts", "startup", "HWActionGroup_RemoveMenuOnce.ms")));
            }
        }

        [Fact]
        public void UninstallWithoutKeepingTheDataLeavesNoBackup()
        {
            var root = World.Root("2025");
            using (var form = Open(new InstallerForm(), "2025"))
            {
                World.Answer(form, DialogResult.Yes);
                Click(form, "安装");
                var data = Path.Combine(root, "scripts", "HWActionGroup", "SkinBoneTools_Data.txt");
                var seeded = File.ReadAllText(data);
                // A backup kept by an earlier uninstall must not come back once the data is dropped.
                File.WriteAllText(data, "old");
                Click(form, "卸载");
                Click(form, "安装");
                World.Find<CheckBox>(form, "卸载时保留").Checked = false;
                Click(form, "卸载");
                Assert.False(File.Exists(Path.Combine(root, "HWActionGroup_UserData", "SkinBoneTools_Data.txt")));
                Assert.False(Directory.Exists(Path.Combine(root, "scripts", "HWActionGroup")));
                Click(form, "安装");
                Assert.Equal(seeded, File.ReadAllText(data));
            }
        }

        [Fact]
        public void TargetValidationStopsBeforeAnythingIsWritten()
        {
            using (var form = Open(new InstallerForm()))
            {
                var seen = World.Answer(form, DialogResult.No);
                Click(form, "安装");
                Assert.Equal("会玩动作组", seen.Single());

                var box = World.All(form).OfType<CheckBox>().First(b => b.Text == "3ds Max 2024");
                box.Checked = true;
                var path = World.All(form).OfType<TextBox>().First(t => t.Text == World.Root("2024"));
                path.Text = Path.Combine(World.Home, "missing");
                Click(form, "安装");
                Assert.StartsWith("未找到用户目录", seen[1]);

                var other = Path.Combine(World.Home, "other");
                Directory.CreateDirectory(other);
                path.Text = other;
                Click(form, "安装");
                Assert.StartsWith("确认目录", seen[2]);
                Assert.False(Directory.Exists(Path.Combine(other, "scripts")));
            }
        }

        [Fact]
        public void AnExtrasEntryOutsideItsFolderStopsTheInstall()
        {
            // The same installer with its extras archive swapped for one whose entry climbs out
            // with "../", which the install resolves like "..\" on Windows.
            var crafted = Path.Combine(World.Home, "crafted-" + Guid.NewGuid().ToString("N") + ".exe");
            using (var zip = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open())) writer.Write("x");
                using (var module = ModuleDefinition.ReadModule(typeof(InstallerForm).Assembly.Location))
                {
                    var resources = module.Resources;
                    resources[resources.IndexOf(resources.First(r => r.Name == "HW.ExtraPlugins"))] = new EmbeddedResource("HW.ExtraPlugins", ManifestResourceAttributes.Public, zip.ToArray());
                    module.Assembly.Name.Name = Path.GetFileNameWithoutExtension(crafted);
                    module.Write(crafted);
                }
            }
            var root = Path.Combine(World.Home, "crafted", "2025 - 64bit", "ENU");
            Directory.CreateDirectory(root);
            using (var form = Open((Form)Activator.CreateInstance(Assembly.LoadFile(crafted).GetType(typeof(InstallerForm).FullName)), "2025"))
            {
                World.All(form).OfType<TextBox>().First(t => t.Text == World.Root("2025")).Text = root;
                var seen = World.Answer(form, DialogResult.OK);
                Click(form, "安装");
                Assert.Single(seen);
                Assert.False(File.Exists(Path.Combine(root, "scripts", "HWActionGroup", "escaped.txt")));
                Assert.False(File.Exists(Path.Combine(root, "scripts", "HWActionGroup", "HWActionGroup_InstalledVersion.txt")));
            }
        }

        [Fact]
        public void BrowseFillsTheRowAndChecksIt()
        {
            using (var form = Open(new InstallerForm()))
            {
                World.Answer(form, DialogResult.OK);
                var browse = World.All(form).OfType<Button>().First(b => (string)b.Tag == "2025");
                browse.PerformClick();
                Assert.True(World.All(form).OfType<CheckBox>().First(b => b.Text == "3ds Max 2025").Checked);
            }
        }

        [Fact]
        public void CloseButtonClosesTheWindow()
        {
            var form = new InstallerForm();
            form.Show();
            Click(form, "退出");
            Assert.True(form.IsDisposed);
        }
    }
}
