/*
 * Converts one audio file to WAV, FLAC, ALAC (.m4a) or 16-bit 44.1 kHz WAV by building ffmpeg
 * argument lists and running them through FFmpegRunner. ConvertAsync probes the input and corrects
 * its rate and depth from a WAV header. It then picks an output path that does not clobber another
 * file, and returns a Skipped result early when the input already matches the target. Otherwise it
 * records the chosen settings in OutputDetails and calls one per-format converter. Each converter
 * reads tags before ffmpeg runs, drops ffmpeg's own tag copy, and writes the saved tags back only
 * after ffmpeg exits with code 0.
 */
using LosslessAudioConverter.Models;

namespace LosslessAudioConverter.Services;

/// <summary>
/// Single source of truth for audio conversion.
/// </summary>
public static class ConversionService
{
    // FLAC compression: fixed at 8 (max).
    private const int FlacCompression = 8;

    /// <summary>
    /// Passed to ffmpeg as -compression_level for ALAC and reported in OutputDetails.Compression.
    /// </summary>
    private const int AlacCompression = 2;

    // CdWav target constants — single source of truth.
    private const int CdSampleRate = 44100;
    /// <summary>
    /// Used by the skip check, by OutputDetails and by the ffmpeg resample filter and -ar argument,
    /// so all three stay in step.
    /// </summary>
    private const int CdBitDepth = 16;

    /// <summary>
    /// Convert a single file. Returns ConversionResult (Success or Skipped or Error).
    /// </summary>
    public static async Task<ConversionResult> ConvertAsync(
        string inputPath,
        OutputFormat output,
        string? outputDir,      // null = same dir as input
        CancellationToken ct = default)
    {
        var info = await AudioProbe.GetAudioInfoAsync(inputPath, ct).ConfigureAwait(false);
        // Probing runs first so the WAV header can fill in or replace its rate and depth.
        var (sampleRate, bitDepth) = await ResolveSampleRateAndBitDepthAsync(inputPath, info, ct).ConfigureAwait(false);
        // The with-expression replaces only these two fields, so the skip checks and codec choices
        // below see the resolved values.
        info = info with { SampleRate = sampleRate, BitDepth = bitDepth };

        string ext = Path.GetExtension(inputPath).ToLowerInvariant();
        // If the input sits at a root and GetDirectoryName returns null, the empty string makes
        // Path.Combine yield a bare file name.
        string outDir = outputDir
            ?? Path.GetDirectoryName(Path.GetFullPath(inputPath))
            ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(inputPath);
        string outExt = output switch
        {
            OutputFormat.Wav => ".wav",
            OutputFormat.Flac => ".flac",
            OutputFormat.Alac => ".m4a",
            OutputFormat.CdWav => ".wav",
            _ => ".wav",
        };
        // Example: "song.flac" to CdWav gives "song_cd.wav", and to Wav gives "song.wav".
        string outName = output == OutputFormat.CdWav
            ? $"{baseName}_cd{outExt}"
            : $"{baseName}{outExt}";
        string outPath = Path.Combine(outDir, outName);

        // Find a free filename: an existing file is never overwritten unless it is the input itself.
        {
            string absInput = Path.GetFullPath(inputPath);
            int attempt = 2;
            // Example: if song.wav and song_2.wav already exist, the loop tries song_2.wav and
            // then settles on song_3.wav.
            while (File.Exists(outPath) && !PathEquals(outPath, absInput))
            {
                outName = output == OutputFormat.CdWav
                    ? $"{baseName}_cd_{attempt}{outExt}"
                    : $"{baseName}_{attempt}{outExt}";
                outPath = Path.Combine(outDir, outName);
                attempt++;
            }
        }

        // Only file names are stored, without directories.
        var result = new ConversionResult
        {
            InputFile = Path.GetFileName(inputPath),
            OutputFile = Path.GetFileName(outPath),
            InputInfo = info,
            OutputFormat = output,
        };

        // Skip optimization / structural-identity
        if (output != OutputFormat.CdWav)
        {
            // The decision uses the lowercased extension alone, so "Track.WAV" to Wav is skipped
            // without looking at its codec.
            if ((ext == ".wav" && output == OutputFormat.Wav)
             || (ext == ".flac" && output == OutputFormat.Flac)
             || (ext == ".m4a" && output == OutputFormat.Alac))
            {
                return result with { Skipped = true, Reason = "Same format" };
            }
        }
        else if (ext == ".wav" && info.SampleRate == CdSampleRate && info.BitDepth == CdBitDepth)
        {
            return result with { Skipped = true, Reason = "Already CD format" };
        }

        var details = new OutputDetails();
        switch (output)
        {
            case OutputFormat.Flac:
                details.Compression = FlacCompression;
                break;
            case OutputFormat.Alac:
                details.Compression = AlacCompression;
                break;
            case OutputFormat.Wav:
                // This mirrors ConvertToWavAsync, which writes 32-bit float for .m4a input at 24
                // or 32 bits.
                if (ext == ".m4a" && info.BitDepth is >= 24)
                    details.BitDepthNote = $"{info.BitDepth}bit → 32bit float (compatibility)";
                break;
            case OutputFormat.CdWav:
                details.SampleRate = CdSampleRate;
                details.BitDepth = CdBitDepth;
                // Resampling is noted only when the source rate is known and differs from 44100,
                // and dithering only when the depth is known and above 16.
                if (info.SampleRate is not null && info.SampleRate != CdSampleRate)
                    details.Resampling = "soxr_vhq";
                if (info.BitDepth is > CdBitDepth)
                    details.Dithering = "TPDF";
                break;
        }

        try
        {
            // The default arm yields false, which is reported as "Conversion failed".
            bool ok = output switch
            {
                OutputFormat.Wav => await ConvertToWavAsync(inputPath, outPath, info, ct).ConfigureAwait(false),
                OutputFormat.Flac => await ConvertToFlacAsync(inputPath, outPath, info, ct).ConfigureAwait(false),
                OutputFormat.Alac => await ConvertToAlacAsync(inputPath, outPath, ct).ConfigureAwait(false),
                OutputFormat.CdWav => await ConvertToCdWavAsync(inputPath, outPath, info, ct).ConfigureAwait(false),
                _ => false,
            };
            // Error stays null on success; on failure DiscardFailedOutput first removes any
            // partial file.
            return result with
            {
                Success = ok,
                Error = ok ? null : DiscardFailedOutput(outPath, Path.GetFullPath(inputPath), "Conversion failed"),
                Output = details,
            };
        }
        catch (Exception ex)
        {
            // This also catches the OperationCanceledException that FFmpegRunner rethrows after
            // killing ffmpeg, so a cancel comes back as a failed result instead of propagating.
            return result with
            {
                Success = false,
                Error = DiscardFailedOutput(outPath, Path.GetFullPath(inputPath), ex.Message),
                Output = details,
            };
        }
    }

