namespace LosslessAudioConverter.Models;

/// <summary>
/// Represents one file in the conversion list.
/// </summary>
public sealed class AudioFileEntry
{
    /// <summary>
    /// Gets the full path of the file.
    /// </summary>
    public required string FullPath { get; init; }

    /// <summary>
    /// Gets the name shown in the list.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Gets the format the probe found.
    /// </summary>
    public required AudioFormatType FormatType { get; init; }
}
