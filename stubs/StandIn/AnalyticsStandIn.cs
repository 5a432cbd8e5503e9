// Stand-in for the face-recognition analytics server: server info, logins, channels, persons,
// storage and a live face-event stream, all under /analytics/.
using System.Text.Json.Nodes;
using NetVideo.Analytics.SDK;
using Newtonsoft.Json;

namespace StandIn;

public static class AnalyticsStandIn
{
    private enum Access { None, Granted, Refused }

    private sealed class EventsReader
    {
        public HashSet<int> Channels { get; init; }
        public System.Threading.Channels.Channel<string> Lines { get; } = System.Threading.Channels.Channel.CreateUnbounded<string>();
    }

    private sealed class FaceEventRequest
    {
        public int ChannelId { get; set; }
        public string PersonId { get; set; }
    }

    /// <summary>
    /// Data: login, password, serverInfo, licenseErrors, channels, storage. Persons start empty and
    /// are kept as sent; tokens and open event readers live as long as the app.
    /// </summary>
    public static void Map(WebApplication app, JsonObject data)
    {
        var login = (string)data["login"] ?? "admin";
        var password = (string)data["password"] ?? "admin";
        var serverInfo = From<ServerInfo>(data["serverInfo"]) ?? new ServerInfo { Name = "Analytics", ServerID = "analytics-1", Version = "1.0", ApiVersion = "2.0" };
        var license = new LicenseCheckingInfo { Errors = From<List<string>>(data["licenseErrors"]) ?? new List<string>() };
        var channels = From<List<ChannelInfo>>(data["channels"]) ?? new List<ChannelInfo>();
        var storage = From<StorageSettings>(data["storage"]) ?? new StorageSettings();
        var persons = new List<PersonData>();
        var tokens = new HashSet<string>();
        var readers = new List<EventsReader>();
        var sync = new object();

        Access Check(HttpRequest request, bool bearerAllowed = true)
        {
            var header = request.Headers.Authorization.ToString();
            if (string.IsNullOrEmpty(header))
                return Access.None;
            var pair = StandInServer.BasicPair(header);
            if (pair != null)
                return pair == $"{login}:{password}" ? Access.Granted : Access.Refused;
            if (bearerAllowed && header.StartsWith("Bearer "))
                lock (sync)
                    return tokens.Contains(header[7..].Trim()) ? Access.Granted : Access.Refused;
            return Access.Refused;
        }

        // Server info, license and channels answer without credentials but refuse wrong ones.
        IResult Open(HttpRequest request, object value) =>
            Check(request) == Access.Refused ? Results.Unauthorized() : Json(value);
        IResult Closed(HttpRequest request, Func<IResult> answer) =>
            Check(request) == Access.Granted ? answer() : Results.Unauthorized();

        app.MapGet("/analytics/server/info", (HttpRequest r) => Open(r, serverInfo));
        app.MapGet("/analytics/server/license", (HttpRequest r) => Open(r, license));
        app.MapGet("/analytics/channels", (HttpRequest r) => Open(r, channels));
        app.MapGet("/analytics/storage", (HttpRequest r) => Closed(r, () => Json(storage)));

        app.MapPost("/analytics/auth/jwt", (HttpRequest r) =>
        {
            if (Check(r, bearerAllowed: false) != Access.Granted)
                return Results.Unauthorized();
            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            lock (sync)
                tokens.Add(token);
            return Json(new { token });
        });

        app.MapPost("/analytics/persons", async (HttpRequest r) =>
        {
            if (Check(r) != Access.Granted)
                return Results.Unauthorized();
            var person = await Read<PersonData>(r);
            if (person == null)
                return Results.BadRequest();
            person.PersonID = Guid.NewGuid().ToString();
            person.Groups ??= new List<PersonGroup>();
            lock (sync)
                persons.Add(person);
            return Json(person);
        });
        app.MapGet("/analytics/persons", (HttpRequest r) => Closed(r, () =>
        {
            lock (sync)
                return Json(persons.ToList());
        }));
        app.MapGet("/analytics/persons/{id}", (HttpRequest r, string id) => Closed(r, () =>
        {
            lock (sync)
            {
                var person = persons.FirstOrDefault(p => p.PersonID == id);
                return person == null ? Results.NotFound() : Json(person);
            }
        }));
        app.MapDelete("/analytics/persons/{id}", (HttpRequest r, string id) => Closed(r, () =>
        {
            lock (sync)
                return persons.RemoveAll(p => p.PersonID == id) > 0 ? Json(new { deleted = id }) : Results.NotFound();
        }));

        // The open response carries one JSON event per line for the channels whose filter asks for
        // face identification; it ends when the client leaves or the app stops.
        app.MapPost("/analytics/events", async (HttpContext context) =>
        {
            if (Check(context.Request) != Access.Granted)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var filter = await Read<EventsStreamFilter>(context.Request) ?? new EventsStreamFilter();
            var reader = new EventsReader
            {
                Channels = (filter.ChannelFilters ?? new List<ChannelFilter>())
                    .Where(f => f.Events?.Any(e => e.EventType == EventType.FaceIdentified) == true)
                    .Select(f => f.ChannelID).ToHashSet()
            };
            lock (sync)
                readers.Add(reader);
            using var end = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            try
            {
                context.Response.ContentType = "application/x-ndjson";
                await context.Response.StartAsync(end.Token);
                await foreach (var line in reader.Lines.Reader.ReadAllAsync(end.Token))
                {
                    await context.Response.WriteAsync(line + "\n", end.Token);
                    await context.Response.Body.FlushAsync(end.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (sync)
                    readers.Remove(reader);
            }
        });

        // Tester: POST {"channelId":1,"personId":"..."} sends a face event to every open reader of
        // that channel and answers with the event id and the number of readers it reached.
        app.MapPost("/analytics/face-events", async (HttpRequest r) =>
        {
            var request = await Read<FaceEventRequest>(r);
            if (request == null || string.IsNullOrEmpty(request.PersonId))
                return Results.BadRequest("channelId and personId are required");
            if (channels.All(c => c.ChannelID != request.ChannelId))
                return Results.NotFound($"no channel {request.ChannelId}");
            var id = Guid.NewGuid().ToString();
            List<EventsReader> targets;
            List<PersonGroup> groups;
            lock (sync)
            {
                groups = persons.FirstOrDefault(p => p.PersonID == request.PersonId)?.Groups ?? new List<PersonGroup>();
                targets = readers.Where(x => x.Channels.Contains(request.ChannelId)).ToList();
            }
            var line = JsonConvert.SerializeObject(new
            {
                type = nameof(EventType.FaceIdentified),
                id,
                timestamp = DateTime.Now,
                region = new[] { 0.4f, 0.3f, 0.2f, 0.3f },
                classConfidence = 0.95f,
                channelID = request.ChannelId,
                personID = request.PersonId,
                groups
            });
            var delivered = targets.Count(x => x.Lines.Writer.TryWrite(line));
            return Json(new { id, delivered });
        });
    }

    private static T From<T>(JsonNode node) where T : class =>
        node == null ? null : JsonConvert.DeserializeObject<T>(node.ToJsonString());

    private static async Task<T> Read<T>(HttpRequest request) where T : class
    {
        using var reader = new StreamReader(request.Body);
        try
        {
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");
}
