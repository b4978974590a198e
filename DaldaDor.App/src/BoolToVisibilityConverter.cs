/*
 * Turns a bound value into Visible or Collapsed; only a boxed true means visible, and Invert flips
 * that.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace DaldaDor.App;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null and non-bool values count as false, so with Invert they become visible.
        var visible = value is true;
        if (Invert)
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
