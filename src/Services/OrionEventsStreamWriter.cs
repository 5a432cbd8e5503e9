/*
 * Streams Orion events to the client as a text/event-stream response, sending for each requested
 * marker only the events that pass that marker's rules. The constructor builds a
 * marker-to-rule-functions dictionary from the current configuration and subscribes to
 * configuration changes, so the dictionary and the list of configured markers are rebuilt whenever
 * the configuration changes. StreamOrionChannelsEventsAsync consumes the pusher's event sequence
 * until the request is aborted and calls AcceptEvent for every event and marker. Dispose removes
 * the configuration subscription.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Orion;
using OrionIntegration.Configuration;
using OrionIntegration.Events;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// Осуществляет трансляцию событий Орион на фронт
/// </summary>
public class OrionEventsStreamWriter : IOrionEventStreamWriter, IDisposable
{
    private readonly HttpContext _httpContext;
    private const string TextEventStream = "text/event-stream";
    /// <summary>
    /// Not readonly because the configuration-change handler swaps in a whole new dictionary, and
    /// AcceptEvent reads whichever reference is current.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<RuleFuncs>> _channelRules;
    private readonly IReadOnlyList<KeyValuePair<int, string>> _eventTypes;
    /// <summary>
    /// Starts empty, so no marker matches until rules load; GetChannelRules reassigns it only when
    /// at least one usable rule set exists.
    /// </summary>
    private IReadOnlyList<string> _configMarkers = Array.Empty<string>();
    private IEventsPusher EventsPusher { get; }
    private IConfigurationManager ConfigManager { get; }
    private IOrionService OrionService { get; }
    private ILogger Logger { get; }

    /// <summary>
    /// Осуществляет трансляцию событий Орион на фронт
    /// </summary>
    /// <param name="httpContext">http context</param>
    /// <param name="eventsPusher">Pusher</param>
    /// <param name="configManager">менеджер конфигурации</param>
    /// <param name="orionService">Сервис Орион</param>
    /// <param name="logger">Логгер</param>
    /// <param name="eventTypes">Типы событий Орион</param>
    public OrionEventsStreamWriter(
        HttpContext httpContext,
        IEventsPusher eventsPusher,
        IConfigurationManager configManager,
        IOrionService orionService,
        ILogger logger,
        IReadOnlyList<KeyValuePair<int, string>> eventTypes)
    {
        EventsPusher = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
        _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ConfigManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
        // Called after ConfigManager and Logger are assigned because GetChannelRules uses both; a
        // failure there aborts construction.
        _channelRules = GetChannelRules();
        _eventTypes = eventTypes ?? throw new ArgumentNullException(nameof(eventTypes));
        // From here the configuration manager holds a reference to this instance until Dispose
        // unsubscribes.
        ConfigManager.CurrentConfigurationChanged += ConfigManager_CurrentConfigurationChanged;
    }

    private void ConfigManager_CurrentConfigurationChanged(object? sender, EventArgs e)
    {
        _channelRules = GetChannelRules();
    }

    /// <summary>
    /// Метод, заполняющий правила для текущих каналов
    /// </summary>
    /// <returns>Словарь, где ключ - маркер, значение - список правил</returns>
    private IReadOnlyDictionary<string, IReadOnlyList<RuleFuncs>> GetChannelRules()
    {
        try
        {
            Dictionary<string, IReadOnlyList<RuleFuncs>> channelRules = new();

            // Entries lacking a marker or a rule list are dropped; for example, three entries
            // where one has null Rules leave two markers.
            var markerRules = ConfigManager.CurrentConfiguration.EventRules?
                .Where(chr => chr.Marker != null && chr.Rules != null)
                .ToList();
            // With nothing configured, an empty dictionary is returned and _configMarkers keeps
            // its previous value.
            if (markerRules == null || markerRules.Count == 0) return channelRules;
            _configMarkers = markerRules.Select(x => x.Marker).ToList();
            var conditionRules = markerRules.Select(x =>
                new GeneralRule<ConditionRule>(x.Marker,
                    x.Rules?.Select(r =>
                        new ConditionRule(r.Id, r.Name, r.EventConditions))
                        .ToList())).ToList();

            // Each marker's condition rules become a list of rule functions under that marker's
            // key.
            channelRules = RuleExecutor.GetRuleFunctionDictionary(conditionRules);
            return channelRules;
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
            // The error is logged and rethrown with only its message, so a failure during a
            // configuration change reaches whoever raised the event.
            throw new Exception(e.Message);
        }
    }

    /// <inheritdoc/>
    public async Task StreamOrionChannelsEventsAsync(IReadOnlyList<string> markers)
    {
        CancellationToken cancellationToken = _httpContext.RequestAborted;
        HttpResponse response = _httpContext.Response;
        // Headers are set and flushed before the first event so the client receives the stream
        // response immediately.
        response.Headers.Add(HeaderNames.ContentType, TextEventStream);
        response.StatusCode = 200;
        await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        // The request-abort token is passed to the pusher so the loop can end when the client
        // disconnects.
        await foreach (var orionEvent in EventsPusher.ObserveOrion(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
        {
            // A null item triggers a connection check: the stream ends with an exception if Orion
            // is disconnected, otherwise it waits for the next item.
            if (orionEvent == null)
            {
                if (!OrionService.IsConnected)
                    throw new Exception("Орион не подключен");
                continue;
            }

            // Only markers both requested and configured are checked, each once; requested A, B, A
            // with configured A, C yields only A.
            foreach (string marker in markers.Intersect(_configMarkers))
            {
                if (AcceptEvent(orionEvent, marker))
                {
                    await EventSender.SendEventsAsync(new OrionChannelsEvent()
                    {
                        Event = new TOrionEvent
                        {
                            Description = _eventTypes
                                .FirstOrDefault(t => orionEvent.EventTypeId == t.Key).Value
                        },
                        Marker = marker
                    }, _httpContext, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Проверяет, удовлетворяет ли событие хотя бы одному правилу маркера
    /// </summary>
    /// <param name="event">Событие Ориона</param>
    /// <param name="marker">Маркер</param>
    private bool AcceptEvent(TEvent @event, string marker)
    {
        try
        {
            // RuleExecutor decides whether any of the marker's rules accepts the event.
            return RuleExecutor.AcceptEvent(_channelRules, @event, marker, out var filters);
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
            // A failing rule is logged and treated as a rejection, so the stream continues.
            return false;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        ConfigManager.CurrentConfigurationChanged -= ConfigManager_CurrentConfigurationChanged;
    }
}
