using System.Diagnostics;

namespace PelbeRix.Infrastructure.Process;

public sealed record ProcessResult(int ExitCode, string Stdout, string Stderr);

public static class ProcessRunner
{
    /// <summary>
    /// Runs the executable with each argument passed as is (no shell quoting), reading stdout and
    /// stderr at the same time so neither pipe can fill and block it. Past timeoutMs, or when the
    /// token is cancelled, the process tree is killed and the call throws (TimeoutException or
    /// OperationCanceledException).
    /// </summary>
    public static async Task<ProcessResult> RunAsync(
        string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken, int timeoutMs)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new System.Diagnostics.Process { StartInfo = startInfo };
        if (!process.Start()) throw new InvalidOperationException($"{Path.GetFileName(fileName)} could not be started.");
        using var timeout = new CancellationTokenSource(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var stdout = process.StandardOutput.ReadToEndAsync(linked.Token);
        var stderr = process.StandardError.ReadToEndAsync(linked.Token);
        try
        {
            await process.WaitForExitAsync(linked.Token);
            return new ProcessResult(process.ExitCode, await stdout, await stderr);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(fileName)} {string.Join(' ', arguments.Take(3))} timed out after {timeoutMs} ms.");
        }
    }
}
