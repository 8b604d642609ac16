using System.Globalization;
using LosslessAudioConverter.Models;

namespace LosslessAudioConverter.Services;

/// <summary>
/// Reads what an input holds, through ffprobe and the WAV header.
/// </summary>
public static class AudioProbe
{
    private const int CdSampleRate = 44100;
    private const int CdBitDepth = 16;

    /// <summary>
    /// Probes the first audio stream. A file ffprobe can't read gives nulls and the format "unknown",
    /// so the conversion that follows fails with an error of its own.
    /// </summary>
    public static async Task<AudioInfo> GetAudioInfoAsync(string path, CancellationToken ct)
    {
        var args = new[]
        {
            "-v", "error", "-select_streams", "a:0",
            "-show_entries", "stream=codec_name,sample_rate,bits_per_sample,bits_per_raw_sample",
            "-of", "default=noprint_wrappers=1", path,
        };
        ProcessResult r;
        try
        {
            r = await FFmpegRunner.RunAsync("ffprobe", args, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new AudioInfo(null, null, "unknown");
        }

        var values = r.StdOut.Split('\n', StringSplitOptions.TrimEntries)
            .Select(line => line.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
        if (!r.Succeeded || !values.TryGetValue("codec_name", out var codec))
        {
            return new AudioInfo(null, null, "unknown");
        }

        // PCM states its width in bits_per_sample; FLAC and ALAC in bits_per_raw_sample.
        var bits = Positive(values.GetValueOrDefault("bits_per_raw_sample")) ?? Positive(values.GetValueOrDefault("bits_per_sample"));
        return new AudioInfo(Positive(values.GetValueOrDefault("sample_rate")), bits, codec);
    }

    /// <summary>
    /// Reads the sample rate and bits per sample from a RIFF/WAVE fmt chunk; nulls when the file
    /// is not one.
    /// </summary>
    public static (int? SampleRate, int? BitsPerSample) ReadWavHeader(string path)
    {
        try
        {
            // ASCII reads one byte a char, so a chunk id of any bytes keeps the walk in step.
            using var reader = new BinaryReader(File.OpenRead(path), System.Text.Encoding.ASCII);
            if (new string(reader.ReadChars(4)) != "RIFF") return (null, null);
            reader.ReadUInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return (null, null);

            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadUInt32();
                if (id == "fmt " && size >= 16)
                {
                    reader.ReadUInt16(); // format tag
                    reader.ReadUInt16(); // channels
                    var rate = (int)reader.ReadUInt32();
                    reader.ReadUInt32(); // byte rate
                    reader.ReadUInt16(); // block align
                    return (rate, reader.ReadUInt16());
                }

                // Chunks are padded to an even length.
                reader.BaseStream.Seek(size + size % 2, SeekOrigin.Current);
            }
        }
        catch (Exception)
        {
            // A file that can't be read has no header to give.
        }

        return (null, null);
    }

    /// <summary>
    /// Gets the format of a file: FLAC, ALAC in M4A, CD WAV for 44.1 kHz 16-bit PCM, other WAV,
    /// or Unknown for anything else or a file that can't be probed.
    /// </summary>
    public static async Task<AudioFormatType> GetFormatTypeAsync(string path)
    {
        var info = await GetAudioInfoAsync(path, CancellationToken.None).ConfigureAwait(false);
        // ffprobe names a codec by the extension alone; only a real stream has a sample rate.
        if (info.SampleRate is null) return AudioFormatType.Unknown;
        return (Path.GetExtension(path).ToLowerInvariant(), info.Format) switch
        {
            (".flac", "flac") => AudioFormatType.Flac,
            (".m4a", "alac") => AudioFormatType.Alac,
            (".wav", var codec) when codec.StartsWith("pcm_", StringComparison.Ordinal) =>
                info.SampleRate == CdSampleRate && info.BitDepth == CdBitDepth ? AudioFormatType.CdWav : AudioFormatType.Wav,
            _ => AudioFormatType.Unknown,
        };
    }

    private static int? Positive(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
