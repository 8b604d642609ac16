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
