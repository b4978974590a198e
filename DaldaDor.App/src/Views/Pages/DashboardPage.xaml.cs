/*
 * Code-behind for a dashboard that shows a speed test's live and last results through {x:Bind}
 * function bindings and draws download and upload sparklines. Assigning Measurement wires it up:
 * it moves the collection-change handlers to the new view model, hands the view model to the
 * History control, refreshes the bindings and starts a one-time history load. Most public methods
 * are pure converters whose parameters come from the XAML. Each of these converters prefers a live
 * value, then falls back to the latest stored result only while no test is running. The
 * server-picker dialog keeps its content in step with the view model's candidate list while it is
 * open.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Measurement;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;
using Windows.UI;

namespace DaldaDor.App.Views.Pages;

public sealed partial class DashboardPage : UserControl
{
    /// <summary>
    /// Defaults to false, so feature-gated controls start locked until the host sets this property.
    /// </summary>
    public static readonly DependencyProperty CanUseFeaturesProperty =
        DependencyProperty.Register(nameof(CanUseFeatures), typeof(bool), typeof(DashboardPage), new PropertyMetadata(false));

    public static readonly DependencyProperty CanRestoreProperty =
        DependencyProperty.Register(nameof(CanRestore), typeof(bool), typeof(DashboardPage), new PropertyMetadata(false));

    /// <summary>
    /// Replaced only through the Measurement setter, which keeps the two handler fields below in
    /// step with it.
    /// </summary>
    private MeasurementViewModel? _measurement;
    private AuthViewModel? _auth;
    /// <summary>
    /// Reset on each new Measurement, so every assigned view model gets one history load.
    /// </summary>
    private bool _historyLoaded;
    /// <summary>
    /// Held while the server picker is open, so that the button handlers built inside it can close
    /// it.
    /// </summary>
    private ContentDialog? _dialog;
    /// <summary>
    /// Kept so the exact delegate can be unsubscribed from the previous view model's collection.
    /// </summary>
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _downloadHandler;
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _uploadHandler;

    public DashboardPage()
    {
        InitializeComponent();
        // Four step titles, so indices 0 to 3; StepIndex clamps to 3 to stay within them.
        Steps.Titles = ["Latency", "Download", "Upload", "Done"];
        // Defers the first history load until the control is in the tree; LoadHistoryOnce ignores
        // repeats.
        Loaded += (_, __) => LoadHistoryOnce();
    }

    public event EventHandler<AppPage>? NavigateRequested;

    public MeasurementViewModel? Measurement
    {
        get => _measurement;
        set
        {
            // Detaches from the outgoing view model first, so its history changes no longer redraw
            // this page's sparklines.
            if (_measurement is not null)
            {
                if (_downloadHandler is not null)
                    _measurement.DownloadMbpsHistory.CollectionChanged -= _downloadHandler;
                if (_uploadHandler is not null)
                    _measurement.UploadMbpsHistory.CollectionChanged -= _uploadHandler;
            }
            _measurement = value;
            _historyLoaded = false;
            History.Measurement = value;
            // The lambdas capture the new value rather than the field, so each handler reads the
            // collection it was attached to.
            _downloadHandler = (_, __) => RedrawSparkline(DownloadSparkline, DownloadSparklineFill, DownloadSparklineCanvas, value!.DownloadMbpsHistory);
            _uploadHandler = (_, __) => RedrawSparkline(UploadSparkline, UploadSparklineFill, UploadSparklineCanvas, value!.UploadMbpsHistory);
            value!.DownloadMbpsHistory.CollectionChanged += _downloadHandler;
            value.UploadMbpsHistory.CollectionChanged += _uploadHandler;
            // The page raises no property-change notifications, so {x:Bind} only sees the new view
            // model after this explicit refresh.
            Bindings?.Update();
            // Loaded does not fire again for a control already in the tree, so a view model
            // assigned late loads its history here.
            if (IsLoaded)
                LoadHistoryOnce();
        }
    }

    public AuthViewModel? Auth
    {
        get => _auth;
        set
        {
            _auth = value;
            // Refreshes {x:Bind} so expressions that use Auth are evaluated against the new
            // object.
            Bindings?.Update();
        }
    }

    public bool CanUseFeatures
    {
        get => (bool)GetValue(CanUseFeaturesProperty);
        set => SetValue(CanUseFeaturesProperty, value);
    }

    public bool CanRestore
    {
        get => (bool)GetValue(CanRestoreProperty);
        set => SetValue(CanRestoreProperty, value);
    }

    private void LoadHistoryOnce()
    {
        // Sets the flag before calling LoadHistory, so a second Loaded or setter call does not
        // start another load.
        if (_historyLoaded || _measurement is null)
            return;
        _historyLoaded = true;
        _measurement.LoadHistory();
    }

    private void OnGoToAccountRequested(object? sender, EventArgs e)
        => NavigateRequested?.Invoke(this, AppPage.Account);

    private void OnOpenQuickOptimizerClicked(object sender, RoutedEventArgs e)
        => NavigateRequested?.Invoke(this, AppPage.QuickOptimizer);

    // --- {x:Bind} converters ---
    public Visibility VisibleIf(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LockedVisibility(bool canUseFeatures) => canUseFeatures ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ServerLineVisibility(string? value) => string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility GradeVisibility(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) => VisibleIf(ShowGrade(livePingMs, liveLoadedRttMs, isRunning, latestResult));
    public Visibility ReadyVisibility(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) => VisibleIf(ShowReady(livePingMs, liveLoadedRttMs, isRunning, latestResult));
    public bool HasText(string? value) => !string.IsNullOrEmpty(value);
    public string SignedInPillText(bool isSignedIn) => isSignedIn ? "Signed in" : "Signed out";
    public PillTone SignedInPillTone(bool isSignedIn) => isSignedIn ? PillTone.Green : PillTone.Neutral;
    public string RunButtonLabel(bool isRunning) => isRunning ? "Running…" : "Run Speed Test";
    public bool RunEnabled(bool canUseFeatures, bool isRunning) => canUseFeatures && !isRunning;
    /// <summary>
    /// The change-server link appears only when idle and when the server line starts with the exact
    /// ordinal text "Speed Test"; null text hides it.
    /// </summary>
    public Visibility ChangeServerLinkVisibility(string? currentServerInfo, bool isRunning) => (currentServerInfo is null || !currentServerInfo.StartsWith("Speed Test", StringComparison.Ordinal) || isRunning) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility HasHistoryVisibility(IReadOnlyList<MeasurementHistoryEntry>? entries) => entries is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// An active phase names itself; with no phase, a known upload value means the test finished
    /// ("Done"), otherwise running gives "Testing", a stored result "Done" and nothing "Ready".
    /// </summary>
    public string GaugePhaseLabel(ThroughputPhase? phase, bool isRunning, double? liveUploadMbps, MeasurementHistoryEntry? latestResult) => phase switch
    {
        ThroughputPhase.Download => "Download",
        ThroughputPhase.Upload => "Upload",
        _ => liveUploadMbps is not null ? "Done" : (isRunning ? "Testing" : (latestResult is not null ? "Done" : "Ready")),
    };
    public Visibility VpnCaptionVisibility(string? caption) => string.IsNullOrEmpty(caption) ? Visibility.Collapsed : Visibility.Visible;

    public Color GaugeTint(ThroughputPhase? phase) => phase switch
    {
        ThroughputPhase.Download => (Color)Application.Current.Resources["SCDownloadColor"],
        ThroughputPhase.Upload => (Color)Application.Current.Resources["SCUploadColor"],
        _ => AppleSystemColors.Gray,
    };

    /// <summary>
    /// Null leaves the gauge's own value colour in place; only the upload phase overrides it.
    /// </summary>
    public Color? GaugeValueColor(ThroughputPhase? phase) => phase == ThroughputPhase.Upload ? (Color)Application.Current.Resources["SCUploadColor"] : null;
    /// <summary>
    /// Without an active phase the gauge reads 0 even if liveMbps still holds the last sample.
    /// </summary>
    public double GaugeValueMbps(ThroughputPhase? phase, double liveMbps) => phase is null ? 0 : liveMbps;
    public double GaugeProgressValue(ThroughputPhase? phase, double liveProgress) => phase is null ? 0 : liveProgress;
    /// <summary>
    /// Truncates rather than rounds, e.g. progress 0.678 shows "67%".
    /// </summary>
    public string GaugeProgressPercentText(ThroughputPhase? phase, double liveProgress) => $"{(int)(GaugeProgressValue(phase, liveProgress) * 100)}%";

    private static int StepIndexOf(bool isRunning, ThroughputPhase? phase, double? liveDownloadMbps) =>
        ProgressStepMath.StepIndex(isRunning, phase, liveDownloadMbps.HasValue);

    /// <summary>
    /// The raw index can exceed 3, and is clamped here to the last of the four step titles.
    /// </summary>
    public int StepIndex(bool isRunning, ThroughputPhase? phase, double? liveDownloadMbps) =>
        Math.Min(StepIndexOf(isRunning, phase, liveDownloadMbps), 3);

    /// <summary>
    /// Divides the raw index by 3, so index 1 gives 0.333 and index 3 fills the bar.
    /// </summary>
    public double StepFraction(bool isRunning, ThroughputPhase? phase, double? liveDownloadMbps) =>
        StepIndexOf(isRunning, phase, liveDownloadMbps) / 3.0;

    public string ProgressHeader(string? progressMessage) =>
        string.IsNullOrEmpty(progressMessage) ? "Testing…" : progressMessage;

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// When idle the ring is drawn full, and its colour (RingTint) carries the meaning.
    /// </summary>
    public double RingFraction(bool isRunning, ThroughputPhase? phase, double liveProgress) =>
        !isRunning ? 1.0 : GaugeProgressValue(phase, liveProgress);

    /// <summary>
    /// Blue while running; when idle, the grade colour if both latencies are known, otherwise a
    /// neutral surface brush.
    /// </summary>
    public Brush RingTint(bool isRunning, double? livePingMs, double? liveLoadedRttMs, MeasurementHistoryEntry? latestResult) =>
        isRunning ? Res("SCBlueBrush")
        : ShowGrade(livePingMs, liveLoadedRttMs, isRunning, latestResult) ? BufferbloatGradeBrush(livePingMs, liveLoadedRttMs, isRunning, latestResult)
        : Res("SCSurface3Brush");

    /// <summary>
    /// The grade shows only when idle and both the idle and the loaded latency are known.
    /// </summary>
    private static bool ShowGrade(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) =>
        !isRunning && ResolvedPingMs(livePingMs, isRunning, latestResult) is not null
        && ResolvedLoadedRttMs(liveLoadedRttMs, isRunning, latestResult) is not null;

    /// <summary>
    /// While a test runs neither the grade nor the ready state shows; when idle, exactly one of
    /// them does.
    /// </summary>
    public bool ShowReady(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) =>
        !isRunning && !ShowGrade(livePingMs, liveLoadedRttMs, isRunning, latestResult);

    /// <summary>
    /// Precedence: the final download figure, then the live gauge reading during the download
    /// phase, then nothing while running, then the stored result. For example, during upload with
    /// liveDownloadMbps 87.2 this returns 87.2.
    /// </summary>
    private static double? DownloadValue(double? liveDownloadMbps, ThroughputPhase? activePhase, bool isRunning, double liveMbps, MeasurementHistoryEntry? latestResult) =>
        liveDownloadMbps ?? (activePhase == ThroughputPhase.Download ? liveMbps : (isRunning ? null : latestResult?.Report.Metrics.DownloadMbps));

    private static double? UploadValue(double? liveUploadMbps, ThroughputPhase? activePhase, bool isRunning, double liveMbps, MeasurementHistoryEntry? latestResult) =>
        liveUploadMbps ?? (activePhase == ThroughputPhase.Upload ? liveMbps : (isRunning ? null : latestResult?.Report.Metrics.UploadMbps));

    /// <summary>
    /// Values of 100 or more drop decimals: 123.4 shows "123", 45.67 shows "45.7", null shows an en
    /// dash.
    /// </summary>
    private static string FormatMbpsValue(double? value) => value is not double d ? "–" : (d >= 100 ? d.ToString("F0") : d.ToString("F1"));

    public string DownloadValueText(double? liveDownloadMbps, ThroughputPhase? activePhase, bool isRunning, double liveMbps, MeasurementHistoryEntry? latestResult) =>
        FormatMbpsValue(DownloadValue(liveDownloadMbps, activePhase, isRunning, liveMbps, latestResult));

    public string UploadValueText(double? liveUploadMbps, ThroughputPhase? activePhase, bool isRunning, double liveMbps, MeasurementHistoryEntry? latestResult) =>
        FormatMbpsValue(UploadValue(liveUploadMbps, activePhase, isRunning, liveMbps, latestResult));

    /// <summary>
    /// While running, a missing live ping stays null instead of showing the previous test's value.
    /// </summary>
    private static double? ResolvedPingMs(double? livePingMs, bool isRunning, MeasurementHistoryEntry? latestResult) =>
        livePingMs ?? (isRunning ? null : latestResult?.Report.Metrics.IdleRttMs);

    private static double? ResolvedLoadedRttMs(double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) =>
        liveLoadedRttMs ?? (isRunning ? null : latestResult?.Report.Metrics.LoadedRttMs);

    public string PingValueText(double? livePingMs, bool isRunning, MeasurementHistoryEntry? latestResult)
    {
        double? ms = ResolvedPingMs(livePingMs, isRunning, latestResult);
        return ms is not double d ? "–" : d.ToString("F0");
    }

    public string JitterValueText(double? liveJitterMs, bool isRunning, MeasurementHistoryEntry? latestResult)
    {
        // Same live-then-stored fallback as ping, but shown with one decimal, e.g. 3.46 becomes
        // "3.5".
        double? ms = liveJitterMs ?? (isRunning ? null : latestResult?.Report.Metrics.JitterMs);
        return ms is not double d ? "–" : d.ToString("F1");
    }

    /// <summary>
    /// Hidden during a run, because the shown figures are then live rather than from the stored
    /// result.
    /// </summary>
    public Visibility LatestTimestampVisibility(bool isRunning, MeasurementHistoryEntry? latestResult) =>
        (isRunning || latestResult is null) ? Visibility.Collapsed : Visibility.Visible;

    public string LatestTimestampText(MeasurementHistoryEntry? latestResult) =>
        latestResult is null ? "" : Formatting.Timestamp(latestResult.Timestamp);

    public string BufferbloatGradeLetter(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult)
    {
        double? pingMs = ResolvedPingMs(livePingMs, isRunning, latestResult);
        double? loadedRttMs = ResolvedLoadedRttMs(liveLoadedRttMs, isRunning, latestResult);
        // Returns an empty letter unless both latencies resolve; the brush below then falls to its
        // default colour.
        if (pingMs is not double p || loadedRttMs is not double l)
            return "";
        return ResponsivenessCalculator.BufferbloatGrade(p, l);
    }

    /// <summary>
    /// Maps A to D onto green through orange; any other letter, including the empty one, gives red.
    /// </summary>
    public Brush BufferbloatGradeBrush(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult) =>
        new SolidColorBrush(BufferbloatGradeLetter(livePingMs, liveLoadedRttMs, isRunning, latestResult) switch
        {
            "A" => AppleSystemColors.Green,
            "B" => AppleSystemColors.Mint,
            "C" => AppleSystemColors.Yellow,
            "D" => AppleSystemColors.Orange,
            _ => AppleSystemColors.Red,
        });

    public string BufferbloatAddedText(double? livePingMs, double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult)
    {
        double? pingMs = ResolvedPingMs(livePingMs, isRunning, latestResult);
        double? loadedRttMs = ResolvedLoadedRttMs(liveLoadedRttMs, isRunning, latestResult);
        // Added latency under load, e.g. ping 20 and loaded RTT 85 give "+65 ms"; empty if either
        // is unknown.
        return pingMs is double p && loadedRttMs is double l ? $"+{l - p:F0} ms" : "";
    }

    public string BufferbloatRpmText(double? liveLoadedRttMs, bool isRunning, MeasurementHistoryEntry? latestResult)
    {
        double? loadedRttMs = ResolvedLoadedRttMs(liveLoadedRttMs, isRunning, latestResult);
        // The RPM figure is truncated to an integer before formatting.
        return loadedRttMs is not double l ? "" : $"{(int)ResponsivenessCalculator.Rpm(l)} RPM";
    }

    // MARK: - Sparklines

    private void RedrawSparkline(Polyline line, Polygon fill, Canvas canvas, IReadOnlyList<double> history)
    {
        // An empty history clears both shapes instead of leaving the previous drawing.
        if (history.Count == 0)
        {
            line.Points.Clear();
            fill.Points.Clear();
            return;
        }
        double width = canvas.Width;
        double height = canvas.Height;
        // Scales to the largest sample with a floor of 1, so an all-zero history stays on the
        // baseline rather than dividing by zero.
        double max = Math.Max(history.Max(), 1);

        var pts = new PointCollection();
        for (int i = 0; i < history.Count; i++)
        {
            // Samples are spread evenly across the canvas width; e.g. [0, 50, 100] on a 120×40
            // canvas maps to (0,40), (60,20), (120,0). A single sample sits at x = 0.
            double x = history.Count == 1 ? 0 : (double)i / (history.Count - 1) * width;
            // Canvas y grows downward, so larger values are subtracted from the height to rise
            // toward the top.
            double y = height - (history[i] / max * height);
            pts.Add(new Windows.Foundation.Point(x, y));
        }
        line.Points = pts;

        // The fill copies the line's points into its own collection, then closes the area along
        // the bottom edge: bottom-right, then bottom-left.
        var fillPts = new PointCollection();
        foreach (var p in pts)
            fillPts.Add(p);
        fillPts.Add(new Windows.Foundation.Point(width, height));
        fillPts.Add(new Windows.Foundation.Point(0, height));
        fill.Points = fillPts;
    }

    private async void OnChangeServerClicked(object sender, RoutedEventArgs e)
    {
        // Read once; the dialog's handlers and the candidate buttons all act on this view model.
        var vm = Measurement;
        var panel = new StackPanel { Spacing = 8 };

        // Rebuilds the whole list each time, so it can run again whenever candidates or the
        // loading flag change.
        void Populate()
        {
            panel.Children.Clear();
            var automatic = new Button { Content = "Automatic (fastest of nearby candidates)", HorizontalAlignment = HorizontalAlignment.Stretch };
            automatic.Click += (_, _) =>
            {
                // Choosing a server closes the dialog straight away through the stored _dialog
                // reference.
                vm.SelectAutomaticOoklaServerCommand.Execute(null);
                _dialog?.Hide();
            };
            panel.Children.Add(automatic);

            foreach (var candidate in vm.OoklaServerCandidates)
            {
                var server = candidate.Server;
                // The pinned server's entry gets a check-mark prefix.
                bool isPinned = server.Id == vm.CurrentlyPinnedOoklaServerId;
                var b = new Button
                {
                    Content = $"{(isPinned ? "✓ " : "")}{server.Sponsor} · {server.Name}, {server.Country} — {Formatting.PingLabel(candidate.PingMs)}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                b.Click += (_, _) =>
                {
                    vm.SelectOoklaServerCommand.Execute(server);
                    _dialog?.Hide();
                };
                panel.Children.Add(b);
            }
            // Shown below any candidates found so far while the search continues.
            if (vm.IsLoadingOoklaServerCandidates)
            {
                panel.Children.Add(new TextBlock { Text = "Finding nearby servers…", Opacity = 0.7 });
            }
        }

        Populate();
        var scrollHost = new ScrollViewer { Content = panel, MaxHeight = 400 };
        _dialog = new ContentDialog { Title = "Change Server", CloseButtonText = "Cancel" };
        _dialog.Content = scrollHost;
        // A ContentDialog needs a XamlRoot to know which window to appear in.
        _dialog.XamlRoot = XamlRoot;

        // Subscribed before the candidate search starts, so results that arrive while the dialog
        // is open redraw the list.
        PropertyChangedEventHandler onChange = (_, args) =>
        {
            if (args.PropertyName is nameof(MeasurementViewModel.OoklaServerCandidates) or nameof(MeasurementViewModel.IsLoadingOoklaServerCandidates))
                Populate();
        };
        vm.PropertyChanged += onChange;
        // Not awaited: the dialog opens at once and fills in as candidates arrive through the
        // handler above.
        vm.PresentOoklaServerPickerCommand.ExecuteAsync(null);
        await DialogHost.ShowAsync(_dialog);
        // Runs after the dialog has closed, so the view model keeps no handler that points at the
        // discarded panel.
        vm.PropertyChanged -= onChange;
        _dialog = null;
    }
}
