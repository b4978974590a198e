namespace DaldaDor.App.Views.Pages;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.ViewModels;
using System;

/// <summary>
/// The Tools tab's first card: speed test history. Owns its own <see cref="MeasurementViewModel"/> so the
/// clear action (and its destructive-action confirmation) lives with the card rather than the page host.
/// </summary>
public sealed partial class HistoryCard : UserControl
{
    private MeasurementViewModel? _measurement;

    public HistoryCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The <see cref="MeasurementViewModel"/> this card binds against and drives its clear action with.
    /// </summary>
    public MeasurementViewModel? Measurement
    {
        get => _measurement;
        set
        {
            _measurement = value;
            // x:Bind with OneWay doesn't track this plain property, so bindings are refreshed by
            // hand after each assignment.
            Bindings?.Update();
        }
    }

    private async void OnClearHistoryClicked(object sender, RoutedEventArgs e)
    {
        ContentDialog dialog = new()
        {
            Title = "Clear speed test history?",
            Content = "This removes all locally saved speed test results. This can't be undone.",
            PrimaryButtonText = "Clear History",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // ContentDialog needs a XamlRoot to know which window to appear in; without it, ShowAsync
        // fails, so it must be set before showing.
        dialog.XamlRoot = XamlRoot;
        if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
        {
            // Runs only on the primary button; Cancel, Escape or the default Close button leave
            // history untouched. Measurement must be set by then.
            Measurement!.ClearHistoryCommand.Execute(null);
        }
    }
}
