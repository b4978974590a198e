using Microsoft.UI.Xaml;

namespace DaldaDor.App.Controls;

/// <summary>
/// A short message over the page that hides itself after a few seconds; a newer message replaces
/// the one showing and starts the time again.
/// </summary>
public sealed partial class Toast
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(6) };

    public Toast()
    {
        InitializeComponent();
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
        };
    }

    public void Show(string message)
    {
        MessageText.Text = message;
        Visibility = Visibility.Visible;
        _timer.Stop();
        _timer.Start();
    }
}
