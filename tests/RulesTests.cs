/*
 * Checks the installer's rules without a release server. These cover which install roots are
 * accepted, when a recorded package counts as completed, how JSON records are written and read,
 * and which download addresses and manifest templates are allowed. They also cover when the system
 * proxy is used and the fallback backend. Tests that change environment variables put the earlier
 * values back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorviVo.OnlineInstaller.Tests
{
    public sealed class RulesTests
    {
        [Fact]
        public void InstallRootMustBeAFullPathBelowTheDriveRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "YCSRVCPro");

            Assert.True(Bootstrap.IsSafeInstallRoot(root));
            // A drive root itself is refused; the root must be a full path with at least one
            // folder below it.
            Assert.False(Bootstrap.IsSafeInstallRoot(Path.GetPathRoot(root)));
            // Relative paths and blank strings are refused.
            Assert.False(Bootstrap.IsSafeInstallRoot("YCSRVCPro"));
            Assert.False(Bootstrap.IsSafeInstallRoot(" "));
        }

        [Fact]
        public void InstallRootMustBePrintableAscii()
        {
            // Spaces, dots, dashes, underscores and parentheses are accepted. Non-ASCII characters
            // and control characters such as a tab are refused.
            Assert.True(Bootstrap.IsAsciiInstallRoot("/opt/Ycs RVC-Pro_1.0 (x64)"));
            Assert.False(Bootstrap.IsAsciiInstallRoot("/opt/音创社"));
            Assert.False(Bootstrap.IsAsciiInstallRoot("/opt/ycs\tpro"));
        }

        [Fact]
        public void APackageIsCompletedOnlyWithItsVersionHashAndBackend()
        {
            ComponentPackage package = new ComponentPackage { id = "runtime-cuda", version = "12.4.0", backend = "cuda", sha256 = new string('a', 64) };
            InstallState state = StateStore.New(Path.GetTempPath(), "cuda");
            // The record is keyed "RUNTIME-CUDA" with an uppercase hash, and it still matches the
            // lowercase id and hash. Ids and hashes are therefore compared without regard to case.
            state.completed_packages["RUNTIME-CUDA"] = new InstalledPackage { version = "12.4.0", backend = "cuda", sha256 = new string('A', 64) };

            Assert.True(StateStore.IsCompleted(state, package));
            state.completed_packages["RUNTIME-CUDA"].backend = "directml";
            Assert.False(StateStore.IsCompleted(state, package));
            package.backend = "common";
            Assert.True(StateStore.IsCompleted(state, package));
            package.version = "12.5.0";
            // A version that differs from the record makes the package incomplete.
            Assert.False(StateStore.IsCompleted(state, package));
            // A package with no record is not completed.
            Assert.False(StateStore.IsCompleted(state, new ComponentPackage { id = "app" }));
            // A null state yields false instead of throwing.
            Assert.False(StateStore.IsCompleted(null, package));
        }

        [Fact]
        public void JsonFilesReplaceARecordWholeAndReadAMissingOneAsNull()
        {
            // A unique folder lets the test check afterwards that no extra files remain.
            string path = Path.Combine(Path.GetTempPath(), "oi-json-" + Guid.NewGuid().ToString("N"), "state.json");
            JsonFiles.WriteAtomic(path, new InstallState { status = "prepared" });

            // The second write replaces the whole record and does not merge it with the first.
            JsonFiles.WriteAtomic(path, new InstallState { status = "installed", completed_packages = new Dictionary<string, InstalledPackage> { { "app", new InstalledPackage { version = "1.0.0" } } } });

            InstallState read = JsonFiles.Read<InstallState>(path);
            Assert.Equal("installed", read.status);
            Assert.Equal("1.0.0", read.completed_packages["app"].version);
            // Only the target file remains, so the atomic write leaves no temporary or backup file
            // behind.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
            // A missing file reads as null, not as an exception.
            Assert.Null(JsonFiles.Read<InstallState>(path + ".missing"));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void AddressesNeedHttpsOnTheListedServersOrLoopback()
        {
            ManifestClient.ValidateUri(new Uri("https://download.voice-installer.example/app/x.zip"));
            // Plain http is allowed for loopback, including a port.
            ManifestClient.ValidateUri(new Uri("http://127.0.0.1:8080/x.zip"));
            // Plain http is refused even on a listed host, and so is a host that merely resembles
            // a listed one.
            Assert.Throws<InvalidDataException>(() => ManifestClient.ValidateUri(new Uri("http://download.voice-installer.example/x.zip")));
            Assert.Throws<InvalidDataException>(() => ManifestClient.ValidateUri(new Uri("https://voice-installer.example.org/x.zip")));

            string template = Environment.GetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL");
            try
            {
                // An unset variable gives an empty template.
                Environment.SetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL", null);
                Assert.Equal("", ManifestClient.ConfiguredTemplate());
                // A template whose backend placeholder sits in the host name is refused.
                Environment.SetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL", "https://{backend}.voice-installer.example/latest.json");
                Assert.Throws<InvalidDataException>(() => ManifestClient.ConfiguredTemplate());
            }
            finally { Environment.SetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL", template); }
        }

        [Fact]
        public void TheSystemProxyIsUsedOnlyWhenAskedFor()
        {
            try
            {
                // "YES" turns on the system proxy, so the check ignores case.
                Environment.SetEnvironmentVariable("RVC_INSTALL_USE_SYSTEM_PROXY", "YES");
                // It must be the very same default proxy object.
                Assert.Same(System.Net.WebRequest.DefaultWebProxy, ManifestClient.DownloadProxy());
                Environment.SetEnvironmentVariable("RVC_INSTALL_USE_SYSTEM_PROXY", "0");
                // Any other value, such as "0", returns no proxy at all.
                Assert.Null(ManifestClient.DownloadProxy());
            }
            finally { Environment.SetEnvironmentVariable("RVC_INSTALL_USE_SYSTEM_PROXY", null); }
        }

        [Fact]
        public void WithoutAWorkingHardwareQueryTheBackendIsDirectML()
        {
            // The test environment has no working hardware query, so detection falls back to
            // directml.
            Assert.Equal("directml", HardwareDetector.RecommendedBackend());
        }
    }
}
