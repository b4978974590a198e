namespace DaldaDor.Appliers;

/// <summary>How a current value compares with its recorded baseline.</summary>
public enum BaselineCheck { Matches, Differs, CouldNotCheck }
