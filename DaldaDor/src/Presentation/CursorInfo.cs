/*
 * Holds one chart slot's formatted cursor text and its raw peak speeds.
 */
namespace DaldaDor.Presentation;

public sealed record CursorInfo(
    int Slot,
    long SlotStart,
    string Time,
    string Download,
    string Upload,
    string Health,
    string? Outage,
    double? DownPeakMbps,
    double? UpPeakMbps);
