namespace DaldaDor.Presentation;

/// <summary>The tone of the account/license row.</summary>
public enum AccountTone { Success, Warning, Error, Info, Neutral }

/// <summary>The action offered on the account/license row.</summary>
public enum AccountAction { CheckAgain, ChooseLicense, GetLicense, StartTrial }

/// <summary>One of the speed-test chart's two series.</summary>
public enum ChartSeries { Download, Upload }

/// <summary>
/// Chooses whether a series is plotted as its average or its peak value.
/// </summary>
public enum ChartValue { Average, Peak }
