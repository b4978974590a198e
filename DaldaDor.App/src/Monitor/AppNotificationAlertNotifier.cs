using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using DaldaDor.Monitor;

namespace DaldaDor.App.Monitor;

/// <summary>Connection alerts as Windows app notifications.</summary>
public sealed class AppNotificationAlertNotifier : IConnectionAlertNotifier
{
    private readonly bool _registered;

    public AppNotificationAlertNotifier()
    {
        try
        {
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception exception)
        {
            App.LogFailure("AppNotificationManager.Register", exception);
        }
    }

    /// <summary>False when registration failed or the user turned DaldaDor's notifications off.</summary>
    public bool IsAllowed
    {
        get
        {
            try
            {
                return _registered && AppNotificationManager.Default.Setting == AppNotificationSetting.Enabled;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public void Show(AlertMessage message)
    {
        try
        {
            AppNotificationManager.Default.Show(new AppNotificationBuilder()
                .AddText(message.Title)
                .AddText(message.Body)
                .BuildNotification());
        }
        catch (Exception exception)
        {
            App.LogFailure("AppNotificationManager.Show", exception);
        }
    }
}
