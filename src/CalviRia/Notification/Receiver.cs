using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CalviRia.Auth;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Windows.PushNotifications;

namespace CalviRia.Notification
{
    /// <summary>
    /// Receives Windows push notifications and hands the push channel to the notification
    /// service. A failed channel request or hand-over leaves the app running without pushes.
    /// </summary>
    public class Receiver
    {
        private static readonly HttpClient Http = new HttpClient();
        private string? _channelUri;

        public event EventHandler<Payload>? PushReceived;

        /// <summary>
        /// The handler is subscribed before Register, so a push that starts the app reaches
        /// OnStartup's Push case and one that comes while it runs reaches PushReceived.
        /// </summary>
        public void Setup()
        {
            PushNotificationManager.Default.PushReceived += (s, e) => PushReceived?.Invoke(this, Payload.CreatePayload(e));
            PushNotificationManager.Default.Register();

            Client.Logined += async (s, e) => await SendChannelAsync();
            _ = CreateChannelAsync();
        }

        private async Task CreateChannelAsync()
        {
            try
            {
                var remoteId = Guid.Parse(ConfigurationManager.AppSettings["PUSH_REMOTE_ID"] ?? "");
                PushNotificationCreateChannelResult result = await PushNotificationManager.Default.CreateChannelAsync(remoteId);
                if (result.Status != PushNotificationChannelStatus.CompletedSuccess) return;
                _channelUri = result.Channel.Uri.ToString();
            }
            catch
            {
                return;
            }
            if (Client.IsAuthenticated) await SendChannelAsync();
        }

        private async Task SendChannelAsync()
        {
            if (_channelUri == null) return;
            try
            {
                RefreshTokenResult token = await Client.TokenResultTask();
                using var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["API_NOTIFICATION_URL"] + "/channels");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                request.Content = JsonContent.Create(new Dictionary<string, string> { ["channel-uri"] = _channelUri });
                using HttpResponseMessage response = await Http.SendAsync(request);
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                // Without the hand-over the service sends no pushes; the app runs on.
            }
        }
    }
}
