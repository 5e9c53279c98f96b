/*
 * Starts the WPF app as a single instance, sends each launch or activation to the right window,
 * and turns push payloads into toasts. The constructor hooks crash reporting, the push receiver,
 * logout (open a fresh start window, then close the old ones) and activations redirected from
 * later launches. OnStartup hands off to the running instance when it is not the primary one;
 * otherwise it sets up auth and branches on the activation kind. StartWindow picks the login or
 * main window from the auth state, and _mainWindow tracks the open main window until it closes. A
 * call toast rings for 30 seconds and then becomes a missed-call toast unless it is answered or
 * dismissed first.
 */
namespace CalviRia;

public partial class App : Application
{
    public App()
    {
        CalviRia.Telemetry.CrashReporter.Init();
        _receiver.Setup();
        _receiver.PushReceived += _receiver_PushReceived;

        ToastNotificationManagerCompat.OnActivated += toastArgs => { };

        CalviRia.Auth.Client.Logouted += (s, e) =>
        {
            // The open windows are copied first, so the window opened by StartWindow is not in the
            // list and stays open while the old ones close.
            List<Window> windows = new();
            foreach (Window window in Application.Current.Windows)
            {
                windows.Add(window);
            }

            StartWindow();

            foreach (Window window in windows)
            {
                window.Close();
            }
        };

        // 既存インスタンスを有効化するため、起動時にイベントを登録してアクティブインスタンスを取得する
            try
            {
                // If registration throws, the app still starts, but activations redirected from
                // later launches are not handled.
                AppInstance.GetCurrent().Activated += OnAppActivated;
            }
            catch { }
    }

