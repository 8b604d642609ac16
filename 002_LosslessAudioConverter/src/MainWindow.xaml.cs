using System.Windows;
using System.Windows.Controls;
using LosslessAudioConverter.ViewModels;

namespace LosslessAudioConverter;

/// <summary>
/// The converter's one window; its controls bind to <see cref="MainViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.CheckDependencies();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _viewModel.SelectedIndices = FileList.SelectedItems.Cast<object>().Select(FileList.Items.IndexOf).ToList();

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            _ = _viewModel.AddFilesAsync(paths);
        }
    }
}
