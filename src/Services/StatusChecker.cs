/*
 * Logs into an analytics server over HTTP and returns a snapshot of its server info and channels,
 * and can then poll every 10 seconds by repeating the same login and fetch. Polling returns false
 * when a login is rejected, returns true once a new snapshot differs from the previous one, and
 * throws when a request fails or its lifetime token is cancelled. A single Lifetime owns the
 * polling token, and Stop, Dispose and OnRealtimeEventSubscriptionFailed all dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NetVideo.Analytics.SDK;
using NetVideo.Analytics.SDK.Http;
using OrionIntegration.Helpers;
using System.Threading;

namespace OrionIntegration.Services
{
    internal class StatusChecker : IDisposable
    {
        /// <summary>
        /// Lets the caller put credentials on the request parameters; returning false aborts the
        /// check.
        /// </summary>
        public delegate Task<bool> LoginHandler(RequestParameters parameters, ServerInfo serverInfo,
            CancellationToken cancellationToken);

        public class Status
        {
            public ServerInfo ServerInfo { get; }
            public IReadOnlyList<ChannelInfo> Channels { get; }

            public Status(ServerInfo serverInfo, IReadOnlyList<ChannelInfo> channels)
            {
                ServerInfo = serverInfo;
                Channels = channels;
            }

            /// <summary>
            /// Compares the Newtonsoft JSON text, so any difference in a serialized property of the
            /// server info or of any channel counts, such as an added channel or a renamed server.
            /// </summary>
            public bool IsEqual(Status other)
            {
                var a = JsonConvert.SerializeObject(this);
                var b = JsonConvert.SerializeObject(other);
                return a == b;
            }
        }
        private readonly AnalyticServiceHttp _httpService;
        private readonly TimeSpan _connectionTimeout = TimeSpan.FromSeconds(10);
        private readonly TimeSpan _checkingTime = TimeSpan.FromSeconds(10);
        private readonly Lifetime _lifetime = new Lifetime();

        public StatusChecker(AnalyticServiceHttp httpService)
        {
            _httpService = httpService ?? throw new ArgumentNullException(nameof(httpService));
        }
        public async Task<Status?> LoginAndCheckAsync(Uri serverUri, LoginHandler login, ILogger logger, CancellationToken cancellationToken)
        {
            // One parameters object is shared by every request below, so credentials the login
            // handler puts on it also apply to the channel and license calls.
            var requestParameters = new RequestParameters
            {
                ServerAddress = serverUri,
                Timeout = _connectionTimeout
            };

            // Server info is fetched before login because it determines how the handler
            // authenticates.
            var serverInfo = await _httpService.Server.GetServerInfoAsync(requestParameters, cancellationToken)
                .ConfigureAwait(false);

            if (!await login(requestParameters, serverInfo, cancellationToken))
            {
                return null;
            }

            var channels = await _httpService.Channels.GetAnalyticsChannelsInfoAsync(requestParameters, cancellationToken)
                .ConfigureAwait(false);
            // The license report is requested only when ApiVersion parses and the SDK reports
            // support for that version; its errors are logged, not returned.
            if (Version.TryParse(serverInfo.ApiVersion, out var version) && ServerFeatures.IsLicenseCheckingReportSupported(version))
            {
                var licenseInfo = await _httpService.Server.GetServerLicenseCheckingInfoAsync(requestParameters, cancellationToken).ConfigureAwait(false);

                if (licenseInfo.Errors.Count > 0)
                {
                    foreach (var e in licenseInfo.Errors)
                    {
                        logger.LogInformation(e);
                    }
                }
            }

            return new Status(serverInfo, channels);
        }

        private Task<Status?> CheckAsync(Uri serverUri, LoginHandler login, ILogger logger, CancellationToken cancellationToken)
        {
            return LoginAndCheckAsync(serverUri, login, logger, cancellationToken);
        }
        

        public async Task<bool> StartCheckingServerStatusAsync(
            Uri serverUri,
            LoginHandler login,
            Status status,
            ILogger logger)
        {
            // The snapshot from the initial connect is the first baseline.
            Status? currentStatus = status;
            while (true)
            {
                // Each round waits 10 seconds on the lifetime token, not on a caller token.
                await Task.Delay(_checkingTime, _lifetime.Token).ConfigureAwait(false);

                var newStatus = await CheckAsync(serverUri, login, logger, _lifetime.Token).ConfigureAwait(false);
                if (newStatus == null)
                    return false;

                if (!currentStatus.IsEqual(newStatus))
                {
                    // A changed snapshot ends polling so the owner can rebuild from fresh data.
                    return true;
                }

                currentStatus = newStatus;
            }
        }

        internal void OnRealtimeEventSubscriptionFailed()
        {
            Stop();
        }

        private void Stop()
        {
            _lifetime.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
