/*
 * Carries a status line, detail text and an integer percent as one mutable snapshot.
 */
namespace TorviVo.OnlineInstaller
{
    internal sealed class InstallProgress
    {
        internal string Status;
        internal string Detail;
        internal int Percent;
    }
}
