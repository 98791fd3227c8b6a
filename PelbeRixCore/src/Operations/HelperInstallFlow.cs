using System.Text;
using System.Text.RegularExpressions;

namespace PelbeRix.Core.Operations;

public sealed record AdbRun(int ExitCode, string Stdout, string Stderr);

/// <summary>
/// Runs adb with (arguments, timeout in ms, token).
/// </summary>
public sealed record AdbRunner(Func<IReadOnlyList<string>, int, CancellationToken, Task<AdbRun>> Run);

/// <summary>
/// FailureCode is empty on success; Method names the install path that was tried last, Raw its
/// output, Trace one line per step.
/// </summary>
public sealed record HelperInstallResult
{
    public bool Installed { get; init; }
    public string FailureCode { get; init; } = "";
    public string Method { get; init; } = "";
    public string Raw { get; init; } = "";
    public string Trace { get; init; } = "";
}

public static partial class HelperInstallFlow
{
    private const string RemoteApk = "/data/local/tmp/PelbeRixScan.apk";

    /// <summary>
    /// Installs the helper APK with `adb install`, falling back to a push and `pm install` on the
    /// phone, then verifies it: the package must report at least helperVersion and its installed APK
    /// must hash to sha256 (compared without regard to case).
    /// </summary>
    public static async Task<HelperInstallResult> InstallAsync(
        AdbRunner adb, string serial, string apkPath, string sha256, int helperVersion, string packageName,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var trace = new StringBuilder();
        void Step(string line) { trace.AppendLine(line); progress?.Report(line); }
        HelperInstallResult Done(bool installed, string code, string method, string raw) =>
            new() { Installed = installed, FailureCode = code, Method = method, Raw = raw, Trace = trace.ToString().TrimEnd() };

        var method = "adb-install";
        var run = await adb.Run(["-s", serial, "install", "-r", apkPath], 180000, cancellationToken);
        var raw = Output(run);
        Step($"{method}: exit {run.ExitCode} {Brief(raw)}");
        if (!raw.Contains("Success", StringComparison.OrdinalIgnoreCase))
        {
            method = "pm-install";
            var push = await adb.Run(["-s", serial, "push", apkPath, RemoteApk], 120000, cancellationToken);
            Step($"push: exit {push.ExitCode} {Brief(Output(push))}");
            if (push.ExitCode != 0) return Done(false, "PUSH_FAILED", method, Output(push));
            run = await adb.Run(["-s", serial, "shell", "pm", "install", "-r", RemoteApk], 180000, cancellationToken);
            raw = Output(run);
            Step($"{method}: exit {run.ExitCode} {Brief(raw)}");
            // The pushed copy is removed even when the caller cancelled; a failed cleanup is ignored.
            try { await adb.Run(["-s", serial, "shell", "rm", "-f", RemoteApk], 15000, CancellationToken.None); }
            catch (Exception) { }
            if (!raw.Contains("Success", StringComparison.OrdinalIgnoreCase))
                return Done(false, InstallCode().Match(raw) is { Success: true } code ? code.Value : "INSTALL_FAILED", method, raw);
        }

        var dump = await adb.Run(["-s", serial, "shell", "dumpsys", "package", packageName], 15000, cancellationToken);
        var version = VersionCode().Matches(dump.Stdout).Select(match => int.TryParse(match.Groups[1].Value, out var code) ? code : 0)
            .DefaultIfEmpty(-1).Max();
        Step($"version: {version}");
        if (version < 0) return Done(false, "NOT_INSTALLED", method, raw);
        if (version < helperVersion) return Done(false, "VERSION_LOW", method, raw);

        var path = await adb.Run(["-s", serial, "shell", "pm", "path", packageName], 15000, cancellationToken);
        var remote = path.Stdout.Split('\n', StringSplitOptions.TrimEntries)
            .FirstOrDefault(line => line.StartsWith("package:", StringComparison.Ordinal))?["package:".Length..];
        var hash = remote is null ? null : await adb.Run(["-s", serial, "shell", "sha256sum", remote], 30000, cancellationToken);
        var remoteHash = hash?.Stdout.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        Step($"sha256: {remoteHash}");
        if (!remoteHash.Equals(sha256, StringComparison.OrdinalIgnoreCase)) return Done(false, "HASH_MISMATCH", method, raw);
        return Done(true, "", method, raw);
    }

    private static string Output(AdbRun run) => (run.Stdout + "\n" + run.Stderr).Trim();

    private static string Brief(string text)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ');
        return text.Length > 120 ? text[..120] : text;
    }

    [GeneratedRegex(@"INSTALL_[A-Z_]+")]
    private static partial Regex InstallCode();

    [GeneratedRegex(@"versionCode=(\d+)")]
    private static partial Regex VersionCode();
}
