/*
 * Picks a mode from the command line. The modes are the uninstall worker, starting a detached
 * uninstall, rendering one wizard step to a PNG with a layout check, or the WPF wizard, which
 * opens in manage mode when --manage appears anywhere. The class also holds the product version
 * used for the uninstall entry, the package selection for a full install and the byte formatting
 * used in progress text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TorviVo.OnlineInstaller
{
    internal static class Program
    {
        internal const string ProductVersion = "1.0.0";

        /// <summary>
        /// Every WPF use sits in a method of its own, so the uninstall branches still start where
        /// no WPF assembly exists.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The worker needs the install root as its second argument; with fewer arguments the
            // command line falls through to the wizard.
            if (args.Length >= 2 && args[0] == "--uninstall-worker")
            {
                UninstallWorker.Run(args[1]);
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--uninstall")
            {
                UninstallWorker.StartDetached(Bootstrap.InstallRootFromExecutable());
                return 0;
            }
            if (args.Length >= 3 && args[0] == "--preview")
            {
                // The step must be an integer in invariant form, or int.Parse throws before any
                // window exists.
                return Preview(int.Parse(args[1], CultureInfo.InvariantCulture), args[2]);
            }
            return RunWizard(args.Contains("--manage"));
        }

        /// <summary>
        /// NoInlining stops the JIT from folding this method into Main, which would make Main
        /// itself reference the WPF types.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunWizard(bool manage)
        {
            return new Application().Run(new WpfInstallerWindow(Bootstrap.IsInstalledLauncher(), manage));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Preview(int step, string outputPath)
        {
            int exitCode = 0;
            WpfInstallerWindow window = new WpfInstallerWindow(false, false, true);
            // The handler runs once the window has laid out. It sets exitCode before closing the
            // window, and closing the last window ends Run below, which then returns that code.
            window.Loaded += (_, _) =>
            {
                window.SetPreviewStep(step);
                string error;
                // A failed layout check writes its message to standard error and produces no PNG.
                if (window.ValidateLayout(out error)) window.SavePreviewPng(outputPath);
                else
                {
                    Console.Error.WriteLine(error);
                    exitCode = 1;
                }
                window.Close();
            };
            new Application().Run(window);
            return exitCode;
        }

        /// <summary>
        /// The wizard installs the full edition: every package of the manifest, required and
        /// optional.
        /// </summary>
        internal static List<ComponentPackage> FullPackages(ReleaseManifest manifest)
        {
            // A new list, so callers can filter it without touching manifest.packages.
            return new List<ComponentPackage>(manifest.packages);
        }

        /// <summary>
        /// Three significant figures in steps of 1024, for example "18.7 MB" or "126 GB".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double value = bytes;
            int unit = 0;
            // Stops at GB, so larger sizes stay in GB: 135291469824 bytes is 126 GB.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Whole bytes, and values of 100 or more, get no decimals. For example, 19608371 bytes
            // divides twice to 18.7 and prints 18.7 MB. Rounding can show 1024 of a unit: 1048575
            // bytes is 1023.999 KB, shown as 1024 KB.
            string format = unit == 0 || value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00";
            return value.ToString(format, CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
