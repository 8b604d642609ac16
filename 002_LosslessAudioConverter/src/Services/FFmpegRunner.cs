namespace LosslessAudioConverter.Services;

public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Success means exit code zero only; anything written to stderr alone does not count as
    /// failure.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

public sealed record BinaryProcessResult(int ExitCode, byte[] StdOut, string StdErr)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>
/// Runs ffmpeg and ffprobe.
/// </summary>
public static class FFmpegRunner
{
    /// <summary>
    /// Gets a value indicating whether both ffmpeg and ffprobe start and succeed.
    /// </summary>
    public static bool IsAvailable()
    {
        try
        {
            return new[] { "ffmpeg", "ffprobe" }.All(exe => RunAsync(exe, ["-version"], CancellationToken.None).GetAwaiter().GetResult().Succeeded);
        }
        catch (Exception)
        {
            // A program that is not on PATH does not start.
            return false;
        }
    }

    /// <summary>
    /// Runs a program to its end and captures what it writes. The arguments go as a list, so no
    /// path needs quoting; the process is killed when <paramref name="ct"/> is cancelled.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{exe} did not start.");
        // Both streams are read at once, so a full pipe never blocks the process.
        var stdOut = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stdErr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new ProcessResult(process.ExitCode, await stdOut.ConfigureAwait(false), await stdErr.ConfigureAwait(false));
    }
}
