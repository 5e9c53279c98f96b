/*
 * Reports unhandled exceptions to Application Insights. Init runs once per process: it reads the
 * connection string from app settings and builds a TelemetryClient tagged with role name, package
 * version, a fresh session id and OS description. It then hooks the AppDomain and WPF dispatcher
 * unhandled-exception events. Each handler tracks the exception with source and account
 * properties, then flushes with a two-second limit. Without a connection string the handlers are
 * still hooked but _client stays null, so tracking and flushing return at once.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Windows;

namespace CalviRia.Telemetry
{
    internal static class CrashReporter
    {
        private static TelemetryClient? _client;
        /// <summary>
        /// This is set before any setup work, so a second Init call returns even if the first ended
        /// without a client.
        /// </summary>
        private static bool _initialized;

        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            var connectionString = ConfigurationManager.AppSettings["APP_INSIGHTS_CONNECTION_STRING"];
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                RegisterHandlers();
                return;
            }

            var channel = new ServerTelemetryChannel();
            var configuration = new TelemetryConfiguration
            {
                ConnectionString = connectionString,
                TelemetryChannel = channel
            };
            // Initialize gives the channel the configuration it belongs to before the client
            // starts sending through it.
            channel.Initialize(configuration);

            _client = new TelemetryClient(configuration);
            _client.Context.Cloud.RoleName = "CalviRia.Desktop";
            _client.Context.Component.Version = GetAppVersion();
            // A new GUID on each Init, so all crashes from one process run share one session id.
            _client.Context.Session.Id = Guid.NewGuid().ToString();
            _client.Context.GlobalProperties["OSVersion"] = RuntimeInformation.OSDescription;

            RegisterHandlers();
        }

        private static string GetAppVersion()
        {
            try
            {
                // Package.Current throws when the app runs without package identity, and the catch
                // turns that into "unknown".
                var version = Windows.ApplicationModel.Package.Current.Id.Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return "unknown";
            }
        }

        private static Dictionary<string, string> BuildProperties(string source)
        {
            var properties = new Dictionary<string, string>
            {
                ["Source"] = source,
            };

            // When Auth.Client.Account is null only Source is sent; otherwise sub and orgId are
            // added.
            var account = Auth.Client.Account;
            if (account != null)
            {
                properties["UserSub"] = account.sub;
                properties["OrgId"] = account.orgId;
            }

            return properties;
        }

        private static void RegisterHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

            // Application.Current is null until the WPF Application exists, so calling Init
            // earlier hooks only the AppDomain event.
            if (Application.Current != null)
            {
                Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
        }

        private static void TrackException(Exception exception, IDictionary<string, string>? properties = null)
        {
            if (_client == null) return;

            try
            {
                var telemetry = new ExceptionTelemetry(exception);
                if (properties != null)
                {
                    foreach (var kvp in properties)
                    {
                        telemetry.Properties[kvp.Key] = kvp.Value;
                    }
                }
                _client.TrackException(telemetry);
            }
            catch
            {
                // テレメトリの送信失敗でアプリ側の障害報告を上書きしない
            }
        }

        private static void Flush()
        {
            if (_client == null) return;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                // After two seconds Wait(cts.Token) throws OperationCanceledException, which the
                // catch swallows. A slow or unreachable endpoint therefore delays the crash path
                // by only about that long.
                _client.FlushAsync(cts.Token).Wait(cts.Token);
            }
            catch
            {
                // ignore
            }
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case nothing is tracked, but
            // buffered telemetry is still flushed.
            if (e.ExceptionObject is Exception ex)
            {
                var properties = BuildProperties("AppDomain.UnhandledException");
                properties["IsTerminating"] = e.IsTerminating.ToString();
                TrackException(ex, properties);
            }
            Flush();
        }

        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left unchanged, so the exception keeps its normal dispatcher handling
            // after it is reported.
            TrackException(e.Exception, BuildProperties("Dispatcher.UnhandledException"));
            Flush();
        }
    }
}
