/*
 * Holds the current Orion connector and manages its lifetime. Connect validates the settings,
 * builds an AutoRetryOrionConnector from the injected Orion service, pusher, event source and
 * logger, and starts it connecting. Disconnect disposes the connector and clears the property.
 * Connector is null before the first Connect even though its type is non-nullable.
 */
using Microsoft.Extensions.Logging;
using OrionIntegration.Events;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// Осуществляет взаимодействие с сервисом Орион
/// </summary>
public class OrionProvider : IOrionProvider
{
    private IOrionService OrionService { get; }
    private ILogger<IOrionProvider> Logger { get; }
    private IEventsPusher EventsPusher { get; }
    private IEventSource EventSource { get; }

    /// <inheritdoc />
    public IOrionConnector Connector { get; set; } = null!;

    /// <summary>
    /// Осуществляет взаимодействие с сервисом Орион
    /// </summary>
    /// <param name="orionService">Сервис Орион</param>
    /// <param name="eventsPusher">pusher</param>
    /// <param name="eventSource">Источник событий</param>
    /// <param name="logger">Логгер</param>
    public OrionProvider(IOrionService orionService, IEventsPusher eventsPusher,
        IEventSource eventSource, ILogger<IOrionProvider> logger)
    {
        OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
        EventsPusher = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
        EventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public void Connect(OrionSettings orionSettings)
    {
        ArgumentNullException.ThrowIfNull(orionSettings);
        // Each call replaces Connector with a newly created connector.
        Connector = new AutoRetryOrionConnector(OrionService, EventsPusher, EventSource, Logger);
        Connector.StartConnecting(orionSettings);
    }

    /// <inheritdoc />
    public void Disconnect()
    {
        // The null-conditional call covers a Disconnect before any Connect and a repeated
        // Disconnect.
        Connector?.Dispose();
        Connector = null!;
    }
}
