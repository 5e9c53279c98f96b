/*
 * A COM-visible object whose public methods let an outside caller request window and call actions.
 * Each call-related method wraps its arguments in a small params object and raises the matching
 * event, leaving the actual work to subscribers; with no subscriber the call does nothing.
 * OpenAdminPage and GetWebAppUrl read the WEB_APP_URL app setting directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalviRia.WebView
{
    /// <summary>
    /// AutoDual generates a dual interface for the class, so COM clients can bind to its public
    /// members by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WindowContext {
        public event EventHandler? Closed;
        public event EventHandler<CallParams>? CallStarted;
        public event EventHandler<SpotCallParams>? SpotCallJoined;
        public event EventHandler<OutgoingCallParams>? OutgoingCallStarted;
        public event EventHandler<IssueOutgoingCallParams>? IssueOutgoingCallStarted;
        public event EventHandler<JoinSpotCallV2Params>? JoinSpotCallV2Started;

        public WindowContext()
        {

        }

        public void Close()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        public void StartCall(string spaceId)
        {
            CallStarted?.Invoke(this, new CallParams(spaceId));
        }

        public void JoinSpotCall(string spaceId, string spotId, string callerName)
        {
            SpotCallJoined?.Invoke(this, new SpotCallParams(spaceId, spotId, callerName));
        }

        public void StartOutgoingCall(string spaceId, string target)
        {
            OutgoingCallStarted?.Invoke(this, new OutgoingCallParams(spaceId, target));
        }

        public void StartIssueOutgoingCall(string issueId)
        {
            IssueOutgoingCallStarted?.Invoke(this, new IssueOutgoingCallParams(issueId));
        }

        public void JoinSpotCallV2(string spotId)
        {
            JoinSpotCallV2Started?.Invoke(this, new JoinSpotCallV2Params(spotId));
        }

        public void OpenAdminPage()
        {
            // Builds WEB_APP_URL + "/" + orgName + "/admin". For example, base B and org o1 give
            // B/o1/admin. A null account or a missing setting joins in as empty text, giving
            // B//admin or /o1/admin. UseShellExecute hands the result to the shell's default
            // handler.
            Process.Start(new ProcessStartInfo()
            {
                FileName = ConfigurationManager.AppSettings["WEB_APP_URL"] + "/" + Auth.Client.Account?.orgName + "/admin",
                UseShellExecute = true
            });
        }

        public string? GetWebAppUrl()
        {
            return ConfigurationManager.AppSettings["WEB_APP_URL"];
        }
    }

    /// <summary>
    /// SpotCallParams and OutgoingCallParams extend this class and so carry spaceId; the issue and
    /// spot-v2 params stand alone without it.
    /// </summary>
    public class CallParams(string spaceId)
    {
        public readonly string spaceId = spaceId;
    }

    public class SpotCallParams(string spaceId, string spotId, string callerName) : CallParams(spaceId)
    {
        public readonly string spotId = spotId;
        public readonly string callerName = callerName;
    }

    public class OutgoingCallParams(string spaceId, string target) : CallParams(spaceId)
    {
        public readonly string target = target;
    }

    public class IssueOutgoingCallParams(string issueId)
    {
        public readonly string issueId = issueId;
    }

    public class JoinSpotCallV2Params(string spotId)
    {
        public readonly string spotId = spotId;
    }
}
