// Stand-in for the face-recognition analytics client library: readers of the server's live event stream.
using System.Drawing;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetVideo.Analytics.SDK;

public abstract class EventsStreamReader
{
    public event EventHandler<AnalyticsEvent> EventReceived;

    /// <summary>Reads events until cancelled; an end of stream from the server is an IOException.</summary>
    public abstract Task StartAsync(CancellationToken cancellationToken);

    protected void OnEventReceived(AnalyticsEvent ev) => EventReceived?.Invoke(this, ev);
}

/// <summary>
/// Posts the filter to {server}/analytics/events and reads the newline-delimited JSON events of the
/// open response one line at a time.
/// </summary>
public class LowMemoryAllocationEventsStreamReader : EventsStreamReader
{
    private readonly Uri _serverUri;
    private readonly AuthenticationHeaderValue _auth;
    private readonly EventsStreamFilter _filter;

    public LowMemoryAllocationEventsStreamReader(Uri serverUri, Bearer bearer, EventsStreamFilter filter)
        : this(serverUri, filter, bearer == null ? null : new AuthenticationHeaderValue("Bearer", bearer.Token))
    {
    }

    public LowMemoryAllocationEventsStreamReader(Uri serverUri, ServerUser user, EventsStreamFilter filter)
        : this(serverUri, filter, Http.AnalyticServiceHttp.Basic(user))
    {
    }

    private LowMemoryAllocationEventsStreamReader(Uri serverUri, EventsStreamFilter filter, AuthenticationHeaderValue auth)
    {
        _serverUri = serverUri ?? throw new ArgumentNullException(nameof(serverUri));
        _filter = filter ?? throw new ArgumentNullException(nameof(filter));
        _auth = auth;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_serverUri, "analytics/events"));
        request.Headers.Authorization = _auth;
        request.Content = new StringContent(JsonConvert.SerializeObject(_filter), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line == null)
            {
                throw new IOException("The analytics server closed the event stream.");
            }
            if (line.Length > 0)
            {
                OnEventReceived(Parse(JObject.Parse(line)));
            }
        }
    }

    private static AnalyticsEvent Parse(JObject o)
    {
        AnalyticsEvent ev = (string)o["type"] == nameof(EventType.FaceIdentified)
            ? new FaceIdentifiedEvent
            {
                PersonID = (string)o["personID"],
                Groups = o["groups"]?.ToObject<List<PersonGroup>>() ?? new List<PersonGroup>()
            }
            : new AnalyticsEvent();
        ev.ID = (string)o["id"];
        ev.Timestamp = (DateTime)o["timestamp"];
        ev.ChannelID = (int)o["channelID"];
        ev.ClassConfidence = (float?)o["classConfidence"];
        if (o["region"] is JArray r && r.Count == 4)
        {
            ev.Region = new RectangleF((float)r[0], (float)r[1], (float)r[2], (float)r[3]);
        }
        return ev;
    }
}
