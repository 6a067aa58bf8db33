/*
 * Finds where the release manifest comes from, downloads or reads it with a separate base64
 * signature, and checks that signature against an embedded RSA public key before parsing the JSON
 * and validating it for one backend. The manifest URL template lives in an environment variable.
 * RestorePersistedConfiguration may fill that variable from saved install state, so it has to run
 * before ConfiguredTemplate or Fetch for that to take effect. Every template, manifest and package
 * URL passes through ValidateUri.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace TorviVo.OnlineInstaller
{
    internal static class ManifestClient
    {
        internal const string UserAgent = "OBBEZO-RVC-PRO-Installer/" + Program.ProductVersion;

        /// <summary>
        /// A non-blank environment variable always wins, so saved state is only read when none is
        /// set and the installed launcher is running. The saved template is copied only if it
        /// passes host validation and equals the built-in default, ignoring case. Any other value
        /// is dropped, and so is any load or validation exception, so Fetch falls back to the same
        /// default anyway.
        /// </summary>
        internal static void RestorePersistedConfiguration(string root)
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL"))) return;
            if (!Bootstrap.IsInstalledLauncher()) return;
            try
            {
                InstallState state = StateStore.Load(root);
                if (state == null || string.IsNullOrWhiteSpace(state.manifest_url)) return;
                ValidateTemplate(state.manifest_url);
                if (!string.Equals(state.manifest_url, "https://download.voice-installer.example/app/manifests/stable/latest-{backend}.json", StringComparison.OrdinalIgnoreCase)) return;
                Environment.SetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL", state.manifest_url);
            }
            catch
            {
                // A damaged state file must not block the official fallback manifest.
            }
        }

        /// <summary>
        /// Returns an empty string when the variable is unset, which Fetch treats as "use the
        /// default". A template that is set but points to a disallowed host throws instead of
        /// falling back.
        /// </summary>
        internal static string ConfiguredTemplate()
        {
            string template = Environment.GetEnvironmentVariable("RVC_INSTALL_MANIFEST_URL");
            if (string.IsNullOrWhiteSpace(template)) return "";
            ValidateTemplate(template);
            return template;
        }

        internal static ReleaseManifest VerifyLocal(string path, string backend)
        {
            // A sibling ".sig" file is required. Its text is trimmed so a trailing newline does
            // not break base64 decoding, and the signature covers the exact bytes on disk.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !File.Exists(path + ".sig")) throw new FileNotFoundException("Local manifest or signature is missing.");
            byte[] bytes = File.ReadAllBytes(path);
            VerifySignature(bytes, File.ReadAllText(path + ".sig", Encoding.UTF8).Trim());
            ReleaseManifest manifest = JsonFiles.Serializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(bytes));
            ValidateManifest(manifest, backend);
            return manifest;
        }

        internal static ReleaseManifest Fetch(string backend)
        {
            string template = ConfiguredTemplate();
            // For backend "cuda" the placeholder gives "latest-cuda.json". The signature URL is
            // built from this substituted URL with ".sig" appended.
            string url = string.IsNullOrWhiteSpace(template) ? "https://download.voice-installer.example/app/manifests/stable/latest-{backend}.json".Replace("{backend}", backend) : template.Replace("{backend}", backend);
            Uri uri = new Uri(url, UriKind.Absolute);
            ValidateUri(uri);
            byte[] bytes;
            string signature;
            using (WebClient client = NewClient())
            {
                bytes = client.DownloadData(uri);
                signature = client.DownloadString(new Uri(url + ".sig"));
            }
            // The signature is checked on the raw bytes before deserializing, so unsigned content
            // is never parsed.
            VerifySignature(bytes, signature.Trim());
            ReleaseManifest manifest = JsonFiles.Serializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(bytes));
            ValidateManifest(manifest, backend);
            return manifest;
        }

        internal static WebClient NewClient()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
            // A null proxy means a direct connection. The system proxy is used only when the
            // variable is "1", "true" or "yes", ignoring case.
            client.Proxy = DownloadProxy();
            return client;
        }

        internal static IWebProxy DownloadProxy()
        {
            string mode = Environment.GetEnvironmentVariable("RVC_INSTALL_USE_SYSTEM_PROXY");
            if (string.Equals(mode, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "yes", StringComparison.OrdinalIgnoreCase))
                return WebRequest.DefaultWebProxy;
            return null;
        }

        internal static void ValidateUri(Uri uri)
        {
            // Plain HTTP is accepted only for loopback hosts. Any other URL must be HTTPS and name
            // one of the two allowed hosts, compared in lower case.
            if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return;
            if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("下载地址必须使用 HTTPS。");
            string host = uri.DnsSafeHost.ToLowerInvariant();
            if (host != "www.voice-installer.example" && host != "download.voice-installer.example") throw new InvalidDataException("下载地址不在允许的服务器列表中：" + host);
        }

        private static void ValidateTemplate(string template)
        {
            // Both backend names are substituted, so neither expansion of the template can reach a
            // disallowed host.
            ValidateUri(new Uri(template.Replace("{backend}", "cuda"), UriKind.Absolute));
            ValidateUri(new Uri(template.Replace("{backend}", "directml"), UriKind.Absolute));
        }

        private static void VerifySignature(byte[] manifest, string base64)
        {
            byte[] signature;
            try { signature = Convert.FromBase64String(base64); }
            catch (FormatException) { throw new CryptographicException("安装清单签名格式无效。"); }
            string xml = Bootstrap.ReadResourceText("TorviVo.ReleasePublicKey");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                // The check uses RSA with SHA-256 over the whole manifest. A bad signature and an
                // undecodable one both surface as CryptographicException.
                if (!rsa.VerifyData(manifest, "SHA256", signature)) throw new CryptographicException("安装清单签名验证失败，已拒绝安装。");
            }
        }

        private static void ValidateManifest(ReleaseManifest manifest, string backend)
        {
            if (manifest == null || manifest.schema != 1 || string.IsNullOrWhiteSpace(manifest.release)) throw new InvalidDataException("安装清单格式无效。");
            if (!string.Equals(manifest.arch, "x64", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装清单不是 Windows x64 版本。");
            if (!string.Equals(manifest.backend, backend, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装清单 backend 不匹配。");
            Version minBootstrap;
            Version currentBootstrap;
            // The minimum-version check is skipped if either string fails to parse. For example, a
            // minimum of "1.2.0" against a current version of "1.1.9" throws.
            if (Version.TryParse(manifest.min_bootstrap, out minBootstrap) && Version.TryParse(Program.ProductVersion, out currentBootstrap) && currentBootstrap.CompareTo(minBootstrap) < 0)
                throw new InvalidOperationException("安装器版本过旧，请重新下载最新安装器。");
            if (manifest.packages == null || !manifest.packages.Any(item => item.required)) throw new InvalidDataException("安装清单没有必需组件。");
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ComponentPackage item in manifest.packages)
            {
                // IDs are compared ignoring case, so "Core" and "core" count as duplicates.
                if (item == null || string.IsNullOrWhiteSpace(item.id) || !ids.Add(item.id)) throw new InvalidDataException("安装清单包含重复或空组件 ID。");
                // Only the hash length is checked, which is 64 characters for a hex SHA-256. The
                // content is not checked here.
                if (item.size <= 0 || item.unpacked_size <= 0 || item.sha256 == null || item.sha256.Length != 64) throw new InvalidDataException("组件元数据不完整：" + item.id);
                ValidateUri(new Uri(item.url, UriKind.Absolute));
                // Packages marked "common" are accepted for every backend.
                if (!string.Equals(item.backend, "common", StringComparison.OrdinalIgnoreCase) && !string.Equals(item.backend, backend, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("组件 backend 不匹配：" + item.id);
            }
        }
    }
}
