using System.Windows.Interop;

namespace CalviRia.WebView
{
    public class APIContext
    {
        [JsonInclude]
        public readonly string space = System.Configuration.ConfigurationManager.AppSettings["API_SPACE_URL"]!;
        [JsonInclude]
        public readonly string adminSpace = System.Configuration.ConfigurationManager.AppSettings["API_ADMIN_SPACE_URL"]!;
        [JsonInclude]
        public readonly string userMgmt = System.Configuration.ConfigurationManager.AppSettings["API_USER_MANAGEMENT_URL"]!;
        [JsonInclude]
        public readonly string squareCode = System.Configuration.ConfigurationManager.AppSettings["API_SQUARE_CODE_URL"]!;
        [JsonInclude]
        public readonly string call = System.Configuration.ConfigurationManager.AppSettings["API_CALL_URL"]!;
        [JsonInclude]
        public readonly string notification = System.Configuration.ConfigurationManager.AppSettings["API_NOTIFICATION_URL"]!;
        [JsonInclude]
        public readonly string drawing = System.Configuration.ConfigurationManager.AppSettings["API_DRAWING_URL"]!;
        public string GetAPIConfigJson()
        {
            return JsonSerializer.Serialize(this);
        }
    }

    public class AuthContext
    {
        // idTokenをそのまま返さず、扱いやすい account object にして返す
        public string? GetUser()
        {
            if (CalviRia.Auth.Client.Account == null) return null;
            var account = CalviRia.Auth.Client.Account;
            var options = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) // 日本語をエンコードしない
            };
            return JsonSerializer.Serialize(account, options);
        }

        public async Task<string?> GetAccessToken()
        {
            try
            {
                var result = await CalviRia.Auth.Client.TokenResultTask(false);
                return result.AccessToken;
            }
            catch
            {
                // Any token failure is returned to the script as null instead of an exception.
                return null;
            }
        }

        public async void Logout()
        {
            await CalviRia.Auth.Client.LogoutAsync();
        }

        public async Task UpdateUserInfo()
        {
            await CalviRia.Auth.Client.UpdateUserInfo();

        }
    }

    public class WebViewWindow : Window
    {
        private string Origin { get => Asset + "#/"; }
        /// <summary>
        /// An empty or relative value makes IsAppOrigin always false, so the host objects are never
        /// added.
        /// </summary>
        private readonly string? Asset = System.Configuration.ConfigurationManager.AppSettings["APP_ASSET_URL"] ?? "";
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 View = new Microsoft.Web.WebView2.Wpf.WebView2();
        private readonly AuthContext authContext = new AuthContext();
        private readonly APIContext apiContext = new APIContext();
        protected readonly WindowContext WindowContext = new WindowContext();
        private bool hostObjectsAdded;

        public WebViewWindow() { }

        protected async void Setup(string path = "")
        {
            AddChild(View);
            await View.EnsureCoreWebView2Async();

            // Host objects are removed before navigating to another origin, so outside pages
            // cannot call auth or api.
            View.CoreWebView2.NavigationStarting += (s, e) =>
            {
                if (hostObjectsAdded && !IsAppOrigin(e.Uri))
                {
                    View.CoreWebView2.RemoveHostObjectFromScript("auth");
                    View.CoreWebView2.RemoveHostObjectFromScript("api");
                    View.CoreWebView2.RemoveHostObjectFromScript("windowContext");
                    hostObjectsAdded = false;
                }
            };

            // Handlers are attached before and after this call; NavigationCompleted is raised
            // after the await, so the first completion is still seen.
            View.CoreWebView2.Navigate(Origin + path);

            View.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                // Objects are added again after every app-origin navigation, once the checks show
                // the page is from the app.
                if (!IsAppOrigin(View.CoreWebView2.Source)) return;
                View.CoreWebView2.AddHostObjectToScript("auth", authContext);
                View.CoreWebView2.AddHostObjectToScript("api", apiContext);
                View.CoreWebView2.AddHostObjectToScript("windowContext", WindowContext);
                hostObjectsAdded = true;
            };

        }

        private bool IsAppOrigin(string? uri)
        {
            return Uri.TryCreate(Asset, UriKind.Absolute, out var asset)
                && Uri.TryCreate(uri, UriKind.Absolute, out var target)
                && Uri.Compare(asset, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposing releases the browser process for this window.
            View.Dispose();
        }

        protected void Navigate(string path)
        {
            View.CoreWebView2.Navigate(Origin + path);
        }
    }
}
