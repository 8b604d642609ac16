using LosslessAudioConverter.Services;

namespace LosslessAudioConverter.Tests;

/// <summary>A temp folder for one test's audio, which ffmpeg makes there.</summary>
public sealed class TestAudio : IDisposable
{
    public const string Tone = "sine=frequency=440:sample_rate=44100:duration=1";

    /// <summary>The tags every made file carries, as ffmpeg names them.</summary>
    public static readonly string[] Tags =
    [
        "-metadata", "title=Song", "-metadata", "artist=Singer", "-metadata", "track=3/12", "-metadata", "disc=1/2",
        "-metadata", "date=2020-03-07", "-metadata", "genre=Rock", "-metadata", "compilation=1",
    ];

    public string Dir { get; } = Directory.CreateTempSubdirectory("audio-tests-").FullName;

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>Makes <paramref name="name"/> from a lavfi source, with the output options given.</summary>
    public string Make(string name, string source, params string[] options)
    {
        string path = PathOf(name);
        Run("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", source, .. options, "-y", path]);
        return path;
    }

    /// <summary>One entry of the first audio stream, as ffprobe gives it.</summary>
    public static string Probe(string path, string entry) =>
        Run("ffprobe", ["-v", "error", "-select_streams", "a:0", "-show_entries", "stream=" + entry, "-of", "csv=p=0", path]).Trim();

    /// <summary>
    /// A stereo DSF file of silence with no tag: ffmpeg reads DSF but does not write it, so its
    /// chunks are laid out here.
    /// </summary>
    public string MakeDsf(string name)
    {
        const int blockSize = 4096;
        string path = PathOf(name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("DSD "u8);
        writer.Write(28L);
        writer.Write(28L + 52 + 12 + 2 * blockSize);
        writer.Write(0L); // no metadata
        writer.Write("fmt "u8);
        writer.Write(52L);
        foreach (int value in new[] { 1, 0, 2, 2, 2822400, 1 }) writer.Write(value); // version, id, stereo, 2 channels, rate, bits
        writer.Write((long)blockSize * 8); // samples per channel
        writer.Write(blockSize);
        writer.Write(0);
        writer.Write("data"u8);
        writer.Write(12L + 2 * blockSize);
        writer.Write(Enumerable.Repeat((byte)0x69, 2 * blockSize).ToArray());
        return path;
    }

    private static string Run(string exe, string[] args)
    {
        var result = FFmpegRunner.RunAsync(exe, args, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(result.Succeeded, result.StdErr);
        return result.StdOut;
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
