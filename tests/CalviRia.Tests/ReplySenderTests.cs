/*
 * Runs each ReplySender method against an HttpListener standing in for the notification service.
 * It checks the method, path and JSON body that arrive.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using CalviRia.Notification;
using Xunit;

namespace CalviRia.Tests
{
    public class ReplySenderTests
    {
        /// <summary>
        /// The notification service's part is played by a listener on the address that the tests'
        /// App.config gives as API_NOTIFICATION_URL.
        /// </summary>
        [Theory]
        [InlineData("ringing")]
        [InlineData("answer")]
        [InlineData("missed")]
        [InlineData("reject")]
        public async Task EachReplyPostsItsKindWithTheToken(string reply)
        {
            // Maps the theory's reply kind to its method. Any other value falls to reject, which
            // covers the "reject" row.
            Func<string, string, Task> post = reply switch
            {
                "ringing" => ReplySender.PostReplyRingingAsync,
                "answer" => ReplySender.PostReplyAnswerAsync,
                "missed" => ReplySender.PostReplyMissedAsync,
                _ => ReplySender.PostReplyRejectAsync,
            };
            using var service = new HttpListener();
            service.Prefixes.Add("http://127.0.0.1:18431/notification/");
            service.Start();

            // The listener is started before the post, so the request is queued for
            // GetContextAsync. The ten-second limit stops a request that never arrives from
            // hanging the test.
            Task sent = post("tr-" + reply, "token-" + reply);
            HttpListenerContext context = await service.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // The post cannot finish until the response is closed. Awaiting sent before this line
            // would wait forever.
            context.Response.Close();
            await sent;

            Assert.Equal("POST", context.Request.HttpMethod);
            // The path starts with /notification because the configured base URL carries that
            // segment. The tracking id then fills a single segment.
            Assert.Equal($"/notification/notifications/tr-{reply}/replies", context.Request.Url!.AbsolutePath);
            using JsonDocument json = JsonDocument.Parse(body);
            Assert.Equal("token-" + reply, json.RootElement.GetProperty("notification-token").GetString());
            Assert.Equal(reply, json.RootElement.GetProperty("reply").GetString());
        }
    }
}
