using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using HWActionGroupUpdateChecker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HWActionGroup.Tests
{
    /// <summary>
    /// One user data folder and one stand-in update server for the whole run: the installer finds its
    /// versions, and UpdateFeed reads its base address, once per process.
    /// </summary>
    internal static class World
    {
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "hw-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string MaxRoot = Path.Combine(Home, "Autodesk", "3dsMax");
        internal static readonly string Releases = Path.Combine(Home, "releases");
        internal static readonly string BaseUrl;
        private static readonly int Port;
        private static Process server;

        static World()
        {
            Directory.CreateDirectory(Path.Combine(MaxRoot, "2024 - 64bit", "ENU"));
            Directory.CreateDirectory(Path.Combine(MaxRoot, "2025 - 64bit", "CHS"));
            Directory.CreateDirectory(Releases);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + Port + "/";
            Environment.SetEnvironmentVariable("HW_UPDATE_BASE_URL", BaseUrl);
            // The xunit console runs the tests in their own AppDomain, which is unloaded at the end.
            AppDomain.CurrentDomain.DomainUnload += delegate { try { server.Kill(); } catch (InvalidOperationException) { } };
            StartServer();
        }

        private static void StartServer()
        {
            var script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "update-server", "server.py"));
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + Port + " \"" + Releases + "\"") { UseShellExecute = false });
            for (var i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Stops the stand-in server and answers the next request on its port with the given raw
        /// response while <paramref name="during"/> runs, for responses the stand-in never gives.
        /// </summary>
        internal static void Respond(string head, byte[] body, Action during)
        {
            server.Kill();
            server.WaitForExit();
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            listener.BeginAcceptTcpClient(result =>
            {
                try
                {
                    using (var client = listener.EndAcceptTcpClient(result))
                    using (var stream = client.GetStream())
                    {
                        stream.Read(new byte[8192], 0, 8192);
                        var bytes = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n" + head + "\r\n\r\n").Concat(body).ToArray();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (ObjectDisposedException) { }
                catch (IOException) { }
            }, null);
            try { during(); }
            finally
            {
                listener.Stop();
                StartServer();
            }
        }

        internal static string Root(string version)
        {
            return Directory.GetDirectories(Path.Combine(MaxRoot, version + " - 64bit"))[0];
        }

        /// <summary>Serves only the given releases: version to update.zip bytes, or null for setup.exe alone.</summary>
        internal static void Serve(Dictionary<string, byte[]> releases)
        {
            foreach (var file in Directory.GetFiles(Releases)) File.Delete(file);
            foreach (var release in releases)
            {
                File.WriteAllText(Path.Combine(Releases, "hw-action-group-" + release.Key + "-setup.exe"), "setup " + release.Key);
                if (release.Value != null) File.WriteAllBytes(Path.Combine(Releases, "hw-action-group-" + release.Key + "-update.zip"), release.Value);
            }
        }

        internal static byte[] Package(params string[] names)
        {
            using (var bytes = new MemoryStream())
            {
                using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create, true))
                    foreach (var name in names)
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("-- " + name + " new");
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Answers every dialog that opens over the given form with the given result, and records
        /// their captions. A Windows Forms timer runs inside the dialogs' own loop.
        /// </summary>
        internal static List<string> Answer(Form owner, DialogResult answer)
        {
            var seen = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                if (owner != null && owner.IsDisposed) timer.Stop();
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && (owner == null ? f.GetType().Name.Contains("MessageBox") : !owner.IsDisposed && f.Owner == owner)).ToArray())
                {
                    seen.Add(dialog.Text);
                    dialog.DialogResult = answer;
                    if (owner == null) timer.Stop();
                }
            };
            timer.Start();
            return seen;
        }

        internal static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in All(child)) yield return grandChild;
            }
        }

        internal static T Find<T>(Control parent, string text) where T : Control
        {
            return All(parent).OfType<T>().First(c => c.Text.StartsWith(text, StringComparison.Ordinal));
        }

        /// <summary>Pumps the form's messages until it closes or the time runs out.</summary>
        internal static void RunUntilClosed(Form form, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!form.IsDisposed && form.Visible && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        internal static void Main(params string[] args)
        {
            typeof(UpdateForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
