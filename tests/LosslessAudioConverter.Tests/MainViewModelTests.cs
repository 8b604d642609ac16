/*
 * Exercises MainViewModel's file list: AddFilesAsync with files and folders, RemoveCommand,
 * ClearAllCommand, and the flags that enable each output format based on the listed types. Each
 * test gets a fresh view model and its own TestAudio folder. Results are read back from Files,
 * FileCountText and the Is…Enabled flags.
 */
using LosslessAudioConverter.Models;
using LosslessAudioConverter.ViewModels;

namespace LosslessAudioConverter.Tests;

/// <summary>The file list and the format choices of the main window's view model.</summary>
public sealed class MainViewModelTests : IDisposable
{
    private readonly TestAudio _audio = new();
    private readonly MainViewModel _viewModel = new();

    public void Dispose() => _audio.Dispose();

    [Fact]
    public async Task Adds_supported_files_and_folders_once_each()
    {
        var folder = Directory.CreateDirectory(_audio.PathOf("in")).FullName;
        var flac = _audio.Make("in/a.flac", TestAudio.Tone);
        _audio.Make("in/b.wav", TestAudio.Tone);
        _audio.Make("in/c.m4a", TestAudio.Tone, "-c:a", "alac");
        var mp3 = _audio.Make("in/d.mp3", TestAudio.Tone);
        // A .flac name with text content, which is expected to be left out.
        File.WriteAllText(Path.Combine(folder, "e.flac"), "not audio");

        // The folder gives a, b, c and the fake file; a.flac is passed again here and in the next
        // call, yet must appear once. The mp3 is passed directly and still must not be listed.
        await _viewModel.AddFilesAsync([folder, flac, mp3]);
        await _viewModel.AddFilesAsync([flac]);

        // The 16-bit 44.1 kHz WAV is classed as CdWav.
        Assert.Equal(
            [("a.flac", AudioFormatType.Flac), ("b.wav", AudioFormatType.CdWav), ("c.m4a", AudioFormatType.Alac)],
            _viewModel.Files.Select(f => (f.DisplayName, f.FormatType)).OrderBy(f => f.DisplayName));
        Assert.Equal("Selected files: 3", _viewModel.FileCountText);
    }

    [Fact]
    public async Task The_format_flags_follow_the_listed_types()
    {
        _viewModel.SelectedOutputFormat = "flac";
        await _viewModel.AddFilesAsync([_audio.Make("a.flac", TestAudio.Tone), _audio.Make("b.flac", TestAudio.Tone)]);

        // With only FLAC files listed, flac is disabled and the chosen flac falls back to wav.
        Assert.Equal((true, false, true, true, "wav"),
            (_viewModel.IsWavEnabled, _viewModel.IsFlacEnabled, _viewModel.IsAlacEnabled, _viewModel.IsCdWavEnabled, _viewModel.SelectedOutputFormat));

        // A 24-bit WAV is not in CD form, so the listed types now allow every output, flac
        // included.
        await _viewModel.AddFilesAsync([_audio.Make("c.wav", TestAudio.Tone, "-c:a", "pcm_s24le")]);

        Assert.Equal((true, true, true, true),
            (_viewModel.IsWavEnabled, _viewModel.IsFlacEnabled, _viewModel.IsAlacEnabled, _viewModel.IsCdWavEnabled));
    }

    [Fact]
    public async Task Remove_takes_the_selected_files_and_clear_all_the_rest()
    {
        await _viewModel.AddFilesAsync(new[] { "a", "b", "c" }.Select(name => _audio.Make(name + ".flac", TestAudio.Tone)));

        // Indices 0 and 2 are a and c, in the order they were added.
        _viewModel.SelectedIndices = [0, 2];
        _viewModel.RemoveCommand.Execute(null);
        Assert.Equal(["b.flac"], _viewModel.Files.Select(f => f.DisplayName));

        _viewModel.ClearAllCommand.Execute(null);
        Assert.Empty(_viewModel.Files);
        Assert.Equal("Selected files: 0", _viewModel.FileCountText);
    }
}
