using DaldaDor;

namespace DaldaDor.Presentation;

/// <summary>
/// The optimizer's main action button: which action it shows and whether it is enabled.
/// </summary>
public sealed record OptimizerMainButton(OptimizerMainAction Action, bool IsEnabled)
{
    /// <summary>The button's text for the current action.</summary>
    public string Label => Action switch
    {
        OptimizerMainAction.Next => "Next",
        OptimizerMainAction.Calculate => "Calculate",
        OptimizerMainAction.Calculating => "Calculating…",
        OptimizerMainAction.Apply => "Apply Changes",
        OptimizerMainAction.Applying => "Applying…",
        _ => "Applied ✓",
    };
}
