namespace DaldaDor.Presentation;

/// <summary>
/// Everything the Account window shows about the license - the window's only API.
///
/// The screen owns no license knowledge: it renders exactly this, top to bottom.
/// ``AccountWording`` writes the bytes, ``AccountLicenseStates`` picks the state, and the window
/// paints the state as reported - including the wording the backend or the servers supplied,
/// which it displays verbatim and never paraphrases or shortens.
/// </summary>
public sealed record AccountLicenseState(
    // Which semantic color the badge carries.
    AccountTone Tone,
    string Title,
    // Null when the state has nothing to add beneath the title - the checking card shows no
    // second line at all.
    string? Text,
    // The screen's chooser buttons, in render order. Empty for the transient states.
    IReadOnlyList<AccountAction> Buttons)
{
    /// The checking state shows no text at all - the window renders a spinner -
    /// and it shows no buttons.
    public bool IsSpinner => Tone == AccountTone.Neutral;
}
