/*
 * A WPF view model that gathers audio files, lets the user choose an output format and folder, and
 * converts the files one after another. Paths come in through the file and folder dialogs or
 * through the public AddFilesAsync. Each path is filtered by extension, checked against the
 * current list and probed off the UI thread, and files whose probe returns Unknown are dropped.
 * Every change to Files refreshes the count text, which output formats are enabled, and the
 * commands' can-execute state. ConvertAsync works on a copy of the list, runs ConversionService
 * for each file on the thread pool, and updates progress and the log on the UI thread after each
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessAudioConverter.Models;
using LosslessAudioConverter.Services;
using Microsoft.Win32;

namespace LosslessAudioConverter.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The set ignores case, so "song.WAV" passes. AddFilesAsync applies it as the final filter,
    /// which also covers files picked with the dialog's "All Files" filter.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".wav", ".flac", ".m4a" };

    public ObservableCollection<AudioFileEntry> Files { get; } = [];

    [ObservableProperty]
    private string _fileCountText = "Selected files: 0";

    [ObservableProperty]
    private string _selectedOutputFormat = "wav";

    [ObservableProperty]
    private bool _isWavEnabled = true;

    [ObservableProperty]
    private bool _isFlacEnabled = true;

    [ObservableProperty]
    private bool _isAlacEnabled = true;

    [ObservableProperty]
    private bool _isCdWavEnabled = true;

    /// <summary>
    /// Only "specify" gives ConvertAsync an output directory. Any other value passes a null
    /// directory to ConversionService.
    /// </summary>
    [ObservableProperty]
    private string _outputMode = "same";

    [ObservableProperty]
    private string _outputPath = string.Empty;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private string _progressText = "Ready";

    [ObservableProperty]
    private string _logText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertCommand))]
    private bool _isConverting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DragDropLabel))]
    private bool _dragDropSupported = true;

    public string DragDropLabel => DragDropSupported ? "(Drag & Drop supported)" : "(Drag & Drop unavailable)";

    /// <summary>
    /// These are indices into Files. The setter re-queries RemoveCommand because CanRemove depends
    /// on how many indices are selected.
    /// </summary>
    public IReadOnlyList<int> SelectedIndices
    {
        get => _selectedIndices;
        set
        {
            _selectedIndices = value;
            RemoveCommand.NotifyCanExecuteChanged();
        }
    }

    private IReadOnlyList<int> _selectedIndices = [];

    public MainViewModel()
    {
        // The handler runs on every add, remove and clear. AddFilesAsync adds one file at a time,
        // so the handler fires once per file.
        Files.CollectionChanged += (_, _) =>
        {
            FileCountText = $"Selected files: {Files.Count}";
            UpdateFormatAvailability();
            ClearAllCommand.NotifyCanExecuteChanged();
            ConvertCommand.NotifyCanExecuteChanged();
        };
    }

    /// <summary>
    /// Missing tools only produce a warning. Conversions are not blocked here.
    /// </summary>
    public void CheckDependencies()
    {
        var missing = new List<string>();
        if (!FFmpegRunner.IsAvailable())
        {
            missing.Add("FFmpeg / ffprobe (required for all conversions)");
        }

        if (missing.Count > 0)
        {
            MessageBox.Show("Missing dependencies:\n- " + string.Join("\n- ", missing), "Dependencies", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void SelectFiles()
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Audio Files|*.wav;*.flac;*.m4a|WAV Files|*.wav|FLAC Files|*.flac|M4A Files|*.m4a|All Files|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            // The task is not awaited, so the command returns at once. Files then appear one by
            // one as each probe finishes.
            _ = AddFilesAsync(dialog.FileNames);
        }
    }

    [RelayCommand]
    private void SelectFolder()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            var directory = new DirectoryInfo(dialog.FolderName);
            var files = new List<string>();
            // Only the top level of the folder is searched. AddFilesAsync later removes duplicate
            // paths.
            foreach (var pattern in new[] { "*.wav", "*.flac", "*.m4a" })
            {
                files.AddRange(directory.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly).Select(f => f.FullName));
            }

            _ = AddFilesAsync(files);
        }
    }

    private bool CanRemove() => SelectedIndices.Count > 0;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove()
    {
        // Removing from the highest index first keeps the lower indices valid. With {1, 3} on five
        // items, index 3 goes first, then 1. In ascending order, removing 1 first would make 3
        // point at the old fourth item. The range check skips stale indices.
        foreach (var index in SelectedIndices.OrderByDescending(i => i))
        {
            if (index >= 0 && index < Files.Count)
            {
                Files.RemoveAt(index);
            }
        }
    }

    private bool HasFiles() => Files.Count > 0;

    [RelayCommand(CanExecute = nameof(HasFiles))]
    private void ClearAll()
    {
        Files.Clear();
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog() == true)
        {
            OutputPath = dialog.FolderName;
            // Picking a folder also switches the mode, so the chosen path is used without a
            // separate step.
            OutputMode = "specify";
        }
    }

    [RelayCommand(CanExecute = nameof(CanConvert))]
    private async Task ConvertAsync()
    {
        // Any string not listed, including "wav", maps to Wav.
        var fmt = SelectedOutputFormat switch
        {
            "flac" => OutputFormat.Flac,
            "alac" => OutputFormat.Alac,
            "cd_wav" => OutputFormat.CdWav,
            _ => OutputFormat.Wav
        };

        string? outDir = null;
        if (OutputMode == "specify")
        {
            if (string.IsNullOrWhiteSpace(OutputPath))
            {
                MessageBox.Show("Please specify an output folder", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            outDir = OutputPath;
            // CreateDirectory makes any missing folders and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(outDir);
        }

        LogText = string.Empty;
        ProgressValue = 0;
        ProgressText = "Converting...";
        IsConverting = true;
        ConvertCommand.NotifyCanExecuteChanged();

        // Snapshot the file list (UI thread)
        var fileSnapshot = Files.Select(f => f.FullPath).ToList();
        var total = fileSnapshot.Count;
        var success = 0;
        var fail = 0;
        var skipped = 0;
        var logSb = new System.Text.StringBuilder();

        try
        {
            // Files are converted strictly in sequence. ConfigureAwait(true) resumes on the UI
            // thread, so the property and log updates below run there.
            for (var i = 0; i < total; i++)
            {
                var file = fileSnapshot[i];
                var result = await Task.Run(() => ConversionService.ConvertAsync(file, fmt, outDir)).ConfigureAwait(true);
                AppendResultLog(logSb, i + 1, total, result);
                LogText = logSb.ToString();

                // With 3 files, after the second one pct is 66.67 and the text reads "2/3 (67%)".
                var pct = (i + 1) * 100.0 / total;
                ProgressValue = pct;
                ProgressText = $"{i + 1}/{total} ({pct:0}%)";

                // Success is checked first, so a result flagged both Success and Skipped counts as
                // a success.
                if (result.Success) { success++; }
                else if (result.Skipped) { skipped++; }
                else { fail++; }
            }

            // The summary is reached only if every file finishes without an exception. The finally
            // block re-enables conversion in either case.
            ProgressValue = 100;
            ProgressText = "Conversion completed!";
            logSb.AppendLine();
            logSb.AppendLine(new string('=', 50));
            logSb.AppendLine($"Completed: Success={success}, Failed={fail}, Skipped={skipped}");
            logSb.AppendLine(new string('=', 50));
            LogText = logSb.ToString();
        }
        finally
        {
            IsConverting = false;
            ConvertCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanConvert() => !IsConverting && HasFiles();

    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // Directories are expanded to their top-level audio files. Paths that don't exist are
        // dropped silently, and any exception skips just that path.
        List<string> raw = new();
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (var pattern in new[] { "*.wav", "*.flac", "*.m4a" })
                    {
                        raw.AddRange(Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly));
                    }
                }
                else if (File.Exists(path))
                {
                    raw.Add(path);
                }
            }
            catch
            {
                // Skip inaccessible paths
            }
        }

        // The set of existing paths is built once, before any probing. Distinct removes case-only
        // duplicates within the batch, so "a.WAV" and "A.wav" yield one entry.
        var existing = new HashSet<string>(Files.Select(f => f.FullPath), StringComparer.OrdinalIgnoreCase);
        var newFiles = raw
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f)) && !existing.Contains(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var file in newFiles)
        {
            // Probing runs on the thread pool. Each added entry raises CollectionChanged, which
            // updates the count and the enabled formats.
            var formatType = await Task.Run(() => AudioProbe.GetFormatTypeAsync(file)).ConfigureAwait(true);
            if (formatType != AudioFormatType.Unknown)
            {
                Files.Add(new AudioFileEntry
                {
                    FullPath = file,
                    DisplayName = Path.GetFileName(file),
                    FormatType = formatType
                });
            }
        }
    }

    private void UpdateFormatAvailability()
    {
        // With no files, every output format is available again.
        if (Files.Count == 0)
        {
            IsWavEnabled = IsFlacEnabled = IsAlacEnabled = IsCdWavEnabled = true;
            return;
        }

        var types = new HashSet<AudioFormatType>(Files.Select(f => f.FormatType));
        var onlyWavLike = new HashSet<AudioFormatType> { AudioFormatType.Wav, AudioFormatType.CdWav };

        // Example: inputs {Wav, CdWav} make onlyWavFormats true, which disables WAV. CD WAV stays
        // enabled because the set has two types. Inputs {CdWav} disable both WAV and CD WAV.
        var onlyWavFormats = types.IsSubsetOf(onlyWavLike);
        var onlyCdWav = types.Count == 1 && types.Contains(AudioFormatType.CdWav);
        var onlyFlac = types.Count == 1 && types.Contains(AudioFormatType.Flac);
        var onlyAlac = types.Count == 1 && types.Contains(AudioFormatType.Alac);

        // An output format is disabled only when every input already has that format, or for WAV,
        // when every input is WAV-like.
        IsWavEnabled = !onlyWavFormats;
        IsCdWavEnabled = !onlyCdWav;
        IsFlacEnabled = !onlyFlac;
        IsAlacEnabled = !onlyAlac;

        // Fallback to a valid enabled format
        if (!CurrentFormatEnabled())
        {
            SelectedOutputFormat = FirstEnabledFormat();
        }
    }

    /// <summary>
    /// Unknown strings count as enabled, so they are never replaced automatically.
    /// </summary>
    private bool CurrentFormatEnabled() => SelectedOutputFormat switch
    {
        "wav" => IsWavEnabled,
        "flac" => IsFlacEnabled,
        "alac" => IsAlacEnabled,
        "cd_wav" => IsCdWavEnabled,
        _ => true
    };

    /// <summary>
    /// The order of preference is FLAC, WAV, ALAC, CD WAV, with "wav" as the last resort.
    /// </summary>
    private string FirstEnabledFormat() =>
        IsFlacEnabled ? "flac" :
        IsWavEnabled ? "wav" :
        IsAlacEnabled ? "alac" :
        IsCdWavEnabled ? "cd_wav" :
        "wav";

    /// <summary>
    /// Writes one log block per file: the input and output paths, the input properties, details for
    /// the chosen output format, and the final status line.
    /// </summary>
    private static void AppendResultLog(System.Text.StringBuilder sb, int current, int total, ConversionResult result)
    {
        sb.AppendLine($"[{current}/{total}] {result.InputFile} → {result.OutputFile}");
        var info = result.InputInfo;
        // The sample rate is shown in kHz with one decimal: 44100 gives "44.1kHz", and a missing
        // value prints "?".
        var rate = info.SampleRate is int sr ? $"{sr / 1000.0:0.0}kHz" : "?";
        var depth = info.BitDepth is int bd ? $"{bd}bit" : "?";
        sb.AppendLine($"       Input: {rate} / {depth} / {info.Format}");

        var output = result.Output;
        switch (result.OutputFormat)
        {
            case OutputFormat.Flac:
                // A null compression prints as 8 here and as 2 for ALAC below. This only affects
                // the log text.
                sb.AppendLine($"       Output: FLAC (compression: {output.Compression ?? 8})");
                break;
            case OutputFormat.Alac:
                sb.AppendLine($"       Output: ALAC (compression: {output.Compression ?? 2})");
                break;
            case OutputFormat.Wav:
                sb.AppendLine("       Output: WAV");
                if (!string.IsNullOrEmpty(output.BitDepthNote))
                {
                    sb.AppendLine($"       Note: {output.BitDepthNote}");
                }
                break;
            case OutputFormat.CdWav:
                sb.AppendLine("       Output: CD WAV (44.1kHz / 16bit)");
                if (!string.IsNullOrEmpty(output.Resampling))
                {
                    sb.AppendLine($"       Resampling: {output.Resampling}");
                }
                if (!string.IsNullOrEmpty(output.Dithering))
                {
                    sb.AppendLine($"       Dithering: {output.Dithering}");
                }
                break;
        }

        // Same precedence as the counters in ConvertAsync, so the status line and the summary
        // agree.
        if (result.Success)
        {
            sb.AppendLine("       ... OK");
        }
        else if (result.Skipped)
        {
            sb.AppendLine($"       ... SKIPPED ({result.Reason ?? string.Empty})");
        }
        else
        {
            sb.AppendLine($"       ... FAILED ({result.Error ?? string.Empty})");
        }

        // A blank line separates this file's block from the next one.
        sb.AppendLine();
    }
}
