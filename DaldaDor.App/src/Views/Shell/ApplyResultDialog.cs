/*
 * Builds and shows a modal summary of an elevated apply. Settings are split by their Applied flag,
 * and a text row is stacked for each section that has content. The dialog then goes through
 * DialogHost.ShowAsync, which serializes it with other dialogs. A Restart Now button appears only
 * when an applied setting needs a reboot, and choosing it calls WindowsRestart.Now.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.Appliers;

namespace DaldaDor.App.Views.Shell;

/// <summary>Reports the outcome of an apply call. When an applied setting in <paramref name="result"/>
/// requires a restart, offers "Restart Now" straight from the dialog.</summary>
public static class ApplyResultDialog
{
    public static async Task ShowAsync(ElevatedApplyResult result, string? vpnNotice = null)
    {
        var list = new StackPanel { Spacing = 8 };
        // The two filters are complementary on Applied, so each setting lands in exactly one list.
        var applied = result.Settings.Where(s => s.Applied).ToList();
        var failed = result.Settings.Where(s => !s.Applied).ToList();

        if (applied.Count > 0)
            list.Children.Add(new TextBlock { Text = "Applied: " + string.Join(", ", applied.Select(s => s.MechanismId)), TextWrapping = TextWrapping.Wrap });

        if (failed.Count > 0)
        {
            list.Children.Add(new TextBlock { Text = "Could not apply:", TextWrapping = TextWrapping.Wrap });
            foreach (var f in failed)
                list.Children.Add(new TextBlock { Text = $"• {f.MechanismId}: {f.Error}", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        }

        // The property pattern null-checks SkippedFields and also requires at least one entry, so
        // a null or empty list adds no row.
        if (result.SkippedFields is { Count: > 0 } skipped)
            list.Children.Add(new TextBlock { Text = "Skipped — requires a full license: " + string.Join(", ", skipped), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        if (!string.IsNullOrEmpty(vpnNotice))
            list.Children.Add(new TextBlock { Text = vpnNotice, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        if (result.Error is { } error)
            list.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        // Only applied settings count toward the restart notice. A failed setting that would need
        // a reboot adds nothing here.
        if (applied.Any(s => s.RebootRequired))
            list.Children.Add(new TextBlock
            {
                Text = "Restart Windows to finish applying these settings — most of them take effect only after the network stack reinitializes.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });

        var dialog = new ContentDialog
        {
            Title = result.Success ? "Settings Applied" : "Some Settings Could Not Be Applied",
            Content = new ScrollViewer { Content = list, MaxHeight = 400 },
            PrimaryButtonText = applied.Any(s => s.RebootRequired) ? "Restart Now" : null,
            CloseButtonText = applied.Any(s => s.RebootRequired) ? "Later" : "Close",
            DefaultButton = ContentDialogButton.Close,
        };

        // Later, Close and dismissal all return None, so only an explicit Restart Now choice
        // triggers the restart.
        if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
            WindowsRestart.Now();
    }
}
