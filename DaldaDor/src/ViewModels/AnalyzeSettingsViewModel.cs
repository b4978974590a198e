using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaldaDor.Analyze;
using DaldaDor.Api;
using DaldaDor.Monitor;

namespace DaldaDor.ViewModels;

/// <summary>
/// Compares the network settings this computer is using with your
/// Quick Optimizer recommendation, and shows the result in plain words.
///
/// This only reads and compares. Nothing here changes a setting.
/// </summary>
public sealed partial class AnalyzeSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Shown on the link itself while a check is in flight.
    /// </summary>
    public const string RunningText = "Checking your settings... this takes about 10 seconds";

    /// <summary>
    /// Said when no connection type could be chosen for this computer.
    /// </summary>
    public const string ChooseConnectionFirst =
        "Choose your connection type in Quick Optimizer first.";

    /// <summary>
    /// Said when the recommendation could not be fetched just then.
    /// </summary>
    public const string RecommendationFailed =
        "Couldn't get Quick Optimizer's recommendation right now.";

    /// <summary>
    /// Said when no largest packet size is known for this run, whether the
    /// detector itself failed or no Quick Optimizer reading exists for it.
    /// </summary>
    public const string MtuNotMeasured = "Couldn't measure your largest packet size right now.";

    /// <summary>
    /// Appended to a Quick Optimizer recommendation whose largest-packet-size
    /// value is a number measured on the connection.
    /// </summary>
    public const string MeasuredBasis = " (measured on your connection)";

    /// <summary>
    /// Anything else getting in the way.
    /// </summary>
    public const string CheckFailed = "Something went wrong while checking. Please try again.";

    private readonly ISettingsReader _reader;
    private readonly IPrimaryLinkReader _primaryLink;
    private readonly IWifiInfoReader _wifi;
    private readonly IPowerInfo _power;
    private readonly IQuickParametersSource _recommendations;
    private readonly IPathMtuProbe _probe;
    private readonly Func<bool> _canUseFeatures;
    private readonly Func<string?> _deviceId;
    private readonly Func<NetworkProfileChoices?> _savedChoices;
    private readonly Func<OptimizerSelection?>? _optimizerSelection;

    private CancellationTokenSource? _run;

    // Held from the moment a run finishes until the customer chooses again.
    private NetworkProfileChoices? _comparedChoices;

    public AnalyzeSettingsViewModel(
        ISettingsReader reader,
        IPrimaryLinkReader primaryLink,
        IWifiInfoReader wifi,
        IPowerInfo power,
        IQuickParametersSource recommendations,
        IPathMtuProbe probe,
        Func<bool> canUseFeatures,
        Func<string?> deviceId,
        Func<NetworkProfileChoices?> savedChoices,
        Func<OptimizerSelection?>? optimizerSelection = null)
    {
        _reader = reader;
        _primaryLink = primaryLink;
        _wifi = wifi;
        _power = power;
        _recommendations = recommendations;
        _probe = probe;
        _canUseFeatures = canUseFeatures;
        _deviceId = deviceId;
        _savedChoices = savedChoices;
        _optimizerSelection = optimizerSelection;
    }

    /// <summary>
    /// Raised when the customer uses the review button.
    /// </summary>
    public Action<NetworkProfileChoices>? ReviewHandOff { get; set; }

    /// <inheritdoc cref="AnalyzeState" />
    [ObservableProperty]
    private AnalyzeState _state;

    /// <summary>
    /// What was checked, in the same words elsewhere in the app.
    /// </summary>
    [ObservableProperty]
    private AnalysisResult? _result;

    // Said under the headline once a settings comparison has run.
    //
    // Null while one is running and when nothing was compared; see
    // SettingsComparison.InputsLine.
    [ObservableProperty]
    private string? _inputsLine;

    // Whether a restart note is shown with the result; see
    // SettingsComparison.NeedsRestartNote.
    [ObservableProperty]
    private bool _showRestartNote;

    // Whether any recommended item above was not compared and so says so as
    // a footnote below the list.
    //
    // False while one is running and when nothing was compared.
    [ObservableProperty]
    private bool _showSkippedFootnote;

    /// <summary>
    /// Whether a result was actually compared and can be reviewed in
    /// Quick Optimizer.
    /// </summary>
    [ObservableProperty]
    private bool _canReview;

    /// <summary>
    /// True while a check is running and the busy text should be shown.
    /// </summary>
    public bool IsRunning => State == AnalyzeState.Running;

    /// <summary>
    /// Returns to the link so the customer can check again.
    /// </summary>
    public void Reset()
    {
        // Cancels first so that a running check cannot apply its result after the page has been
        // cleared.
        CancelRun();

        ClearResult();
        State = AnalyzeState.Idle;
    }

    /// <summary>
    /// Runs the check. Returns when the result is on screen, which is also
    /// how long the page waits before letting the customer check again.
    /// </summary>
    public async Task RunAsync()
    {
        // Guards against a second run. The page may call this again before the first call returns.
        if (State == AnalyzeState.Running)
        {
            // A check is already running; leave it be.
            return;
        }

        // Clears any source left from a run that was cancelled but has not yet reached its finally
        // block.
        CancelRun();

        // A fresh source for every run, so cancelling one run never reaches the next.
        var cts = _run = new CancellationTokenSource();
        var token = cts.Token;

        ClearResult();

        State = AnalyzeState.Running;
        // IsRunning has no backing field, so the change to State alone does not raise it.
        OnPropertyChanged(nameof(IsRunning));

        try
        {
            // Stays on the captured context so that Apply sets bound properties on the UI thread.
            var analysis = await AnalyzeAsync(token).ConfigureAwait(true);

            // Cancelled while finishing: keep whatever the cancelling call
            // showed, so two results never compete.
            if (token.IsCancellationRequested)
            {
                return;
            }

            Apply(analysis);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error, so no failure result is applied.
            return;
        }
        catch (Exception)
        {
            // A cancelled run shows nothing. Whatever cancelled it, Reset or a new run, decides
            // what is on screen.
            if (!token.IsCancellationRequested)
            {
                Apply(new Analysis(
                    new SettingsOutcome.Failed(CheckFailed),
                    Array.Empty<AnalysisItem>(),
                    InputsLine: null,
                    SkippedAny: false,
                    Compared: null));
            }
        }
        finally
        {
            // Only the run that still owns _run may clear it or drop the state back to Idle. A
            // Reset or a newer RunAsync may already have replaced _run, and that run's source and
            // Running state must not be touched here.
            if (ReferenceEquals(_run, cts))
            {
                _run = null;

                // Apply sets Done, so the state is Running here only when no result was applied,
                // for example after cancellation.
                if (State == AnalyzeState.Running)
                {
                    State = AnalyzeState.Idle;
                }
            }

            OnPropertyChanged(nameof(IsRunning));
            // This source belongs to this call alone. Any other reference was dropped either above
            // or by CancelRun, so disposing it here cannot affect a newer run.
            cts.Dispose();
        }
    }

    /// <summary>
    /// Hands the compared result to Quick Optimizer and goes back to the
    /// link.
    /// </summary>
    public void ReviewInQuickOptimizer()
    {
        if (CanReview && _comparedChoices is { } choices)
        {
            ReviewHandOff?.Invoke(choices);
            // Reset also clears _comparedChoices, so the same result cannot be handed off twice.
            Reset();
        }
    }

    private void CancelRun()
    {
        _run?.Cancel();
        _run = null;

        // IsRunning is derived from State, so it is announced by hand whenever the run changes.
        OnPropertyChanged(nameof(IsRunning));
    }

    private void ClearResult()
    {
        Result = null;
        InputsLine = null;
        ShowRestartNote = false;
        ShowSkippedFootnote = false;
        CanReview = false;
        _comparedChoices = null;
    }

    private async Task<Analysis> AnalyzeAsync(CancellationToken token)
    {
        // Read fresh rather than trusting what was known earlier.
        var usable = _canUseFeatures() && _deviceId() != null;
        // Optional. With no source, the choice falls back to saved choices or to the link kind.
        var selection = _optimizerSelection?.Invoke();

        // The adapter and this computer's own measuring can each be slow and
        // touch the operating system, so they are read off the UI thread.
        var (link, wifi, saver, savedChoices) = await Task.Run(async () => (
            _primaryLink.Read(),
            await _wifi.ReadAsync(includeSsid: false, token).ConfigureAwait(false),
            _power.IsBatterySaver,
            _savedChoices()), token).ConfigureAwait(true);

        // The current settings are read while the packet-size probe runs,
        // so the busy time is roughly the probe on its own.
        var settingsTask = usable
            ? Task.Run(() => _reader.Read(link.AdapterName), token)
            : null;

        // Null when this computer could not measure. The recommendation then falls back to Quick
        // Optimizer's own reading.
        var detectedMtu = await _probe.ProbeAsync(token).ConfigureAwait(true);
        // The probe may return normally after cancellation. This stops the run before any further
        // calls are made.
        token.ThrowIfCancellationRequested();

        var checks = NetworkChecks.Make(link, wifi, detectedMtu, saver);

        // When usable is true, settingsTask is always set. The null test also lets the compiler
        // know settingsTask is non-null below.
        if (!usable || settingsTask is null)
        {
            // Not licensed: there is nothing to compare against, so no
            // per-setting result is recorded at all.
            return new Analysis(
                new SettingsOutcome.Unlicensed(),
                checks,
                InputsLine: null,
                SkippedAny: false,
                Compared: null);
        }

        // This computer's own measurement stands instead of Quick
        // Optimizer's value; that value remains the fallback when this
        // reading did not happen.
        var mtuForRecommendation = detectedMtu ?? selection?.DetectedPathMtu;

        // needsSuggestedPppoe is true only when the PPPoE value is a default rather than a choice
        // someone made.
        var chosenConnection = ChooseConnection(
            link.Kind,
            savedChoices,
            selection,
            out var needsSuggestedPppoe);

        // Happens only when there are no saved choices, no optimizer selection, and the link is
        // neither Wi-Fi nor wired.
        if (chosenConnection is null)
        {
            return new Analysis(
                new SettingsOutcome.Failed(ChooseConnectionFirst),
                checks,
                InputsLine: null,
                SkippedAny: false,
                Compared: null);
        }

        // Only fill in PPPoE when no chosen value exists for it.
        if (needsSuggestedPppoe)
        {
            // A record copy, so setting Pppoe leaves the instance ChooseConnection returned
            // unchanged.
            var enriched = chosenConnection with { };

            enriched.Pppoe = await SuggestedPppoeAsync(mtuForRecommendation, token)
                .ConfigureAwait(true);

            chosenConnection = enriched;
        }

        SignedQuickOptimizerDocument document;

        try
        {
            document = await _recommendations.CalculateAsync(new QuickOptimizerRequest
            {
                ConnectionType = chosenConnection.ConnectionType,
                Pppoe = chosenConnection.Pppoe ?? false,
                Mode = chosenConnection.Mode ?? 0,
                DeviceId = _deviceId(),
                DetectedMtu = mtuForRecommendation,
            }, token).ConfigureAwait(true);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Distinct from "couldn't check": this computer's own reading
            // may have succeeded and still not be compared.
            return new Analysis(
                new SettingsOutcome.Failed(RecommendationFailed),
                checks,
                InputsLine: null,
                SkippedAny: false,
                Compared: null);
        }

        // Awaited only after the recommendation arrived. If that call fails, the settings read
        // finishes unobserved and its result is discarded.
        var current = await settingsTask.ConfigureAwait(true);

        // The set makes each Contains below a constant-time lookup, however many fields the
        // catalog has.
        var skipped = new HashSet<string>(document.SkippedFields);
        var compared = SettingsComparison.Compare(document.Parameters, skipped, current);

        // Only fields that were actually recommended count as skipped.
        var skippedAny = SettingsCatalog.Fields.Any(f =>
            skipped.Contains(f.Id) && f.Recommended(document.Parameters) is not null);

        // The MTU row shows the basis of its value when one is known, and
        // says what is missing when none is.
        compared = AdjustMtuRow(compared, mtuForRecommendation);

        // Mode and PPPoE use the same defaults, 0 and false, as the request and the handed-off
        // choices. The words shown then match what was compared.
        var inputs = SettingsComparison.InputsLine(
            SettingsComparison.ConnectionLabel(
                chosenConnection.ConnectionType, chosenConnection.Pppoe ?? false),
            SettingsComparison.ModeLabel(chosenConnection.Mode ?? 0));

        // Compared holds the exact values that were sent, so a review reopens Quick Optimizer with
        // the same inputs.
        return new Analysis(
            new SettingsOutcome.Compared(compared),
            checks,
            inputs,
            skippedAny,
            new NetworkProfileChoices(
                chosenConnection.ConnectionType,
                chosenConnection.Mode ?? 0,
                chosenConnection.Pppoe ?? false));
    }

    // Uses the saved choices first, then Quick Optimizer's last selection,
    // and otherwise falls back to the kind of the primary link. Only the
    // last two may need a suggested PPPoE value.
    private static NetworkProfileChoices? ChooseConnection(
        PrimaryLinkKind link,
        NetworkProfileChoices? savedChoices,
        OptimizerSelection? selection,
        out bool needsSuggestedPppoe)
    {
        needsSuggestedPppoe = false;

        // Saved choices win outright. Their missing Pppoe is taken as false without asking for a
        // suggestion.
        if (savedChoices?.ConnectionType is { } conn)
        {
            return new NetworkProfileChoices(
                conn,
                savedChoices.Mode ?? 0,
                savedChoices.Pppoe ?? false);
        }

        if (selection?.ConnectionType is { } connection)
        {
            // A selection that already states PPPoE, true or false, keeps it. Only a missing value
            // is filled in.
            needsSuggestedPppoe = selection.Pppoe is null;

            return new NetworkProfileChoices(
                connection,
                selection.Mode ?? 0,
                selection.Pppoe ?? false);
        }

        // Only Wi-Fi and wired links map to a connection type. Any other kind yields no choice at
        // all.
        var fallback = link switch
        {
            PrimaryLinkKind.WiFi => "wifi",
            PrimaryLinkKind.Wired => "direct_ethernet",
            _ => null,
        };

        if (fallback is null)
        {
            return null;
        }

        // A connection type guessed from the link never carries a PPPoE choice, so one is always
        // suggested.
        needsSuggestedPppoe = true;

        return new NetworkProfileChoices(
            fallback,
            selection?.Mode ?? 0,
            selection?.Pppoe ?? false);
    }

    // A failed PPPoE suggestion is not a settings check failure. Returning
    // false keeps the comparison useful while the rest of the calculation
    // still reports its own error.
    private async Task<bool> SuggestedPppoeAsync(int? measuredMtu, CancellationToken token)
    {
        try
        {
            // A missing suggestion counts as false, the same as a failed lookup.
            return (await _recommendations.GetOptionsAsync(measuredMtu, token)
                .ConfigureAwait(true)).SuggestedPppoe == true;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            return false;
        }
    }

    // When a value is known, the recommendation's MTU row says it was
    // measured; when none is, the row says so rather than only that no
    // value was recommended. Every row other than MTU's own is left
    // untouched.
    private static IReadOnlyList<AnalysisItem> AdjustMtuRow(
        IReadOnlyList<AnalysisItem> items, int? measuredMtu) => items
        .Select(item => item.Id != "mtu"
            ? item
            : measuredMtu is null
                ? new AnalysisItem(
                    item.Id,
                    item.Title,
                    AnalysisState.CantRead,
                    MtuNotMeasured,
                    null,
                    null)
                : item.Recommended is { } recommended
                    ? item with { Recommended = recommended + MeasuredBasis }
                    : item)
        .ToList();

    private void Apply(Analysis analysis)
    {
        var headline = AnalysisHeadline.Make(analysis.Settings, analysis.Checks);

        // Only true when the comparison itself ran and compared something.
        var comparedAny = analysis.Settings is SettingsOutcome.Compared outcome
            && outcome.Items.Any(i => AnalysisStates.WasCompared(i.State));

        Result = headline;
        // A comparison in which every row was skipped or unreadable shows no inputs line. This
        // keeps inputs from appearing under a result that compared nothing.
        InputsLine = comparedAny ? analysis.InputsLine : null;

        ShowRestartNote = comparedAny && SettingsComparison.NeedsRestartNote(headline.Settings);
        ShowSkippedFootnote = comparedAny && analysis.SkippedAny;

        // Choices are kept only when something was compared, so review never hands off a result
        // that compared nothing.
        _comparedChoices = comparedAny ? analysis.Compared : null;
        // Feature access is checked again here, because it can change between the start of the run
        // and the moment the result is shown.
        CanReview = headline.Headline.ShowReviewButton
            && _comparedChoices is not null
            && _canUseFeatures();

        State = AnalyzeState.Done;
    }

    // One finished run's output, so the parts that went together have one
    // name instead of travelling as loose locals between the await and the
    // screen.
    private sealed record Analysis(
        SettingsOutcome Settings,
        IReadOnlyList<AnalysisItem> Checks,
        string? InputsLine,
        bool SkippedAny,
        NetworkProfileChoices? Compared);
}
