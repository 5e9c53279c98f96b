/*
 * Routes payloads pushed by the Receiver onto the WPF dispatcher and branches on their runtime
 * type. Call payloads go to StartIncomingCallWindow and issue payloads go to
 * ShowIssueNotification.
 */
using System.Windows;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.UI.Notifications;
using System;
using CalviRia.Notification;
using CalviRia.WebView;
using CalviRia.Auth;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Toolkit.Uwp.Notifications;
using WinRT;

namespace CalviRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        readonly Receiver _receiver = new Receiver();
        readonly ToastNotifierCompat _notifier = ToastNotificationManagerCompat.CreateToastNotifier();
        MainWindow? _mainWindow;

        private void _receiver_PushReceived(object? sender, Payload e)
        {
            // BeginInvoke queues the work on the UI thread and does not wait for it, so the
            // handler works whichever thread raises PushReceived. WPF windows must be created on
            // the dispatcher thread.
            Dispatcher.BeginInvoke(() => {
                // A payload matching neither case falls through the switch and is dropped without
                // any effect.
                switch(e)
                {
                    case CallPayload payload:
                        StartIncomingCallWindow(payload);
                        break;
                    case IssuePayload payload:
                        ShowIssueNotification(payload);
                        break;
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
