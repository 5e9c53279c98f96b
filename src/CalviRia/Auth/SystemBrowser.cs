/*
 * Runs the OIDC client's browser step: it opens the start URL in the system browser and waits on a
 * local loopback listener for the redirect back. The redirect URI comes from the options' end URL
 * or, failing that, app settings, and its port sets where the listener binds. Failures during the
 * wait come back as BrowserResult values rather than thrown exceptions.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient.Browser;

namespace CalviRia.Auth
{
    public class SystemBrowser : IBrowser
    {
        private const int DefaultTimeoutSeconds = 300; // 5分

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            // A non-blank EndUrl always wins, and the app setting is only the fallback.
            string redirectUri = !string.IsNullOrWhiteSpace(options.EndUrl)
    ? options.EndUrl
    : ConfigurationManager.AppSettings["AUTH0_REDIRECT_URI"];

            // The listener port is taken from this URI, so a blank or relative value fails here,
            // before any browser is opened.
            if (string.IsNullOrWhiteSpace(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri uri))
            {
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "AUTH0_REDIRECT_URI が不正、または未設定です。" };
            }

            // A case-insensitive substring check, used only to decide whether an empty callback
            // counts as success.
            bool isLogout = options.StartUrl.Contains("/logout", StringComparison.OrdinalIgnoreCase);

            // Linking means either the caller's token or the 300-second limit ends the wait, and
            // both are reported as Timeout below.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(DefaultTimeoutSeconds));

            try
            {
                // The listener is created before the browser opens, so it exists by the time the
                // redirect can arrive.
                using var listener = new LoopbackHttpListener(uri.Port);
                OpenBrowser(options.StartUrl);

                string response = await listener.WaitForCallbackAsync(timeoutCts.Token);

                // ログアウトの場合は空レスポンスも許可
                if (!isLogout && string.IsNullOrWhiteSpace(response))
                {
                    return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "空のレスポンスを受信しました。" };
                }

                return new BrowserResult { Response = response, ResultType = BrowserResultType.Success };
            }
            catch (OperationCanceledException)
            {
                return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "ブラウザでの認証がタイムアウト、またはキャンセルされました。" };
            }
            catch (Exception ex)
            {
                // Any other exception becomes UnknownError that keeps only its message.
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
            }
        }

        public static void OpenBrowser(string url)
        {
            try
            {
                // Shell execution hands the URL to the operating system's default handler for it.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Fallback when shell execution fails: quotes become %22, and the quoted URL keeps
                // cmd from splitting it at its query separators.
                var startupInfo = new ProcessStartInfo("cmd", $"/c start \"\" \"{url.Replace("\"", "%22")}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startupInfo);
            }
        }
    }
}
