/*
 * Shows shared SnackToastNotification messages as Material Snackbars and dismisses them again.
 * Notify anchors the snackbar to the current activity's content view and adds an action only when
 * both the text and the handler are set. It stores the snackbar on the notification.
 * HideNotification dismisses that stored snackbar, so it does nothing unless Notify has already
 * run for the same notification.
 */
using Android.Content;
using Android.Views;
using Google.Android.Material.Snackbar;
using Dorveren.MobileX.MobileService.Forms;
using Dorveren.MobileX.MobileService.Forms.MXNotificationService;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(Dorveren.MobileX.MobileService.Droid.NotificationService))]
namespace Dorveren.MobileX.MobileService.Droid
{
    public class NotificationService : INotification
    {
        public NotificationService()
        {
        }


        public void Notify(SnackToastNotification notification)
        {
            var snack = Snackbar.Make(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.FindViewById(Android.Resource.Id.Content), notification.Message, notification.Duration);
            if (notification.ActionText != null && notification.Action != null)
            {
                snack.SetAction(notification.ActionText, notification.Action);
            }
            snack.Show();
            notification.ToastSnack = snack;
        }

        public void HideNotification(SnackToastNotification notification)
        {
            if (notification.ToastSnack is Snackbar snackBar)
            {
                snackBar.Dismiss();
            }
            else
            {
                return;
            }
            
        }
    }
}
