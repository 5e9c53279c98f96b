/*
 * Exercises SystemBrowser end to end on loopback. A fake xdg-open plays the browser, fetching the
 * start URL with curl and following redirects. The tests expect Success with the callback URL when
 * the request reaches the listener, and UnknownError for an empty or relative redirect URI. They
 * also expect Timeout on cancellation, with the port free afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalviRia.Auth;
using Duende.IdentityModel.OidcClient.Browser;
using Xunit;

namespace CalviRia.Tests
{
    public class SystemBrowserTests
    {
        /// <summary>
        /// Stands in for the system browser: an xdg-open first on PATH that requests the URL it is
        /// given and follows redirects, as a browser coming back from the provider would.
        /// </summary>
        static SystemBrowserTests()
        {
            // The static constructor runs once before the first test. Prepending this folder to
            // PATH puts the fake xdg-open ahead of any real one, and the ":" separator assumes a
            // Unix-style PATH.
            string dir = Path.Combine(Path.GetTempPath(), "calviria-browser");
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\nexec curl -s -L \"$1\" > /dev/null\n");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read back and released. The
        /// port stays free only until something else takes it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Theory]
        [InlineData("/callback?code=abc&state=xyz")]
        [InlineData("/v2/logout")]
        public async Task CallbackOnTheRedirectUriIsSuccess(string startPath)
        {
            int port = FreePort();
            // The start URL is on the redirect port itself, so curl's first request lands on the
            // listener. The response is therefore the start URL, and the /v2/logout row shows that
            // any path on that port counts.
            var options = new BrowserOptions($"http://127.0.0.1:{port}{startPath}", $"http://127.0.0.1:{port}/callback");

            BrowserResult result = await new SystemBrowser().InvokeAsync(options);

            Assert.Equal(BrowserResultType.Success, result.ResultType);
            Assert.Equal($"http://127.0.0.1:{port}{startPath}", result.Response);
        }

        [Theory]
        [InlineData("")]
        [InlineData("/callback")]
        public async Task MissingOrRelativeRedirectUriIsUnknownError(string endUrl)
        {
            // Nothing needs to listen on port 1 here. The test only checks that an empty or
            // scheme-less redirect URI gives UnknownError.
            var options = new BrowserOptions("http://127.0.0.1:1/authorize", endUrl);

            BrowserResult result = await new SystemBrowser().InvokeAsync(options);

            Assert.Equal(BrowserResultType.UnknownError, result.ResultType);
        }

        [Fact]
        public async Task CancellingTheWaitIsTimeoutAndFreesThePort()
        {
            int port = FreePort();
            // The browser lands somewhere that never reaches the listener.
            var options = new BrowserOptions($"http://127.0.0.1:{FreePort()}/authorize", $"http://127.0.0.1:{port}/callback");
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

            BrowserResult result = await new SystemBrowser().InvokeAsync(options, cts.Token);

            Assert.Equal(BrowserResultType.Timeout, result.ResultType);
            // Starting a listener on the same port throws if SystemBrowser still holds it. This
            // line passes only when cancellation has released the port.
            var again = new TcpListener(IPAddress.Loopback, port);
            again.Start();
            again.Stop();
        }
    }
}
