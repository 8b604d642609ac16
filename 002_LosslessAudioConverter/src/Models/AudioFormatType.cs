namespace LosslessAudioConverter.Models;

/// <summary>
/// Represents file formats supported by the converter application.
/// </summary>
public enum AudioFormatType
{
    /// <summary>
    /// Represents an unknown format.
    /// </summary>
    Unknown,

    /// <summary>
    /// Represents standard WAV.
    /// </summary>
    Wav,

    /// <summary>
    /// Represents WAV audio padded to CD block alignment.
    /// </summary>
    CdWav,

    /// <summary>
    /// Represents FLAC.
    /// </summary>
    Flac,

    /// <summary>
    /// Represents ALAC in an M4A container.
    /// </summary>
    Alac
}
