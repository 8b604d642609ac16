namespace LosslessAudioConverter.Models;

/// <summary>
/// Represents what a probe reads from an input's first audio stream.
/// </summary>
/// <param name="SampleRate">The sample rate in Hz, or null when unknown.</param>
/// <param name="BitDepth">The bits per sample as the codec stores them, or null when unknown.</param>
/// <param name="Format">The codec name, such as flac, alac or pcm_s16le.</param>
public sealed record AudioInfo(int? SampleRate, int? BitDepth, string Format);
