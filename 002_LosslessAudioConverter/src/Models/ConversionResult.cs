namespace LosslessAudioConverter.Models;

/// <summary>
/// Represents the outcome of a single file conversion.
/// </summary>
public sealed record ConversionResult
{
    /// <summary>
    /// Gets the source file path.
    /// </summary>
    public required string InputFile { get; init; }

    /// <summary>
    /// Gets the target file path.
    /// </summary>
    public required string OutputFile { get; init; }

    /// <summary>
    /// Gets the source audio information.
    /// </summary>
    public required AudioInfo InputInfo { get; init; }

    /// <summary>
    /// Gets the requested output format.
    /// </summary>
    public required OutputFormat OutputFormat { get; init; }

    /// <summary>
    /// Gets a value indicating whether conversion succeeded.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets a value indicating whether the conversion was skipped.
    /// </summary>
    public bool Skipped { get; init; }

    /// <summary>
    /// Gets the reason for skipping conversion when applicable.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Gets the error message when conversion fails.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets output-specific details for completed conversions.
    /// </summary>
    public OutputDetails Output { get; init; } = new();
}
