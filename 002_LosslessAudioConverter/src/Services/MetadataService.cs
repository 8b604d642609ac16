using AudioTagCore.Models;

namespace LosslessAudioConverter.Services;

/// <summary>
/// Carries tags and cover art from a source to its output through AudioTagCore.
/// </summary>
public static class MetadataService
{
    /// <summary>
    /// Reads the source's tag values and pictures.
    /// </summary>
    public static TagState Read(string path)
    {
        var file = new AudioFile(path);
        try
        {
            return file.CaptureState();
        }
        finally
        {
            file.Dispose();
        }
    }

    /// <summary>
    /// Writes tag values and pictures into a file, each in that format's own tag layout.
    /// </summary>
    public static void Write(string path, TagState state)
    {
        var file = new AudioFile(path, readOnly: false);
        try
        {
            file.RestoreState(state);
            file.Save();
        }
        finally
        {
            file.Dispose();
        }
    }
}
