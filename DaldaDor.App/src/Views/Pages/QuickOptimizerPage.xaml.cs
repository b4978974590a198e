/*
 * A WinUI user control that runs a three-step stepper: choose a connection type, then a mode and
 * an adapter, then calculate and apply an MTU through an OptimizerViewModel. Model property
 * changes are moved onto the UI thread and pushed into cards, the adapter box and the info bars by
 * RefreshAll. Clicks and toggles write back into the model, and _syncing stops programmatic
 * updates from echoing. Loading starts only when the page is visible, features are allowed and a
 * model is set, and _loadingFor keeps one load per model. RefreshFlow asks OptimizerFlow for the
 * main button's action, label and instruction, and OnMainClicked acts on that stored action.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

/// <summary>
/// Optimizer → “Quick Optimize”: a 3-step flow — pick a connection type, a
/// mode and an adapter, then work out the MTU and apply it.
/// </summary>
public sealed partial class QuickOptimizerPage : UserControl
{
    /// <summary>
    /// Setting a new model moves the PropertyChanged subscription, clears every shown list and may
    /// start a load, all through OnOptimizerChanged.
    /// </summary>
    public static readonly DependencyProperty OptimizerProperty =
        DependencyProperty.Register(nameof(Optimizer), typeof(OptimizerViewModel), typeof(QuickOptimizerPage),
            new PropertyMetadata(null, (d, _) => ((QuickOptimizerPage)d).OnOptimizerChanged()));

    /// <summary>
    /// A change switches between the Locked and Body panels and, when it becomes true on a visible
    /// page with a model, starts a load.
    /// </summary>
    public static readonly DependencyProperty CanUseFeaturesProperty =
        DependencyProperty.Register(nameof(CanUseFeatures), typeof(bool), typeof(QuickOptimizerPage),
            new PropertyMetadata(false, (d, _) => ((QuickOptimizerPage)d).UpdateState()));

    /// <summary>
    /// This value is set from outside and only feeds the main button through RefreshFlow;
    /// OnMainClicked also checks it before applying.
    /// </summary>
    public static readonly DependencyProperty IsApplyEnabledProperty =
        DependencyProperty.Register(nameof(IsApplyEnabled), typeof(bool), typeof(QuickOptimizerPage),
            new PropertyMetadata(false, (d, _) => ((QuickOptimizerPage)d).RefreshFlow()));

    /// <summary>
    /// This value is set from outside and is read only by RefreshFlow when it works out the main
    /// button.
    /// </summary>
    public static readonly DependencyProperty IsAppliedProperty =
        DependencyProperty.Register(nameof(IsApplied), typeof(bool), typeof(QuickOptimizerPage),
            new PropertyMetadata(false, (d, _) => ((QuickOptimizerPage)d).RefreshFlow()));

    /// <summary>
    /// The action chosen by the latest RefreshFlow. OnMainClicked reads it instead of recomputing,
    /// so it is only as current as the last refresh.
    /// </summary>
    private OptimizerMainAction _mainAction;

    /// The view-model whose load is currently running; this guard keeps a
    /// second load for the same model from starting.
    private OptimizerViewModel? _loadingFor;

    // Option lists rebuilt only when their models actually change, so a
    // PATH-MTU update mid-flight does not visually flicker every card.
    private OptimizerViewModel? _subscribedTo;
    /// <summary>
    /// These are compared by reference with the model's lists. A new list instance rebuilds the
    /// cards, but items added to the same instance would not be shown.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<DaldaDor.Api.QuickOptimizerConnectionTypeOption>? _shownConnectionOptions;
    private System.Collections.Generic.IReadOnlyList<DaldaDor.Api.QuickOptimizerModeOption>? _shownModeOptions;
    private System.Collections.Generic.IReadOnlyList<string>? _shownAdapters;

    // Programmatic sync must not echo back through the change handlers.
    private bool _syncing;

    public QuickOptimizerPage()
    {
        InitializeComponent();
        // The three labels line up with CurrentIndex 0, 1 and 2, the values that OnStepChanged and
        // the step == 2 checks use.
        StepperControl.Steps =
        [
            "Connection type",
            "Optimization mode",
            "Network adapter"
        ];
        // This fires for user toggles and for RefreshAll's own assignment alike, and
        // OnPppoeToggled drops the latter through _syncing.
        PppoeRow.RegisterPropertyChangedCallback(SwitchRow.IsOnProperty,
            (_, _) => OnPppoeToggled());
        // The page only loads while it is on screen.
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => StartLoadIfVisible());
        // Runs before any property is set, so with no model the Locked panel shows and Body is
        // collapsed.
        UpdateState();
    }

    public event EventHandler<AppPage>? NavigateRequested;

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

    public bool IsApplyEnabled
    {
        get => (bool)GetValue(IsApplyEnabledProperty);
        set => SetValue(IsApplyEnabledProperty, value);
    }

    public bool IsApplied
    {
        get => (bool)GetValue(IsAppliedProperty);
        set => SetValue(IsAppliedProperty, value);
    }

    private void OnOptimizerChanged()
    {
        // The old model is detached first so its later changes no longer refresh this page.
        if (_subscribedTo is not null)
            _subscribedTo.PropertyChanged -= OnOptimizerPropertyChanged;
        // The shown lists are reset so the new model's lists always rebuild their cards, even if
        // they happen to be the same instances; the old cards are cleared too, since a list that
        // is still null would not rebuild.
        _subscribedTo = Optimizer;
        _shownConnectionOptions = null;
        _shownModeOptions = null;
        _shownAdapters = null;
        ConnectionPanel.Children.Clear();
        ModePanel.Children.Clear();
        AdapterBox.ItemsSource = null;
        if (_subscribedTo is not null)
            _subscribedTo.PropertyChanged += OnOptimizerPropertyChanged;
        // UpdateState and StartLoadIfVisible may both try to load; the second call finds
        // _loadingFor already set to this model and returns.
        RefreshAll();
        UpdateState();
        StartLoadIfVisible();
    }

    private void UpdateState()
    {
        // Both conditions are needed; a model without entitlement still shows the Locked panel.
        var ready = CanUseFeatures && Optimizer is not null;
        Locked.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        Body.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        StartLoadIfVisible();
    }

    /// The page only loads while it is on screen and entitled: it
    /// detects the current connection and fills in the option lists.
    /// Idempotent — safe from every trigger (load, visibility, identity).
    private void StartLoadIfVisible()
    {
        if (Visibility != Visibility.Visible || !CanUseFeatures || Optimizer is not { } vm)
            return;
        // Only the same model is blocked. A different model starts its own load alongside the
        // first one and overwrites _loadingFor.
        if (ReferenceEquals(_loadingFor, vm)) return;
        _ = LoadAsync(vm);
    }

    private async Task LoadAsync(OptimizerViewModel vm)
    {
        // This is set before the first await, so triggers that arrive while the load is running
        // see it and return.
        _loadingFor = vm;
        try
        {
            vm.OptionsErrorMessage = null;
            // Adapters load once per model; a list that is already filled is kept.
            if (vm.Adapters.Count == 0)
                await vm.LoadAdaptersAsync();
            // Not awaited, so this refresh runs beside the probe and its failures are not caught
            // by the catch below.
            _ = vm.RefreshCurrentMtuAsync();

            // While this is true, DetectingRow shows and the flow values passed to OptimizerFlow
            // report detecting.
            vm.IsDetectingConnection = true;
            var pathMtu = await vm.ProbePathMtuAsync();
            await vm.LoadOptionsAsync(pathMtu);
        }
        catch (Exception ex)
        {
            // The message appears in OptionsErrorBar on the next refresh, and OnTryAgainClick can
            // run the load again once the guard is cleared.
            vm.OptionsErrorMessage = $"Couldn't load this window: {ex.Message}";
        }
        finally
        {
            vm.IsDetectingConnection = false;
            // The guard is cleared only if no newer model has taken it, so a load for a replaced
            // model does not unlock the current one.
            if (ReferenceEquals(_loadingFor, vm))
                _loadingFor = null;
        }
    }

    private void OnGoToAccountRequested(object? sender, EventArgs e)
        => NavigateRequested?.Invoke(this, AppPage.Account);

    // ------------------------------------------------------ model → surface

    private void OnOptimizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The model may raise changes from background work. Every change causes a full refresh,
        // which stays cheap because lists are rebuilt only when their instance changes.
        if (DispatcherQueue.HasThreadAccess)
            RefreshAll();
        else
            DispatcherQueue.TryEnqueue(RefreshAll);
    }

    private void RefreshAll()
    {
        var vm = Optimizer;
        // While this is set, the adapter and PPPoE assignments below do not write back into the
        // model.
        _syncing = true;
        try
        {
            RefreshOptions(vm);
            RefreshAdapters(vm);
            PppoeRow.IsOn = vm?.SelectedPppoe ?? false;
            RefreshBusyAndMessages(vm);
        }
        finally
        {
            _syncing = false;
        }
        // This runs after _syncing is cleared because it only reads state and sets stepper
        // properties.
        RefreshFlow();
    }

    private void RefreshOptions(OptimizerViewModel? vm)
    {
        var options = vm?.ConnectionTypeOptions;
        if (!ReferenceEquals(options, _shownConnectionOptions))
        {
            _shownConnectionOptions = options;
            ConnectionPanel.Children.Clear();
            foreach (var option in options ?? [])
            {
                // The value is copied per iteration so each card's click handler sets its own
                // option.
                var value = option.Value;
                var card = new ChoiceCard
                {
                    Title = option.Label,
                    Description = option.Description,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Tag = value
                };
                // The handler reads Optimizer at click time, so a card left from an earlier model
                // writes to the current one.
                card.Click += (_, _) => { if (Optimizer is { } o) o.SelectedConnectionType = value; };
                ConnectionPanel.Children.Add(card);
            }
        }
        // Selection is worked out again on every refresh, even when the cards were not rebuilt.
        foreach (var card in ConnectionPanel.Children.OfType<ChoiceCard>())
            card.IsSelected = vm is not null && Equals(card.Tag, vm.SelectedConnectionType);

        var modes = vm?.OptimizationModeOptions;
        if (!ReferenceEquals(modes, _shownModeOptions))
        {
            _shownModeOptions = modes;
            ModePanel.Children.Clear();
            foreach (var option in modes ?? [])
            {
                var value = option.Value;
                var card = new ChoiceCard
                {
                    Title = option.Label,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Tag = value
                };
                card.Click += (_, _) => { if (Optimizer is { } o) o.SelectedMode = value; };
                ModePanel.Children.Add(card);
            }
        }
        // When SelectedMode is null, no mode card is selected.
        foreach (var card in ModePanel.Children.OfType<ChoiceCard>())
            card.IsSelected = vm?.SelectedMode is { } mode && Equals(card.Tag, mode);
    }

    private void RefreshAdapters(OptimizerViewModel? vm)
    {
        var adapters = vm?.Adapters;
        if (!ReferenceEquals(adapters, _shownAdapters))
        {
            _shownAdapters = adapters;
            AdapterBox.ItemsSource = adapters;
        }
        // The box is assigned only when it differs, which avoids an extra SelectionChanged during
        // the refresh.
        if (!Equals(AdapterBox.SelectedItem, vm?.SelectedAdapter))
            AdapterBox.SelectedItem = vm?.SelectedAdapter;
        AdapterPill.Visibility = vm?.SelectedAdapter is null ? Visibility.Collapsed : Visibility.Visible;

        var current = vm?.CurrentMtu;
        var recommended = vm?.Parameters?.Mtu;
        // With an adapter selected but no CurrentMtu, the row shows "unknown"; with no adapter, it
        // shows nothing.
        CurrentMtuRow.Value = current?.ToString(System.Globalization.CultureInfo.CurrentCulture)
                              ?? (vm?.SelectedAdapter is not null ? "unknown" : null);
        RecommendedMtuRow.Value = recommended?.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // For example, current 1500 and recommended 1492 give "Will change" in amber, while 1492
        // and 1492 give "Optimal" in blue. If either value is missing, the tag text is cleared and
        // the tone keeps its last value.
        if (current is { } c && recommended is { } r)
        {
            RecommendedMtuRow.TagText = c == r ? "Optimal" : "Will change";
            RecommendedMtuRow.TagTone = c == r ? PillTone.Blue : PillTone.Amber;
        }
        else
        {
            RecommendedMtuRow.TagText = string.Empty;
        }
    }

    private void RefreshBusyAndMessages(OptimizerViewModel? vm)
    {
        DetectingRow.Visibility = vm?.IsDetectingConnection == true ? Visibility.Visible : Visibility.Collapsed;
        VpnBar.Message = vm?.VpnBannerText ?? string.Empty;
        VpnBar.IsOpen = vm?.IsVpnActive ?? false;
        OptionsErrorBar.Message = vm?.OptionsErrorMessage ?? string.Empty;
        OptionsErrorBar.IsOpen = !string.IsNullOrEmpty(vm?.OptionsErrorMessage);

        // The status bar and the results card show only on the third step, index 2.
        var inStep = StepperControl.CurrentIndex == 2;
        var status = vm?.StatusMessage;
        StatusInfo.Message = status ?? string.Empty;
        StatusInfo.Severity = StatusSeverity(status);
        StatusInfo.IsOpen = inStep && !string.IsNullOrEmpty(status);
        ResultsCard.Visibility = inStep && vm?.Parameters is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private static InfoBarSeverity StatusSeverity(string? status)
    {
        // A null status maps to Success, but the bar stays closed because IsOpen needs a non-empty
        // message.
        if (status is null) return InfoBarSeverity.Success;
        // For example, "Apply failed" or "MTU could not be set" gives Error; any other text counts
        // as Success.
        return status.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
               status.Contains("could not", StringComparison.OrdinalIgnoreCase)
            ? InfoBarSeverity.Error
            : InfoBarSeverity.Success;
    }

    private void OnStepChanged(object? sender, int index)
    {
        // Exactly one step card is visible for the indices 0 to 2.
        Step1Card.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        Step2Card.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step3Card.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        RefreshBusyAndMessages(Optimizer);
        RefreshFlow();
    }

    /// The stepper's main button, its caption and the instruction line, worked out by
    /// OptimizerFlow from the current step and the model's state.
    private void RefreshFlow()
    {
        var vm = Optimizer;
        var step = StepperControl.CurrentIndex;
        var detecting = vm?.IsDetectingConnection == true;
        // When there is no model, the lifted comparison gives false.
        var hasConnectionChoices = vm?.ConnectionTypeOptions.Count > 0;
        // No model means no Next, whatever the step.
        var canGoNext = vm is not null && OptimizerFlow.CanGoNext(step, detecting, hasConnectionChoices,
            vm.OptimizationModeOptions.Count > 0, vm.SelectedConnectionType is not null, vm.SelectedMode is not null);
        var main = OptimizerFlow.MainButton(step, canGoNext,
            canCalculate: vm is not null && !detecting && vm.SelectedConnectionType is not null && vm.SelectedMode is not null,
            isCalculating: vm?.IsCalculating == true,
            hasParameters: vm?.Parameters is not null,
            isCalculationCurrent: vm?.IsCalculationCurrent == true,
            isApplying: vm?.IsApplying == true,
            isApplied: IsApplied,
            canApply: IsApplyEnabled);
        _mainAction = main.Action;
        StepperControl.MainText = main.Label;
        StepperControl.IsMainEnabled = main.IsEnabled;
        StepperControl.InstructionText = OptimizerFlow.Instruction(step, detecting, hasConnectionChoices, main.Action);
        // Starting over is offered once there is a calculation to drop.
        StepperControl.SecondaryText = vm?.Parameters is not null ? "Start over" : null;
    }

    // ------------------------------------------------------ surface → model

    private void OnPppoeToggled()
    {
        if (_syncing) return;
        if (Optimizer is { } vm)
            vm.SelectedPppoe = PppoeRow.IsOn;
    }

    private void OnAdapterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        // Only string items are passed on; a cleared selection does not clear the model's adapter.
        if (Optimizer is { } vm && AdapterBox.SelectedItem is string adapter)
            vm.SelectedAdapter = adapter;
    }

    private void OnMainClicked(object? sender, EventArgs e)
    {
        if (Optimizer is not { } vm) return;
        switch (_mainAction)
        {
            case OptimizerMainAction.Next:
                // The enabled flag is checked again so a click on a disabled Next does not move
                // the step.
                if (StepperControl.IsMainEnabled)
                    StepperControl.CurrentIndex++;
                break;
            case OptimizerMainAction.Calculate:
                if (vm.CalculateCommand.CanExecute(null))
                    vm.CalculateCommand.Execute(null);
                break;
            case OptimizerMainAction.Apply:
                // Applying needs both the external IsApplyEnabled and the command's own
                // CanExecute.
                if (IsApplyEnabled && vm.ApplyCommand.CanExecute(null))
                    vm.ApplyCommand.Execute(null);
                break;
        }
    }

    /// Raised when the user starts the flow over.
    public event EventHandler? StartOverRequested;

    private void OnStartOverClicked(object? sender, EventArgs e)
    {
        // The event is raised before the step resets and before the reload, so its handlers run
        // before LoadAsync reads the model.
        StartOverRequested?.Invoke(this, EventArgs.Empty);
        StepperControl.CurrentIndex = 0;
        // A reload happens only when no load is running. Unlike StartLoadIfVisible, this path does
        // not check visibility or CanUseFeatures.
        if (Optimizer is { } vm && _loadingFor is null)
            _ = LoadAsync(vm);
    }

    private void OnTryAgainClick(object sender, RoutedEventArgs e)
    {
        // The retry is skipped while a load is still running, because the finally block has not
        // yet cleared _loadingFor.
        if (Optimizer is { } vm && _loadingFor is null)
            _ = LoadAsync(vm);
    }

    private void OnOpenNetworkSettingsClick(object sender, RoutedEventArgs e)
        => NavigateRequested?.Invoke(this, AppPage.NetworkSettings);

    private void OnOpenExtraSettingsClick(object sender, RoutedEventArgs e)
        => NavigateRequested?.Invoke(this, AppPage.ExtraSettings);
}
