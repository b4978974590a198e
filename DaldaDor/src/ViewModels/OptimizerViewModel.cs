using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaldaDor.Api;
using DaldaDor.Appliers;
using DaldaDor.Measurement;
using DaldaDor.Presentation;

namespace DaldaDor.ViewModels;

/// <summary>
/// Drives the Quick Optimizer tab: loads the available connection types and optimization modes,
/// calculates a signed profile through the API, and applies its supported settings. Machine
/// details (adapters, an automatic connection-type suggestion) are only ever pre-fill hints;
/// calculation always goes through the server-signed profile.
/// </summary>
public sealed partial class OptimizerViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly IReadOnlyDictionary<string, IMechanism> _mechanisms;
    private readonly IActiveNetworkAdapterDetector _activeAdapterDetector;
    private readonly IEnvironmentCapture _environment;
    private readonly MtuProbe _mtuProbe;
    private readonly IElevatedApplyLauncher _applyLauncher;
    private readonly string _deviceId;
    private readonly IVpnDetector _vpn;
    private readonly IActiveConnectionKindDetector _connectionKind;
    /// <summary>The last connection-type choice made automatically from the machine, kept so that a
    /// change by the customer can never be overwritten.</summary>
    private ConnectionChoice? _lastAutomaticChoice;
    private SignedQuickOptimizerDocument? _lastDocument;
    // The MTU measured for this network path, passed in when the options load and sent with the
    // calculation request.
    private int? _detectedPathMtu;
    private string? _suggestedConnectionType;
    private bool? _suggestedPppoe;
    /// <summary>True when the most recent calculation produced a tunnel-safe MTU (see
    /// <see cref="QuickOptimizerMtuPolicy.IsVpnTunnelMtu"/>).</summary>
    private bool _calculatedForVpnTunnel;

    [ObservableProperty] private string? _vpnTunnelNotice;
    [ObservableProperty] private bool _isVpnActive;
    [ObservableProperty] private string? _applyNotice;

    /// <summary>Examines the active network for a VPN tunnel, updates <see cref="IsVpnActive"/>,
    /// and returns the fresh status. A detection failure is treated as no VPN.</summary>
    private VpnStatus RefreshVpn()
    {
        VpnStatus status;
        // Any detection exception counts as no VPN, so a failing detector never blocks calculating
        // or applying.
        try { status = _vpn.Detect(); }
        catch (Exception) { status = VpnStatus.None; }
        IsVpnActive = status.Active;
        return status;
    }

    /// <summary>The banner shown while a VPN is active — states the exception plainly.</summary>
    public string VpnBannerText =>
        "VPN detected. MTU is left unchanged. Disconnect the VPN to optimize it. Other settings can still be applied.";

    public OptimizerViewModel(
        ApiClient api,
        IReadOnlyDictionary<string, IMechanism> mechanisms,
        IActiveNetworkAdapterDetector activeAdapterDetector,
        IEnvironmentCapture environment,
        MtuProbe mtuProbe,
        IElevatedApplyLauncher applyLauncher,
        string deviceId,
        IVpnDetector? vpnDetector = null,
        IActiveConnectionKindDetector? connectionKindDetector = null)
    {
        // Without detectors, the VPN check always reports none and the connection kind is never
        // known.
        _vpn = vpnDetector ?? new NoVpnDetector();
        _connectionKind = connectionKindDetector ?? new NoActiveConnectionKindDetector();
        _api = api;
        _mechanisms = mechanisms;
        _activeAdapterDetector = activeAdapterDetector;
        _environment = environment;
        _mtuProbe = mtuProbe;
        _applyLauncher = applyLauncher;
        _deviceId = deviceId;
    }

    /// <summary>The MTU measured at startup for this network path (see <see cref="ProbePathMtuAsync"/>),
    /// used to show "measured Y (NN% of 1500)" next to the selected MTU. <c>null</c> while unknown.</summary>
    public int? DetectedPathMtu => _detectedPathMtu;

    /// <summary>The labels offered for the connection type and mode. Empty until they load.</summary>
    [ObservableProperty]
    private IReadOnlyList<QuickOptimizerConnectionTypeOption> _connectionTypeOptions = [];

    [ObservableProperty]
    private IReadOnlyList<QuickOptimizerModeOption> _optimizationModeOptions = [];

    /// <summary>Why loading the options failed — shown with a Retry button, since the optimizer
    /// cannot calculate without them.</summary>
    [ObservableProperty] private string? _optionsErrorMessage;

    [ObservableProperty] private bool _isDetectingConnection;

    /// <summary>Choices the customer made since the last calculation. Calculation reads these
    /// selections, never the adapter hints, and a newly supplied machine hint can never replace
    /// them.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedConnectionTypeDescription))]
    [NotifyPropertyChangedFor(nameof(IsCalculationCurrent))]
    [NotifyPropertyChangedFor(nameof(AutoSelectedConnectionLabel))]
    private string? _selectedConnectionType;

    /// <summary>The helper text under the connection type combo, describing the selected entry
    /// (e.g. Cable: TCP MSS = MTU - 40 …). The option list is ordered by ranking, so finding the
    /// entry by value is what keeps this on the right description.</summary>
    public string? SelectedConnectionTypeDescription =>
        ConnectionTypeOptions.FirstOrDefault(o => o.Value == SelectedConnectionType)?.Description;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalculationCurrent))]
    private int? _selectedMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalculationCurrent))]
    [NotifyPropertyChangedFor(nameof(AutoSelectedConnectionLabel))]
    private bool? _selectedPppoe;

    [ObservableProperty] private IReadOnlyList<string> _adapters = [];

    [ObservableProperty] private string? _selectedAdapter;

    /// <summary>
    /// Fire-and-forget. The read id inside makes an outdated read harmless.
    /// </summary>
    partial void OnSelectedAdapterChanged(string? value) => _ = RefreshCurrentMtuAsync();

    /// <summary>
    /// The MTU read live from the selected adapter through the windows.netipinterface mechanism
    /// (see <see cref="RefreshCurrentMtuAsync"/>) — how "Apply" updates the display; null when it
    /// can't be read.
    /// </summary>
    [ObservableProperty] private int? _currentMtu;

    /// <summary>How long to wait between reads of the MTU after the profile is applied, so the
    /// display shows the value the machine settles on. A property so a host or test can shorten it.</summary>
    public TimeSpan MtuSettleDelay { get; set; } = TimeSpan.FromMilliseconds(700);

    /// <summary>Counts MTU reads so that a newer read supersedes an older one.</summary>
    private int _mtuReadId;

    /// <summary>
    /// Starts a fresh read of the selected adapter's current MTU — requested the moment the
    /// adapter changes and re-read after every Apply — never from a cache. A run counter lets a
    /// newer read supersede an older one, so a late result can't overwrite a fresher selection's
    /// display.
    /// </summary>
    public Task RefreshCurrentMtuAsync() => ReadCurrentMtuAsync(null);

    /// <summary>
    /// A read made right after an action knows what the apply just wrote, so it retries (with
    /// the settle delay between reads) while the machine catches up. It gives up once the
    /// expected value appears or four reads fail to show it; the machine's actual value is what
    /// lands.
    /// </summary>
    private Task RefreshCurrentMtuAfterChangeAsync(int? appliedMtu) => ReadCurrentMtuAsync(appliedMtu);

    private async Task ReadCurrentMtuAsync(int? expected)
    {
        // Each read takes a new id before its first await, so any later read (a new adapter or
        // another Apply) makes this one stale.
        int id = ++_mtuReadId;
        var target = SelectedAdapter;
        // With no selected adapter or no MTU mechanism registered, the display is cleared and
        // nothing is read.
        if (target is null || !_mechanisms.TryGetValue("windows.netipinterface", out var mtuMechanism))
        {
            CurrentMtu = null;
            return;
        }

        // A plain refresh reads once. A read after Apply knows the expected value, so it tries up
        // to four times with three settle delays between, about 2.1 s at the default 700 ms.
        int tries = expected is null ? 1 : 4;
        for (int attempt = 0; attempt < tries; attempt++)
        {
            if (attempt > 0)
            {
                // ConfigureAwait(true) resumes on the captured context, so observable properties
                // are set on the UI thread.
                await Task.Delay(MtuSettleDelay).ConfigureAwait(true);
            }

            int? mtu;
            try
            {
                // Only ApplierException and InvalidOperationException count as an unreadable MTU.
                // Any other exception propagates to the caller.
                var snapshot = await mtuMechanism.SnapshotAsync(target).ConfigureAwait(true);
                // A missing "mtu" entry or text that isn't an integer gives null, the same as a
                // failed read.
                mtu = snapshot.State.TryGetValue("mtu", out var text) && int.TryParse(text, out var value)
                    ? value
                    : null;
            }
            catch (Exception ex) when (ex is ApplierException or InvalidOperationException)
            {
                mtu = null;
            }

            // Checked after every await: a newer read or a different adapter means this result
            // must not reach the display, even on a later attempt.
            if (id != _mtuReadId || SelectedAdapter != target)
            {
                return; // superseded by a newer selection or read
            }

            // Every attempt publishes what it read, so if the expected value never shows up, the
            // display ends on the machine's last reported value rather than the applied one.
            CurrentMtu = mtu;
            // A null expected value stops after the first read. A matching value stops the retries
            // early.
            if (expected is null || mtu == expected)
            {
                return;
            }
        }
    }

    /// <summary>The parameter rows for the calculated profile.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalculationCurrent))]
    private QuickOptimizerParameters? _parameters;

    /// <summary>The selections (connection type, its Pppoe variant, mode) the displayed <see cref="Parameters"/>
    /// were calculated for; null when nothing has been calculated yet or calculation was discarded.</summary>
    private (string ConnectionType, int Mode, bool Pppoe)? _calculatedWith;

    /// <summary>True when the displayed calculation matches the current selections — the only state
    /// in which Apply may act. Change a selection and this turns false until you click Calculate.</summary>
    public bool IsCalculationCurrent =>
        Parameters is not null && _calculatedWith is { } c
        && c.ConnectionType == SelectedConnectionType && c.Mode == SelectedMode && c.Pppoe == SelectedPppoe.GetValueOrDefault();

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty] private bool _isCalculating;

    /// <summary>Lists the adapters on this machine and selects the one Windows routes traffic
    /// through, or the first one when that can't be found.</summary>
    public Task LoadAdaptersAsync()
    {
        RefreshVpn();
        // Adapters without a name are dropped, since the name is what the MTU read and apply
        // target.
        string[] names = _environment.CaptureAdapters()
            .Select(a => a.Name)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToArray();
        Adapters = names;
        var active = _activeAdapterDetector.Detect();
        // Falls back to the first listed adapter when the routed one isn't found or isn't listed.
        // With no adapters, the selection is null.
        SelectedAdapter = active is not null && names.Contains(active) ? active : names.FirstOrDefault();
        return Task.CompletedTask;
    }

    /// <summary>Measures the path MTU; while a VPN is active nothing is measured and the known
    /// value is cleared.</summary>
    public async Task<int?> ProbePathMtuAsync(CancellationToken ct = default)
    {
        // With a VPN up, the stored measurement is also cleared, so a value from before the VPN
        // can't be sent later.
        if (RefreshVpn().Active)
        {
            _detectedPathMtu = null;
            return null;
        }

        var result = await _mtuProbe.ProbeAsync("1.1.1.1", 28, 1472, ct).ConfigureAwait(true);
        // An unavailable probe yields null rather than a partial value.
        return result.Available ? result.PathMtu : null;
    }

    /// <summary>Loads the connection types and modes, and pre-selects a connection type from the
    /// machine unless the customer already picked one.</summary>
    public async Task LoadOptionsAsync(int? detectedPathMtu = null, CancellationToken ct = default)
    {
        // The suggestions are cleared before the request, so a failed load leaves no stale
        // suggestion for DetectedMtuToSend to rely on.
        _detectedPathMtu = detectedPathMtu;
        OnPropertyChanged(nameof(DetectedPathMtu));
        _suggestedConnectionType = null;
        _suggestedPppoe = null;
        try
        {
            var options = await _api.GetQuickOptimizerOptionsAsync(detectedPathMtu, ct).ConfigureAwait(true);
            ConnectionTypeOptions = options.ConnectionTypes;
            OptimizationModeOptions = options.OptimizationModes;
            var kind = SafeConnectionKind();
            // While a VPN is active the measured MTU is withheld from the decision, because it
            // reflects the tunnel rather than the connection.
            var choice = ConnectionChoiceRules.Decide(
                kind,
                RefreshVpn().Active ? null : detectedPathMtu,
                ConnectionTypeOptions.Select(o => o.Value).ToList(),
                options.SuggestedConnectionType,
                options.SuggestedPppoe);
            _suggestedConnectionType = choice?.Type;
            _suggestedPppoe = choice?.Pppoe;
            // A new suggestion replaces the selection only if the rules allow it, which keeps a
            // choice the customer made from being overwritten.
            if (choice is not null
                && ConnectionChoiceRules.MayReplaceSelection(SelectedConnectionType, SelectedPppoe, _lastAutomaticChoice))
            {
                SelectedConnectionType = choice.Type;
                SelectedPppoe = choice.Pppoe;
            }
            // Stored even when it wasn't applied, so the next load and the auto-selected label
            // compare against the latest automatic choice.
            _lastAutomaticChoice = choice;
            // _lastAutomaticChoice is not observable, so the label has to be re-raised by hand.
            OnPropertyChanged(nameof(AutoSelectedConnectionLabel));
            // Only the first load picks a mode. A mode already chosen is kept across reloads.
            if (SelectedMode is null)
            {
                SelectedMode = OptimizationModeOptions.FirstOrDefault()?.Value;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Only API and HTTP failures are caught here. Other exceptions propagate to the
            // caller.
            OptionsErrorMessage = "Couldn't load optimizer options: " + ex.Message;
        }
    }

    private ConnectionKind SafeConnectionKind()
    {
        // A detection failure falls back to Unknown, leaving the choice to the server suggestion
        // and the rules.
        try { return _connectionKind.Detect().Kind; }
        catch (Exception) { return ConnectionKind.Unknown; }
    }

    /// <summary>The label of the connection type chosen automatically from the active adapter,
    /// while the selections still match that choice; otherwise null.</summary>
    public string? AutoSelectedConnectionLabel
    {
        get
        {
            var auto = _lastAutomaticChoice;
            // The label shows only for a choice derived from the adapter, and only while both the
            // type and the Pppoe flag still match it. A null Pppoe compares as false.
            if (auto is null || !auto.FromAdapter || SelectedConnectionType != auto.Type
                || SelectedPppoe.GetValueOrDefault() != auto.Pppoe)
            {
                return null;
            }
            return ConnectionTypeOptions.FirstOrDefault(o => o.Value == auto.Type)?.Label;
        }
    }

    /// <summary>
    /// Drops the displayed calculation — called when the connection type or optimization mode
    /// changes, so a stale calculation can't be applied. The current-MTU read restarts so Quick
    /// Optimizer also shows the selection change right away.
    /// </summary>
    public void DiscardCalculation()
    {
        // Clearing the document and _calculatedWith together makes Apply refuse until the next
        // Calculate.
        _lastDocument = null;
        _calculatedWith = null;
        // Reset so a later calculation without a tunnel MTU doesn't inherit the MTU skip.
        _calculatedForVpnTunnel = false;
        Parameters = null;
        VpnTunnelNotice = null;
        ApplyNotice = null;
        StatusMessage = null;
        _ = RefreshCurrentMtuAsync();
    }

    [RelayCommand]
    private async Task CalculateAsync()
    {
        var connectionType = SelectedConnectionType;
        // A missing type or mode means the options haven't been selected or loaded, so no request
        // is made.
        if (connectionType is null || SelectedMode is not { } mode)
        {
            StatusMessage = "Optimizer options haven't loaded yet.";
            return;
        }

        IsCalculating = true;
        StatusMessage = "Calculating...";
        try
        {
            // The VPN state is read fresh here, and the policy decides whether the measured MTU is
            // sent at all.
            int? detectedMtu = QuickOptimizerMtuPolicy.DetectedMtuToSend(
                _detectedPathMtu, connectionType, SelectedPppoe, _suggestedConnectionType, _suggestedPppoe, RefreshVpn().Active);
            var request = new QuickOptimizerRequest
            {
                ConnectionType = connectionType,
                Pppoe = SelectedPppoe.GetValueOrDefault(),
                Mode = mode,
                DeviceId = _deviceId,
                DetectedMtu = detectedMtu,
            };
            var document = await _api.CalculateQuickOptimizerAsync(request).ConfigureAwait(true);
            _lastDocument = document;
            _calculatedWith = (connectionType, mode, request.Pppoe);
            Parameters = document.Parameters;
            // _calculatedWith is a plain field, so its change has to be announced explicitly.
            OnPropertyChanged(nameof(IsCalculationCurrent));
            // Recorded so that Apply keeps skipping the MTU for this calculation even if the VPN
            // state changes later.
            _calculatedForVpnTunnel = QuickOptimizerMtuPolicy.IsVpnTunnelMtu(connectionType, detectedMtu);
            VpnTunnelNotice = _calculatedForVpnTunnel && document.Parameters.Mtu is { } tunnelMtu
                ? VpnMessages.TunnelMtuNotice(tunnelMtu)
                : null;

            var typeLabel = ConnectionTypeOptions.FirstOrDefault(o => o.Value == connectionType)?.Label ?? connectionType;
            var modeLabel = OptimizationModeOptions.FirstOrDefault(o => o.Value == mode)?.Label ?? mode.ToString();
            // Fields the API skipped for licensing are only counted here. They are removed from
            // what gets applied during Apply.
            StatusMessage = document.SkippedFields.Count > 0
                ? $"Calculated for {typeLabel}, {modeLabel}. {document.SkippedFields.Count} setting(s) require a full license."
                : $"Calculated for {typeLabel}, {modeLabel}.";
            if (VpnTunnelNotice is { } tunnelNotice)
            {
                StatusMessage += " " + tunnelNotice;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            StatusMessage = "Calculation failed: " + ex.Message;
        }
        finally
        {
            IsCalculating = false;
        }
    }

    // --- Apply -----------------------------------------------------------------------------

    [ObservableProperty] private bool _isFindingMtu;
    [ObservableProperty] private string? _findMtuResult;

    [RelayCommand]
    private async Task FindBestMtuAsync()
    {
        IsFindingMtu = true;
        FindMtuResult = "Probing for the largest non-fragmenting MTU...";
        try
        {
            // Read before probing, so the message matches the VPN state the probe ran under.
            bool viaVpn = RefreshVpn().Active;
            var result = await _mtuProbe.ProbeAsync("1.1.1.1", 28, 1472, default).ConfigureAwait(true);
            FindMtuResult = result.Available && result.PathMtu is { } mtu
                ? (viaVpn
                    ? VpnMessages.FoundThroughVpn(mtu)
                    : $"Largest non-fragmenting MTU on this path: {mtu}. This is only a measurement; Quick Optimizer applies the MTU for your connection.")
                : "Could not determine path MTU: " + (result.Reason ?? "unknown");
        }
        catch (Exception ex)
        {
            FindMtuResult = "Could not determine path MTU: " + ex.Message;
        }
        finally
        {
            IsFindingMtu = false;
        }
    }

    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private ElevatedApplyResult? _lastApplyResult;

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var document = _lastDocument;
        if (document is null)
        {
            StatusMessage = "Calculate settings before applying them.";
            return;
        }
        // Also guards against a selection change made after Calculate. Parameters and
        // _calculatedWith must both match the current choices.
        if (!IsCalculationCurrent)
        {
            StatusMessage = "Your choices changed since the last calculation. Click Calculate again before applying.";
            return;
        }

        // Decided once per action, so a quick VPN connect or disconnect can't flip the skip
        // while the apply runs. The calculation is the source of truth: if it was computed for
        // a tunnel MTU, applying must not overwrite that — even after the VPN disconnects — so a
        // VPN found only now still skips the MTU field, and the calculation's own tunnel notice
        // is kept.
        bool vpnNow = RefreshVpn().Active;
        // Copied to a local so the whole apply uses one decision, even if a recalculation changes
        // the field while this runs.
        bool calculatedForTunnel = _calculatedForVpnTunnel;
        // The MTU is skipped if a VPN is up now or if the calculation was made for a tunnel MTU.
        // The second condition holds even after the VPN drops, so a tunnel value is never written
        // to the plain connection.
        bool skipMtu = vpnNow || calculatedForTunnel;
        ApplyNotice = calculatedForTunnel
            ? VpnTunnelNotice
            : vpnNow
                ? "VPN detected: MTU was left unchanged. Disconnect the VPN to optimize it."
                : null;

        var settings = QuickOptimizerApplyMapper.ToProfileSettings(
            QuickOptimizerApplyMapper.RemoveSkippedFields(document.Parameters, document.SkippedFields));
        // Apply the MTU to the interface the Adapters list showed; when no adapter is selected
        // the MTU field is left out.
        // When a VPN is active the MTU field is dropped: applying a minimal tunnel MTU like 1412
        // straight onto an active connection is what disconnects it.
        if (SelectedAdapter is null || skipMtu)
        {
            // Removing the MTU rows here and naming the mechanism in SkipMechanismIds below keep the
            // request and the signed document consistent about the MTU being left out.
            settings = [.. settings.Where(s => s.Mechanism != "windows.netipinterface")];
        }
        // Reached when license-skipped fields and the MTU filter together leave no settings. The
        // helper is then never launched.
        if (settings.Count == 0)
        {
            StatusMessage = document.SkippedFields.Count > 0
                ? "Nothing to apply — every calculated setting for this connection type and mode requires a full license."
                : "Nothing to apply for this connection type and mode.";
            if (ApplyNotice is { } skippedHint)
            {
                StatusMessage += " " + skippedHint;
            }
            return;
        }

        IsApplying = true;
        StatusMessage = "Applying...";
        try
        {
            try
            {
                // The elevated helper re-verifies the signature over these exact bytes, so
                // these are the same bytes the API signed — nothing has been re-serialized.
                var targets = settings.ToDictionary(
                    s => s.Id,
                    s => s.Mechanism == "windows.netipinterface" ? SelectedAdapter! : s.Target);
                var request = new ElevatedApplyRequest(
                    document.Encoded,
                    document.KeyId,
                    targets,
                    SkipMechanismIds: skipMtu || SelectedAdapter is null ? ["windows.netipinterface"] : null);
                var result = await _applyLauncher.RunAsync(request).ConfigureAwait(true);
                // A detection failure at apply-start doesn't override the calculation's notice.
                ApplyNotice ??= result.VpnMtuSkipped
                    ? "VPN detected: MTU was left unchanged. Disconnect the VPN to optimize it."
                    : null;
                LastApplyResult = result;
                // A failure takes precedence. "Nothing was applied" needs both an empty result and
                // a reported VPN skip. Any other successful run counts as applied.
                StatusMessage = !result.Success
                    ? "Some settings could not be applied: " + (result.Error ?? "see details")
                    : result.Settings.Count == 0 && result.VpnMtuSkipped
                        ? "Nothing was applied."
                        : "Applied successfully.";
                if (ApplyNotice is { } applyNotice)
                {
                    StatusMessage += " " + applyNotice;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Apply failed: " + ex.Message;
            }
        }
        finally
        {
            IsApplying = false;
            // The value the apply wrote — a read racing it sees whatever the session or modem
            // stack has mid-change, so re-read until the machine reports what was applied.
            await RefreshCurrentMtuAfterChangeAsync(Parameters?.Mtu).ConfigureAwait(true);
        }
    }
}
