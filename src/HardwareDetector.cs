using System;
using System.Management;

namespace TorviVo.OnlineInstaller
{
    internal static class HardwareDetector
    {
        /// <summary>
        /// "cuda" when a video controller's name contains NVIDIA, otherwise "directml".
        /// </summary>
        internal static string RecommendedBackend()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    foreach (ManagementBaseObject controller in searcher.Get())
                    {
                        string name = controller["Name"] as string;
                        if (name != null && name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return "cuda";
                    }
                }
            }
            catch
            {
                // A failed query, such as where WMI is not available, counts as no NVIDIA card.
            }
            return "directml";
        }
    }
}
