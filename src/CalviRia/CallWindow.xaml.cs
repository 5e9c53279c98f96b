/*
 * Maps each kind of call request or incoming call payload to a relative route in the web app and
 * loads it through the inherited Setup. Every constructor follows the same order: call Setup with
 * the route, subscribe to WindowContext.Closed so the page can close this native window, then call
 * InitializeComponent. Setup returns at its first await, so navigation finishes after the
 * constructor does.
 */
using CalviRia.Notification;
using CalviRia.WebView;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;

namespace CalviRia
{
    /// <summary>
    /// CallWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CallWindow : WebViewWindow
    {
        public readonly string spaceId;

        public CallWindow(CallParams callParams)
        {
            // The space id forms the path segment. For example, spaceId 42 gives the route
            // "call/s/42".
            Setup($"call/s/{callParams.spaceId}");
            // Page script raises Closed through the windowContext host object. Closing here also
            // runs OnClosed, which disposes the WebView2.
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }
        public CallWindow(SpotCallParams spotCallParams)
        {
            // The caller name is escaped, so an & or # in it can't change the URL.
            Setup($"call/sp/r?spaceId={spotCallParams.spaceId}&spotId={spotCallParams.spotId}&callerName={Uri.EscapeDataString(spotCallParams.callerName ?? "")}");
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }

        public CallWindow(OutgoingCallParams outgoingCallParams)
        {
            Setup($"call/sp/p?spaceId={outgoingCallParams.spaceId}&target={outgoingCallParams.target}");
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }

        public CallWindow(IssueOutgoingCallParams issueOutgoingCallParams)
        {
            // The issue id goes straight into the path. For example, issueId 7 gives
            // "call/v2/spots/prepare/contexts/issues/7".
            Setup($"call/v2/spots/prepare/contexts/issues/{issueOutgoingCallParams.issueId}");
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }
        
        public CallWindow(JoinSpotCallV2Params joinSpotV2CallParams)
        {
            Setup($"call/v2/spots/{joinSpotV2CallParams.spotId}/join");
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }

        public CallWindow(CallPayload payload)
        {
            // If the payload matches none of the three cases, Setup is never called. No WebView2
            // is added or navigated, but the Closed handler and InitializeComponent still run.
            switch (payload)
            {
                case SpaceIncomingCallPayload spacePayload:
                    // The tracking id goes in the path and the token in the t query parameter. For
                    // example, space "a", tracking id "b" and token "c" give "call/s/a/i/b?t=c".
                    Setup($"call/s/{spacePayload.spaceId}/i/{spacePayload.notificationTrackingId}?t={spacePayload.notificationToken}");
                    break;
                case SpotIncomingCallPayload spotPayload:
                    Setup($"call/sp/r?spaceId={spotPayload.spaceId}&spotId={spotPayload.spotId}&callerName={Uri.EscapeDataString(spotPayload.callerName ?? "")}");
                    break;
                case IncomingSpotCallV2Payload spotV2Payload:
                    // Both free-text values are escaped, and null becomes an empty string. For
                    // example, a null callerName yields "callerName=" with an empty value.
                    Setup($"call/v2/spots/{spotV2Payload.spotId}/response?title={Uri.EscapeDataString(spotV2Payload.spotTitle ?? "")}&callerName={Uri.EscapeDataString(spotV2Payload.callerName ?? "")}");
                    break;
            }
            WindowContext.Closed += (s, e) =>
            {
                Close();
            };
            InitializeComponent();
        }
    }
}
