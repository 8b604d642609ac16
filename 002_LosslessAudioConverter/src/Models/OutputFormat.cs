namespace LosslessAudioConverter.Models;

/// <summary>
/// Represents the selectable output formats supported by the UI workflow.
/// </summary>
public enum OutputFormat
{
    /// <summary>
    /// Represents Waveform Audio File Format.
    /// </summary>
    Wav,

    /// <summary>
    /// Represents Free Lossless Audio Codec.
    /// </summary>
    Flac,

    /// <summary>
    /// Represents Apple Lossless Audio Codec.
    /// </summary>
    Alac,

    /// <summary>
    /// Represents WAV padded to CD block alignment.
    /// </summary>
    CdWav
}
