// Plain stand-in for the BrivoVia DEX/YARA engine (no engine package can be had). It opens the file
// as an APK and reports the file's own SHA-256; it runs no DEX or YARA analysis, reports no signals
// and says so in the report's analysis limits.
using System.IO.Compression;
using System.Security.Cryptography;

namespace PelbeRix.Scan.Core.BrivoVia.Engine;

public sealed class BrivoViaEngine
{
    public const string NoDexAnalysis = "DEX/YARA analizi yapılmadı: bu kurulumdaki motor yalnızca APK özetini (SHA-256) çıkarır.";

    private BrivoViaEngine()
    {
    }

    public static BrivoViaEngine Create() => new();

    public async Task<CorrelationReport> AnalyzeFileAsync(string apkPath, string packageName, string? knownSha256,
        AnalysisOptions options, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(apkPath);
        // An APK is a zip archive with a manifest; anything else is not analysed.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
        {
            if (zip.GetEntry("AndroidManifest.xml") is null)
                throw new InvalidDataException("APK içinde AndroidManifest.xml yok.");
        }

        stream.Position = 0;
        var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        progress?.Report($"{packageName}: SHA-256 {sha256}");
        return new CorrelationReport
        {
            PackageName = packageName,
            Sha256 = sha256,
            Summary = "APK açıldı ve özeti çıkarıldı; içerik analizi yapılmadı.",
            AnalysisLimits = [NoDexAnalysis],
        };
    }
}
