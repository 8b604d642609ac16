using System.Windows;

namespace LosslessAudioConverter;

/// <summary>
/// Starts the converter and opens its main window.
/// </summary>
public partial class App : Application
{
    /// <inheritdoc/>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Opened in code: a relative StartupUri would be looked for at the root, not in src/.
        new MainWindow().Show();
    }
}
