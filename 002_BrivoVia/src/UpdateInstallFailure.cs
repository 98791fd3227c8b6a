/*
 * Reasons an update install can fail, each with an explicit number.
 */
namespace BrivoVia;

internal enum UpdateInstallFailure
{
    DownloadFailed = 0,
    NotAValidInstaller = 1,
    HashMismatch = 2,
    ElevationDeclined = 3,
    LaunchFailed = 4,
}
