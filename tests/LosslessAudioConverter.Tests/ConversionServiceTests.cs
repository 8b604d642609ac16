/*
 * Runs ConversionService.ConvertAsync on files that TestAudio makes with ffmpeg. Each test checks
 * the result object, the output stream through ffprobe, and the carried tags through AudioFile.
 * The cases cover plain format changes, a downconversion to CD WAV, skips for inputs already in
 * the target form, a taken output name, an explicit output folder, and a corrupt input. With a
 * null folder argument the output lands beside the input, which is why PathOf finds it.
 */
using AudioTagCore.Models;
using LosslessAudioConverter.Models;
using LosslessAudioConverter.Services;

namespace LosslessAudioConverter.Tests;

/// <summary>Conversions through ConversionService, checked with ffprobe and AudioFile.</summary>
public sealed class ConversionServiceTests : IDisposable
{
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    [Theory]
    [InlineData("a.flac", "flac", OutputFormat.Wav, "a.wav", "pcm_s16le")]
    [InlineData("a.wav", "pcm_s16le", OutputFormat.Flac, "a.flac", "flac")]
    [InlineData("a.flac", "flac", OutputFormat.Alac, "a.m4a", "alac")]
    [InlineData("a.m4a", "alac", OutputFormat.Wav, "a.wav", "pcm_s16le")]
    public async Task Converts_and_carries_the_tags_over(string name, string codec, OutputFormat output, string outName, string outCodec)
    {
        var input = _audio.Make(name, TestAudio.Tone, ["-c:a", codec, .. TestAudio.Tags]);

        var result = await ConversionService.ConvertAsync(input, output, null);

        // result.Error becomes the failure message if the conversion did not succeed.
        Assert.True(result.Success, result.Error);
        // OutputFile holds only the file name; PathOf rebuilds the full path.
        Assert.Equal(outName, result.OutputFile);
        var outPath = _audio.PathOf(outName);
        Assert.Equal(outCodec, TestAudio.Probe(outPath, "codec_name"));
        var tags = new AudioFile(outPath);
        Assert.Equal(("Song", "Singer", "3"), (tags.Title, tags.Artist, tags.TrackNumber));
    }

    [Fact]
    public async Task A_96khz_24bit_flac_becomes_a_resampled_dithered_cd_wav()
    {
        // A 96 kHz source stored with s32 samples, which the test treats as its 24-bit case.
        var input = _audio.Make("hi.flac", "sine=sample_rate=96000:duration=1", ["-c:a", "flac", "-sample_fmt", "s32", .. TestAudio.Tags]);

        var result = await ConversionService.ConvertAsync(input, OutputFormat.CdWav, null);

        Assert.True(result.Success, result.Error);
        // The result reports which resampler and which dither were applied.
        Assert.Equal(("soxr_vhq", "TPDF"), (result.Output.Resampling, result.Output.Dithering));
        // CdWav output takes a _cd suffix before .wav.
        var outPath = _audio.PathOf("hi_cd.wav");
        // ffprobe's csv output joins the two requested entries with a comma.
        Assert.Equal("44100,16", TestAudio.Probe(outPath, "sample_rate,bits_per_sample"));
        Assert.Equal("Song", new AudioFile(outPath).Title);
    }

    [Theory]
    [InlineData("a.flac", "flac", OutputFormat.Flac, "Same format")]
    [InlineData("a.wav", "pcm_s16le", OutputFormat.CdWav, "Already CD format")]
    public async Task A_file_already_in_the_format_is_skipped(string name, string codec, OutputFormat output, string reason)
    {
        var input = _audio.Make(name, TestAudio.Tone, "-c:a", codec);

        var result = await ConversionService.ConvertAsync(input, output, null);

        // A skip is not a success; Reason states which check matched.
        Assert.Equal((false, true, reason), (result.Success, result.Skipped, result.Reason));
        // Only the input remains in the folder, so a skip writes nothing.
        Assert.Single(Directory.GetFiles(_audio.Dir));
    }

    [Fact]
    public async Task An_existing_output_name_gets_a_number()
    {
        var input = _audio.Make("a.flac", TestAudio.Tone);
        // A placeholder occupies a.wav, so the converter must choose a_2.wav and leave the
        // placeholder untouched.
        File.WriteAllText(_audio.PathOf("a.wav"), "taken");

        var result = await ConversionService.ConvertAsync(input, OutputFormat.Wav, null);

        Assert.Equal("a_2.wav", result.OutputFile);
        Assert.Equal("taken", File.ReadAllText(_audio.PathOf("a.wav")));
        Assert.Equal("pcm_s16le", TestAudio.Probe(_audio.PathOf("a_2.wav"), "codec_name"));
    }

    [Fact]
    public async Task An_output_folder_is_used()
    {
        var input = _audio.Make("a.flac", TestAudio.Tone);
        var outDir = Directory.CreateDirectory(_audio.PathOf("out")).FullName;

        var result = await ConversionService.ConvertAsync(input, OutputFormat.Alac, outDir);

        Assert.True(result.Success, result.Error);
        Assert.Equal("alac", TestAudio.Probe(Path.Combine(outDir, "a.m4a"), "codec_name"));
    }

    [Fact]
    public async Task A_corrupt_input_fails_and_leaves_no_output()
    {
        var input = _audio.PathOf("a.flac");
        // The FLAC signature followed by 500 filler bytes, so the input looks like FLAC but cannot
        // decode.
        File.WriteAllBytes(input, [.. "fLaC"u8, .. Enumerable.Repeat((byte)7, 500)]);

        var result = await ConversionService.ConvertAsync(input, OutputFormat.Wav, null);

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        // A failed conversion must not leave a partial output behind.
        Assert.False(File.Exists(_audio.PathOf("a.wav")));
    }
}
