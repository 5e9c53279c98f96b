namespace CalviRia;

public partial class MainWindow : CalviRia.WebView.WebViewWindow
{
    public MainWindow(string path = "")
    {
        Setup(path);
        // Every call kind the page starts opens its own window; MainWindow does not keep track of
        // them.
        WindowContext.CallStarted += (s, e) => {
            var window = new CallWindow(e);
            window.Show();
            window.Activate();
        };
        WindowContext.SpotCallJoined += (s, e) => {
            var window = new CallWindow(e);
            window.Show();
            window.Activate();
        };
        WindowContext.OutgoingCallStarted += (s, e) => {
            var window = new CallWindow(e);
            window.Show();
            window.Activate();
        };
        WindowContext.IssueOutgoingCallStarted += (s, e) => {
            var window = new CallWindow(e);
            window.Show();
            window.Activate();
        };
        WindowContext.JoinSpotCallV2Started += (s, e) => {
            var window = new CallWindow(e);
            window.Show();
            window.Activate();
        };
        InitializeComponent();
    }

    public void NavigateTo(string path)
    {
        Navigate(path);
    }
}
