using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaldaDor.App.Controls;

/// <summary>
/// An unavailable feature's stand-in: a one-line notice plus a "Go to Account"
/// button. The button only raises <see cref="GoToAccountRequested"/>; the embedding
/// page decides what to do with it.
/// </summary>
public sealed partial class LockedNotice : UserControl
{
    public LockedNotice()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The notice's body text, shown above the button. Defaults to the notice shown
    /// wherever a licence gates a feature.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string),
            typeof(LockedNotice), new PropertyMetadata("Sign in to a licensed account to use this feature."));

    /// <inheritdoc cref="TextProperty"/>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Raised when the user asks to go to the account page.</summary>
    public event EventHandler? GoToAccountRequested;

    /// <summary>
    /// Navigation is left to whoever handles the event; with no handler attached, a click does
    /// nothing.
    /// </summary>
    private void OnGoToAccountClick(object sender, RoutedEventArgs e)
    {
        GoToAccountRequested?.Invoke(this, EventArgs.Empty);
    }
}
