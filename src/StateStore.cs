/*
 * Keeps the installer's progress record in install_state.json under the install root and decides
 * whether a manifest package counts as already installed. New builds a fresh record, and Save
 * stamps it with the current UTC time before writing it through JsonFiles.WriteAtomic. IsCompleted
 * compares a package against its recorded version, hash and backend.
 */
using System;
using System.Globalization;
using System.IO;

namespace TorviVo.OnlineInstaller
{
    internal static class StateStore
    {
        internal static string StatePath(string root)
        {
            return Path.Combine(root, "install_state.json");
        }

        internal static InstallState Load(string root)
        {
            // Returns null when no state file exists yet.
            return JsonFiles.Read<InstallState>(StatePath(root));
        }

        /// <summary>
        /// Leaves manifest_url and active_release null; updated_at is filled in only by Save.
        /// </summary>
        internal static InstallState New(string root, string backend)
        {
            InstallState state = new InstallState();
            state.schema = 1;
            state.install_root = Path.GetFullPath(root);
            state.data_root = Bootstrap.DefaultDataRoot(root);
            state.backend = backend;
            state.channel = "stable";
            state.status = "prepared";
            // Case-insensitive keys let package ids match however they are capitalized.
            state.completed_packages = new System.Collections.Generic.Dictionary<string, InstalledPackage>(StringComparer.OrdinalIgnoreCase);
            return state;
        }

        internal static void Save(string root, InstallState state)
        {
            // A deserialized state whose file lacked the map is given an empty one, so the saved
            // file always holds an object there.
            if (state.completed_packages == null)
            {
                state.completed_packages = new System.Collections.Generic.Dictionary<string, InstalledPackage>(StringComparer.OrdinalIgnoreCase);
            }
            // The round-trip "o" format gives an ISO 8601 UTC timestamp ending in "Z".
            state.updated_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            JsonFiles.WriteAtomic(StatePath(root), state);
        }

        /// <summary>
        /// Returns true only if a record exists under the package id and its version and sha256
        /// both match, ignoring case; the backend must also match unless the package backend is
        /// "common", so a "common" package recorded under any backend still counts.
        /// </summary>
        internal static bool IsCompleted(InstallState state, ComponentPackage package)
        {
            if (state == null || state.completed_packages == null) { return false; }
            InstalledPackage record;
            if (!state.completed_packages.TryGetValue(package.id, out record)) { return false; }
            return String.Equals(record.version, package.version, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(record.sha256, package.sha256, StringComparison.OrdinalIgnoreCase) &&
                (String.Equals(package.backend, "common", StringComparison.OrdinalIgnoreCase) ||
                 String.Equals(record.backend, package.backend, StringComparison.OrdinalIgnoreCase));
        }
    }
}
