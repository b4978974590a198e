/*
 * Shows account problems as a stack of InfoBars that the user cannot close. Update clears the Rows
 * panel, adds one bar for each non-empty message, and collapses the panel when no bar was added.
 * Every bar's button raises OpenAccountRequested.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaldaDor.App.Views.Shell;

/// <summary>Error/warning InfoBars for account problems, each with an "Open Account" button.</summary>
public sealed partial class AccountAlertsStrip : UserControl
{
    public AccountAlertsStrip() => InitializeComponent();

    public event EventHandler? OpenAccountRequested;

    /// <summary>Rebuilds the rows from freshly-resolved messages; a null or empty message adds no row.</summary>
    public void Update(string? deviceBlockedMessage, string? accountDisabledMessage, string? licenseIssueMessage)
    {
        // Clearing first makes each Update replace the previous rows instead of adding to them, so
        // two calls with the same messages still show one row per message.
        Rows.Children.Clear();
        AddRow(deviceBlockedMessage, InfoBarSeverity.Error);
        AddRow(accountDisabledMessage, InfoBarSeverity.Error);
        AddRow(licenseIssueMessage, InfoBarSeverity.Warning);
        // If only the license message is set, one Warning bar is added and the panel is Visible.
        // If all three are null or empty, it collapses and takes no space.
        Rows.Visibility = Rows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddRow(string? message, InfoBarSeverity severity)
    {
        if (string.IsNullOrEmpty(message)) return;
        var open = new Button { Content = "Open Account" };
        // Every row's button raises the same event with empty args, so the handler cannot tell
        // which problem was clicked.
        open.Click += (_, _) => OpenAccountRequested?.Invoke(this, EventArgs.Empty);
        Rows.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = severity,
            Message = message,
            ActionButton = open,
        });
    }
}
