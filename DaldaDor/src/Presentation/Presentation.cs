/*
 * Declares enumerations with no behaviour for optimizer steps, status colours and tones, license
 * prompts, restore results, outage list modes and taskbar theme.
 */
namespace DaldaDor.Presentation;

/// <summary>
/// Command values sit beside their in-progress forms, such as Calculate and Calculating, and the
/// list ends at Applied.
/// </summary>
public enum OptimizerMainAction { Next, Calculate, Calculating, Apply, Applying, Applied }
public enum StatusColour { Green, Amber, Red }
public enum HealthDotTone { Green, Amber, Red, Grey, Warning }
public enum LicenseCta { SignIn, StartTrial, GetLicense, ManageAccount }
public enum RestoreSeverity { Success, Info, Warning, Error }
public enum RestoreState { NothingToRestore, Differs, CouldNotCheck }
public enum StatusTone { Neutral, Green, Amber, Red, Blue }
public enum OutageListState { Locked, HealthCheckOff, Empty, List }
public enum TaskbarTheme { Light, Dark }
