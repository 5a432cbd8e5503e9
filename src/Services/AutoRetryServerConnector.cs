/*
 * Reconnects an IServer whenever its ServerState turns Disconnected. StartConnecting waits through
 * Fibonacci retry delays and tries to connect after each one, with every attempt bounded by a 120
 * second timeout linked to the connector's own cancellation. A success ends the loop, and Dispose
 * cancels, detaches the state handler and disconnects the server with a disconnected event.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using OrionIntegration.Helpers;
using OrionIntegration.Types;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Services;

internal class AutoRetryServerConnector : IServerConnector
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(120);
    private bool _isConnecting;
    public IServer Server { get; }
    private ILogger Logger { get; }

    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

    private IRetryPolicy RetryPolicy { get; } = new FibonacciRetryPolicy();

    public AutoRetryServerConnector(IServer server, ILogger logger)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));

        Server.PropertyChanged += Server_PropertyChanged;
    }

    private void Server_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Server.ServerState))
        {
            if (Server.ServerState == ServerState.Disconnected)
            {
                if (_cancellation.IsCancellationRequested)
                {
                    return;
                }
                StartConnecting();
            }
        }
    }


    /// <summary>
    /// The guard also absorbs the Disconnected states that a failing Server.ConnectAsync raises
    /// while this loop runs, so a second loop never starts alongside it.
    /// </summary>
    public async void StartConnecting()
    {
        if (_isConnecting)
        {
            return;
        }

        _isConnecting = true;
        var globalCancellation = _cancellation.Token;
        // Checked before each delay; a success or Dispose sets the flag to false, which ends the
        // loop.
        var delays = RetryPolicy.ReconnectDelays.TakeWhile(x => _isConnecting);
        foreach (var delay in delays)
        {
            try
            {
                // When Dispose cancels the token, the delay throws into the
                // OperationCanceledException catch, and the next TakeWhile check ends the loop.
                await Task.Delay(delay, globalCancellation).ConfigureAwait(false);
                var isConnected = await ConnectAsync(globalCancellation).ConfigureAwait(false);
                if (isConnected)
                {
                    _isConnecting = false;
                }
                else
                {
                    Logger.LogError($"Connect to server error! Scheme '{Server.Marker.Uri.Scheme}' Host '{Server.Marker}'");
                }
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogError(ex, $"Connect to server  error! Scheme '{Server.Marker.Uri.Scheme}' Host '{Server.Host}'");
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Connect to server  error! Scheme '{Server.Marker.Uri.Scheme}' Host '{Server.Host}'");
            }
        }
    }

    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        // Whichever comes first, 120 seconds or Dispose, cancels the attempt; both sources are
        // disposed when the attempt returns.
        using var timeoutCancellation = new CancellationTokenSource(ConnectTimeout);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellation.Token, cancellationToken);
        return await Server.ConnectAsync(cancellation.Token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _isConnecting = false;
        _cancellation.Cancel();
        // Detached before Disconnect so the resulting Disconnected state does not start
        // reconnecting.
        Server.PropertyChanged -= Server_PropertyChanged;
        // Passing true makes the server push a disconnected event.
        Server.Disconnect(true);
        Logger.LogInformation($"Server disconnected! Scheme '{Server.Marker.Uri.Scheme}' Host '{Server.Host}'");
        _cancellation.Dispose();
    }
}
