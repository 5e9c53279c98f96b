namespace CalviRia;

public partial class CallWindow : CalviRia.WebView.WebViewWindow
{
    public readonly string spaceId;
    public CallWindow(CalviRia.WebView.CallParams callParams)
    {
        // Each constructor calls Setup before subscribing to WindowContext; Setup returns at its
        // first await, so navigation finishes later.
        Setup($"call/s/{callParams.spaceId}");
        // When the page closes the call, the window closes with it.
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }

    public CallWindow(CalviRia.WebView.SpotCallParams spotCallParams)
    {
        // Query values are inserted unescaped, so a callerName containing & or # changes the URL.
        Setup($"call/sp/r?spaceId={spotCallParams.spaceId}&spotId={spotCallParams.spotId}&callerName={spotCallParams.callerName}");
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }
    
    public CallWindow(CalviRia.WebView.OutgoingCallParams outgoingCallParams)
    {
        Setup($"call/sp/p?spaceId={outgoingCallParams.spaceId}&target={outgoingCallParams.target}");
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }

    public CallWindow(CalviRia.WebView.IssueOutgoingCallParams issueOutgoingCallParams)
    {
        Setup($"call/v2/spots/prepare/contexts/issues/{issueOutgoingCallParams.issueId}");
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }

    public CallWindow(CalviRia.WebView.JoinSpotCallV2Params joinSpotV2CallParams)
    {
        Setup($"call/v2/spots/{joinSpotV2CallParams.spotId}/join");
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }

    public CallWindow(CalviRia.Notification.CallPayload payload)
    {
        // Payload types not listed here get no Setup call, so the window shows no page.
        switch (payload)
        {
            case CalviRia.Notification.SpaceIncomingCallPayload payload1:
                Setup($"call/s/{payload1.spaceId}/i/{payload1.notificationTrackingId}?t={payload1.notificationToken}");
                break;
            case CalviRia.Notification.SpotIncomingCallPayload payload1:
                Setup($"call/sp/r?spaceId={payload1.spaceId}&spotId={payload1.spotId}&callerName={payload1.callerName}");
                break;
            case CalviRia.Notification.IncomingSpotCallV2Payload payload1:
                Setup($"call/v2/spots/{payload1.spotId}/response?title={payload1.spotTitle}&callerName={payload1.callerName}");
                break;
        }
        WindowContext.Closed += (s, e) => Close();
        InitializeComponent();
    }
}
