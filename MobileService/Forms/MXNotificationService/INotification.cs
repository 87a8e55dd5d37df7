namespace Dorveren.MobileX.MobileService.Forms.MXNotificationService
{
    /// <summary>
    /// Shows and hides notifications; each platform registers its own.
    /// </summary>
    public interface INotification
    {
        void Notify(SnackToastNotification notification);

        void HideNotification(SnackToastNotification notification);
    }
}
