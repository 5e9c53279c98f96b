/*
 * Base window that embeds a WebView2 and loads hash routes of the configured asset site. It
 * exposes the auth, api and windowContext host objects only while the page is on that site's
 * scheme, host and port. Subclasses call Setup once from their constructor and Navigate for later
 * route changes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CalviRia.Auth;
using System;
using System.Configuration;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalviRia.WebView
{
    public class WebViewWindow : Window
    {
        /// <summary>
        /// For example, an Asset of "A/" and the path "call/s/1" navigate to "A/#/call/s/1".
        /// </summary>
        private string Origin => Asset + "#/";
        private readonly WebView2 View = new WebView2();
        /// <summary>
        /// A missing setting gives an empty string. IsAssetOrigin then returns false for every
        /// page, so no host objects are ever added.
        /// </summary>
        private readonly string Asset = ConfigurationManager.AppSettings["APP_ASSET_URL"] ?? "";
        private readonly AuthContext authContext = new AuthContext();
        private readonly APIContext apiContext = new APIContext();
        protected readonly WindowContext WindowContext = new WindowContext();
        /// <summary>
        /// Tracks whether the objects are present, so removal runs only once per addition.
        /// </summary>
        private bool hostObjectsAdded;
        public WebViewWindow() { }

        protected async void Setup(string path = "")
        {
            // The WebView2 becomes the window's content before its async initialization starts.
            AddChild(View);
            await View.EnsureCoreWebView2Async(null);
            View.CoreWebView2.NavigationStarting += (s, e) =>
            {
                // Objects are removed as soon as navigation toward another origin begins, not
                // after that page has loaded.
                if (!IsAssetOrigin(e.Uri)) RemoveHostObjects();
            };
            View.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                // This checks the Source where navigation actually ended, which can differ from
                // the URI seen in NavigationStarting.
                if (!IsAssetOrigin(View.CoreWebView2.Source))
                {
                    RemoveHostObjects();
                    return;
                }
                // Host objects are added after every completed navigation that stays on the asset
                // origin.
                View.CoreWebView2.AddHostObjectToScript("auth", authContext);
                View.CoreWebView2.AddHostObjectToScript("api", apiContext);
                View.CoreWebView2.AddHostObjectToScript("windowContext", WindowContext);
                hostObjectsAdded = true;
            };
            View.CoreWebView2.Navigate(Origin + path);
        }

        private bool IsAssetOrigin(string uri)
        {
            if (!Uri.TryCreate(Asset, UriKind.Absolute, out Uri? asset)) return false;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? target)) return false;
            // Only scheme, host and port are compared, ignoring case, so any path on the asset
            // server counts as the asset origin.
            return Uri.Compare(asset, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private void RemoveHostObjects()
        {
            // Skips the calls when nothing was added, such as during a first navigation off the
            // asset origin.
            if (!hostObjectsAdded) return;
            View.CoreWebView2.RemoveHostObjectFromScript("auth");
            View.CoreWebView2.RemoveHostObjectFromScript("api");
            View.CoreWebView2.RemoveHostObjectFromScript("windowContext");
            hostObjectsAdded = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The WebView2 is disposed only after the base close handling has run.
            View.Dispose();
        }
        protected void Navigate(string path)
        {
            View.CoreWebView2.Navigate(Origin + path);
        }
    }
}