    /// <summary>
    /// ffmpeg writes its output file as it encodes, so a cancel or a mid-stream failure leaves a
    /// truncated (possibly corrupt) file behind. The check in ConvertAsync deliberately allows the
    /// output to be the input itself, so a half-converted original could be left on disk under its
    /// real name. Remove a partial output, but never the input. Returns the reason to report.
    /// </summary>
    private static string DiscardFailedOutput(string outPath, string absInput, string error)
    {
        // When the target is the input, or nothing was written, the reason is returned unchanged.
        if (PathEquals(outPath, absInput) || !File.Exists(outPath)) return error;
        try
        {
            File.Delete(outPath);
            return error;
        }
        catch (Exception cleanupEx)
        {
            // If deleting fails, the cleanup exception's message is appended to the original
            // reason.
            return $"{error} (途中まで書いた出力を消せません: {cleanupEx.Message})";
        }
    }

    private static async Task<(int? SampleRate, int? BitDepth)> ResolveSampleRateAndBitDepthAsync(
        string inputPath,
        AudioInfo probed,
        CancellationToken ct)
    {
        string ext = Path.GetExtension(inputPath).ToLowerInvariant();
        int? sampleRate = probed.SampleRate;
        int? bitDepth = probed.BitDepth;

        // For WAV, header values fill any gap left by probing. A header bit depth, when present,
        // then wins over the probed one: probed 32 with header 24 gives 24.
        if (ext == ".wav")
        {
            var (wavRate, wavBits) = AudioProbe.ReadWavHeader(inputPath);
            sampleRate ??= wavRate;
            bitDepth ??= wavBits;
            if (wavBits is not null) bitDepth = wavBits;
        }

        await Task.CompletedTask;
        return (sampleRate, bitDepth);
    }

