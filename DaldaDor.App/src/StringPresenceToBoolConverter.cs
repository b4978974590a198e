/*
 * Reports whether a bound value is a string with non-whitespace text; null, non-strings and blank
 * text give false, and converting back throws.
 */
using Microsoft.UI.Xaml.Data;

namespace DaldaDor.App;

/// <summary>True when the bound string exists.</summary>
public sealed class StringPresenceToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => !string.IsNullOrWhiteSpace(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
