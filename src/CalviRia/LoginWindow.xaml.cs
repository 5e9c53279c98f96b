/*
 * Runs the browser sign-in from a login window and reports success with the path given at
 * construction. Each click makes a new CancellationTokenSource and stores it in _loginCts. A
 * result is used only if its source is still the current one, so results from superseded clicks or
 * from a closed window are dropped silently. On success the window raises LoginSucceeded and
 * closes.
 */
using System.Windows.Media;

namespace CalviRia;

public partial class LoginWindow : Window
{
    private static readonly Brush StatusInfoBrush = new SolidColorBrush(Color.FromRgb(117, 117, 117));
    private static readonly Brush StatusErrorBrush = new SolidColorBrush(Color.FromRgb(153, 50, 50));

    private readonly string _path;
    private CancellationTokenSource? _loginCts;

    public event EventHandler<string>? LoginSucceeded;

    public LoginWindow(string path = "")
    {
        _path = path;
        InitializeComponent();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // 連打された場合は前回の待機を中断して新しい認証を始める
        var previous = _loginCts;
        var cts = new CancellationTokenSource();
        // The new source is stored before the old one is cancelled, so the cancelled call finds it
        // is no longer current and returns without touching the status.
        _loginCts = cts;
        previous?.Cancel();

        SetStatus("ブラウザで認証を完了してください…", StatusInfoBrush);
        bool success;
        try
        {
            success = await CalviRia.Auth.Client.LoginAsync(cts.Token);
        }
        catch (Exception ex)
        {
            // Only the current attempt shows its error; a superseded or closed attempt throws here
            // on cancellation and is ignored.
            if (ReferenceEquals(_loginCts, cts))
            {
                _loginCts = null;
                SetStatus("ログインに失敗しました: " + ex.Message, StatusErrorBrush);
            }
            return;
        }

        if (!ReferenceEquals(_loginCts, cts)) return;
        _loginCts = null;

        if (success)
        {
            LoginSucceeded?.Invoke(this, _path);
            Close();
        }
        else
        {
            SetStatus("ログインが完了しませんでした。もう一度「ブラウザでログイン」を押してください。", StatusInfoBrush);
        }
    }

    private void SetStatus(string message, Brush brush)
    {
        StatusText.Text = message;
        StatusText.Foreground = brush;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing the window stops a pending browser login from waiting forever. The source is
        // cleared first, so the pending call sees the close and discards its result.
        var cts = _loginCts;
        _loginCts = null;
        cts?.Cancel();
    }
}
