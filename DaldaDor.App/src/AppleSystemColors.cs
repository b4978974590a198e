using Windows.UI;

namespace DaldaDor.App;

/// <summary>
/// Apple's published system colors, applied directly to the widgets that tint buttons and text.
/// </summary>
public static class AppleSystemColors
{
    public static readonly Color Teal = Color.FromArgb(255, 0x30, 0xB0, 0xC7);
    public static readonly Color Indigo = Color.FromArgb(255, 0x58, 0x56, 0xD6);
    public static readonly Color Green = Color.FromArgb(255, 0x34, 0xC7, 0x59);
    public static readonly Color Mint = Color.FromArgb(255, 0x00, 0xC7, 0xBE);
    public static readonly Color Yellow = Color.FromArgb(255, 0xFF, 0xCC, 0x00);
    public static readonly Color Orange = Color.FromArgb(255, 0xFF, 0x95, 0x00);
    public static readonly Color Red = Color.FromArgb(255, 0xFF, 0x3B, 0x30);
    public static readonly Color Gray = Color.FromArgb(255, 0x8E, 0x8E, 0x93);
}
