/*
 * Exercises the installer's release path end to end against a release server supplied by a shared
 * fixture. The steps covered are fetching and signature-checking per-backend manifests, installing
 * every package into a fresh root, pausing, cancelling and resuming a download, refusing a package
 * whose hash differs, and launching the active program. Each test takes a new root from the
 * fixture so that state files, downloads and the active-release record never carry over between
 * tests. Manifests are read directly from the fixture's URL template with "{backend}" replaced,
 * and the stubs folder provides the server's private key so altered manifests can be re-signed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using TorviVo.OnlineInstaller.Stubs;
using Xunit;

namespace TorviVo.OnlineInstaller.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, and UninstallTests shares this
    /// collection; both classes touch the same per-user uninstall registry key.
    /// </summary>
    [Collection("release")]
    public sealed class ReleaseJobsTests
    {
        /// <summary>
        /// Injected by xUnit, this supplies fresh install roots, the manifest URL template and the
        /// stubs folder.
        /// </summary>
        private readonly ReleaseFixture fixture;

        public ReleaseJobsTests(ReleaseFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FetchReturnsTheVerifiedManifestOfTheBackend()
        {
            // Fetch is expected to return only after verification, so the release, the entrypoint
            // and the package ids in manifest order are checked on the verified object.
            ReleaseManifest manifest = ManifestClient.Fetch("cuda");

            Assert.Equal("2026.12.1", manifest.release);
            Assert.Equal("app/StandInApp.exe", manifest.entrypoint);
            Assert.Equal(new[] { "app", "runtime-cuda", "models-inference" }, manifest.packages.Select(package => package.id));
        }

        [Fact]
        public void FetchOfABackendWithoutReleaseEndsInNotFound()
        {
            // A backend without a release lets the server's WebException escape instead of
            // wrapping it, which keeps the 404 status readable from the response.
            WebException error = Assert.Throws<WebException>(() => ManifestClient.Fetch("directml"));

            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void VerifyLocalRefusesTamperedOrInvalidManifests()
        {
            string folder = fixture.NewRoot();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "latest-cuda.json");
            string json;
            // The manifest text exactly as served is the base for every variant below.
            using (WebClient client = new WebClient()) json = client.DownloadString(fixture.Template.Replace("{backend}", "cuda"));
            string key = File.ReadAllText(Path.Combine(fixture.Stubs, "ReleaseServer", "ReleasePrivateKey.xml"));
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Each call deserializes a fresh copy of json, so edits never pile up across calls.
            // The edit is applied and the result is written, and a signature is made with the
            // private key over those exact bytes. Every variant is therefore validly signed, and
            // any refusal has to come from a content check.
            Func<Action<Dictionary<string, object>>, string> signed = change =>
            {
                var manifest = serializer.Deserialize<Dictionary<string, object>>(json);
                change(manifest);
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(manifest));
                File.WriteAllBytes(path, bytes);
                File.WriteAllText(path + ".sig", ReleaseServer.Sign(key, bytes));
                return path;
            };
            // JavaScriptSerializer yields arrays as an ArrayList of dictionaries, so this returns
            // the live package dictionaries and edits through it reach the serialized output.
            Func<Dictionary<string, object>, List<Dictionary<string, object>>> packages = manifest => ((ArrayList)manifest["packages"]).Cast<Dictionary<string, object>>().ToList();

            Assert.Equal("2026.12.1", ManifestClient.VerifyLocal(signed(_ => { }), "cuda").release);
            // The file is validly signed for cuda, yet reading it as directml is refused: the
            // manifest must match the requested backend.
            Assert.Throws<InvalidDataException>(() => ManifestClient.VerifyLocal(path, "directml"));
            // The text changes but the .sig written above stays, so the signature no longer
            // matches the bytes.
            File.WriteAllText(path, json.Replace("2026.12.1", "2026.12.2"));
            Assert.Throws<CryptographicException>(() => ManifestClient.VerifyLocal(path, "cuda"));
            // This re-signs to restore a valid pair, so the next failure comes only from the
            // corrupted signature text.
            signed(_ => { });
            File.WriteAllText(path + ".sig", "not base64!");
            // A signature that cannot even be parsed is reported as a CryptographicException as
            // well.
            Assert.Throws<CryptographicException>(() => ManifestClient.VerifyLocal(path, "cuda"));
            File.Delete(path + ".sig");
            // Without a .sig file nothing is verified; the missing file itself is the error.
            Assert.Throws<FileNotFoundException>(() => ManifestClient.VerifyLocal(path, "cuda"));
            // A min_bootstrap of "1.2" is refused with InvalidOperationException, a different type
            // from the content errors below.
            Assert.Throws<InvalidOperationException>(() => ManifestClient.VerifyLocal(signed(manifest => manifest["min_bootstrap"] = "1.2"), "cuda"));
            // A manifest in which no package is required is refused.
            Assert.Throws<InvalidDataException>(() => ManifestClient.VerifyLocal(signed(manifest => packages(manifest).ForEach(package => package["required"] = false)), "cuda"));
            // Renaming the second package to "APP" gives an id that differs from the first
            // package's "app" only by case, and that manifest is refused.
            Assert.Throws<InvalidDataException>(() => ManifestClient.VerifyLocal(signed(manifest => packages(manifest)[1]["id"] = "APP"), "cuda"));
            // A download URL on a host outside the allowed list is refused even though the
            // signature is valid.
            Assert.Throws<InvalidDataException>(() => ManifestClient.VerifyLocal(signed(manifest => packages(manifest)[1]["url"] = "https://downloads.example.org/runtime.zip"), "cuda"));
        }

        [Fact]
        public void InstallPutsEveryPackageInPlaceAndActivatesTheRelease()
        {
            string root = fixture.NewRoot();

            ReleaseFixture.InstallCompletely(root);

            Assert.True(File.Exists(Path.Combine(root, "app", "StandInApp.exe")));
            Assert.True(File.Exists(Path.Combine(root, "runtime", "lib", "cudart.txt")));
            Assert.True(File.Exists(Path.Combine(root, "rvc", "models", "weights.bin")));
            // The component record for models-inference counts its two extracted files.
            Assert.Equal(2, JsonFiles.Read<ComponentInfo>(Path.Combine(root, "components", "models-inference.json")).file_count);
            // Downloaded archives are removed once their packages are in place.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "downloads")));
            InstallState state = StateStore.Load(root);
            Assert.Equal("installed", state.status);
            Assert.Equal(fixture.Template, state.manifest_url);
            Assert.Equal("2026.12.1", state.active_release);
            // Every package in the served manifest must count as completed under StateStore's
            // matching rules.
            Assert.All(ManifestClient.Fetch("cuda").packages, package => Assert.True(StateStore.IsCompleted(state, package)));
            Assert.Equal("app", JsonFiles.Read<ActiveRelease>(Path.Combine(root, "active_release.json")).relative_path);
            Assert.True(Bootstrap.CanLaunchActiveAt(root));
            string launcher = Path.Combine(root, "OBBEZO-Launcher.exe");
            Assert.True(File.Exists(launcher));
            // The uninstall command quotes the launcher path, so a root containing spaces still
            // works, and passes --uninstall.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\OBBEZO RVC PRO"))
                Assert.Equal("\"" + launcher + "\" --uninstall", key.GetValue("UninstallString"));
        }

        [Fact]
        public void PauseHoldsTheDownloadCancelKeepsItAndTheNextInstallResumesIt()
        {
            string root = fixture.NewRoot();
            ReleaseManifest manifest = ManifestClient.Fetch("cuda");
            // While the gate is set, downloads proceed; resetting it holds them.
            var gate = new ManualResetEventSlim(true);
            var cancellation = new CancellationTokenSource();
            Task first = Task.Run(() => ReleaseFixture.Install(root, manifest, gate, cancellation.Token, value =>
            {
                // The progress callback closes the gate once the models-inference download reports
                // at least 50 percent, which freezes the download mid-file.
                if (value.Status == "正在下载 models-inference" && value.Percent >= 50) gate.Reset();
            }));
            // This waits up to 30 seconds for the gate to close, or for the install to finish so
            // that a missed status text cannot hang the test.
            SpinWait.SpinUntil(() => !gate.IsSet || first.IsCompleted, 30000);
            // Exactly one partial file must exist for the paused package.
            string partial = Directory.GetFiles(Path.Combine(root, "downloads"), "models-inference-*.partial").Single();
            long held = new FileInfo(partial).Length;
            // Half a second with no growth in size shows the closed gate really stops writing.
            Thread.Sleep(500);

            Assert.False(first.IsCompleted);
            Assert.Equal(held, new FileInfo(partial).Length);
            cancellation.Cancel();
            // ThrowsAny also accepts subclasses such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => first.GetAwaiter().GetResult());
            // After cancelling, the partial file is kept, the package is not recorded and no
            // release is activated.
            Assert.True(File.Exists(partial));
            Assert.False(StateStore.Load(root).completed_packages.ContainsKey("models-inference"));
            Assert.False(File.Exists(Path.Combine(root, "active_release.json")));

            var resumed = new List<InstallProgress>();
            // A second run on the same root gets an open gate and no cancellation.
            ReleaseFixture.Install(root, manifest, new ManualResetEventSlim(true), CancellationToken.None, resumed.Add);

            // The first report is already at 50 percent or more, which shows the download
            // continued from the partial file instead of restarting.
            Assert.True(resumed.First().Percent >= 50);
            Assert.True(StateStore.IsCompleted(StateStore.Load(root), manifest.packages.Last()));
            Assert.True(File.Exists(Path.Combine(root, "rvc", "models", "weights.bin")));
            Assert.False(File.Exists(partial));
        }

        [Fact]
        public void APackageWhoseHashDoesNotMatchIsRefusedAndNotRecorded()
        {
            string root = fixture.NewRoot();
            ReleaseManifest manifest = ManifestClient.Fetch("cuda");
            // This replaces the second package's hash with a well-formed 64-character value that
            // the test expects not to match its archive.
            manifest.packages[1].sha256 = new string('0', 64);

            InvalidDataException error = Assert.Throws<InvalidDataException>(() => ReleaseFixture.Install(root, manifest, new ManualResetEventSlim(true), CancellationToken.None, _ => { }));

            // The error message names the package that failed.
            Assert.Contains("runtime-cuda", error.Message);
            Assert.False(StateStore.Load(root).completed_packages.ContainsKey("runtime-cuda"));
            // The rejected archive is deleted and nothing is extracted into the runtime folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "downloads")));
            Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
        }

        [Fact]
        public void LaunchStartsTheActiveProgramInItsFolderAndRecordsIt()
        {
            string root = fixture.NewRoot();
            ReleaseFixture.InstallCompletely(root);

            Bootstrap.LaunchActiveAt(root);

            string started = Path.Combine(root, "app", "started.txt");
            // The launched program writes started.txt containing its working folder. Launching
            // does not wait, so the test polls for up to 30 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllText(started).Contains(Path.Combine(root, "app")), 30000));
            // The launch is recorded with the active release.
            LaunchState launch = JsonFiles.Read<LaunchState>(Path.Combine(root, "launch_state.json"));
            Assert.Equal("launched", launch.status);
            Assert.Equal("2026.12.1", launch.release);
        }
    }
}
