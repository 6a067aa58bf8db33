/*
 * Runs the uninstall worker on completed installs from the shared fixture, answering its dialogs
 * through the fixture. Each test checks the dialog titles in order, what remains on disk and
 * whether the uninstall registry key is gone. Every install gets a data folder with a settings
 * file, so the keep-user-data choice can be observed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace TorviVo.OnlineInstaller.Tests
{
    [Collection("release")]
    public sealed class UninstallTests
    {
        private readonly ReleaseFixture fixture;

        public UninstallTests(ReleaseFixture fixture)
        {
            this.fixture = fixture;
        }

        private string InstallWithSettings()
        {
            string root = fixture.NewRoot();
            ReleaseFixture.InstallCompletely(root);
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "settings.json"), "{}");
            return root;
        }

        [Fact]
        public async Task UninstallRemovesTheInstallAndItsKeyButKeepsTheDataOnNo()
        {
            string root = InstallWithSettings();
            // Answers are given to the dialogs in the order they appear. The data is expected to
            // survive the false given to the user-data question.
            var dialogs = ReleaseFixture.AnswerDialogs(true, false, true);

            // Scheduling the temp copy's deletion at reboot is Windows-only and fails here last.
            Assert.IsAssignableFrom<TypeLoadException>(Record.Exception(() => UninstallWorker.Run(root)));

            Assert.Equal(new[] { "卸载音创社", "保留用户数据", "卸载完成" }, await dialogs);
            // Only the data folder is left in the root.
            Assert.Equal(new[] { Path.Combine(root, "data") }, Directory.GetFileSystemEntries(root));
            Assert.True(File.Exists(Path.Combine(root, "data", "settings.json")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\OBBEZO RVC PRO"));
        }

        [Fact]
        public async Task UninstallThatStopsPartWayMovesTheKeptDataBack()
        {
            string root = InstallWithSettings();
            string locked = Path.Combine(root, "app", "StandInApp.exe");
            // chattr +i makes the file immutable, so deleting it fails partway through uninstall.
            // The finally block lifts the flag so the root can still be removed later.
            Process.Start("chattr", "+i \"" + locked + "\"").WaitForExit();
            var dialogs = ReleaseFixture.AnswerDialogs(true, false, true);

            try
            {
                Assert.IsAssignableFrom<TypeLoadException>(Record.Exception(() => UninstallWorker.Run(root)));
            }
            finally
            {
                Process.Start("chattr", "-i \"" + locked + "\"").WaitForExit();
            }

            // The final dialog reports failure instead of completion.
            Assert.Equal(new[] { "卸载音创社", "保留用户数据", "卸载失败" }, await dialogs);
            Assert.True(File.Exists(Path.Combine(root, "data", "settings.json")));
            // The data is moved back into the root, and no .preserved-data-* folder beside it is
            // left behind.
            Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(root), Path.GetFileName(root) + ".preserved-data-*"));
        }

        [Fact]
        public async Task UninstallRefusesAFolderThatIsNoInstall()
        {
            string root = fixture.NewRoot();
            Directory.CreateDirectory(root);
            // A folder that holds only a launcher file is not accepted as an install: only the
            // failure dialog appears, and the file is left untouched.
            File.WriteAllText(Path.Combine(root, "OBBEZO-Launcher.exe"), "");
            var dialogs = ReleaseFixture.AnswerDialogs(true);

            Assert.IsAssignableFrom<TypeLoadException>(Record.Exception(() => UninstallWorker.Run(root)));

            Assert.Equal(new[] { "卸载失败" }, await dialogs);
            Assert.True(File.Exists(Path.Combine(root, "OBBEZO-Launcher.exe")));
        }
    }
}
