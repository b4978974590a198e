/*
 * Builds the account screen's license area and license-picker dialog in code, driven by an
 * AuthViewModel obtained from AppComposition. The constructor subscribes to the view model, and
 * every property change rebuilds the license status box from ViewModel.LicenseArea through
 * StatusBox and ActionButton. A LicensePickerRequested event opens a ContentDialog listing
 * ViewModel.AvailableLicenses. The _picking and _showAgain fields keep these dialogs from
 * overlapping. A request made while one is open re-shows the dialog after it closes, provided
 * ShowLicensePicker is still true. How the dialog ends decides which view model command runs
 * afterwards: confirm, cancel, or sign in with another account.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DaldaDor.Api;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;
using Windows.UI;

namespace DaldaDor.App.Views;

/// <summary>
/// Account screen: sign-in, account creation and license status for the hosted
/// <see cref="AuthViewModel"/>.
/// </summary>
public sealed partial class AuthView : UserControl
{
    public AuthViewModel ViewModel { get; }
    public AuthView()
    {
        // ViewModel is assigned before InitializeComponent, so it is already set when the markup
        // is loaded.
        ViewModel = AppComposition.MakeAuthViewModel();
        InitializeComponent();
        ViewModel.LicensePickerRequested += async (_, _) => await OnLicensePickerRequestedAsync();
        // Any property change, whatever its name, rebuilds the whole status box rather than
        // patching parts of it.
        ViewModel.PropertyChanged += (_, _) => RefreshLicenseBox();
        // Renders the initial state, because no PropertyChanged has fired yet.
        RefreshLicenseBox();
    }

    /// <summary>
    /// Looks up an application-level resource and casts it, so the resource under that key must be
    /// a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    private static Style ButtonStyle(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// The foreground is cast to SolidColorBrush because StatusBox and the picker read its Color to
    /// derive a border. Tones with no arm of their own get navy on the second surface brush.
    /// </summary>
    private static (SolidColorBrush Foreground, Brush Background) ToneBrushes(AccountTone tone) => tone switch
    {
        AccountTone.Success => ((SolidColorBrush)Res("SCGreenBrush"), Res("SCGreenBgBrush")),
        AccountTone.Warning => ((SolidColorBrush)Res("SCAmberBrush"), Res("SCAmberBgBrush")),
        AccountTone.Error => ((SolidColorBrush)Res("SCRedBrush"), Res("SCRedBgBrush")),
        AccountTone.Info => ((SolidColorBrush)Res("SCNavyBrush"), Res("SCSurface3Brush")),
        _ => ((SolidColorBrush)Res("SCNavyBrush"), Res("SCSurface2Brush")),
    };

    /// <summary>
    /// Info shares the default glyph with any tone not listed.
    /// </summary>
    private static string ToneGlyph(AccountTone tone) => tone switch
    {
        AccountTone.Success => "\uE930",
        AccountTone.Warning => "\uE7BA",
        AccountTone.Error => "\uEA39",
        _ => "\uE946",
    };

    /// <summary>
    /// Lays out an icon in an Auto column beside a Star column of title, text and optional buttons.
    /// Empty title or text is skipped entirely, and spinner swaps the glyph for an active
    /// ProgressRing.
    /// </summary>
    private static Border StatusBox(AccountTone tone, string title, string text, UIElement? buttons, bool spinner = false)
    {
        var (fg, bg) = ToneBrushes(tone);
        // The border keeps the tone foreground's RGB but uses a fixed alpha of 0x4D, so it tracks
        // the tone colour.
        var border = new SolidColorBrush(Color.FromArgb(0x4D, fg.Color.R, fg.Color.G, fg.Color.B));

        var content = new StackPanel { Spacing = 4 };
        if (!string.IsNullOrEmpty(title))
        {
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Res("SCInkBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        if (!string.IsNullOrEmpty(text))
        {
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = Res("SCInk2Brush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        if (buttons is not null)
        {
            if (buttons is FrameworkElement fe)
            {
                // This overwrites the margin on the caller's element to put 8 units between the
                // text and the buttons.
                fe.Margin = new Thickness(0, 8, 0, 0);
            }
            content.Children.Add(buttons);
        }

        UIElement icon = spinner
            ? new ProgressRing { IsActive = true, Width = 20, Height = 20 }
            : new FontIcon
            {
                Glyph = ToneGlyph(tone),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 20,
                Foreground = fg,
            };
        ((FrameworkElement)icon).VerticalAlignment = VerticalAlignment.Top;

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(icon);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        return new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = grid,
        };
    }

    private void RefreshLicenseBox()
    {
        // Returns without building anything if the named element from the markup is not available.
        if (LicenseBox is null)
        {
            return;
        }
        // LicenseArea is read fresh on each call, and Buttons decides whether a button row exists
        // at all.
        var state = ViewModel.LicenseArea;
        StackPanel? buttons = null;
        if (state.Buttons.Count > 0)
        {
            buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
            for (var i = 0; i < state.Buttons.Count; i++)
            {
                // Only index 0 is main. For [GetLicense, StartTrial], "Get a license" gets the
                // orange style and "Start free trial" the ghost style.
                buttons.Children.Add(ActionButton(state.Buttons[i], isMain: i == 0));
            }
        }
        LicenseBox.Child = StatusBox(state.Tone, state.Title, state.Text, buttons, state.IsSpinner);
    }

    private Button ActionButton(AccountAction action, bool isMain)
    {
        // Any action other than the three named falls through to "Check again" with
        // CheckLicenseAgainCommand.
        var (content, command) = action switch
        {
            AccountAction.ChooseLicense   => ("Choose a license", (System.Windows.Input.ICommand)ViewModel.ChooseLicenseCommand),
            AccountAction.GetLicense      => ("Get a license", (System.Windows.Input.ICommand)ViewModel.GetLicenseCommand),
            AccountAction.StartTrial      => ("Start free trial", (System.Windows.Input.ICommand)ViewModel.StartTrialCommand),
            _                             => ("Check again", (System.Windows.Input.ICommand)ViewModel.CheckLicenseAgainCommand),
        };
        // Non-main buttons are ghost. A main button is orange only for GetLicense and primary
        // otherwise.
        var styleKey = !isMain
            ? "SCGhostButtonStyle"
            : action == AccountAction.GetLicense ? "SCOrangeButtonStyle" : "SCPrimaryButtonStyle";
        var button = new Button { Content = content, Style = ButtonStyle(styleKey), Command = command };
        // Ghost buttons get the secondary ink colour on top of their style.
        if (styleKey == "SCGhostButtonStyle")
        {
            button.Foreground = Res("SCInk2Brush");
        }

        return button;
    }

    private async Task OnLicensePickerRequestedAsync()
    {
        // A request arriving while a dialog is open is only remembered, so a second ContentDialog
        // is never shown at the same time.
        if (_picking)
        {
            _showAgain = true;
            return;
        }

        _picking = true;
        try
        {
            do
            {
                // The flag is cleared before each show, so only a request made during this showing
                // causes another pass.
                _showAgain = false;
                await ShowLicensePickerDialogAsync();
            }
            while (_showAgain && ViewModel.ShowLicensePicker);
        }
        finally
        {
            // Runs even if the dialog throws, so later requests are not ignored forever.
            _picking = false;
        }
    }

    /// <summary>
    /// Shared only by OnLicensePickerRequestedAsync. _picking marks an open dialog, and _showAgain
    /// records a request made during it.
    /// </summary>
    private bool _picking;
    private bool _showAgain;

    private static Button DialogButton(string text, bool primary)
    {
        if (!primary)
        {
            return new Button
            {
                Content = text,
                Style = ButtonStyle("SCGhostButtonStyle"),
                Foreground = Res("SCInk2Brush"),
            };
        }
        return new Button { Content = text, Style = ButtonStyle("SCPrimaryButtonStyle") };
    }

    /// <summary>
    /// The local flags are captured by the handlers below. acted separates an explicit choice from
    /// a plain dismissal, and busy locks the dialog while activation runs.
    /// </summary>
    private async Task ShowLicensePickerDialogAsync()
    {
        var acted = false;
        var signInOther = false;
        var busy = false;

        // Preselects the license matching PickerSelectedLicenseId, else the first one. With no
        // licenses selected stays null and Activate stays disabled.
        var selected = ViewModel.AvailableLicenses.FirstOrDefault(l => l.Id == ViewModel.PickerSelectedLicenseId)
                    ?? ViewModel.AvailableLicenses.FirstOrDefault();

        var panel = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };

        panel.Children.Add(new TextBlock
        {
            Text = "Once activated, a license stays with this computer. It can't be moved to another one.",
            FontSize = 13,
            Foreground = Res("SCInk2Brush"),
            TextWrapping = TextWrapping.Wrap,
        });

        // The picker error box appears only when the view model has a non-empty error at the
        // moment the dialog is built.
        if (!string.IsNullOrEmpty(ViewModel.LicensePickerError))
        {
            var (fg, bg) = ToneBrushes(AccountTone.Error);
            panel.Children.Add(new Border
            {
                Background = bg,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, fg.Color.R, fg.Color.G, fg.Color.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = new TextBlock
                {
                    Text = ViewModel.LicensePickerError,
                    FontSize = 13,
                    Foreground = Res("SCInkBrush"),
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        // Declared before any handler so they can capture it. They call it with ?. because it is
        // assigned only after they are attached.
        ContentDialog? dialog = null;
        var rows = new List<(License License, Border Card, RadioButton Radio)>();
        var noticeHost = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        var activate = DialogButton("Activate license", primary: true);
        var cancel = DialogButton("Cancel", primary: false);

        // Re-derives every row's look, the notice visibility and the button states from selected
        // and busy. It is called after each change to either.
        void Refresh()
        {
            foreach (var entry in rows)
            {
                var isSelected = selected is not null && entry.License.Id == selected.Id;
                entry.Radio.IsChecked = isSelected;
                entry.Card.Background = Res(isSelected ? "SCSurface3Brush" : "SCSurfaceBrush");
                entry.Card.BorderBrush = Res(isSelected ? "SCNavyBrush" : "SCLineBrush");
                entry.Card.BorderThickness = new Thickness(isSelected ? 2 : 1);
            }
            // The notice shows only when the selected license passes NeedsOtherAccountCheck and
            // the notice text is non-empty.
            noticeHost.Visibility = selected is not null
                && AuthViewModel.NeedsOtherAccountCheck(selected)
                && !string.IsNullOrEmpty(ViewModel.LicensePickerNotice)
                ? Visibility.Visible
                : Visibility.Collapsed;
            activate.IsEnabled = selected is not null && !busy;
            activate.Content = busy ? "Activating…" : "Activate license";
            cancel.IsEnabled = !busy;
        }

        foreach (var license in ViewModel.AvailableLicenses)
        {
            // With Seats 5 and SeatsUsed 2 this gives 3, which is passed with 5 to
            // AccountWording.Seats.
            var seatsLeft = license.Seats - license.SeatsUsed;
            var line = license.ActivatedByThisDevice
                ? $"Valid until {AccountWording.Date(license.ValidUntil)} · already used on this computer"
                : $"Valid until {AccountWording.Date(license.ValidUntil)} · {AccountWording.Seats(seatsLeft, license.Seats)}";

            // The shared GroupName keeps at most one radio checked across the cards.
            var radio = new RadioButton { GroupName = "LicensePicker" };
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = AccountWording.TypeName(license.Type), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 14, Foreground = Res("SCInkBrush") });
            body.Children.Add(new TextBlock { Text = line, FontSize = 13, Foreground = Res("SCInk2Brush"), TextWrapping = TextWrapping.Wrap });
            radio.Content = body;
            radio.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Clears the minimum width so the radio can be as narrow as its card.
            radio.MinWidth = 0;

            // Set the brushes in the radio's own resources so its themed states pick them up.
            foreach (var key in new[]
            {
                "RadioButtonForeground", "RadioButtonForegroundPointerOver", "RadioButtonForegroundPressed",
                "RadioButtonForegroundDisabled", "RadioButtonForegroundChecked",
                "RadioButtonForegroundCheckedPointerOver", "RadioButtonForegroundCheckedPressed",
            })
            {
                radio.Resources[key] = Res("SCInkBrush");
            }
            foreach (var key in new[]
            {
                "RadioButtonOuterEllipseCheckedFill", "RadioButtonOuterEllipseCheckedFillPointerOver",
                "RadioButtonOuterEllipseCheckedFillPressed", "RadioButtonOuterEllipseCheckedStroke",
                "RadioButtonOuterEllipseCheckedStrokePointerOver", "RadioButtonOuterEllipseCheckedStrokePressed",
            })
            {
                radio.Resources[key] = Res("SCNavyBrush");
            }

            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = radio,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            rows.Add((license, card, radio));
            panel.Children.Add(card);

            // Each card's handlers capture their own license to assign to selected.
            var chosen = license;
            // Both the radio and the whole card select the license, and both are ignored while
            // activation is running.
            radio.Checked += (_, _) =>
            {
                if (busy)
                {
                    return;
                }
                selected = chosen;
                Refresh();
            };
            card.Tapped += (_, _) =>
            {
                if (busy)
                {
                    return;
                }
                selected = chosen;
                Refresh();
            };
        }

        var signInOtherButton = DialogButton("Sign in with other account", primary: false);
        signInOtherButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        signInOtherButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Only marks the choice and closes the dialog. The sign-in itself runs after the dialog
        // has closed, and acted stops Closed from cancelling.
        signInOtherButton.Click += (_, _) =>
        {
            if (busy)
            {
                return;
            }
            acted = true;
            signInOther = true;
            dialog?.Hide();
        };

        // The notice text is fixed when the dialog is built. Refresh only toggles the host's
        // visibility.
        noticeHost.Child = StatusBox(AccountTone.Info, string.Empty, ViewModel.LicensePickerNotice, signInOtherButton);
        panel.Children.Add(noticeHost);

        // Three columns: Cancel on the left, a star spacer, and Activate pushed to the right.
        var buttons = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.Children.Add(cancel);
        Grid.SetColumn(activate, 2);
        buttons.Children.Add(activate);
        panel.Children.Add(buttons);

        // Cap the height so the content scrolls inside the window. The right inset keeps the
        // wrapped license text clear of the scroll bar and is dropped when nothing scrolls.
        var clearance = 240d;
        // A 700-high window gives 460, and anything under 480 is held at 240. Without a XamlRoot
        // an 800 height is assumed.
        var scroller = new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(240, (XamlRoot?.Size.Height ?? 800) - clearance),
        };
        void FitScrollBar()
        {
            // The 0.5 tolerance absorbs layout rounding, so the 16-unit inset is added only when
            // there is real overflow.
            var room = scroller.ScrollableHeight > 0.5;
            panel.Margin = new Thickness(0, 0, room ? 16 : 0, 0);
        }
        scroller.SizeChanged += (_, _) => FitScrollBar();
        panel.SizeChanged += (_, _) => FitScrollBar();

        dialog = new ContentDialog
        {
            Title = "Choose a license for this computer",
            Content = scroller,
            XamlRoot = XamlRoot,
        };
        // A 1000-wide window gives min(440, 952) = 440, and a 300-wide one gives max(320, 252) =
        // 320. Setting min and max equal fixes the dialog width.
        var maxWidth = Math.Max(320, Math.Min(440, (XamlRoot?.Size.Width ?? 1000) - 48));
        dialog.Resources["ContentDialogMinWidth"] = maxWidth;
        dialog.Resources["ContentDialogMaxWidth"] = maxWidth;

        cancel.Click += (_, _) => dialog?.Hide();
        // Setting busy locks the dialog, and the selection is copied before the await so later
        // clicks cannot change it. The finally block closes the dialog whether the command
        // succeeds or throws.
        activate.Click += async (_, _) =>
        {
            if (selected is null || busy)
            {
                return;
            }
            busy = true;
            Refresh();
            var chosen = selected;
            try
            {
                await ViewModel.ConfirmLicenseSelectionCommand.ExecuteAsync(chosen);
            }
            finally
            {
                // busy is cleared before Hide, or the Closing handler would cancel this close.
                busy = false;
                acted = true;
                dialog?.Hide();
            }
        };
        // Blocks every way of closing, including Escape, while activation is in progress.
        dialog.Closing += (_, e) => { if (busy) { e.Cancel = true; } };
        dialog.Closed += (_, _) =>
        {
            if (!acted)
            {
                // A close with no Activate or sign-in choice counts as cancelling the selection.
                ViewModel.CancelLicenseSelectionCommand.Execute(null);
            }
        };

        // Applies the preselected license and the initial button states before the dialog appears.
        Refresh();

        await DialogHost.ShowAsync(dialog);
        // The sign-in runs only after the dialog has closed, so it never overlaps the open picker.
        if (signInOther)
        {
            await ViewModel.SignInWithOtherAccountCommand.ExecuteAsync(null);
        }
    }
}
