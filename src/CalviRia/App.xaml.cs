using System.Windows;
using CalviRia.Constants;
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
        /// <summary>
        /// Created during field initialization, so the receiver and the notifier exist before the
        /// constructor subscribes to events.
        /// </summary>
        readonly Receiver _receiver = new Receiver();
        readonly ToastNotifier _notifier = ToastNotificationManager.CreateToastNotifier();
        MainWindow? _mainWindow;

        public App()
        {
            _receiver.Setup();

            _receiver.PushReceived += _receiver_PushReceived;
            ToastNotificationManagerCompat.OnActivated += (_) =>
            {
            };

            // On logout every open window is closed, including call windows. The main window then
            // reopens, and StartWindow asks for sign-in again while Client reports not
            // authenticated.
            Client.Logouted += (s, e) =>
            {
                foreach (Window window in Current.Windows)
                {
                    window.Close();
                }
                StartWindow();
            };
        }

        /// <summary>
        /// The push may arrive off the UI thread, so work is moved to the Dispatcher: windows and
        /// the DispatcherTimer must be created on it. Payload kinds other than call and issue are
        /// ignored.
        /// </summary>
        private void _receiver_PushReceived(object? sender, Payload e)
        {
            Dispatcher.BeginInvoke(() => {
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

        /// <summary>
        /// A push launch shows only the call toast or issue toast with no main window. An
        /// app-notification launch does nothing here. Any other launch opens the main window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            await Client.Setup();

            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            switch(args.Kind)
            {
                case ExtendedActivationKind.Push:
                    var pushArgs = args.Data.As<Microsoft.Windows.PushNotifications.PushNotificationReceivedEventArgs>();
                    Payload payload = Payload.CreatePayload(pushArgs);
                    switch(payload)
                    {
                        case CallPayload callPayload:
                            StartIncomingCallWindow(callPayload);
                            break;
                        case IssuePayload issuePayload:
                            ShowIssueNotification(issuePayload);
                            break;
                    }
                    break;
                case ExtendedActivationKind.AppNotification:
                    break;
                default:
                    StartWindow();
                    break;
            }

        }

        /// <summary>
        /// The window is built before sign-in but shown only after LoginAsync completes.
        /// </summary>
        private async void StartWindow(string path = "")
        {
            _mainWindow = new MainWindow(path);
            if (!Client.IsAuthenticated) await Client.LoginAsync();
            _mainWindow.Show();
            // Clearing the reference makes a later issue-toast click open a new window instead of
            // reusing a closed one.
            _mainWindow.Closed += (s, e) =>
            {
                _mainWindow = null;
            };
        }

        /// <summary>
        /// Shows a looping ringtone toast grouped by tracking id and reports ringing. After 30
        /// seconds with no answer it becomes a missed-call toast. Only Space and Spot payloads
        /// report answer, missed and reject. IncomingSpotCallV2Payload reports ringing only.
        /// </summary>
        private void StartIncomingCallWindow(CallPayload callPayload)
        {
            // Unknown payload types and null names give an empty first line.
            string title = callPayload switch
            {
                SpaceIncomingCallPayload payload => payload.spaceName ?? "",
                SpotIncomingCallPayload payload => payload.spaceName ?? "",
                IncomingSpotCallV2Payload payload => payload.spotTitle ?? "",
                _ => ""
            };

            ToastNotification incomingCallNotification = ToToastNotification(
                new AppNotificationBuilder()
                    .SetScenario(AppNotificationScenario.IncomingCall)
                    .SetAudioEvent(AppNotificationSoundEvent.Call, AppNotificationAudioLooping.Loop)
                    .SetGroup(callPayload.notificationTrackingId)
                    .AddText(title)
                    .AddText("発信者名 - " + callPayload.callerName)
                    .AddText("通話に呼ばれています")
                    .AddButton(
                        new AppNotificationButton("応答する")
                            .SetToolTip("呼び出しに応答する"))
                    .BuildNotification());
            _notifier.Show(incomingCallNotification);
            ReplySender.PostReplyRingingAsync(callPayload.notificationTrackingId, callPayload.notificationToken);

            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 30);
            timer.Tick += (_, _) =>
            {
                // Stopping first makes Tick run only once.
                timer.Stop();
                // Hiding raises Dismissed with ApplicationHidden rather than UserCanceled, so a
                // timeout never posts a reject.
                _notifier.Hide(incomingCallNotification);

                ToastNotification missedCallNotification = ToToastNotification(
                    new AppNotificationBuilder()
                        .AddText(title)
                        .AddText(callPayload.callerName + "から着信がありました")
                        .BuildNotification());
                _notifier.Show(missedCallNotification);

                if (callPayload is SpaceIncomingCallPayload || callPayload is SpotIncomingCallPayload)
                    ReplySender.PostReplyMissedAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
            };
            // Stopping the timer prevents a missed-call toast after the user answers. The window
            // is created through the Dispatcher because this event is raised by the toast system.
            incomingCallNotification.Activated += (_, _) =>
            {
                timer.Stop();
                Dispatcher.BeginInvoke(() =>
                {
                    CallWindow callWindow = new CallWindow(callPayload);
                    callWindow.Show();
                    callWindow.Activate();
                });
                    
                if (callPayload is SpaceIncomingCallPayload || callPayload is SpotIncomingCallPayload)
                    ReplySender.PostReplyAnswerAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
            };
            incomingCallNotification.Dismissed += (_, e) =>
            {
                timer?.Stop();
                // Only an explicit user dismissal counts as a reject. Timeouts and application
                // hides are ignored.
                if (e.Reason == ToastDismissalReason.UserCanceled)
                {
                    _notifier.Hide(incomingCallNotification);

                    if (callPayload is SpaceIncomingCallPayload || callPayload is SpotIncomingCallPayload)
                        ReplySender.PostReplyRejectAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
                }
            };
            timer.Start();
        }

        private void ShowIssueNotification(IssuePayload issuePayload)
        {
            // Unknown issue types leave the third line empty.
            string content = issuePayload.type switch
            {
                "space-issue-member-added" => issuePayload.createdBy + "から関係者に追加されました",
                "space-issue-comment-added" => issuePayload.createdBy + "から新着メッセージがあります",
                _ => ""
            };
            ToastNotification notification = ToToastNotification(
                new AppNotificationBuilder()
                    .SetScenario(AppNotificationScenario.Default)
                    .SetAudioEvent(AppNotificationSoundEvent.SMS)
                    .AddText(issuePayload.spaceName ?? "")
                    .AddText(issuePayload.issueTitle ?? "")
                    .AddText(content)
                    .AddButton(new AppNotificationButton("確認する"))
                    .BuildNotification());
            _notifier.Show(notification);
            notification.Activated += (_, _) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // Relative to the asset origin; spaceId 12, issueId 34 gives Asset +
                    // "#/spaces/12/issues/34".
                    string path = $"spaces/{issuePayload.spaceId}/issues/{issuePayload.issueId}";
                    if (_mainWindow == null)
                    {
                        StartWindow(path);
                        return;
                    }
                    // A minimized window is restored before activation so the navigated page
                    // becomes visible.
                    if (_mainWindow.WindowState == WindowState.Minimized)
                    {
                        _mainWindow.WindowState = WindowState.Normal;
                    }
                    _mainWindow.Activate();
                    _mainWindow.NavigateTo(path);
                });
            };
        }

        /// <summary>
        /// Converts through the XML payload so the WinRT ToastNotifier can show and hide the toast
        /// and raise Activated and Dismissed.
        /// </summary>
        private static ToastNotification ToToastNotification(AppNotification e)
        {
            var xmlDoc = new Windows.Data.Xml.Dom.XmlDocument();
            xmlDoc.LoadXml(e.Payload);
            return new ToastNotification(xmlDoc);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
