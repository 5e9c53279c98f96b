/*
 * Posts how the user answered a call push to the notification service. Each public method fixes
 * one reply kind ("ringing", "answer", "missed" or "reject") and passes it on to PostReplyAsync,
 * along with the tracking id and notification token. PostReplyAsync builds the URL from
 * API_NOTIFICATION_URL and sends both values as a JSON object. A non-success status faults the
 * returned task, so a caller sees the failure only when it awaits.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CalviRia.Notification
{
    /// <summary>
    /// Tells the notification service how the user answered a call push. The notification token
    /// from the push is the authority, so no user token is sent.
    /// </summary>
    public static class ReplySender
    {
        /// <summary>
        /// One client serves every reply, so repeated posts reuse its connections instead of
        /// opening new ones.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public static Task PostReplyRingingAsync(string notificationTrackingId, string notificationToken)
        {
            return PostReplyAsync(notificationTrackingId, notificationToken, "ringing");
        }

        public static Task PostReplyAnswerAsync(string notificationTrackingId, string notificationToken)
        {
            return PostReplyAsync(notificationTrackingId, notificationToken, "answer");
        }

        public static Task PostReplyMissedAsync(string notificationTrackingId, string notificationToken)
        {
            return PostReplyAsync(notificationTrackingId, notificationToken, "missed");
        }

        public static Task PostReplyRejectAsync(string notificationTrackingId, string notificationToken)
        {
            return PostReplyAsync(notificationTrackingId, notificationToken, "reject");
        }

        private static async Task PostReplyAsync(string notificationTrackingId, string notificationToken, string reply)
        {
            // The tracking id is escaped so that it stays one path segment. For example, "a/b"
            // becomes "a%2Fb" and the service still sees a single id.
            string url = ConfigurationManager.AppSettings["API_NOTIFICATION_URL"]
                + "/notifications/" + Uri.EscapeDataString(notificationTrackingId) + "/replies";
            var body = new Dictionary<string, string>
            {
                ["notification-token"] = notificationToken,
                ["reply"] = reply
            };
            using HttpResponseMessage response = await Http.PostAsync(url, JsonContent.Create(body));
            // A non-2xx status throws HttpRequestException here, so a rejected reply is never
            // taken as sent.
            response.EnsureSuccessStatusCode();
        }
    }
}
