namespace DaldaDor.Analyze;

/// <summary>
/// One finding, the shape the review pane binds to one row at a time.
///
/// Each row arrives as one of these and the template stacks the fields down one line each, so every
/// row draws the same way whether its Now is four words or twenty. <see cref="Id"/> identifies the
/// finding.
/// </summary>
public sealed record AnalysisItem(string Id, string Title, AnalysisState State, string Detail, string? Now = null,
    string? Recommended = null);
