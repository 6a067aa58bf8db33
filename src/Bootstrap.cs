/*
 * Holds the install-root rules and the steps just before and after the package download.
 * PrepareInstallation creates the root and its state file before InstallEngine runs.
 * CompleteInstallation runs after it and reloads that state to mark it installed. It then copies
 * the running executable in as the launcher and adds the optional shortcuts and the per-user
 * uninstall entry. Launching reads the active_release.json that InstallEngine.Activate writes, and
 * CanLaunchActiveAt and LaunchActiveAt share ActiveReleasePath and ProgramPath to find the
 * program.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace TorviVo.OnlineInstaller
{
    internal static class Bootstrap
    {
        /// <summary>
        /// The file name the running executable is copied to on completion; IsInstalledLauncher
        /// also accepts the second name below.
        /// </summary>
        private const string LauncherName = "OBBEZO-Launcher.exe";
        private const string LegacyLauncherName = "RVC-Forge-Launcher.exe";
        /// <summary>
        /// Used both as the .lnk file name and as the name of the Start Menu subfolder that holds
        /// it.
        /// </summary>
        private const string ShortcutName = "tallator";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the entry is per user and needs no elevation.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OBBEZO RVC PRO";

        /// <summary>
        /// Decodes as UTF-8. StreamReader's default byte-order-mark detection still skips a leading
        /// BOM. The name must be the full manifest resource name: an unknown name gives a null
        /// stream, and the StreamReader constructor throws on it.
        /// </summary>
        internal static string ReadResourceText(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The folder of the running executable, which the --uninstall branch of Main takes as the
        /// install root.
        /// </summary>
        internal static string InstallRootFromExecutable()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Compares only the file name, so a launcher copied to any folder under either name counts
        /// as installed.
        /// </summary>
        internal static bool IsInstalledLauncher()
        {
            string name = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            return string.Equals(name, LauncherName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, LegacyLauncherName, StringComparison.OrdinalIgnoreCase);
        }

        internal static string DefaultInstallRoot()
        {
            // The root of the drive holding the system folder plus a fixed folder name; for a
            // system folder C:\Windows\system32 this gives C:\YCSRVCPro.
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "YCSRVCPro");
        }

        internal static string DefaultDataRoot(string root)
        {
            // GetFullPath resolves a relative root against the current directory first.
            return Path.Combine(Path.GetFullPath(root), "data");
        }

        /// <summary>
        /// Accepts only a full path below a drive root, for example D:\YCSRVCPro but not D:\ or a
        /// relative path.
        /// </summary>
        internal static bool IsSafeInstallRoot(string root)
        {
            // Traces: D:\YCSRVCPro\ trims to D:\YCSRVCPro on both sides, and its length 12 exceeds
            // the 2 of D:, so it is accepted. D:\ trims to D:, which is not longer than the drive
            // part, so it is rejected. A relative foo, or a path with .. or forward slashes, comes
            // back from GetFullPath in another form, so the comparison fails.
            if (string.IsNullOrWhiteSpace(root)) return false;
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string full = Path.GetFullPath(root);
            string folder = full.TrimEnd(separators);
            return string.Equals(folder, root.TrimEnd(separators), StringComparison.OrdinalIgnoreCase) && folder.Length > Path.GetPathRoot(full).TrimEnd(separators).Length;
        }

        internal static bool IsAsciiInstallRoot(string root)
        {
            // Allows only printable ASCII from space to tilde, so a tab or any non-ASCII letter
            // rejects the path.
            return !string.IsNullOrEmpty(root) && root.All(character => character >= ' ' && character <= '~');
        }

        internal static void PrepareInstallation(string root, string backend)
        {
            Directory.CreateDirectory(root);
            // An existing state is kept as it is, with its completed packages and its backend, so
            // the backend argument only matters for a new state.
            InstallState state = StateStore.Load(root) ?? StateStore.New(root, backend);
            // The manifest URL is refreshed from the current configuration on every preparation,
            // even for a resumed install.
            state.manifest_url = ManifestClient.ConfiguredTemplate();
            StateStore.Save(root, state);
        }

        internal static void CompleteInstallation(string root, bool desktopShortcut, bool startMenuShortcut, bool registerUninstall)
        {
            string launcher = Path.Combine(Path.GetFullPath(root), LauncherName);
            string current = Assembly.GetExecutingAssembly().Location;
            // A repair started from the installed launcher must not copy the running file onto
            // itself.
            if (!string.Equals(Path.GetFullPath(current), launcher, StringComparison.OrdinalIgnoreCase)) File.Copy(current, launcher, true);
            InstallState state = StateStore.Load(root);
            state.status = "installed";
            StateStore.Save(root, state);
            if (desktopShortcut) CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), launcher);
            // The desktop shortcut goes straight onto the desktop; the Start Menu one goes into
            // its own subfolder under Programs.
            if (startMenuShortcut) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName), launcher);
            if (!registerUninstall) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "tallator RVC PRO");
                key.SetValue("DisplayVersion", Program.ProductVersion);
                key.SetValue("InstallLocation", Path.GetFullPath(root));
                key.SetValue("DisplayIcon", launcher);
                // The quoted launcher path keeps paths with spaces intact. These commands come
                // back into Main's --uninstall branch and its --manage flag.
                key.SetValue("UninstallString", "\"" + launcher + "\" --uninstall");
                key.SetValue("ModifyPath", "\"" + launcher + "\" --manage");
            }
        }

        static void CreateShortcut(string folder, string target)
        {
            // Shortcut creation is best effort; a failure here must not stop the install.
            try
            {
                // Late-bound COM through WScript.Shell. A missing ProgID throws because of the
                // true argument, which the catch below absorbs.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                Directory.CreateDirectory(folder);
                dynamic link = shell.CreateShortcut(Path.Combine(folder, ShortcutName + ".lnk"));
                link.TargetPath = target;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.Save();
            }
            catch { }
        }

        internal static bool CanLaunchActiveAt(string root)
        {
            ActiveRelease active = JsonFiles.Read<ActiveRelease>(ActiveReleasePath(root));
            // Returns false when the file gives no record, when entrypoint is blank or when the
            // program file is absent. LaunchActiveAt repeats none of these checks.
            return active != null && !string.IsNullOrWhiteSpace(active.entrypoint) && File.Exists(ProgramPath(root, active));
        }

        internal static void LaunchActiveAt(string root)
        {
            ActiveRelease active = JsonFiles.Read<ActiveRelease>(ActiveReleasePath(root));
            string program = ProgramPath(root, active);
            ProcessStartInfo start = new ProcessStartInfo(program);
            start.WorkingDirectory = Path.GetDirectoryName(program);
            // Starts the executable directly rather than through the shell, with the program's own
            // folder as its working directory.
            start.UseShellExecute = false;
            Process.Start(start);
            LaunchState launch = new LaunchState();
            launch.schema = 1;
            launch.release = active.release;
            launch.status = "launched";
            launch.launched_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Written only after Process.Start returns, so a start that throws leaves no launched
            // record.
            JsonFiles.WriteAtomic(Path.Combine(root, "launch_state.json"), launch);
        }

        internal static string ActiveReleasePath(string root)
        {
            return Path.Combine(root, "active_release.json");
        }

        static string ProgramPath(string root, ActiveRelease active)
        {
            // A null relative_path becomes an empty segment, which Path.Combine skips. For
            // example, relative_path app and entrypoint run.exe give root\app\run.exe.
            return Path.Combine(root, active.relative_path ?? "", active.entrypoint);
        }
    }
}