        private void OnAppActivated(object? sender, AppActivationArguments e)
        {
            // Dispatcher の処理
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The tracked main window wins; failing that, any open window, such as the login
                // window, is raised; a new start window opens only when none is open.
                var window = _mainWindow ?? Application.Current.Windows.OfType<Window>().FirstOrDefault();
                if (window is not null)
                {
                    // ウィンドウを前面に
                    BringToFront(window);
                }
                else
                {
                    StartWindow();
                }
            }));
        }

    protected async override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second launch hands its activation to the running instance, which raises Activated
        // there, and ends.
        var mainInstance = AppInstance.FindOrRegisterForKey("CalviRia");
        if (!mainInstance.IsCurrent)
        {
            await mainInstance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
            Shutdown();
            return;
        }
        // Auth is set up before any window is chosen, since StartWindow branches on
        // IsAuthenticated.
        await CalviRia.Auth.Client.Setup();
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        switch (args.Kind)
        {
            case ExtendedActivationKind.Push:
                // A push launch opens no main window: call and issue payloads each get a toast,
                // and any other payload type shows nothing.
                var pushArgs = global::WinRT.CastExtensions.As<PushNotificationReceivedEventArgs>(args.Data);
                var notificationPayload = Notification.Payload.CreatePayload(pushArgs);
                switch (notificationPayload)
                {
                    case Notification.CallPayload callPayload:
                        StartIncomingCallWindow(callPayload);
                        break;
                    case Notification.IssuePayload issuePayload:
                        ShowIssueNotification(issuePayload);
                        break;
                }
                break;
            case ExtendedActivationKind.AppNotification:
                // do nothing
                break;
            default:
                StartWindow();
                break;
        }
    }

    private void StartWindow(string path = "")
    {
        if (!CalviRia.Auth.Client.IsAuthenticated)
        {
            LoginWindow loginWindow = new LoginWindow(path);
            loginWindow.LoginSucceeded += (s, p) => ShowMainWindow(p);
            loginWindow.Show();
            // Deferring to ApplicationIdle lets the Show finish before the window is raised.
            Dispatcher.BeginInvoke(new Action(() => BringToFront(loginWindow)), DispatcherPriority.ApplicationIdle);
        }
        else
            ShowMainWindow(path);
    }

    private void ShowMainWindow(string path = "")
    {
        _mainWindow = new MainWindow(path);
        // Clearing the field on close makes activation and issue-toast clicks fall back to
        // StartWindow.
        _mainWindow.Closed += (s, e) => _mainWindow = null;
        _mainWindow.Show();
        // The local copy keeps the deferred call on this window even if _mainWindow is cleared or
        // replaced before it runs.
        var window = _mainWindow;
        Dispatcher.BeginInvoke(new Action(() => BringToFront(window)), DispatcherPriority.ApplicationIdle);
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Topmost を一時的に使って前面へ持ってくる
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    private void StartIncomingCallWindow(Notification.CallPayload callPayload)
    {
        // The title comes from the payload type, e.g. a V2 spot call uses spotTitle; a null name
        // or an unknown type gives an empty title.
        var title = callPayload switch
        {
            Notification.SpaceIncomingCallPayload spaceIncomingCallPayload => spaceIncomingCallPayload.spaceName ?? "",
            Notification.SpotIncomingCallPayload spotIncomingCallPayload => spotIncomingCallPayload.spaceName ?? "",
            Notification.IncomingSpotCallV2Payload incomingSpotCallV2Payload => incomingSpotCallV2Payload.spotTitle ?? "",
            _ => "",
        };
        var notification = new AppNotificationBuilder()
                .SetScenario(AppNotificationScenario.IncomingCall)
                .SetAudioEvent(
                    AppNotificationSoundEvent.Call,
                    AppNotificationAudioLooping.Loop
                )
                .SetGroup(callPayload.notificationTrackingId)
                .AddText(title)
                .AddText("発信者名 - " + callPayload.callerName)
                .AddText("通話に呼ばれています")
                .AddButton(new AppNotificationButton("応答する")
                .SetToolTip("呼び出しに応答する")
                )
                .BuildNotification();
        var incomingCallNotification = ToToastNotification(notification);
        _notifier.Show(incomingCallNotification);

        // Ringing is reported for every call payload type, while answer, missed and reject replies
        // below go only for space and spot calls; the call is not awaited.
        Notification.ReplySender.PostReplyRingingAsync(callPayload.notificationTrackingId, callPayload.notificationToken);

        // If neither Activated nor a dismissal stops this timer within 30 seconds, the ringing
        // toast is hidden and a missed-call toast replaces it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, __) =>
        {
            timer.Stop();
            _notifier.Hide(incomingCallNotification);

            var missedCallNotification = ToToastNotification(new AppNotificationBuilder()
                .AddText(title)
                .AddText(callPayload.callerName + "から着信がありました")
                .BuildNotification());

            _notifier.Show(missedCallNotification);
            switch (callPayload)
            {
                case Notification.SpaceIncomingCallPayload _:
                case Notification.SpotIncomingCallPayload _:
                    Notification.ReplySender.PostReplyMissedAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
                    break;
            }
        };

        incomingCallNotification.Activated += (_, __) =>
        {
            // Stopping the timer keeps the missed-call toast from following an answered call.
            timer.Stop();
            // The window is created through the Dispatcher because this event is raised by the
            // toast system.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var window = new CallWindow(callPayload);
                window.Show();
                window.Activate();
            }));
            switch (callPayload)
            {
                case Notification.SpaceIncomingCallPayload _:
                case Notification.SpotIncomingCallPayload _:
                    Notification.ReplySender.PostReplyAnswerAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
                    break;
            }
        };

        incomingCallNotification.Dismissed += (_, e) =>
        {
            timer.Stop();

            // Only a user cancel counts as a rejection; any other dismissal reason just stops the
            // timer.
            if (e.Reason == ToastDismissalReason.UserCanceled)
            {
                _notifier.Hide(incomingCallNotification);
                switch (callPayload)
                {
                    case Notification.SpaceIncomingCallPayload _:
                    case Notification.SpotIncomingCallPayload _:
                        Notification.ReplySender.PostReplyRejectAsync(callPayload.notificationTrackingId, callPayload.notificationToken);
                        break;
                }
            }
        };


        timer.Start();
    }

    private void ShowIssueNotification(Notification.IssuePayload issuePayload)
    {
        // For example, a member-added payload with createdBy "A" gives "Aから関係者に追加されました"; unknown
        // issue types get an empty line.
        var message = issuePayload switch
        {
            Notification.SpaceIssueMemberAddedPayload a => a.createdBy + "から関係者に追加されました",
            Notification.SpaceIssueCommentAddedPayload a => FormatIssueComment(a.createdBy, a.issueComment),
            _ => "",
        };
        var notification = ToToastNotification(new AppNotificationBuilder()
            .SetScenario(AppNotificationScenario.Default)
            .SetAudioEvent(AppNotificationSoundEvent.SMS)
            .AddText(issuePayload.spaceName ?? "")
            .AddText(issuePayload.issueTitle ?? "")
            .AddText(message)
            .AddButton(new AppNotificationButton("確認する")).BuildNotification());
        _notifier.Show(notification);

        notification.Activated += (_, __) =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
        {
            // For example, spaceId 5 and issueId 12 give "spaces/5/issues/12".
            var path = "spaces/" + issuePayload.spaceId + "/issues/" + issuePayload.issueId;
            if (_mainWindow == null)
            {
                StartWindow(path); // MainWindows が存在しない場合起動
            }
            else
            {
                if (_mainWindow.WindowState == WindowState.Minimized)
                {
                    _mainWindow.WindowState = WindowState.Normal;
                }

                _mainWindow.Activate();
                _mainWindow.NavigateTo(path);
            }
        }));
        };
    }

    private static string FormatIssueComment(string createdBy, string comment)
    {
        // With no comment text, only the author name is returned, with no trailing newline.
        if (string.IsNullOrEmpty(comment))
            return createdBy ?? "";

        // 改行を半角スペースに置き換え
        var singleLine = comment.Replace("\n", " ");

        // 100文字を超える場合は "..." を付ける
        if (singleLine.Length > 100)
        {
            singleLine = singleLine.Substring(0, 100) + "...";
        }

        return createdBy + "\n" + singleLine;
    }

    /// <summary>
    /// The AppNotification's XML payload is reloaded as a classic ToastNotification, so _notifier
    /// can show and hide it and its Activated and Dismissed events can be handled.
    /// </summary>
    private static ToastNotification ToToastNotification(Microsoft.Windows.AppNotifications.AppNotification appNotification)
    {
        global::Windows.Data.Xml.Dom.XmlDocument toastXml = new global::Windows.Data.Xml.Dom.XmlDocument();
        toastXml.LoadXml(appNotification.Payload);
        return new ToastNotification(toastXml);
    }
}
