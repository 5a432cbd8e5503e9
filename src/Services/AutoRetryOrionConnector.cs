/*
 * Keeps the Orion service connected. StartConnecting runs a retry loop that takes its waits from a
 * Fibonacci retry policy, with one connect attempt after each wait. On success it starts the event
 * source and pushes a connected event; when the service later reports IsConnected false, the
 * property handler restarts the loop with the stored settings. Dispose cancels the shared token,
 * detaches the handler and disconnects, and the connect path drops any connection that completes
 * after cancellation.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using OrionIntegration.Helpers;
using OrionIntegration.Events;
using OrionIntegration.Types;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Services;

internal class AutoRetryOrionConnector : NotifyObject, IOrionConnector
{
    private bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        protected set => SetProperty(ref _isConnecting, value);
    }
    public IOrionService OrionService { get; }
    private IEventsPusher EventsPusher { get; }
    private ILogger Logger { get; }
    private IEventSource EventSource { get; }
    private OrionSettings? OrionSettings { get; set; }

    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

    private IRetryPolicy RetryPolicy { get; } = new FibonacciRetryPolicy();

    public AutoRetryOrionConnector(IOrionService orionService, IEventsPusher eventsPusher, IEventSource eventSource, ILogger logger)
    {
        OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
        EventsPusher = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        EventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));

        // This handler triggers reconnection; Dispose detaches it before disconnecting so that its
        // own disconnect does not restart the loop.
        OrionService.PropertyChanged += Orion_PropertyChanged;
    }

    private void Orion_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OrionService.IsConnected))
        {
            if (!OrionService.IsConnected)
            {
                // Once Dispose has cancelled the token, a late IsConnected change is ignored.
                if (_cancellation.IsCancellationRequested)
                {
                    return;
                }
                StartConnecting(OrionSettings);
            }
        }
    }

    /// <summary>
    /// Being async void, this cannot be awaited by callers; the _isConnecting guard makes a second
    /// call return at once while a loop is running.
    /// </summary>
    public async void StartConnecting(OrionSettings? settings)
    {
        if (_isConnecting)
        {
            return;
        }

        // Null settings throw before IsConnecting is set; the stored settings are reused by later
        // restarts from the property handler.
        OrionSettings = settings ?? throw new ArgumentNullException();
        IsConnecting = true;
        EventsPusher.Process(new ServerEvent
        {
            Orion = new OrionServerEvent
            {
                IsConnecting = true
            }
        });
        var globalCancellation = _cancellation.Token;
        // TakeWhile is evaluated lazily before each delay, so the loop ends once a success or
        // Dispose clears IsConnecting. For example, if the third attempt succeeds, the next check
        // sees false and no fourth delay starts.
        var delays = RetryPolicy.ReconnectDelays.TakeWhile(x => _isConnecting);

        foreach (var delay in delays)
        {
            try
            {
                // The wait also comes before the first attempt. After Dispose it throws
                // OperationCanceledException, which is caught and logged, and the TakeWhile check
                // then ends the loop.
                await Task.Delay(delay, globalCancellation).ConfigureAwait(false);
                var isConnected = await ConnectAsync(globalCancellation).ConfigureAwait(false);
                if (isConnected)
                {
                    IsConnecting = false;
                    EventSource.Start();
                    EventsPusher.Process(new ServerEvent
                    {
                        Orion = new OrionServerEvent
                        {
                            IsConnected = true
                        }
                    });
                    Logger.LogInformation("Orion server is connected");
                }
                else
                {
                    Logger.LogError("Connect to Orion error");
                }
            }
            catch (OperationCanceledException ex)
            {
                Logger.LogError(ex, "Connect to Orion error");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Connect to Orion error");
            }
        }
    }

    private async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        if (OrionSettings == null)
        {
            throw new ArgumentNullException();
        }

        // TryConnectAsync receives no token, so cancellation is checked only after it returns.
        var isConnected = await OrionService.TryConnectAsync(OrionSettings).ConfigureAwait(false);
        // An attempt that ends after Dispose drops its connection, so nothing starts after it.
        if (isConnected && cancellationToken.IsCancellationRequested)
        {
            OrionService.Disconnect();
            cancellationToken.ThrowIfCancellationRequested();
        }
        return isConnected;
    }

    public void Dispose()
    {
        // Cleared first so a running loop stops at its next TakeWhile check.
        IsConnecting = false;
        _cancellation.Cancel();
        OrionService.PropertyChanged -= Orion_PropertyChanged;
        OrionService.Disconnect();
        EventSource.Stop();
        Logger.LogInformation("Orion server disconnected");
        EventsPusher.Process(new ServerEvent
        {
            Orion = new OrionServerEvent
            {
                IsConnected = false,
            }
        });
        _cancellation.Dispose();
    }
}
