/*
 * Checks three WebView bridge objects. WindowContext must raise one event per call, carrying that
 * call's arguments. APIContext's JSON must hold the service URLs set in the tests' App.config, and
 * AuthContext must give no access token when there is no session.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using CalviRia.WebView;
using Xunit;

namespace CalviRia.Tests
{
    public class WebViewContextTests
    {
        [Fact]
        public void WindowContextRaisesAnEventForEachCall()
        {
            var context = new WindowContext();
            // Events are recorded into one list in order. This checks that each method raises only
            // its own event, in the order of the calls, with Close's event last.
            var raised = new List<string>();
            context.Closed += (s, e) => raised.Add("closed");
            context.CallStarted += (s, e) => raised.Add("call " + e.spaceId);
            context.SpotCallJoined += (s, e) => raised.Add($"spot {e.spaceId} {e.spotId} {e.callerName}");
            context.OutgoingCallStarted += (s, e) => raised.Add($"outgoing {e.spaceId} {e.target}");
            context.IssueOutgoingCallStarted += (s, e) => raised.Add("issue " + e.issueId);
            context.JoinSpotCallV2Started += (s, e) => raised.Add("v2 " + e.spotId);

            context.StartCall("s1");
            context.JoinSpotCall("s2", "p2", "Kato");
            context.StartOutgoingCall("s3", "u3");
            context.StartIssueOutgoingCall("i4");
            context.JoinSpotCallV2("p5");
            context.Close();

            Assert.Equal(new[] { "call s1", "spot s2 p2 Kato", "outgoing s3 u3", "issue i4", "v2 p5", "closed" }, raised);
        }

        [Fact]
        public void APIContextJsonCarriesTheConfiguredUrls()
        {
            // The JSON is read as a string-to-string dictionary. Any non-string value or missing
            // brace would fail this parse before the comparison runs.
            var json = JsonSerializer.Deserialize<Dictionary<string, string>>(new APIContext().GetAPIConfigJson())!;

            // These URLs must match App.config. The notification entry uses port 18431, the same
            // address that ReplySenderTests listens on.
            Assert.Equal(new Dictionary<string, string>
            {
                ["space"] = "http://127.0.0.1:18430/space",
                ["adminSpace"] = "http://127.0.0.1:18430/admin-space",
                ["userMgmt"] = "http://127.0.0.1:18430/user-management",
                ["squareCode"] = "http://127.0.0.1:18430/square-code",
                ["call"] = "http://127.0.0.1:18430/call",
                ["notification"] = "http://127.0.0.1:18431/notification",
                ["drawing"] = "http://127.0.0.1:18430/drawing",
            }, json);
        }

        [Fact]
        public async Task GetAccessTokenIsNullWithoutASession()
        {
            // Nothing signs in during the test run, so the token must be null rather than a stale
            // or empty string.
            Assert.Null(await new AuthContext().GetAccessToken());
        }
    }
}
