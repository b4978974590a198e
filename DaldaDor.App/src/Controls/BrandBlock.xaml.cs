/*
 * Chooses, while the control is being constructed, which brand artwork to show from the image
 * files present under the app's Assets folder. LoadLogo swaps the fallback badge for the circular
 * logo when that file exists, and swaps back if the bitmap later fails to load. LoadBrandHeader
 * replaces the legacy brand with an icon-and-wordmark header only when both of its files exist.
 * Missing files leave every element's visibility as the markup set it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DaldaDor.App.Views.Pages;
using Windows.Foundation;
using Windows.Foundation.Collections;


namespace DaldaDor.App.Controls;

public sealed partial class BrandBlock : UserControl
{
    private const string LogoFileName = "AppLogoCircle.png";

    public BrandBlock()
    {
        this.InitializeComponent();
        // Both loaders run after InitializeComponent because they touch named elements that only
        // exist once the markup is loaded.
        LoadLogo();
        LoadBrandHeader();
    }

    private void LoadBrandHeader()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIconSquare.png");
        var wordmarkPath = Path.Combine(AppContext.BaseDirectory, "Assets", "LogoWordmark.png");
        // Both files are required, so the header is never shown with one image missing; if either
        // file is absent, the legacy brand stays.
        if (!File.Exists(iconPath) || !File.Exists(wordmarkPath))
        {
            return;
        }

        AppIconImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(iconPath));
        WordmarkImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(wordmarkPath));
        BrandHeader.Visibility = Visibility.Visible;
        LegacyBrand.Visibility = Visibility.Collapsed;
    }

    private void LoadLogo()
    {
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", LogoFileName);
        if (!File.Exists(logoPath))
        {
            return;
        }

        // Attached before Source is assigned, so a failure while loading this bitmap reaches the
        // handler, since File.Exists only proves the file is present, not that it decodes.
        LogoImage.ImageFailed += OnLogoImageFailed;
        LogoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath));
        LogoImage.Visibility = Visibility.Visible;
        FallbackBadge.Visibility = Visibility.Collapsed;
    }

    private void OnLogoImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        LogoImage.Visibility = Visibility.Collapsed;
        FallbackBadge.Visibility = Visibility.Visible;
    }
}
