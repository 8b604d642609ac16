namespace LosslessAudioConverter.Models;

/// <summary>
/// Describes the applied output settings for a completed conversion.
/// </summary>
public sealed class OutputDetails
{
    /// <summary>
    /// Gets or sets the applied compression level.
    /// </summary>
    public int? Compression { get; set; }

    /// <summary>
    /// Gets or sets the applied sample rate.
    /// </summary>
    public int? SampleRate { get; set; }

    /// <summary>
    /// Gets or sets the applied bit depth.
    /// </summary>
    public int? BitDepth { get; set; }

    /// <summary>
    /// Gets or sets the resampling mode used for the conversion.
    /// </summary>
    public string? Resampling { get; set; }

    /// <summary>
    /// Gets or sets the dithering mode used for the conversion.
    /// </summary>
    public string? Dithering { get; set; }

    /// <summary>
    /// Gets or sets an explanatory note about bit-depth behavior.
    /// </summary>
    public string? BitDepthNote { get; set; }
}
