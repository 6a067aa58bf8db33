/*
 * Uninstalls the application in two stages. StartDetached copies the running executable to the
 * temp folder and launches that copy with the install root, so the removal runs from a file
 * outside the install folder. Run checks that the root looks like a real install and asks the user
 * to confirm, then removes the shortcuts and per-user uninstall registry keys. It then deletes the
 * install folder, either keeping or removing the user data. Every run of Run ends by scheduling
 * its own executable for deletion at the next reboot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorviVo.OnlineInstaller
{
    internal static class UninstallWorker
    {
        /// <summary>
        /// Run calls this with a null target and flag 0x4 (MOVEFILE_DELAY_UNTIL_REBOOT), which asks
        /// Windows to delete the file at the next restart.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string existing, string replacement, int flags);

        internal static void StartDetached(string root)
        {
            // The GUID gives each launch its own file, so a copy left over from an earlier run
            // cannot clash with this one.
            string worker = Path.Combine(Path.GetTempPath(), "OBBEZO-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, worker, true);
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = worker;
            start.Arguments = "--uninstall-worker \"" + QuoteSafe(root) + "\"";
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.GetTempPath();
            // The new process is not waited on, so this returns as soon as the copy starts.
            Process.Start(start);
        }

        /// <summary>
        /// Removes double quotes and doubles every trailing backslash, so the closing quote added
        /// by the caller is not escaped. For example, C:\App\ becomes C:\App\\, and "C:\App\\"
        /// parses back as C:\App\.
        /// </summary>
        static string QuoteSafe(string value)
        {
            if (value == null) return null;
            string trimmed = value.TrimEnd('\\');
            return trimmed.Replace("\"", "") + new string('\\', (value.Length - trimmed.Length) * 2);
        }

        internal static void Run(string root)
        {
            try
            {
                root = Path.GetFullPath(root);
                // Refuses to run unless the root passes Bootstrap.IsSafeInstallRoot, holds a state
                // file and holds one of the two launcher executables.
                if (!Bootstrap.IsSafeInstallRoot(root) || !File.Exists(StateStore.StatePath(root)) || (!File.Exists(Path.Combine(root, "OBBEZO-Launcher.exe")) && !File.Exists(Path.Combine(root, "RVC-Forge-Launcher.exe"))))
                {
                    throw new InvalidOperationException("卸载目标不是有效的音创社安装目录。");
                }
                if (MessageBox.Show("确定卸载音创社 RVC PRO？默认保留用户设置、模型和训练数据。", "卸载音创社", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                InstallState state = StateStore.Load(root);
                // Yes here means the data folder is deleted as well, not preserved.
                bool removeData = MessageBox.Show("是否同时删除用户设置、登录状态、模型和训练项目？\r\n\r\n选择“否”将保留这些数据。", "保留用户数据", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

                RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "tallator.lnk"));
                RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RVC Forge.lnk"));
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "tallator");
                if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);
                // Passing false makes a missing key a no-op instead of an exception.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\OBBEZO RVC PRO", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RVC Forge", false);

                string preserved = null;
                string dataFull = state == null || String.IsNullOrWhiteSpace(state.data_root) ? null : Path.GetFullPath(state.data_root);
                // The added separator limits the prefix test to real subfolders. With root C:\App,
                // the folder C:\AppData does not match but C:\App\data does.
                string rootSlash = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!removeData && dataFull != null && dataFull.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase) && Directory.Exists(dataFull))
                {
                    // Data that lives inside root is moved to a uniquely named path built from
                    // root, so the recursive delete does not remove it.
                    preserved = root + ".preserved-data-" + Guid.NewGuid().ToString("N");
                    Directory.Move(dataFull, preserved);
                }

                try
                {
                    Directory.Delete(root, true);
                }
                finally
                {
                    // The data is moved back even when the delete stops part way, so it is never
                    // left in the side folder.
                    if (preserved != null && Directory.Exists(preserved))
                    {
                        // Root has been deleted by this point, so it is recreated to give
                        // Directory.Move an existing parent for the original data path.
                        Directory.CreateDirectory(root);
                        Directory.Move(preserved, dataFull);
                    }
                }
                // This handles a data root outside the install folder. A data root inside it was
                // already deleted with root, so Directory.Exists fails and nothing more happens.
                if (removeData && state != null && !String.IsNullOrWhiteSpace(state.data_root))
                {
                    string pathRoot = Path.GetPathRoot(dataFull).TrimEnd(Path.DirectorySeparatorChar);
                    // The data folder is deleted only if it has the marker file and is more than
                    // three characters longer than its drive root. With D:\, the trimmed root is
                    // D: (length 2), so D:\abc (length 6) passes and D:\ab (length 5) does not.
                    bool safeCustom = dataFull.Length > pathRoot.Length + 3 && File.Exists(Path.Combine(dataFull, ".rvc-forge-data"));
                    if (safeCustom && Directory.Exists(dataFull)) Directory.Delete(dataFull, true);
                }
                MessageBox.Show("tallator RVC PRO 已卸载。", "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Steps finished before the exception are not undone.
                MessageBox.Show(ex.Message, "卸载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including cancel and failure.
                MoveFileEx(Assembly.GetExecutingAssembly().Location, null, 0x00000004);
            }
        }

        static void RemoveShortcut(string path)
        {
            // Shortcut errors are ignored so that one locked or protected file does not stop the
            // uninstall.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
