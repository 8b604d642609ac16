namespace LosslessAudioConverter.Converters;

/// <summary>
/// Converts <see langword="string"/> values to <see langword="bool"/> values for <see langword="RadioButton"/> bindings.
/// </summary>
public sealed class StringEqualsConverter : System.Windows.Data.IValueConverter
{
    /// <inheritdoc/>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), System.StringComparison.Ordinal);

    /// <inheritdoc/>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true && parameter is not null ? parameter.ToString() ?? string.Empty : System.Windows.Data.Binding.DoNothing;
}
