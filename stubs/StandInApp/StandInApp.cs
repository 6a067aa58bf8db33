// Stand-in for the installed program, a host application that is not rebuilt here: it only
// records beside itself that it was started, so an install can be launched end to end.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace TorviVo.OnlineInstaller.Stubs
{
    internal static class StandInApp
    {
        static void Main(string[] args)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.AppendAllText(Path.Combine(folder, "started.txt"), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
