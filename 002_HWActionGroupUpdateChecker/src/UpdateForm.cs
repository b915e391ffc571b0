/*
 * Runs a fixed-size dialog that, once shown, reads the installed plugin version on a background
 * thread, fetches the newest release, and either reports that no update is needed or downloads the
 * package to a temporary file and applies it to the install directory. CheckAndUpdateAsync holds
 * the whole flow; OnShown starts it and the retry button starts it again. The flow sets
 * applyingUpdate while it runs, so OnFormClosing can refuse user closes. After each awaited step
 * it checks IsDisposed before touching controls. On success or no-op it closes itself after a
 * pause; on failure it stays open showing a message and the retry button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HWActionGroupUpdateChecker
{
    internal sealed class UpdateForm : Form
    {
        /// <summary>
        /// The version of the running plugin. It is compared with the installed version to tell
        /// whether an earlier update was already written but not yet loaded.
        /// </summary>
        private readonly Version currentVersion;
        private readonly string installDirectory;
        private readonly Label latestLabel;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button retryButton;
        /// <summary>
        /// Stays true for the whole check, not only while files are written.
        /// </summary>
        private bool applyingUpdate;

        internal UpdateForm(string currentVersionText, Version currentVersion, string installDirectory)
        {
            this.currentVersion = currentVersion;
            this.installDirectory = installDirectory;

            Text = "会玩动作组 · 更新";
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(440, 160);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            AddLabel("当前版本  V" + currentVersionText, 18, 20);
            latestLabel = AddLabel("网站版本  正在读取…", 44, 20);
            statusLabel = AddLabel("正在检查更新…", 73, 43);

            progressBar = new ProgressBar
            {
                Location = new Point(20, 126),
                Size = new Size(400, 13),
                Visible = false
            };
            Controls.Add(progressBar);

            retryButton = new Button
            {
                Text = "重试",
                Location = new Point(320, 120),
                Size = new Size(100, 26),
                Visible = false
            };
            // The button is hidden at the start of each run, so only one retry can be started at a
            // time.
            retryButton.Click += async delegate { await CheckAndUpdateAsync(); };
            Controls.Add(retryButton);
        }

        private Label AddLabel(string text, int top, int height)
        {
            Label label = new Label
            {
                Text = text,
                Location = new Point(20, top),
                Size = new Size(400, height)
            };
            Controls.Add(label);
            return label;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here, rather than in the constructor, lets the status text appear while the
            // check runs.
            await CheckAndUpdateAsync();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes are cancelled; other close reasons such as Windows shutdown still
            // go through.
            if (applyingUpdate && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        private async Task CheckAndUpdateAsync()
        {
            string zipPath = null;
            // Set before the first await so closing is blocked during the version check too.
            applyingUpdate = true;
            latestLabel.Text = "网站版本  正在读取…";
            statusLabel.Text = "正在检查更新…";
            retryButton.Visible = false;

            try
            {
                string installedText = await Task.Run(delegate { return UpdateFiles.GetInstalledVersion(installDirectory); });
                Version installed;
                if (!UpdateFeed.TryParseVersion(installedText, out installed))
                {
                    throw new InvalidDataException("无法读取已安装的插件版本。");
                }

                // Task.Run with an async delegate returns the inner task, so this awaits the
                // finished read.
                UpdateRelease latest = await Task.Run(delegate { return UpdateFeed.ReadLatestAsync(); });
                // The form may have been closed during the await, and the lines below touch its
                // controls.
                if (IsDisposed)
                {
                    return;
                }
                latestLabel.Text = "网站版本  V" + latest.VersionText;

                // For example, with latest 1.3 and installed 1.3 nothing is downloaded; with
                // installed 1.4 the dialog reports a version newer than the website's.
                if (latest.Version.CompareTo(installed) <= 0)
                {
                    // An installed version newer than the running one means an earlier update was
                    // applied but has not been loaded yet.
                    if (installed.CompareTo(currentVersion) > 0)
                    {
                        statusLabel.Text = "已更新到 V" + installedText + "，下次启动 3ds Max 时生效。";
                    }
                    else
                    {
                        statusLabel.Text = latest.Version == installed ? "你使用的已是最新版本。" : "当前版本高于网站版本。";
                    }
                    // Cleared before the pause so the user can close the dialog during it.
                    applyingUpdate = false;
                    await DismissAsync(2600);
                    return;
                }
                if (latest.Package == null)
                {
                    throw new InvalidDataException("这个版本的在线更新包暂未发布，请稍后重试。");
                }

                progressBar.Value = 0;
                progressBar.Visible = true;
                statusLabel.Text = "正在下载 V" + latest.VersionText + "…";
                // Assigned here so the finally block deletes the temporary file whether the
                // download and apply succeed or fail.
                zipPath = Path.GetTempFileName();
                Progress<int> progress = new Progress<int>(delegate(int percent)
                {
                    // The bar is only set while in Blocks style, so progress reports that arrive
                    // after the switch to Marquee are ignored.
                    if (!IsDisposed && progressBar.Style == ProgressBarStyle.Blocks)
                    {
                        progressBar.Value = percent;
                    }
                });
                await Task.Run(delegate { return UpdateFeed.DownloadPackageAsync(latest.Package, zipPath, progress); });

                if (IsDisposed)
                {
                    return;
                }
                // Marquee style because the apply step reports no progress.
                progressBar.Style = ProgressBarStyle.Marquee;
                statusLabel.Text = "正在应用 V" + latest.VersionText + "…";
                await Task.Run(delegate { UpdateFiles.Apply(zipPath, installDirectory, latest.VersionText); });
                if (IsDisposed)
                {
                    return;
                }

                progressBar.Visible = false;
                statusLabel.Text = "已更新到 V" + latest.VersionText + "，下次启动 3ds Max 时生效。";
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }
                // This matches only when the failure happened before the website version was
                // shown.
                if (latestLabel.Text == "网站版本  正在读取…")
                {
                    latestLabel.Text = "网站版本  暂不可用";
                }
                // For these exception types the message is shown as it is, including the
                // InvalidDataException texts thrown above.
                if (ex is TimeoutException || ex is InvalidDataException || ex is IOException)
                {
                    statusLabel.Text = ex.Message;
                }
                else if (ex is OperationCanceledException)
                {
                    statusLabel.Text = "更新超时，请重试。";
                }
                else if (ex is UnauthorizedAccessException)
                {
                    statusLabel.Text = "无法写入更新文件，请检查插件目录权限后重试。";
                }
                else
                {
                    statusLabel.Text = "更新失败，请重试。";
                }
                progressBar.Visible = false;
                retryButton.Visible = true;
                // Returning here skips the auto-close so the retry stays available; the finally
                // block still runs.
                return;
            }
            finally
            {
                applyingUpdate = false;
                if (!IsDisposed)
                {
                    // Restores Blocks style so the progress callback updates the bar on the next
                    // attempt.
                    progressBar.Style = ProgressBarStyle.Blocks;
                }
                if (zipPath != null)
                {
                    // Failures to delete are ignored, leaving the temporary file in place.
                    try { File.Delete(zipPath); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }

            await DismissAsync(3400);
        }

        private async Task DismissAsync(int milliseconds)
        {
            await Task.Delay(milliseconds);
            // The user may have closed the dialog during the delay.
            if (!IsDisposed)
            {
                Close();
            }
        }
    }
}
