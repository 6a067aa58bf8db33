using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorviVo.OnlineInstaller.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviVo.OnlineInstaller.Tests
{
    [CollectionDefinition("release")]
    public sealed class ReleaseCollection : ICollectionFixture<ReleaseFixture> { }

    /// <summary>
    /// The stand-in release server on a free loopback port, serving a copy of stubs/release
    /// whose models package holds 1 MiB more, so that a download spans many chunks.
    /// </summary>
    public sealed class ReleaseFixture : IDisposable
    {
        internal readonly string Stubs;
        internal readonly string Template;
        /// <summary>
        /// A GUID in N form is 32 hex digits without dashes, so parallel fixture instances or
        /// leftovers from earlier runs never share a folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "oi-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ReleaseServer server;

        public ReleaseFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            Stubs = Path.Combine(folder, "stubs");
            string release = Path.Combine(temp, "release");
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "release"), "*", SearchOption.AllDirectories))
            {
                string copy = release + file.Substring(Path.Combine(Stubs, "release").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            byte[] payload = new byte[1024 * 1024];
            // A fixed seed gives the same bytes every run, and random bytes barely compress, so
            // the zip stays over 1 MiB and needs about 13 reads of 81920 bytes.
            new Random(7).NextBytes(payload);
            File.WriteAllBytes(Path.Combine(release, "models-inference", "weights.bin"), payload);
            // Port 0 lets the system pick a free port; the probe is stopped so the server can bind
            // to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new ReleaseServer(release, port);
            server.Start();
            Template = "http://127.0.0.1:" + port + "/manifests/latest-{backend}.json";
            Environment.SetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL", Template);
        }

        internal string NewRoot()
        {
            // Only builds a path; the folder is created by PrepareInstallation, and it lies under
            // temp, so Dispose removes it.
            return Path.Combine(temp, "root-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The wizard's install steps, in the order StartInstallAsync takes them, up to the
        /// engine's end.
        /// </summary>
        internal static void Install(string root, ReleaseManifest manifest, ManualResetEventSlim pauseGate, CancellationToken token, Action<InstallProgress> progress)
        {
            // The backend is fixed to cuda whatever the hardware; it only applies when the root
            // has no state yet.
            Bootstrap.PrepareInstallation(root, "cuda");
            InstallState state = StateStore.Load(root);
            state.channel = manifest.channel;
            state.status = "installing";
            StateStore.Save(root, state);
            // Drops packages the state already marks complete, so a rerun after a cancel installs
            // only the rest.
            var selected = Program.FullPackages(manifest).Where(package => !StateStore.IsCompleted(state, package)).ToList();
            new InstallEngine(root, manifest, state, pauseGate, token, progress).Install(selected);
        }

        internal static void InstallCompletely(string root)
        {
            // A set gate never pauses, the token never cancels and progress is ignored.
            Install(root, ManifestClient.Fetch("cuda"), new ManualResetEventSlim(true), CancellationToken.None, _ => { });
            // With every option true this writes real desktop and Start Menu shortcuts and an
            // uninstall entry under the current user's registry hive.
            Bootstrap.CompleteInstallation(root, true, true, true);
        }

        /// <summary>
        /// Answers the next message boxes in turn, Yes or OK for true and No for false, and
        /// returns their captions.
        /// </summary>
        internal static Task<List<string>> AnswerDialogs(params bool[] answers)
        {
            return Task.Run(() =>
            {
                var captions = new List<string>();
                var answered = new HashSet<Form>();
                // One 60-second deadline covers all the answers, not each dialog. When a dialog
                // doesn't appear in time the loop stops and returns fewer captions than answers.
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                foreach (bool yes in answers)
                {
                    Form form = null;
                    while (form == null && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(100);
                        // Any open form with an accept button that is not yet answered counts as
                        // the next message box. An InvalidOperationException, as when the form
                        // list changes during the scan, just retries on the next poll.
                        try { form = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.AcceptButton != null && !answered.Contains(item)); }
                        catch (InvalidOperationException) { }
                    }
                    if (form == null) break;
                    answered.Add(form);
                    // Invoke runs the caption read and the click on the form's own UI thread.
                    // False clicks the cancel button, which for a Yes/No box answers No.
                    form.Invoke(new Action(() =>
                    {
                        captions.Add(form.Text);
                        ((Button)(yes ? form.AcceptButton : form.CancelButton)).PerformClick();
                    }));
                }
                return captions;
            });
        }

        public void Dispose()
        {
            server.Stop();
            // Only an IOException is swallowed, so the folder may be left behind; other failures
            // still surface from Dispose.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }
    }
}
