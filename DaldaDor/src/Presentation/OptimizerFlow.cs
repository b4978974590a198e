namespace DaldaDor.Presentation;

/// <summary>
/// Pure decisions for the Quick Optimizer step flow, a three-step wizard. Step 0 is the
/// connection: the connection type is detected and pre-filled, the user can accept it or
/// override it, and Next is how they move on. Step 1 is the optimization mode. Step 2 is the
/// network adapter, where the main button becomes Calculate, then Apply. While there is a step
/// ahead of the user, the main button is "Next". The app decides how those actions are carried
/// out so the rules here can be tested without a window.
/// </summary>
public static class OptimizerFlow
{
    /// <summary>
    /// Step indices are compared by order in MainButton (step &lt; AdapterStep), so the three steps
    /// must stay numbered 0, 1, 2 in flow order.
    /// </summary>
    public const int ConnectionStep = 0;

    public const int ModeStep = 1;

    /// <summary>
    /// The final step, reached from the mode step once a mode is chosen. Here the user names
    /// their adapter and reads the calculated parameters.
    /// </summary>
    public const int AdapterStep = 2;

    /// <summary>
    /// Whether the user can go to the next step. Step 0 is the connection: it needs connection
    /// and mode choices available, a connection chosen, and detection finished. Step 1 is the
    /// mode: it needs a mode chosen. Anything else — the adapter, or a step this no longer
    /// recognises — is the last step, so there is no next one.
    /// </summary>
    public static bool CanGoNext(
        int step,
        bool isDetecting,
        bool hasConnectionChoices,
        bool hasModeChoices,
        bool connectionSelected,
        bool modeSelected)
    {
        // The connection step also checks for mode choices so the user is never moved onto a mode
        // step that has nothing to pick.
        return step switch
        {
            ConnectionStep => !isDetecting && hasConnectionChoices && hasModeChoices && connectionSelected,
            ModeStep => hasModeChoices && modeSelected,
            _ => false,
        };
    }

    /// <summary>
    /// Whether a step indicator can be jumped to. Going forwards waits for Next so a gate in
    /// <see cref="CanGoNext"/> cannot be skipped by clicking ahead; going back is always free.
    /// </summary>
    public static bool CanReachStep(int currentStep, int targetStep)
    {
        // Negative targets are refused; any earlier or current step is reachable, so jumping back
        // never passes through a gate.
        return targetStep >= 0 && targetStep <= currentStep;
    }

    /// <summary>
    /// What the main button should do on the current step. While there is a step ahead of the
    /// user, it is always "Next" — those steps are the gates. The adapter step is the last one,
    /// where it becomes Calculate, then Apply, then a disabled Applied.
    /// </summary>
    public static OptimizerMainButton MainButton(
        int step,
        bool canGoNext,
        bool canCalculate,
        bool isCalculating,
        bool hasParameters,
        bool isCalculationCurrent,
        bool isApplying,
        bool isApplied,
        bool canApply)
    {
        // Before the adapter step every other flag is ignored; only canGoNext decides whether Next
        // is enabled.
        if (step < AdapterStep)
        {
            return new OptimizerMainButton(OptimizerMainAction.Next, canGoNext);
        }

        // Applying is checked before calculating so an apply in flight is never shown as a fresh
        // calculation, whatever the other flags say.
        if (isApplying)
        {
            return new OptimizerMainButton(OptimizerMainAction.Applying, false);
        }

        if (isCalculating)
        {
            return new OptimizerMainButton(OptimizerMainAction.Calculating, false);
        }

        // Parameters from an outdated calculation fall through to Calculate, so Apply is only
        // offered for results that match the current inputs.
        if (hasParameters && isCalculationCurrent)
        {
            return isApplied
                ? new OptimizerMainButton(OptimizerMainAction.Applied, false)
                : new OptimizerMainButton(OptimizerMainAction.Apply, canApply);
        }

        return new OptimizerMainButton(OptimizerMainAction.Calculate, canCalculate);
    }

    /// <summary>
    /// The one-line instruction shown under the step indicator, so the user always knows what
    /// the current screen wants of them.
    /// </summary>
    public static string Instruction(int step, bool isDetecting, bool hasConnectionChoices, OptimizerMainAction action)
    {
        // A step outside 0 and 1 takes the adapter wording, driven by the main button's action
        // rather than the step.
        return step switch
        {
            ConnectionStep when isDetecting => "Detecting your connection. This can take a few seconds…",
            ConnectionStep when !hasConnectionChoices => "Your connection hasn't been detected yet.",
            ConnectionStep => "Check your connection type, then click Next.",
            ModeStep => "Choose how to optimize, then click Next.",
            _ => action switch
            {
                OptimizerMainAction.Apply or OptimizerMainAction.Applying
                    => "Review the settings below, then apply them.",
                OptimizerMainAction.Applied => "Your settings have been applied.",
                _ => "Check your network adapter, then click Calculate.",
            },
        };
    }
}
