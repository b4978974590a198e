/*
 * Value pair holding a From and To bound as longs.
 */
namespace DaldaDor.App.Controls;

public readonly record struct ChartRange(long From, long To);
