/*
 * Color tones for tag pills; ValueRow uses Neutral as its default tone.
 */
namespace DaldaDor.App.Controls;

public enum PillTone
{
    Neutral,
    Green,
    Amber,
    Red,
    Blue,
}
