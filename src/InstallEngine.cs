/*
 * Install runs each package in list order through Download, Verify and Unpack. It records the
 * package in the shared InstallState and saves it before starting the next, so an interruption
 * loses at most the package in flight, and Activate runs only after all succeed. Progress counts
 * bytes over the whole list: doneBytes sums the declared sizes of finished packages, and Report
 * turns that plus the current position into a percent of totalBytes. Pause and cancel both act in
 * Download's chunk loop, and cancellation surfaces as an OperationCanceledException out of
 * Install. The state object belongs to the caller and is mutated and saved here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace TorviVo.OnlineInstaller
{
    /// <summary>
    /// Downloads, checks and unpacks packages into the install root, recording each one as it
    /// completes, then activates the release.
    /// </summary>
    internal sealed class InstallEngine
    {
        private readonly string root;
        private readonly ReleaseManifest manifest;
        /// <summary>
        /// The caller's state object: completed packages and the active release are written into it
        /// and saved through StateStore.
        /// </summary>
        private readonly InstallState state;
        /// <summary>
        /// Set lets downloads run and reset holds them at the next chunk.
        /// </summary>
        private readonly ManualResetEventSlim pauseGate;
        private readonly CancellationToken token;
        /// <summary>
        /// Called on the installing thread for every chunk and phase change.
        /// </summary>
        private readonly Action<InstallProgress> progress;
        /// <summary>
        /// totalBytes is the sum of the declared sizes of this call's packages. doneBytes counts
        /// only packages already unpacked, not the one in progress.
        /// </summary>
        private long totalBytes;
        private long doneBytes;

        internal InstallEngine(string root, ReleaseManifest manifest, InstallState state, ManualResetEventSlim pauseGate, CancellationToken token, Action<InstallProgress> progress)
        {
            this.root = root;
            this.manifest = manifest;
            this.state = state;
            this.pauseGate = pauseGate;
            this.token = token;
            this.progress = progress;
        }

        internal void Install(List<ComponentPackage> packages)
        {
            // With an empty list totalBytes is 0, the loop reports nothing and Activate still
            // runs.
            totalBytes = packages.Sum(package => package.size);
            doneBytes = 0;
            foreach (ComponentPackage package in packages)
            {
                string archive = Download(package);
                // Verify and unpack count the package as fully downloaded. For packages of 100 and
                // 300 bytes, verifying the first shows 100 × 100 / 400 = 25% and the second shows
                // 100%.
                Report("正在校验 " + package.id, "", doneBytes + package.size);
                Verify(package, archive);
                Report("正在安装 " + package.id, "", doneBytes + package.size);
                Unpack(package, archive);
                InstalledPackage record = new InstalledPackage();
                record.version = package.version;
                record.sha256 = package.sha256;
                record.backend = package.backend;
                record.installed_at = Now();
                state.completed_packages[package.id] = record;
                // Saved after unpacking but before doneBytes moves, so a rerun that filters on
                // completed packages skips exactly the packages that finished.
                StateStore.Save(root, state);
                doneBytes += package.size;
            }
            Activate();
        }

        /// <summary>
        /// The partial file's name carries version and hash, so a changed package never resumes
        /// an old download.
        /// </summary>
        private string Download(ComponentPackage package)
        {
            string folder = Path.Combine(root, "downloads");
            Directory.CreateDirectory(folder);
            // Lowercasing the hash keeps the file name the same however the manifest cases it.
            string partial = Path.Combine(folder, package.id + "-" + package.version + "-" + package.sha256.ToLowerInvariant() + ".partial");
            long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // A file that already reached the declared size skips the network entirely. Verify
            // then decides, and on a mismatch it deletes the file so the next run downloads it
            // again.
            if (existing >= package.size) return partial;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(package.url);
            request.UserAgent = ManifestClient.UserAgent;
            request.Proxy = ManifestClient.DownloadProxy();
            // Requests bytes from the current length to the end, for example bytes=500000- after
            // 500000 bytes.
            if (existing > 0) request.AddRange(existing);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // A server that answers a range request with the whole file (200) starts over.
                bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) existing = 0;
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[81920];
                    DateTime started = DateTime.UtcNow;
                    long received = 0;
                    while (true)
                    {
                        // Waiting on the gate before every chunk pauses the download; a cancel
                        // ends it here and leaves the partial file for the next run.
                        pauseGate.Wait(token);
                        int read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                        existing += read;
                        received += read;
                        // existing counts the whole file, while received and started cover only
                        // this response, so resumed bytes don't inflate the speed. The 0.001 s
                        // floor avoids dividing by zero on the first chunk. For example, 8388608
                        // bytes in 2 s gives 4194304, shown as 4.00 MB/s.
                        long speed = (long)(received / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds));
                        Report("正在下载 " + package.id, Program.FormatBytes(existing) + " / " + Program.FormatBytes(package.size) + " · " + Program.FormatBytes(speed) + "/s", doneBytes + existing);
                    }
                }
            }
            return partial;
        }

        private static void Verify(ComponentPackage package, string archive)
        {
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(archive))
            {
                // BitConverter gives uppercase hex with dashes; removing the dashes and comparing
                // without case accepts either case in the manifest.
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
            // Both the length and the hash must match. On failure the file is deleted so no later
            // run resumes onto bad bytes.
            if (new FileInfo(archive).Length == package.size && string.Equals(hash, package.sha256, StringComparison.OrdinalIgnoreCase)) return;
            File.Delete(archive);
            throw new InvalidDataException("组件完整性校验失败：" + package.id);
        }

        /// <summary>
        /// Files already in the target folder are overwritten, since several packages may share
        /// one folder.
        /// </summary>
        private void Unpack(ComponentPackage package, string archive)
        {
            // install_root is relative to the root, and several packages may name the same one.
            string target = Path.Combine(root, package.install_root);
            ComponentInfo info = new ComponentInfo();
            info.schema = 1;
            info.id = package.id;
            info.version = package.version;
            info.backend = package.backend;
            info.install_root = package.install_root;
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = Path.Combine(target, entry.FullName);
                    // An entry without a file name is a folder.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                    // Only file entries are counted, and unpacked_size sums their uncompressed
                    // lengths.
                    info.file_count++;
                    info.unpacked_size += entry.Length;
                }
            }
            JsonFiles.WriteAtomic(Path.Combine(root, "components", package.id + ".json"), info);
            // The archive is deleted only after extraction and the component record. If the
            // process stops before this line, the next run finds the full .partial, skips the
            // download and unpacks again.
            File.Delete(archive);
        }

        private void Activate()
        {
            state.active_release = manifest.release;
            ActiveRelease active = new ActiveRelease();
            active.schema = 1;
            active.release = manifest.release;
            active.backend = manifest.backend;
            // Splits the manifest entrypoint, so app\bin\run.exe becomes relative_path app\bin and
            // entrypoint run.exe, which Bootstrap.ProgramPath joins back under the root.
            active.relative_path = Path.GetDirectoryName(manifest.entrypoint);
            active.entrypoint = Path.GetFileName(manifest.entrypoint);
            active.activated_at = Now();
            JsonFiles.WriteAtomic(Bootstrap.ActiveReleasePath(root), active);
            // active_release.json is written before the state is saved.
            StateStore.Save(root, state);
        }

        private void Report(string status, string detail, long bytes)
        {
            InstallProgress value = new InstallProgress();
            value.Status = status;
            value.Detail = detail;
            // A total of 0 reports 100 instead of dividing by zero. Otherwise division truncates:
            // 299 of 400 bytes gives 74.
            value.Percent = totalBytes <= 0 ? 100 : (int)(bytes * 100 / totalBytes);
            progress(value);
        }

        private static string Now()
        {
            // Round-trip ISO 8601 text; since the time is UTC it ends in Z, and the invariant
            // culture keeps it the same on every machine.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
