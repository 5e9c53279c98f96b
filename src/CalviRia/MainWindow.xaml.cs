/*
 * Hosts the main web app page and turns call requests raised by that page into separate CallWindow
 * instances. Each WindowContext event picks the CallWindow constructor that matches its argument
 * type, then shows and activates the new window. NavigateTo lets outside code move this same page
 * to another route.
 */
using Microsoft.Web.WebView2.Core;
using CalviRia.Auth;
using CalviRia.WebView;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalviRia
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : WebViewWindow
    {
        /// <summary>
        /// The default empty path loads the bare Origin, which is the app's root hash route.
        /// </summary>
        public MainWindow(string path = "")
        {
            Setup(path);
            // Subscriptions come after Setup starts, but events can only arrive once the page has
            // loaded and received the host objects.
            WindowContext.CallStarted += (s, e) =>
            {
                // Every event opens its own new window, and this class keeps no reference to it.
                // Activate brings the window to the foreground.
                CallWindow callWindow = new CallWindow(e);
                callWindow.Show();
                callWindow.Activate();
            };
            WindowContext.SpotCallJoined += (s, e) =>
            {
                CallWindow callWindow = new CallWindow(e);
                callWindow.Show();
                callWindow.Activate();
            };
            WindowContext.OutgoingCallStarted += (s, e) =>
            {
                CallWindow callWindow = new CallWindow(e);
                callWindow.Show();
                callWindow.Activate();
            };
            WindowContext.IssueOutgoingCallStarted += (s, e) =>
            {
                CallWindow callWindow = new CallWindow(e);
                callWindow.Show();
                callWindow.Activate();
            };
            WindowContext.JoinSpotCallV2Started += (s, e) =>
            {
                CallWindow callWindow = new CallWindow(e);
                callWindow.Show();
                callWindow.Activate();
            };

            InitializeComponent();
        }

        public void NavigateTo(string path)
        {
            // CoreWebView2 is null until Setup's EnsureCoreWebView2Async completes, so calling
            // this earlier fails.
            Navigate(path);
        }
    }
}
