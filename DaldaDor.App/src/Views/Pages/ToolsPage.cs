/*
 * Drives a WinUI page with three tool blocks: restoring original settings, comparing current
 * settings through an analyze view model, and probing for the best MTU through an optimizer view
 * model. The host sets the state through dependency properties and the Analyze property, and hears
 * back through the NavigateRequested, RestoreRequested and ReviewRequested events. Each input
 * feeds one refresh method: UpdateState for the lock and the MTU block, UpdateAnalyze for the
 * analyze block, and UpdateRestore for the restore block. The page subscribes to each view model's
 * PropertyChanged and unsubscribes from the previous one, then redraws the matching block. Analyze
 * rows are rebuilt in code on every refresh rather than bound.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using DaldaDor.Analyze;
using DaldaDor.App.Views.Shell;
using DaldaDor.Monitor;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

/// <summary>The Tools page: restore, settings analysis and MTU probing, each in its own block.</summary>
public sealed partial class ToolsPage : UserControl
{
    public ToolsPage()
    {
        // The Update methods below write to named elements that InitializeComponent creates from
        // the markup, so it has to run first.
        this.InitializeComponent();
        // The locked panel's request to open the account page becomes NavigateRequested with
        // AppPage.Account, so the host does the navigation.
        ToolsLocked.GoToAccountRequested += (_, _) => NavigateRequested?.Invoke(this, AppPage.Account);
        // These calls paint the page from the default values: no optimizer, features off and not
        // signed in. The page therefore starts locked, with Restore disabled, until the host sets
        // the properties.
        UpdateState();
        UpdateAnalyze();
        UpdateRestore();
    }

    /// <summary>
    /// In the shown code this is raised only for AppPage.Account, from the locked panel.
    /// </summary>
    public event EventHandler<AppPage>? NavigateRequested;

    /// <summary>Raised when the user clicks Restore Original Settings.</summary>
    public event EventHandler? RestoreRequested;

    /// <summary>
    /// A new value goes through OnOptimizerChanged, which moves the PropertyChanged subscription
    /// from the old view model to the new one.
    /// </summary>
    public static readonly DependencyProperty OptimizerProperty = DependencyProperty.Register(
        nameof(Optimizer), typeof(OptimizerViewModel), typeof(ToolsPage),
        new PropertyMetadata(null, (d, e) => ((ToolsPage)d).OnOptimizerChanged((OptimizerViewModel?)e.NewValue)));

    /// <summary>
    /// Any change re-runs UpdateState, which chooses between the locked panel and the tool cards.
    /// </summary>
    public static readonly DependencyProperty CanUseFeaturesProperty = DependencyProperty.Register(
        nameof(CanUseFeatures), typeof(bool), typeof(ToolsPage),
        new PropertyMetadata(false, (d, _) => ((ToolsPage)d).UpdateState()));

    public OptimizerViewModel? Optimizer
    {
        get => (OptimizerViewModel?)GetValue(OptimizerProperty);
        set => SetValue(OptimizerProperty, value);
    }

    public bool CanUseFeatures
    {
        get => (bool)GetValue(CanUseFeaturesProperty);
        set => SetValue(CanUseFeaturesProperty, value);
    }

    /// <summary>
    /// The view model whose PropertyChanged this page currently handles, kept so the handler can be
    /// removed when Optimizer is replaced.
    /// </summary>
    private OptimizerViewModel? _subscribed;
    /// <summary>
    /// Backing field for Analyze; it is a plain field, not a dependency property, and the setter
    /// handles subscribing.
    /// </summary>
    private AnalyzeSettingsViewModel? _analyze;
    /// <summary>
    /// Gives each shown restore message an id, so a delayed close can check whether its message is
    /// still the one on screen.
    /// </summary>
    private readonly ResultMessageTracker _resultTracker = new();

    /// <summary>
    /// Each of the three restore properties re-runs UpdateRestore on change, so the button and the
    /// state text follow all of them.
    /// </summary>
    public static readonly DependencyProperty IsSignedInProperty =
        DependencyProperty.Register(nameof(IsSignedIn), typeof(bool), typeof(ToolsPage),
            new PropertyMetadata(false, (d, _) => ((ToolsPage)d).UpdateRestore()));

    public static readonly DependencyProperty RestoreCheckStateProperty =
        DependencyProperty.Register(nameof(RestoreCheckState), typeof(RestoreState), typeof(ToolsPage),
            new PropertyMetadata(RestoreState.NothingToRestore, (d, _) => ((ToolsPage)d).UpdateRestore()));

    public static readonly DependencyProperty CanRestoreProperty =
        DependencyProperty.Register(nameof(CanRestore), typeof(bool), typeof(ToolsPage),
            new PropertyMetadata(false, (d, _) => ((ToolsPage)d).UpdateRestore()));

    /// <summary>Whether the user is signed in, which the check needs.</summary>
    public bool IsSignedIn
    {
        get => (bool)GetValue(IsSignedInProperty);
        set => SetValue(IsSignedInProperty, value);
    }

    /// <summary>The state of the check for DaldaDor-owned changes.</summary>
    public RestoreState RestoreCheckState
    {
        get => (RestoreState)GetValue(RestoreCheckStateProperty);
        set => SetValue(RestoreCheckStateProperty, value);
    }

    /// <summary>Whether there is something to restore.</summary>
    public bool CanRestore
    {
        get => (bool)GetValue(CanRestoreProperty);
        set => SetValue(CanRestoreProperty, value);
    }

    /// <summary>Shows the outcome of a restore.</summary>
    public void ShowRestoreResult(RestoreSummaryText summary)
    {
        // Tracked so that rapid clicks leave only the newest message.
        int id = _resultTracker.Show();

        RestoreResultBar.Message = summary.Message;
        // Any severity not listed above, including an unknown value, shows as an error bar.
        RestoreResultBar.Severity = summary.Severity switch
        {
            RestoreSeverity.Success => InfoBarSeverity.Success,
            RestoreSeverity.Info => InfoBarSeverity.Informational,
            RestoreSeverity.Warning => InfoBarSeverity.Warning,
            _ => InfoBarSeverity.Error,
        };
        RestoreResultBar.IsOpen = true;

        // When Lifetime gives no value, no timer starts and the message stays until the next Show
        // or ClearRestoreResult.
        if (ResultMessageTracker.Lifetime(summary.Severity) is { } lifetime)
        {
            // The delay is not awaited, so this method returns at once and the bar closes later on
            // its own.
            _ = ClearAfterAsync(id, lifetime);
        }
    }

    /// <summary>Clears any shown result - for example after a scan changes the state.</summary>
    public void ClearRestoreResult()
    {
        _resultTracker.Clear();
        RestoreResultBar.IsOpen = false;
    }

    private async Task ClearAfterAsync(int id, TimeSpan lifetime)
    {
        // After the delay the bar closes only if this id is still current. If message 1 is
        // followed by message 2 before 1's delay ends, 1's timer finds a newer id and leaves
        // message 2 open.
        await Task.Delay(lifetime);
        if (_resultTracker.IsCurrent(id))
        {
            RestoreResultBar.IsOpen = false;
        }
    }

    private void OnRestoreClick(object sender, RoutedEventArgs e) =>
        RestoreRequested?.Invoke(this, EventArgs.Empty);

    private void UpdateRestore()
    {
        // Restore needs both sign-in and something to restore; RestoreCheckState changes only the
        // message text.
        RestoreButton.IsEnabled = IsSignedIn && CanRestore;

        // The severity stays Informational for every state; only the message varies.
        RestoreStateBar.Message = RestoreSummary.StateText(IsSignedIn, RestoreCheckState);
        RestoreStateBar.Severity = InfoBarSeverity.Informational;
    }

    /// <summary>Raised when the person asks to review Analyze's suggestions in Quick Optimizer.</summary>
    public event EventHandler<NetworkProfileChoices>? ReviewRequested;

    /// <summary>The Analyze Settings block's view model.</summary>
    public AnalyzeSettingsViewModel? Analyze
    {
        get => _analyze;
        set
        {
            // Unhook the previous view model first, so a replaced one no longer redraws this page.
            if (_analyze is not null)
            {
                _analyze.PropertyChanged -= OnAnalyzePropertyChanged;
            }

            _analyze = value;

            if (value is not null)
            {
                value.PropertyChanged += OnAnalyzePropertyChanged;
                // The view model's review request reaches the host through this callback, which
                // raises ReviewRequested with the chosen profile.
                value.ReviewHandOff = choices => ReviewRequested?.Invoke(this, choices);
            }

            // Runs even for null, so removing the view model disables the button and hides the
            // result.
            UpdateAnalyze();
        }
    }

    /// <summary>Reacts when the OptimizerViewModel assigned to the page changes.</summary>
    private void OnOptimizerChanged(OptimizerViewModel? vm)
    {
        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged -= OnOptimizerPropertyChanged;
        }

        _subscribed = vm;

        if (vm is not null)
        {
            vm.PropertyChanged += OnOptimizerPropertyChanged;
        }

        UpdateState();
    }

    private void OnOptimizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties may have changed, so it also triggers
        // a refresh; other property names are ignored.
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(OptimizerViewModel.IsFindingMtu) or nameof(OptimizerViewModel.FindMtuResult))
        {
            UpdateState();
        }
    }

    private void UpdateState()
    {
        var vm = Optimizer;
        // Either a missing view model or CanUseFeatures being false locks the page; the cards show
        // only when neither holds.
        bool locked = vm is null || !CanUseFeatures;

        ToolsLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        ToolCards.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;

        // While a probe runs, the button is disabled and relabelled, so this page cannot start a
        // second probe.
        bool probing = vm?.IsFindingMtu == true;
        FindMtuButton.IsEnabled = !locked && !probing;
        FindMtuButton.Content = probing ? "Probing..." : "Find Best MTU";

        string? result = vm?.FindMtuResult;
        FindMtuResultText.Text = result ?? string.Empty;
        // A null or empty result hides the text rather than leaving a blank line.
        FindMtuResultText.Visibility = string.IsNullOrEmpty(result) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnFindBestMtuClick(object sender, RoutedEventArgs e)
    {
        if (Optimizer is not { } vm)
        {
            return;
        }

        // Progress and the result reach the page through IsFindingMtu and FindMtuResult change
        // notifications, not through this await.
        await vm.FindBestMtuCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Every property change rebuilds the whole block, whichever property changed.
    /// </summary>
    private void OnAnalyzePropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateAnalyze();

    private async void OnAnalyzeClick(object sender, RoutedEventArgs e)
    {
        if (_analyze is not { } analyze)
        {
            return;
        }

        try
        {
            await analyze.RunAsync();
        }
        catch (Exception)
        {
            // The view model reports its own result. This only stops an unobserved task error.
        }
    }

    /// <summary>
    /// ReviewRequested is not raised here; in this page it is raised only from the ReviewHandOff
    /// callback set in the Analyze setter.
    /// </summary>
    private void OnReviewClick(object sender, RoutedEventArgs e) => _analyze?.ReviewInQuickOptimizer();

    private void UpdateAnalyze()
    {
        var analyze = _analyze;
        bool running = analyze?.State == AnalyzeState.Running;

        // The button is disabled both when there is no view model and while a run is in progress.
        AnalyzeButton.IsEnabled = analyze is not null && !running;
        AnalyzeButton.Content = running ? "Checking..." : "Analyze Settings";
        AnalyzeRunningText.Text = running
            ? "Checking your settings... this takes about 10 seconds"
            : string.Empty;
        AnalyzeRunningText.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        var result = analyze?.Result;
        AnalyzeResult.Visibility = result is null ? Visibility.Collapsed : Visibility.Visible;

        // Rebuild the rows. Settings and connections live in different groups.
        SettingsRows.Children.Clear();
        ConnectionRows.Children.Clear();
        AnalyzeNotes.Children.Clear();
        // The rows are cleared before this check, so a cleared result or a removed view model
        // leaves no stale rows behind.
        if (analyze is null || result is null)
        {
            return;
        }

        AnalyzeHeadline.Text = result.Headline.Text;
        foreach (var note in result.Headline.Notes)
        {
            AnalyzeNotes.Children.Add(new TextBlock
            {
                Text = note,
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Application.Current.Resources["SCHintTextStyle"],
            });
        }

        AnalyzeInputs.Text = analyze.InputsLine ?? string.Empty;
        // Only a null InputsLine hides the line; an empty string still shows it.
        AnalyzeInputs.Visibility = analyze.InputsLine is null ? Visibility.Collapsed : Visibility.Visible;

        ReviewButton.Visibility = analyze.CanReview ? Visibility.Visible : Visibility.Collapsed;

        // A header shows only when its group has items. For example, zero settings and two
        // connection items show only the connection header, with two rows under it.
        SettingsHeader.Visibility = result.Settings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in result.Settings)
        {
            SettingsRows.Children.Add(AnalyzeRow(item));
        }

        RestartNote.Text = analyze.ShowRestartNote
            ? "Registry settings changed by Quick Optimizer take effect after you restart Windows."
            : string.Empty;
        RestartNote.Visibility = analyze.ShowRestartNote ? Visibility.Visible : Visibility.Collapsed;

        SkippedNote.Text = analyze.ShowSkippedFootnote
            ? "Some settings were left out of this comparison."
            : string.Empty;
        SkippedNote.Visibility = analyze.ShowSkippedFootnote ? Visibility.Visible : Visibility.Collapsed;

        ConnectionHeader.Visibility = result.Connection.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in result.Connection)
        {
            ConnectionRows.Children.Add(AnalyzeRow(item));
        }

        // The footer is rewritten on every refresh that has a result.
        AnalyzeFooter.Text =
            "Analyze only reads settings. It never changes anything. Changes are made only in Quick Optimizer, " +
            "and you can undo them with Restore Original Settings at the bottom of the Tools page.";
    }

    /// <summary>
    /// Builds one result row: column 0 holds the colour dot at its own width, column 1 holds the
    /// stretching text stack, and column 2 holds the state label at its own width.
    /// </summary>
    private static Grid AnalyzeRow(AnalysisItem item)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Green and amber map to their brushes; every other colour uses the muted brush.
        string key = AnalysisRows.Colour(item.State) switch
        {
            AnalysisColour.Green => "SCGreenBrush",
            AnalysisColour.Amber => "SCAmberBrush",
            _ => "SCMutedBrush",
        };
        // The dot has no Grid.SetColumn call, so it stays in the default column 0.
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 5, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = (Brush)Application.Current.Resources[key],
        };
        // The colour confirms the words; it never replaces them.
        row.Children.Add(dot);

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = item.Title,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["SCBodyTextStyle"],
        });
        text.Children.Add(new TextBlock
        {
            Text = item.Detail,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["SCHintTextStyle"],
        });
        // The third line is added only when ValuesText returns text; a null result leaves the row
        // at two lines.
        if (AnalysisRows.ValuesText(item) is { } values)
        {
            text.Children.Add(new TextBlock
            {
                Text = values,
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Application.Current.Resources["SCHintTextStyle"],
            });
        }
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // The state is also given in words in the right-hand column, from AnalysisStates.Label.
        var state = new TextBlock
        {
            Text = AnalysisStates.Label(item.State),
            VerticalAlignment = VerticalAlignment.Top,
            Style = (Style)Application.Current.Resources["SCCaptionTextStyle"],
        };
        Grid.SetColumn(state, 2);
        row.Children.Add(state);

        return row;
    }
}
