using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace DaldaDor.App;

/// <summary>Visible only when the bound string exists, so empty text takes no space.</summary>
public sealed class StringPresenceToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotSupportedException();
}
