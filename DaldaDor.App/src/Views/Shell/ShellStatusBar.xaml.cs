using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.Presentation;

namespace DaldaDor.App.Views.Shell;

/// <summary>
/// License-status summary strip. The summary text is capped to the width left over after the
/// identity text and the CTA, so it truncates with an ellipsis when space is tight instead of
/// covering the email or the CTA button.
/// </summary>
public sealed partial class ShellStatusBar : UserControl
{
    public ShellStatusBar() => InitializeComponent();

    public event EventHandler? CtaClicked;

    /// <summary>Binds a freshly-rebuilt summary plus sign-in identity.</summary>
    public void Apply(LicenseStatusSummary summary, bool isSignedIn, string email)
    {
        SummaryText.Text = summary.FooterText;
        CtaText.Text = summary.CtaTitle;
        RightText.Text = LicenseStatusSummary.FooterRightText(isSignedIn, email);
        // Refit after new text because the right text and CTA widths change with content, not just
        // with resizes.
        FitSummaryText();
    }

    private void OnCtaClick(object sender, RoutedEventArgs e) => CtaClicked?.Invoke(this, EventArgs.Empty);

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => FitSummaryText();

    /// <summary>
    /// Keeps the summary text from running into the identity text or the CTA button: TextBlock
    /// can't shrink itself below its content width, so a fixed cap has to be set from the actual
    /// available width — the strip's width minus the measured right text, the CTA link, and the
    /// strip's own padding/gaps. Clamped to a small floor so the row still has visible trimmed
    /// text (or just an ellipsis) in a very narrow window.
    /// </summary>
    private void FitSummaryText()
    {
        // Unbounded measure gives each element's natural width, independent of what the grid last
        // allotted it.
        RightText.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        CtaLink.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));

        // 56 and 36 cover padding and column gaps. Example: 800 wide, right text 200, CTA 120
        // gives 800-56-200-120-36 = 388.
        var available = ActualWidth - 56 - RightText.DesiredSize.Width - CtaLink.DesiredSize.Width - 36;
        // The 24 floor keeps MaxWidth positive when available goes negative in a narrow window.
        SummaryText.MaxWidth = Math.Max(24, available);
    }
}