    private static async Task<bool> ConvertToWavAsync(
        string inputPath, string outputPath, AudioInfo info, CancellationToken ct)
    {
        var meta = MetadataService.Read(inputPath);
        string ext = Path.GetExtension(inputPath).ToLowerInvariant();
        string codec;
        // Worked cases: 24-bit FLAC becomes pcm_s24le, while an unknown depth (null) becomes
        // pcm_f32le.
        if (ext == ".flac")
        {
            // FLAC at 16, 24 or 32 bits keeps integer PCM; any other or unknown depth goes to
            // 32-bit float so no bits are cut.
            codec = info.BitDepth switch
            {
                16 => "pcm_s16le",
                24 => "pcm_s24le",
                32 => "pcm_s32le",
                _ => "pcm_f32le",
            };
        }
        else if (ext == ".m4a")
        {
            // Any other or unknown depth, null included, gives 16-bit integer PCM.
            codec = info.BitDepth is 24 or 32 ? "pcm_f32le" : "pcm_s16le";
        }
        else
        {
            // Any input other than .flac or .m4a ends here, and ConvertAsync reports "Conversion
            // failed".
            return false;
        }

        // -map 0:a:0 keeps only the first audio stream. -map_metadata -1 drops tags so
        // MetadataService can write them afterwards. -y lets ffmpeg overwrite the path
        // ConvertAsync already chose.
        var args = new List<string>
        {
            "-i", inputPath, "-c:a", codec,
            "-bitexact",  // deterministic WAV output across ffmpeg builds
            "-map", "0:a:0", "-map_metadata", "-1", "-f", "wav", "-y", outputPath,
        };
        var r = await FFmpegRunner.RunAsync("ffmpeg", args, ct).ConfigureAwait(false);
        if (!r.Succeeded) return false;

        // Tags are written only after ffmpeg succeeds, and only if the source had any.
        if (meta.HasAnyTag) MetadataService.Write(outputPath, meta);
        return true;
    }

    private static async Task<bool> ConvertToFlacAsync(
        string inputPath, string outputPath, AudioInfo info, CancellationToken ct)
    {
        var meta = MetadataService.Read(inputPath);
        // Only WAV input with a resolved depth of 32 asks ffmpeg for s32 samples, with
        // experimental strictness.
        bool force32 = Path.GetExtension(inputPath).ToLowerInvariant() == ".wav" && info.BitDepth == 32;
        var args = new List<string>
        {
            "-i", inputPath, "-c:a", "flac", "-compression_level", FlacCompression.ToString(), "-map_metadata", "-1",
        };
        if (force32) args.AddRange(new[] { "-sample_fmt", "s32", "-strict", "experimental" });
        args.AddRange(new[] { "-y", outputPath });

        var r = await FFmpegRunner.RunAsync("ffmpeg", args, ct).ConfigureAwait(false);
        if (!r.Succeeded) return false;

        if (meta.HasAnyTag) MetadataService.Write(outputPath, meta);
        return true;
    }

    private static async Task<bool> ConvertToAlacAsync(
        string inputPath, string outputPath, CancellationToken ct)
    {
        var meta = MetadataService.Read(inputPath);
        // -vn drops video streams such as embedded cover art, and +faststart moves the MP4 index
        // to the front of the file.
        var args = new[]
        {
            "-i", inputPath, "-vn", "-c:a", "alac", "-compression_level", AlacCompression.ToString(),
            "-map", "0:a:0", "-map_metadata", "-1",
            "-movflags", "+faststart",
            "-y", outputPath,
        };
        var r = await FFmpegRunner.RunAsync("ffmpeg", args, ct).ConfigureAwait(false);
        if (!r.Succeeded) return false;

        if (meta.HasAnyTag) MetadataService.Write(outputPath, meta);
        return true;
    }

    private static async Task<bool> ConvertToCdWavAsync(
        string inputPath, string outputPath, AudioInfo info, CancellationToken ct)
    {
        var meta = MetadataService.Read(inputPath);
        // Single-pass soxr VHQ + TPDF dithering; resample + dither in one ffmpeg invocation.
        // ffmpeg sample_fmt: input may be s16/s24/s32/f32/...; aresample + dither works internally;
        // final output format must be pcm_s16le for 16-bit WAV.
        var filters = new List<string>();
        // Triangular dither is added only when the source depth is known and above 16; otherwise
        // the same soxr resampler runs without dither.
        if (info.BitDepth is > CdBitDepth)
        {
            filters.Add($"aresample={CdSampleRate}:resampler=soxr:precision=33:cheby=1:dither_method=triangular");
        }
        else
        {
            filters.Add($"aresample={CdSampleRate}:resampler=soxr:precision=33:cheby=1");
        }

        // The filter list is joined with commas into the single -af argument. Together with -ar
        // and pcm_s16le, this fixes the output at 44100 Hz, 16-bit.
        var args = new[]
        {
            "-i", inputPath,
            "-af", string.Join(",", filters),
            "-ar", CdSampleRate.ToString(),
            "-c:a", "pcm_s16le",
            "-map", "0:a:0", "-map_metadata", "-1", "-f", "wav", "-y", outputPath,
        };
        var r = await FFmpegRunner.RunAsync("ffmpeg", args, ct).ConfigureAwait(false);
        if (!r.Succeeded) return false;

        if (meta.HasAnyTag) MetadataService.Write(outputPath, meta);
        return true;
    }

    /// <summary>
    /// Both sides are made absolute and compared without regard to case, so "C:\A\Song.wav" and
    /// "c:\a\song.WAV" count as the same file.
    /// </summary>
    private static bool PathEquals(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
