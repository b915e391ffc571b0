/*
 * Runs a fixed-size dialog that installs, updates or removes the plugin in the per-user folder of
 * each detected application version. Versions are found once, at type load, from user folders,
 * program folders and the registry, and each gets a row with a checkbox, a path box and a browse
 * button, kept in two dictionaries keyed by version. Both action buttons run the same gate first:
 * ValidateTargets builds the target list, then EnsureMaxClosed checks for running processes. After
 * that each target goes through InstallToRoot or UninstallFromRoot. Menu registration and cleanup
 * are left to run-once startup scripts that the application runs on its next launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HWActionGroupInstaller
{
    /// <summary>
    /// The version dictionaries are filled once in the constructor and never change afterwards, so
    /// the handlers can index them directly for any version in SupportedVersions.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// Sorted ascending, with no duplicates; it may be empty, and the layout code handles that
        /// case.
        /// </summary>
        private static readonly string[] SupportedVersions = DiscoverVersions();

        private const string PluginVersion = "1.84";
        private const string PluginTitle = "会玩动作组 V1.84";
        /// <summary>
        /// Both dictionaries use the version string as key, so one key finds a row's checkbox and
        /// its path box.
        /// </summary>
        private readonly Dictionary<string, CheckBox> versionBoxes = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, TextBox> pathBoxes = new Dictionary<string, TextBox>();
        private readonly CheckBox autoStartBox;
        private readonly CheckBox preserveDataBox;
        private readonly Label statusLabel;

        public InstallerForm()
        {
            Text = "会玩动作组 V1.84 安装版";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScroll = true;
            // Each version row is 42 px tall, and an empty version list still reserves one row.
            // For 3 versions the height is 275 + 3 × 42 = 401; from 11 versions up (275 + 462 =
            // 737) it is capped at 700, and AutoScroll lets the rest be reached.
            ClientSize = new Size(860, Math.Min(700, 275 + Math.Max(SupportedVersions.Length, 1) * 42));
            Font = new Font("Microsoft YaHei UI", 9F);

            var title = new Label();
            title.Text = "会玩动作组 V1.84 · 3ds Max 多版本安装器";
            title.Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(20, 18);
            Controls.Add(title);

            var versionTitle = new Label();
            versionTitle.Text = "安装版本";
            versionTitle.AutoSize = true;
            versionTitle.Location = new Point(22, 62);
            Controls.Add(versionTitle);

            var pathTitle = new Label();
            pathTitle.Text = "用户语言目录（CHS / ENU）";
            pathTitle.AutoSize = true;
            pathTitle.Location = new Point(155, 62);
            Controls.Add(pathTitle);

            for (var i = 0; i < SupportedVersions.Length; i++)
            {
                var version = SupportedVersions[i];
                // The rows start at y = 84, so row i sits at 84 + 42·i. The bottom controls below
                // use the same 42 px step.
                var y = 84 + i * 42;
                var box = new CheckBox();
                box.Text = "3ds Max " + version;
                // A row starts checked only when its default folder already exists. The handlers
                // are attached after Checked and Text are set, so these first values do not call
                // UpdateStatus.
                box.Checked = Directory.Exists(FindDefaultMaxRoot(version));
                box.AutoSize = true;
                box.Location = new Point(22, y + 4);
                box.CheckedChanged += delegate { UpdateStatus(); };
                versionBoxes.Add(version, box);
                Controls.Add(box);

                var text = new TextBox();
                text.Location = new Point(155, y);
                text.Size = new Size(570, 25);
                text.Text = FindDefaultMaxRoot(version);
                text.TextChanged += delegate { UpdateStatus(); };
                pathBoxes.Add(version, text);
                Controls.Add(text);

                var browse = new Button();
                browse.Text = "浏览…";
                // The version stored in Tag is how BrowseButton_Click finds which row's path box
                // to fill, since all the buttons share one handler.
                browse.Tag = version;
                browse.Location = new Point(735, y - 2);
                browse.Size = new Size(80, 29);
                browse.Click += BrowseButton_Click;
                Controls.Add(browse);
            }

            autoStartBox = new CheckBox();
            autoStartBox.Text = "安装后自动启动会玩动作组";
            autoStartBox.Checked = true;
            autoStartBox.AutoSize = true;
            // The options, the buttons and the status line sit a fixed distance below the last
            // row, using the same row count as the window height.
            autoStartBox.Location = new Point(22, 102 + Math.Max(SupportedVersions.Length, 1) * 42);
            Controls.Add(autoStartBox);

            preserveDataBox = new CheckBox();
            preserveDataBox.Text = "卸载时保留选集和自定义工具配置";
            preserveDataBox.Checked = true;
            preserveDataBox.AutoSize = true;
            preserveDataBox.Location = new Point(270, 102 + Math.Max(SupportedVersions.Length, 1) * 42);
            Controls.Add(preserveDataBox);

            var installButton = new Button();
            installButton.Text = "安装 / 覆盖更新";
            installButton.Location = new Point(20, 144 + Math.Max(SupportedVersions.Length, 1) * 42);
            installButton.Size = new Size(165, 42);
            installButton.Click += InstallButton_Click;
            Controls.Add(installButton);

            var uninstallButton = new Button();
            uninstallButton.Text = "卸载所选版本";
            uninstallButton.Location = new Point(198, 144 + Math.Max(SupportedVersions.Length, 1) * 42);
            uninstallButton.Size = new Size(145, 42);
            uninstallButton.Click += UninstallButton_Click;
            Controls.Add(uninstallButton);

            var closeButton = new Button();
            closeButton.Text = "退出";
            closeButton.Location = new Point(356, 144 + Math.Max(SupportedVersions.Length, 1) * 42);
            closeButton.Size = new Size(120, 42);
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            statusLabel = new Label();
            statusLabel.AutoEllipsis = true;
            statusLabel.Location = new Point(20, 210 + Math.Max(SupportedVersions.Length, 1) * 42);
            statusLabel.Size = new Size(795, 48);
            Controls.Add(statusLabel);
            UpdateStatus();
        }

        /// <summary>
        /// Merges three sources into one set of year strings: user folders whose name starts with a
        /// four-digit year of at least 2020 and that hold a CHS or ENU folder, program folders that
        /// contain the executable, and registry subkeys that point to an install folder containing
        /// the executable.
        /// </summary>
        private static string[] DiscoverVersions()
        {
            // SortedSet removes a version found by more than one source and keeps the result in
            // ascending order.
            var versions = new SortedSet<int>();
            var userMaxRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax");
            if (Directory.Exists(userMaxRoot))
            {
                foreach (var directory in Directory.GetDirectories(userMaxRoot))
                {
                    var leaf = Path.GetFileName(directory);
                    int value;
                    if (leaf.Length >= 4 && int.TryParse(leaf.Substring(0, 4), out value) && value >= 2020 &&
                        (Directory.Exists(Path.Combine(directory, "CHS")) || Directory.Exists(Path.Combine(directory, "ENU"))))
                        versions.Add(value);
                }
            }

            foreach (var programRoot in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                var autodeskRoot = Path.Combine(programRoot, "Autodesk");
                if (!Directory.Exists(autodeskRoot)) continue;
                foreach (var directory in Directory.GetDirectories(autodeskRoot, "3ds Max *"))
                {
                    // The name starts with the 8-character prefix matched by the search pattern,
                    // so "3ds Max 2024" leaves "2024".
                    var value = Path.GetFileName(directory).Substring(8);
                    int version;
                    if (int.TryParse(value, out version) && version >= 2020 && File.Exists(Path.Combine(directory, "3dsmax.exe"))) versions.Add(version);
                }
            }

            using (var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\3dsMax"))
            {
                if (root != null)
                {
                    foreach (var name in root.GetSubKeyNames())
                    {
                        var parsed = name.Split('.')[0];
                        int releaseNumber;
                        // Registry subkeys are named by internal release number, not by year. The
                        // part before the first dot is taken and 1998 is added, so "22.0" gives 22
                        // + 1998 = 2020, which is why 22 is the lower bound.
                        if (int.TryParse(parsed, out releaseNumber) && releaseNumber >= 22)
                        {
                            using (var key = root.OpenSubKey(name))
                            {
                                var installDir = key == null ? null : key.GetValue("Installdir") as string;
                                if (!string.IsNullOrEmpty(installDir) && File.Exists(Path.Combine(installDir, "3dsmax.exe")))
                                    versions.Add(releaseNumber + 1998);
                            }
                        }
                    }
                }
            }

            // The years are turned back into strings because they serve as the dictionary keys and
            // as text in the labels.
            return versions.Select(v => v.ToString()).ToArray();
        }

        /// <summary>
        /// Picks the language folder under "&lt;version&gt; - 64bit": CHS first, then ENU, then the
        /// first subfolder in whatever order the file system returns. If none exists it still
        /// returns the CHS path, so the caller gets an unchecked row with a suggested path.
        /// </summary>
        private static string FindDefaultMaxRoot(string version)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var editionRoot = Path.Combine(localAppData, "Autodesk", "3dsMax", version + " - 64bit");
            var chs = Path.Combine(editionRoot, "CHS");
            if (Directory.Exists(chs)) return chs;
            var enu = Path.Combine(editionRoot, "ENU");
            if (Directory.Exists(enu)) return enu;
            if (Directory.Exists(editionRoot))
            {
                var directories = Directory.GetDirectories(editionRoot);
                if (directories.Length > 0) return directories[0];
            }
            return chs;
        }

        /// <summary>
        /// The sender's Tag supplies the version. A missing or unknown tag is ignored instead of
        /// throwing on the dictionary lookup.
        /// </summary>
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            var version = button == null ? null : button.Tag as string;
            if (string.IsNullOrEmpty(version) || !pathBoxes.ContainsKey(version)) return;

            var textBox = pathBoxes[version];
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择 3ds Max " + version + " 用户语言目录，例如 CHS 或 ENU";
                // The dialog opens at the current path when it exists, and otherwise at the local
                // application data folder.
                dialog.SelectedPath = Directory.Exists(textBox.Text) ? textBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBox.Text = dialog.SelectedPath;
                    // Choosing a folder also checks the row, since the user has just said which
                    // folder to use for that version.
                    versionBoxes[version].Checked = true;
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Counts the checked versions and how many of their trimmed paths exist. The text turns
        /// green only when at least one version is checked and every checked path exists.
        /// </summary>
        private void UpdateStatus()
        {
            // The path and checkbox handlers can call this before the constructor has created the
            // label, so a null label means there is nothing to update yet.
            if (statusLabel == null) return;
            var selected = SupportedVersions.Where(v => versionBoxes.ContainsKey(v) && versionBoxes[v].Checked).ToArray();
            var valid = selected.Count(v => Directory.Exists(pathBoxes[v].Text.Trim()));
            statusLabel.Text = selected.Length == 0
                ? "未发现已初始化的 3ds Max 2020 及以上用户目录；请先启动一次对应版本。"
                : "已勾选 " + selected.Length + " 个版本（" + string.Join("、", selected) + "），找到 " + valid + " 个用户目录。";
            statusLabel.ForeColor = selected.Length > 0 && valid == selected.Length ? Color.DarkGreen : Color.DarkRed;
        }

        /// <summary>
        /// One checked version together with its trimmed, existing user folder: the unit of work
        /// for install and uninstall.
        /// </summary>
        private sealed class MaxTarget
        {
            public string Version;
            public string Root;
        }

        /// <summary>
        /// Goes through the checked versions in sorted order. A path that doesn't exist is put on a
        /// list, not shown at once, so every missing folder is reported in one message.
        /// </summary>
        private bool ValidateTargets(out List<MaxTarget> targets)
        {
            targets = new List<MaxTarget>();
            var missing = new List<string>();
            foreach (var version in SupportedVersions)
            {
                if (!versionBoxes[version].Checked) continue;
                var root = pathBoxes[version].Text.Trim();
                if (!Directory.Exists(root))
                {
                    missing.Add("3ds Max " + version + "：" + root);
                    continue;
                }
                // A path without "<version> - 64bit" in it is probably another version's folder,
                // so the user must confirm it. For 2024 this looks for "2024 - 64bit", ignoring
                // case.
                if (root.IndexOf(version + " - 64bit", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    var answer = MessageBox.Show(this, "3ds Max " + version + " 的路径看起来不是对应版本的用户目录，仍要继续吗？\n\n" + root,
                        "确认目录", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Saying No stops the whole operation at once, even if other versions were
                    // already accepted or are still waiting to be checked.
                    if (answer != DialogResult.Yes) return false;
                }
                targets.Add(new MaxTarget { Version = version, Root = root });
            }

            // Nothing checked at all gives the "no user folder found" warning instead of a silent
            // no-op.
            if (targets.Count == 0 && missing.Count == 0)
            {
                MessageBox.Show(this, "未发现已初始化的 3ds Max 2020 及以上用户目录；请先启动一次对应版本。",
                    "会玩动作组", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Any missing folder blocks the whole run, even when other targets are valid, so
            // nothing is installed partway.
            if (missing.Count > 0)
            {
                MessageBox.Show(this, "以下已勾选版本没有找到用户目录。请取消勾选，或使用“浏览”指定正确目录：\n\n" + string.Join("\n", missing.ToArray()),
                    "未找到用户目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // At this point missing is empty and at least one target was added, so this is true.
            return targets.Count > 0;
        }

        private static bool IsMaxRunning()
        {
            return Process.GetProcessesByName("3dsmax").Length > 0 || Process.GetProcessesByName("3dsmaxbatch").Length > 0;
        }

        /// <summary>
        /// Both the application processes and the update checker count as blocking. The checker
        /// executable is written into, or deleted with, the plugin's scripts folder, and a running
        /// copy would make that fail.
        /// </summary>
        private bool EnsureMaxClosed()
        {
            if (!IsMaxRunning())
            {
                // The checker is looked up only when no application process is running, so the
                // user sees one warning at a time.
                if (Process.GetProcessesByName("HWActionGroupUpdateChecker").Length == 0) return true;
                MessageBox.Show(this, "请先关闭会玩动作组的更新检查窗口，再执行安装或卸载。",
                    "会玩动作组", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            MessageBox.Show(this, "请先关闭所有 3ds Max 和 3ds Max Batch 进程，再执行安装或卸载。",
                "会玩动作组", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Reads an embedded resource into memory in full. A missing resource throws with the
        /// resource name, and the install button's catch block shows that message.
        /// </summary>
        private static byte[] ReadResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new InvalidOperationException("安装器缺少内置文件：" + resourceName);
                var buffer = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked for, so it loops until the buffer
                // is full or the stream ends.
                while (offset < buffer.Length)
                {
                    var read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                return buffer;
            }
        }

        /// <summary>
        /// Copies an embedded resource to disk and creates the parent folder when needed.
        /// </summary>
        private static void WriteResource(string resourceName, string targetPath, bool overwrite)
        {
            // With overwrite false an existing file is left as it is, so the default data file
            // never replaces the user's own.
            if (!overwrite && File.Exists(targetPath)) return;
            var directory = Path.GetDirectoryName(targetPath);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(targetPath, ReadResource(resourceName));
        }

        /// <summary>
        /// The Windows INI writer sets one key in an INI file and creates the section or the file
        /// when missing. The bool it returns is not checked by the callers.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// Puts a backslash before each double quote so that a path can be placed inside the quoted
        /// script strings built below.
        /// </summary>
        private static string MaxVerbatimPath(string path)
        {
            return path.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Writes three files into the user folder: an INI that holds the main script path and the
        /// enabled flag, a startup script that loads the main script through that INI on every
        /// launch, and a run-once startup script that registers the macro and the menu and then
        /// deletes itself.
        /// </summary>
        private static void WriteAutoStartFiles(string root, string mainScript, string macroFile, string menuScript, bool enabled)
        {
            var startupDirectory = Path.Combine(root, "scripts", "startup");
            Directory.CreateDirectory(startupDirectory);
            var configFile = Path.Combine(root, "HWToolsAutoStart.ini");
            var bootstrap = Path.Combine(startupDirectory, "HWTools_AutoStart.ms");
            var registerOnce = Path.Combine(startupDirectory, "HWActionGroup_RegisterMenuOnce.ms");
            // Auto-start on or off is stored only as Enabled=1 or 0. The bootstrap script reads it
            // at launch, so unticking the option still writes a bootstrap, but that bootstrap does
            // nothing.
            var stateText = "[AutoStart]\r\n" +
                "SourcePath=" + mainScript + "\r\n" +
                "Enabled=" + (enabled ? "1" : "0") + "\r\n";
            // Written as UTF-16, which the generated script then reads with its INI function.
            File.WriteAllText(configFile, stateText, Encoding.Unicode);

            // The bootstrap loads the main script only if Enabled is not "0" and the source path
            // is set and exists. Its catch logs the error, so a failure does not stop the launch.
            var bootstrapText =
                "-- 会玩动作组自动启动器（EXE 安装器生成）\r\n" +
                "try\r\n" +
                "(\r\n" +
                "    local configPath = @\"" + MaxVerbatimPath(configFile) + "\"\r\n" +
                "    local enabledValue = getINISetting configPath \"AutoStart\" \"Enabled\"\r\n" +
                "    local sourcePath = getINISetting configPath \"AutoStart\" \"SourcePath\"\r\n" +
                "    if enabledValue != \"0\" and sourcePath != undefined and sourcePath != \"\" and doesFileExist sourcePath do fileIn sourcePath\r\n" +
                ")\r\n" +
                "catch (format \"[会玩动作组] 自动启动失败：%\\n\" (getCurrentException()))\r\n";
            File.WriteAllText(bootstrap, bootstrapText, new UTF8Encoding(true));

            // The script deletes itself through getSourceFileName after its try block, so it runs
            // once whether or not the registration worked.
            var registerText =
                "-- 首次启动时注册会玩动作组顶部菜单\r\n" +
                "(\r\n" +
                "local selfPath = getSourceFileName()\r\n" +
                "try\r\n" +
                "(\r\n" +
                "    if doesFileExist @\"" + MaxVerbatimPath(macroFile) + "\" do fileIn @\"" + MaxVerbatimPath(macroFile) + "\"\r\n" +
                "    if doesFileExist @\"" + MaxVerbatimPath(menuScript) + "\" do fileIn @\"" + MaxVerbatimPath(menuScript) + "\"\r\n" +
                ")\r\n" +
                "catch (format \"[会玩动作组] 菜单注册失败：%\\n\" (getCurrentException()))\r\n" +
                "try (deleteFile selfPath) catch ()\r\n" +
                ")\r\n";
            File.WriteAllText(registerOnce, registerText, new UTF8Encoding(true));

            // Setting LoadStartupScripts to 1 makes the application run the scripts just placed in
            // the startup folder.
            var iniPath = Path.Combine(root, "3dsmax.ini");
            WritePrivateProfileString("MAXScript", "LoadStartupScripts", "1", iniPath);
        }

        /// <summary>
        /// Installs into one user folder in a set order: remove old plain scripts, write the
        /// packaged scripts and the checker, extract the extras, write the macro, restore or seed
        /// user data, clear leftover uninstall cleanup, write the auto-start files, and record the
        /// version. An exception stops the work midway, and the files already written stay.
        /// </summary>
        private void InstallToRoot(MaxTarget target)
        {
            var maxRoot = target.Root;
            var scriptsDir = Path.Combine(maxRoot, "scripts", "HWActionGroup");
            var macroDir = Path.Combine(maxRoot, "usermacros");
            var backupUserData = Path.Combine(maxRoot, "HWActionGroup_UserData");

            Directory.CreateDirectory(scriptsDir);
            Directory.CreateDirectory(macroDir);

            var mainTarget = Path.Combine(scriptsDir, "HWActionGroup_Main.mse");
            var menuTarget = Path.Combine(scriptsDir, "HWActionGroup_Menu.mse");
            var macroTarget = Path.Combine(macroDir, "HWActionGroup.mcr");
            var dataTarget = Path.Combine(scriptsDir, "SkinBoneTools_Data.txt");
            var customTarget = Path.Combine(scriptsDir, "会玩动作组_自定义工具.ini");

            if (Directory.Exists(Path.Combine(scriptsDir, ".HWActionGroup-update")))
            {
                HWActionGroupUpdateChecker.UpdateFiles.GetInstalledVersion(scriptsDir);
            }

            // Removes plain-script copies of files that are now installed in the .mse form, so
            // only the new files remain.
            foreach (var name in new[] { "HWActionGroup_Main.ms", "HWActionGroup_Menu.ms", "Uninstall.ms" })
            {
                var path = Path.Combine(scriptsDir, name);
                if (File.Exists(path)) File.Delete(path);
            }

            // Overwrite is true, so reinstalling always replaces these files with the embedded
            // copies.
            WriteResource("HW.Main", mainTarget, true);
            WriteResource("HW.Menu", menuTarget, true);
            WriteResource("HW.Uninstall", Path.Combine(scriptsDir, "Uninstall.mse"), true);
            WriteResource("HW.UpdateChecker", Path.Combine(scriptsDir, "HWActionGroupUpdateChecker.exe"), true);

            // The extras archive is read from memory. Each entry is written with File.Create,
            // which replaces an existing file, and files already on disk but missing from the
            // archive are kept.
            using (var zipStream = new MemoryStream(ReadResource("HW.ExtraPlugins")))
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
            {
                // The trailing separator makes the prefix check below match whole folder names, so
                // a sibling folder whose name only begins with the same text does not pass.
                var extractRoot = Path.GetFullPath(Path.Combine(scriptsDir, "额外插件")) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    var destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // An entry whose resolved path falls outside the extras folder, for example
                    // through "..", stops the whole install.
                    if (!destination.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Invalid package path");
                    // As with the main scripts, a .mse entry removes the same-named .ms file next
                    // to it.
                    if (string.Equals(Path.GetExtension(destination), ".mse", StringComparison.OrdinalIgnoreCase))
                    {
                        var plainScript = Path.ChangeExtension(destination, ".ms");
                        if (File.Exists(plainScript)) File.Delete(plainScript);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (var input = entry.Open())
                    using (var output = File.Create(destination)) input.CopyTo(output);
                }
            }

            // The macro goes to the user macros folder, outside the scripts folder, which is why
            // uninstall deletes it on its own.
            WriteResource("HW.Macro", macroTarget, true);

            // User data is never overwritten. If it is missing, the copy saved by an earlier
            // uninstall is restored, and only without one is the embedded default written.
            if (!File.Exists(dataTarget))
            {
                var backupData = Path.Combine(backupUserData, "SkinBoneTools_Data.txt");
                if (File.Exists(backupData))
                    File.Copy(backupData, dataTarget, true);
                else
                    WriteResource("HW.Data", dataTarget, false);
            }

            // The custom tool config has no embedded default, so it comes back only from a backup
            // made at uninstall.
            if (!File.Exists(customTarget))
            {
                var backupCustom = Path.Combine(backupUserData, "会玩动作组_自定义工具.ini");
                if (File.Exists(backupCustom)) File.Copy(backupCustom, customTarget, true);
            }

            // A cleanup script left by an earlier uninstall would unregister the menu at the next
            // launch, so it is removed before the menu is registered again.
            var oldMenuCleanup = Path.Combine(maxRoot, "scripts", "startup", "HWActionGroup_RemoveMenuOnce.ms");
            if (File.Exists(oldMenuCleanup)) File.Delete(oldMenuCleanup);

            // Auto-start is written after all the files exist, so the paths in the generated
            // scripts point to installed files.
            WriteAutoStartFiles(maxRoot, mainTarget, macroTarget, menuTarget, autoStartBox.Checked);
            File.WriteAllText(Path.Combine(scriptsDir, "HWActionGroup_InstalledVersion.txt"), PluginVersion, new UTF8Encoding(false));
        }

        /// <summary>
        /// Installs into every validated target in order. The first exception ends the loop and is
        /// shown with its full text, and targets already done stay installed.
        /// </summary>
        private void InstallButton_Click(object sender, EventArgs e)
        {
            List<MaxTarget> targets;
            // The short-circuit runs the process check only after the paths are valid, so any
            // confirmation dialogs come before the "close the application" warning.
            if (!ValidateTargets(out targets) || !EnsureMaxClosed()) return;
            try
            {
                foreach (var target in targets) InstallToRoot(target);
                var versionSummary = string.Join("、", targets.Select(t => t.Version).ToArray());
                statusLabel.Text = "安装成功：" + versionSummary;
                statusLabel.ForeColor = Color.DarkGreen;
                MessageBox.Show(this,
                    "安装 / 更新完成。\n\n已安装到 3ds Max " + versionSummary + "。\n启动对应版本后，顶部会出现“会玩动作组”菜单。",
                    PluginTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                statusLabel.Text = "安装失败：" + ex.Message;
                statusLabel.ForeColor = Color.DarkRed;
                MessageBox.Show(this, "安装失败：\n\n" + ex, PluginTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes a run-once startup script that finds the plugin's menu by its title, unregisters
        /// it, refreshes the menu bar, saves the menu file when the application reports one, and
        /// then deletes itself. Every step sits in a try, so a launch is never interrupted.
        /// </summary>
        private static void WriteRemoveMenuOnce(string root)
        {
            var startupDirectory = Path.Combine(root, "scripts", "startup");
            Directory.CreateDirectory(startupDirectory);
            var removeOnceFile = Path.Combine(startupDirectory, "HWActionGroup_RemoveMenuOnce.ms");
            var script =
                "-- 卸载后首次启动时清理顶部菜单\r\n" +
                "(\r\n" +
                "local selfPath = getSourceFileName()\r\n" +
                "try\r\n" +
                "(\r\n" +
                "    local installedMenu = menuMan.findMenu \"会玩动作组\"\r\n" +
                "    if installedMenu != undefined do menuMan.unRegisterMenu installedMenu\r\n" +
                "    menuMan.updateMenuBar()\r\n" +
                "    try\r\n" +
                "    (\r\n" +
                "        local menuFile = menuMan.getMenuFile()\r\n" +
                "        if menuFile != undefined and menuFile != \"\" do menuMan.saveMenuFile menuFile\r\n" +
                "    )\r\n" +
                "    catch ()\r\n" +
                ")\r\n" +
                "catch ()\r\n" +
                "try (deleteFile selfPath) catch ()\r\n" +
                ")\r\n";
            File.WriteAllText(removeOnceFile, script, new UTF8Encoding(true));
            var iniPath = Path.Combine(root, "3dsmax.ini");
            WritePrivateProfileString("MAXScript", "LoadStartupScripts", "1", iniPath);
        }

        /// <summary>
        /// Removes one user folder's install. The user data is backed up first, when asked for,
        /// because the scripts folder is then deleted with all its contents.
        /// </summary>
        private void UninstallFromRoot(MaxTarget target)
        {
            var maxRoot = target.Root;
            var scriptsDir = Path.Combine(maxRoot, "scripts", "HWActionGroup");
            var macroFile = Path.Combine(maxRoot, "usermacros", "HWActionGroup.mcr");
            var startupDirectory = Path.Combine(maxRoot, "scripts", "startup");
            var dataFile = Path.Combine(scriptsDir, "SkinBoneTools_Data.txt");
            var customFile = Path.Combine(scriptsDir, "会玩动作组_自定义工具.ini");

            // The backup folder sits outside the scripts folder, so it survives the delete below
            // and InstallToRoot can find it later. When the data is dropped, an older backup goes
            // too, so a later install does not bring it back.
            var backupDir = Path.Combine(maxRoot, "HWActionGroup_UserData");
            if (preserveDataBox.Checked)
            {
                Directory.CreateDirectory(backupDir);
                if (File.Exists(dataFile)) File.Copy(dataFile, Path.Combine(backupDir, "SkinBoneTools_Data.txt"), true);
                if (File.Exists(customFile)) File.Copy(customFile, Path.Combine(backupDir, "会玩动作组_自定义工具.ini"), true);
            }
            else if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);

            // The recursive delete also removes the extras, the update checker, the version file
            // and any user data that was not backed up.
            if (Directory.Exists(scriptsDir)) Directory.Delete(scriptsDir, true);
            if (File.Exists(macroFile)) File.Delete(macroFile);

            // Removing the bootstrap and the run-once registration scripts stops the plugin from
            // loading, or registering its menu again, at the next launch.
            var bootstrap = Path.Combine(startupDirectory, "HWTools_AutoStart.ms");
            var registerOnce = Path.Combine(startupDirectory, "HWActionGroup_RegisterMenuOnce.ms");
            if (File.Exists(bootstrap)) File.Delete(bootstrap);
            if (File.Exists(registerOnce)) File.Delete(registerOnce);
            var autoConfig = Path.Combine(maxRoot, "HWToolsAutoStart.ini");
            if (File.Exists(autoConfig)) File.Delete(autoConfig);

            // The menu is stored by the application itself, so it can only be removed from inside
            // it. The cleanup script does this on the next launch.
            WriteRemoveMenuOnce(maxRoot);
        }

        /// <summary>
        /// Same gate as install, plus a confirmation that lists the versions. The first failing
        /// target ends the loop, and the targets before it are already uninstalled.
        /// </summary>
        private void UninstallButton_Click(object sender, EventArgs e)
        {
            List<MaxTarget> targets;
            if (!ValidateTargets(out targets) || !EnsureMaxClosed()) return;
            var versionSummary = string.Join("、", targets.Select(t => t.Version).ToArray());
            var answer = MessageBox.Show(this, "确定卸载所选版本（" + versionSummary + "）中的会玩动作组？", "确认卸载",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining here changes nothing, since no target has been touched yet.
            if (answer != DialogResult.Yes) return;

            try
            {
                foreach (var target in targets) UninstallFromRoot(target);
                statusLabel.Text = "卸载完成：" + versionSummary;
                statusLabel.ForeColor = Color.DarkGreen;
                MessageBox.Show(this, "卸载完成。\n\n下次启动对应的 3ds Max 时会自动移除顶部菜单。", "会玩动作组",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                statusLabel.Text = "卸载失败：" + ex.Message;
                statusLabel.ForeColor = Color.DarkRed;
                MessageBox.Show(this, "卸载失败：\n\n" + ex, "会玩动作组", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
