/*
 * Defines plain data shapes for the release manifest, its component packages, per-component info,
 * install state, the active release and launch state, and reads and writes them as JSON through
 * one shared JavaScriptSerializer. Read returns null when the file is missing. WriteAtomic
 * serializes into a sibling temporary file first and then swaps it over the target, so an
 * interrupted write leaves the temporary file behind rather than a half-written target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorviVo.OnlineInstaller
{
    /// <summary>
    /// JavaScriptSerializer maps public fields by name, so these snake_case field names are the
    /// JSON keys, and renaming one changes the file format.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        public int schema;
        public string release;
        public string channel;
        public string arch;
        public string backend;
        public string min_bootstrap;
        public string entrypoint;
        public List<ComponentPackage> packages;
    }

    internal sealed class ComponentPackage
    {
        public string id;
        public string version;
        public string backend;
        public bool required;
        public string url;
        public long size;
        public long unpacked_size;
        public string sha256;
        public string install_root;
        public List<string> dependencies;
    }

    internal sealed class ComponentInfo
    {
        public int schema;
        public string id;
        public string version;
        public string backend;
        public string install_root;
        public int file_count;
        public long unpacked_size;
    }

    internal sealed class InstallState
    {
        public int schema;
        public string install_root;
        public string data_root;
        public string backend;
        public string channel;
        public string manifest_url;
        public string active_release;
        public string status;
        public string updated_at;
        public Dictionary<string, InstalledPackage> completed_packages;
    }

    internal sealed class InstalledPackage
    {
        public string version;
        public string sha256;
        public string backend;
        public string installed_at;
    }

    internal sealed class ActiveRelease
    {
        public int schema;
        public string release;
        public string backend;
        public string relative_path;
        public string entrypoint;
        public string activated_at;
    }

    internal sealed class LaunchState
    {
        public int schema;
        public string release;
        public string status;
        public string launched_at;
        public string healthy_at;
        public string detail;
    }

    internal static class JsonFiles
    {
        /// <summary>
        /// Built once and shared by every Read and WriteAtomic call.
        /// </summary>
        internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer =
            NewSerializer();

        private static System.Web.Script.Serialization.JavaScriptSerializer NewSerializer()
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new
                System.Web.Script.Serialization.JavaScriptSerializer();
            // Raises the length cap to 64 MiB (67,108,864 characters) and sets nesting depth to
            // 100, so large manifests and package lists still deserialize.
            serializer.MaxJsonLength = 64 * 1024 * 1024;
            serializer.RecursionLimit = 100;
            return serializer;
        }

        internal static T Read<T>(string path) where T : class
        {
            // A missing file yields null instead of an exception, so callers such as
            // StateStore.Load treat null as "no file yet".
            if (!File.Exists(path)) { return null; }
            return Serializer.Deserialize<T>(File.ReadAllText(path, new UTF8Encoding(false)));
        }

        /// <summary>
        /// The path must include a directory part, because its directory is created before anything
        /// is written.
        /// </summary>
        internal static void WriteAtomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary and backup files sit beside the target on the same volume, so
            // "install_state.json" becomes "install_state.json.tmp" and "install_state.json.bak".
            string temp = path + ".tmp";
            string backup = path + ".bak";
            File.WriteAllText(temp, Serializer.Serialize(value), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    // File.Replace swaps the temporary file into place and keeps the old content
                    // as the backup, which is deleted once the swap succeeds; the final true
                    // ignores metadata merge errors.
                    File.Replace(temp, path, backup, true);
                    if (File.Exists(backup)) { File.Delete(backup); }
                }
                catch (PlatformNotSupportedException)
                {
                    // Where Replace is unavailable, the old file is deleted and the temporary file
                    // moved in, which leaves a short gap with no file at the path.
                    File.Delete(path);
                    File.Move(temp, path);
                }
                catch (IOException)
                {
                    File.Delete(path);
                    File.Move(temp, path);
                }
            }
            else
            {
                // A first write has nothing to replace, so the temporary file is just renamed.
                File.Move(temp, path);
            }
        }
    }
}
