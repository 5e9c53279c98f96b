using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;

namespace CalviRia.Auth
{
    /// <summary>
    /// The signed-in session with the OpenID Connect provider. The refresh token is kept in a file
    /// under LocalApplicationData, protected for the current Windows user, so a later start
    /// restores the session. No ConfigureAwait(false): App's Logouted handler closes windows, so
    /// Client continues on the caller's context.
    /// </summary>
    public static class Client
    {
        private static readonly string TokenPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviRia", "refresh_token.bin");

        private static OidcClient? _oidcClient;
        private static string? _refreshToken;
        private static string? _identityToken;
        private static Task<RefreshTokenResult>? _tokenResultTask;

        public static Account? Account { get; private set; }
        public static bool IsAuthenticated => Account != null;

        /// <summary>
        /// Raised when a session starts: a sign-in, or a session that Setup restored.
        /// </summary>
        public static event EventHandler? Logined;
        public static event EventHandler? Logouted;

        public static async Task Setup()
        {
            string redirectUri = ConfigurationManager.AppSettings["AUTH0_REDIRECT_URI"] ?? "";
            _oidcClient = new OidcClient(new OidcClientOptions
            {
                Authority = $"https://{ConfigurationManager.AppSettings["AUTH0_DOMAIN"]}/",
                ClientId = ConfigurationManager.AppSettings["AUTH0_CLIENT_ID"],
                Scope = "openid profile email offline_access",
                RedirectUri = redirectUri,
                PostLogoutRedirectUri = redirectUri,
                Browser = new SystemBrowser()
            });

            if (!File.Exists(TokenPath)) return;
            try
            {
                _refreshToken = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser));
                await UpdateUserInfo();
            }
            catch
            {
                // A saved token that no longer refreshes leaves the user signed out (UpdateUserInfo
                // sets Account last), so the start shows sign-in.
                return;
            }
            Logined?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// False on an error result, which includes a cancelled or timed-out browser.
        /// </summary>
        public static async Task<bool> LoginAsync(CancellationToken cancellationToken = default)
        {
            LoginResult result = await _oidcClient!.LoginAsync(new LoginRequest
            {
                FrontChannelExtraParameters = new Parameters
                {
                    { "audience", ConfigurationManager.AppSettings["AUTH0_AUDIENCE"] ?? "" }
                }
            }, cancellationToken);
            if (result.IsError) return false;

            _refreshToken = result.RefreshToken;
            _identityToken = result.IdentityToken;
            _tokenResultTask = null;
            SaveRefreshToken();
            Account = new Account(result.User.Claims);
            Logined?.Invoke(null, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// One refresh is shared by all callers while its access token is valid. A new one starts
        /// when forced, when the last one failed, or when its access token has expired.
        /// </summary>
        public static Task<RefreshTokenResult> TokenResultTask(bool forceRefresh = false)
        {
            Task<RefreshTokenResult>? task = _tokenResultTask;
            if (forceRefresh || task == null || (task.IsCompleted
                && (!task.IsCompletedSuccessfully || task.Result.IsError || task.Result.AccessTokenExpiration <= DateTimeOffset.Now)))
            {
                task = _tokenResultTask = RefreshAsync();
            }
            return task;
        }

        private static async Task<RefreshTokenResult> RefreshAsync()
        {
            if (_oidcClient == null || _refreshToken == null)
                return new RefreshTokenResult { Error = "Not signed in." };

            RefreshTokenResult result = await _oidcClient.RefreshTokenAsync(_refreshToken);
            if (!result.IsError)
            {
                _identityToken = result.IdentityToken ?? _identityToken;
                // A rotated refresh token replaces the saved one.
                if (!string.IsNullOrEmpty(result.RefreshToken) && result.RefreshToken != _refreshToken)
                {
                    _refreshToken = result.RefreshToken;
                    SaveRefreshToken();
                }
            }
            return result;
        }

        public static async Task UpdateUserInfo()
        {
            RefreshTokenResult token = await TokenResultTask();
            if (token.IsError) throw new InvalidOperationException(token.Error);
            UserInfoResult userInfo = await _oidcClient!.GetUserInfoAsync(token.AccessToken);
            if (userInfo.IsError) throw new InvalidOperationException(userInfo.Error);
            Account = new Account(userInfo.Claims);
        }

        public static async Task LogoutAsync()
        {
            try
            {
                await _oidcClient!.LogoutAsync(new LogoutRequest { IdTokenHint = _identityToken });
            }
            catch
            {
                // The page's Logout can't wait for this, so a provider without a logout endpoint
                // still ends the session here instead of bringing the app down.
            }
            _refreshToken = null;
            _identityToken = null;
            _tokenResultTask = null;
            File.Delete(TokenPath);
            Account = null;
            Logouted?.Invoke(null, EventArgs.Empty);
        }

        private static void SaveRefreshToken()
        {
            if (_refreshToken == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllBytes(TokenPath,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(_refreshToken), null, DataProtectionScope.CurrentUser));
        }
    }
}
