namespace DaldaDor.App.Analyze;

/// <summary>
/// True when Windows power mode is Battery saver.
/// </summary>
public sealed class WindowsPowerInfo : DaldaDor.Analyze.IPowerInfo
{
    public bool IsBatterySaver
    {
        get
        {
            // Any failure reading the energy saver status is treated as not in battery saver.
            try
            {
                // Only the On status counts; Disabled and Off both yield false.
                return Windows.System.Power.PowerManager.EnergySaverStatus
                       == Windows.System.Power.EnergySaverStatus.On;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
