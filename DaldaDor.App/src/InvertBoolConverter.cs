/*
 * Negates a bound boolean in both directions; any non-true value, including null, converts to
 * true.
 */
using Microsoft.UI.Xaml.Data;

namespace DaldaDor.App;

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is not true;
}
