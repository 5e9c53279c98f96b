using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalviRia.Auth
{
    /// <summary>
    /// Receives the browser's redirect on 127.0.0.1. A plain socket listener is used because
    /// http.sys's HttpListener needs a URL reservation that a normal user doesn't have.
    /// </summary>
    public class LoopbackHttpListener : IDisposable
    {
        private const string ClosePage = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>認証が完了しました。このウィンドウを閉じてください。</body></html>";

        private readonly int _port;
        private readonly TcpListener _listener;

        public LoopbackHttpListener(int port)
        {
            _port = port;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        /// <summary>
        /// Returns the first request's URL with its query, as OidcClient's response processing
        /// takes it. Cancellation stops listening at once, so a new attempt can take the port.
        /// </summary>
        public async Task<string> WaitForCallbackAsync(CancellationToken cancellationToken)
        {
            TcpClient client;
            using (cancellationToken.Register(_listener.Stop))
            {
                try
                {
                    client = await _listener.AcceptTcpClientAsync(cancellationToken);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            using (client)
            {
                NetworkStream stream = client.GetStream();
                // Request line: "GET /callback?code=...&state=... HTTP/1.1".
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                string requestLine = await reader.ReadLineAsync(cancellationToken) ?? "";
                string[] parts = requestLine.Split(' ');
                string callback = parts.Length > 1 ? $"http://127.0.0.1:{_port}{parts[1]}" : "";

                byte[] body = Encoding.UTF8.GetBytes(ClosePage);
                byte[] header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header, cancellationToken);
                await stream.WriteAsync(body, cancellationToken);

                return callback;
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
