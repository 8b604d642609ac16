using System.Windows;

namespace LosslessAudioConverter;

/// <summary>
/// Starts the converter and opens its main window.
/// </summary>
public partial class App : Application
{
}
