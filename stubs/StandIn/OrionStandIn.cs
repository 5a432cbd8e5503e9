// Stand-in for the access-control server: answers the client's JSON calls at /soap/IOrionPro/{operation}
// from the "orion" data section; a tester adds events (POST /orion/events) and reads the control
// commands it was sent (GET /orion/commands).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Orion;

namespace StandIn;

public static class OrionStandIn
{
    // Same settings as the client: offsets on the wire, local time in memory, nulls left out.
    private static readonly JsonSerializerSettings Json = new() { DateTimeZoneHandling = DateTimeZoneHandling.Local, NullValueHandling = NullValueHandling.Ignore };

    private class OrionData
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public int TokenLifetimeSec { get; set; } = 600;
        public List<TPersonData> Persons { get; set; } = new();
        public List<TEventType> EventTypes { get; set; } = new();
        public List<DeviceData> Devices { get; set; } = new();
        public List<TNamedItem> Sections { get; set; } = new();
        public List<TNamedItem> SectionGroups { get; set; } = new();
        public List<TNamedItem> Computers { get; set; } = new();
        public List<TNamedItem> EntryPoints { get; set; } = new();
        public List<TNamedItem> AccessZones { get; set; } = new();
        public List<TEvent> Events { get; set; } = new();
    }

    private class DeviceData : TDevice
    {
        public List<DeviceItemData> Items { get; set; } = new();
    }

    private class DeviceItemData : TDeviceItem
    {
        public string ItemType { get; set; }
    }

    public static void Map(WebApplication app, JsonObject section)
    {
        var data = JsonConvert.DeserializeObject<OrionData>(section.ToJsonString(), Json) ?? new OrionData();
        var events = new List<TEvent>();
        var commands = new List<object>();
        var tokens = new ConcurrentDictionary<string, DateTime>();

        void AddEvent(TEvent e)
        {
            if (e.EventDate == default) e.EventDate = DateTime.Now;
            if (string.IsNullOrEmpty(e.EventId)) e.EventId = Guid.NewGuid().ToString("N");
            lock (events) events.Add(e);
        }
        data.Events.ForEach(AddEvent);

        string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.Now.AddSeconds(data.TokenLifetimeSec);
            return token;
        }

        var open = new Dictionary<string, Func<JObject, object>>
        {
            ["GetReplService"] = _ => true,
            ["GetServiceInfo"] = _ => Ok(new TServiceInfo { ServerTime = DateTime.Now }),
            ["GetLoginToken"] = a => a.Value<string>("login") == data.Login && a.Value<string>("password") == data.Password
                ? Ok(NewToken()) : Fail("Wrong login or password"),
        };
        var withToken = new Dictionary<string, Func<JObject, object>>
        {
            ["ExtendTokenExpiration"] = a =>
            {
                tokens[a.Value<string>("token")] = DateTime.Now.AddSeconds(data.TokenLifetimeSec);
                return Ok(a.Value<string>("token"));
            },
            ["GetPersons"] = a =>
            {
                var persons = data.Persons.Where(p => In(a, "personIds", p.Id) && (!a.Value<bool>("onlyWithPhoto") || p.Photo != null));
                if (a.Value<bool>("sortByLastName")) persons = persons.OrderBy(p => p.LastName);
                return Ok(Page(persons, a).Select(p => a.Value<bool>("withoutPhoto") ? new TPersonData
                {
                    Id = p.Id, FirstName = p.FirstName, MiddleName = p.MiddleName, LastName = p.LastName, BirthDate = p.BirthDate, Sex = p.Sex
                } : p).ToArray());
            },
            ["GetEvents"] = a =>
            {
                var begin = a.Value<DateTime>("beginTime");
                var end = a.Value<DateTime>("endTime");
                var types = a["eventTypes"] is JArray t ? t.Select(x => x.Value<int>("Id")).ToHashSet() : new HashSet<int>();
                lock (events)
                    return Ok(Page(events.Where(e => e.EventDate >= begin && e.EventDate <= end
                        && (types.Count == 0 || types.Contains(e.EventTypeId))
                        && In(a, "personIds", e.PersonId) && In(a, "itemIds", e.ItemId)
                        && In(a, "sectionIds", e.SectionId) && In(a, "accessZoneIds", e.AccessZoneId))
                        .OrderBy(e => e.EventDate), a).ToArray());
            },
            ["ControlItems"] = a =>
            {
                var items = a["items"]?.ToObject<TItem[]>();
                if (items == null || items.Length == 0) return Fail("No items to control");
                lock (commands)
                    commands.Add(new
                    {
                        Time = DateTime.Now, Command = a.Value<int>("command"), Items = items,
                        Mode = a.Value<int>("mode"), PersonId = a.Value<int>("personId"), Data = a.Value<int>("data")
                    });
                return Ok(true);
            },
            ["GetEventTypes"] = _ => Ok(data.EventTypes.ToArray()),
            ["GetDevices"] = _ => Ok(data.Devices.Select(d => new TDevice { Id = d.Id, Name = d.Name, IpAddress = d.IpAddress }).ToArray()),
            ["GetDeviceItems"] = a => data.Devices.FirstOrDefault(d => d.Id == a.Value<int>("deviceId")) is { } device
                ? Ok(device.Items.Select(Plain).ToArray()) : Fail("No such device"),
            ["GetDevicesItems"] = a => Ok(data.Devices.SelectMany(d => d.Items)
                .Where(i => a["itemTypes"] is not JArray t || t.Count == 0 || t.Any(x => (string)x == i.ItemType)).Select(Plain).ToArray()),
            ["GetSections"] = a => Ok(Sorted(data.Sections, a)),
            ["GetSectionsGroups"] = a => Ok(Sorted(data.SectionGroups, a)),
            ["GetComputers"] = _ => Ok(data.Computers.ToArray()),
            ["GetEntryPoints"] = a => Ok(Page(data.EntryPoints, a).ToArray()),
            ["GetAccessZones"] = _ => Ok(data.AccessZones.ToArray()),
        };

        app.MapPost("/soap/IOrionPro/{operation}", async (string operation, HttpRequest request) =>
        {
            var args = JsonConvert.DeserializeObject<JObject>(await new StreamReader(request.Body).ReadToEndAsync(), Json) ?? new JObject();
            if (open.TryGetValue(operation, out var answer))
                return Content(new { @return = answer(args) });
            if (!withToken.TryGetValue(operation, out answer))
                return Results.NotFound();
            var token = args.Value<string>("token");
            var valid = token != null && tokens.TryGetValue(token, out var until) && until > DateTime.Now;
            return Content(new { @return = valid ? answer(args) : Fail("Invalid or expired token") });
        });

        app.MapPost("/orion/events", async (HttpRequest request) =>
        {
            try
            {
                var e = JsonConvert.DeserializeObject<TEvent>(await new StreamReader(request.Body).ReadToEndAsync(), Json) ?? new TEvent();
                AddEvent(e);
                return Content(e);
            }
            catch (JsonException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        });

        app.MapGet("/orion/commands", () =>
        {
            lock (commands) return Content(commands.ToArray());
        });
    }

    private static TOperationResult<T> Ok<T>(T value) => new() { OperationResult = value, Success = true };

    private static TOperationResult<object> Fail(string message) => new() { ServiceError = new TServiceError { InnerExceptionMessage = message } };

    private static IResult Content(object value) => Results.Content(JsonConvert.SerializeObject(value, Json), "application/json");

    private static TDeviceItem Plain(DeviceItemData i) => new() { Id = i.Id, Name = i.Name, Address = i.Address };

    private static TNamedItem[] Sorted(List<TNamedItem> items, JObject a) =>
        (a.Value<bool>("sortByName") ? items.OrderBy(i => i.Name) : items.AsEnumerable()).ToArray();

    // Offset and count page a list; a count of 0 means all.
    private static IEnumerable<T> Page<T>(IEnumerable<T> items, JObject a)
    {
        var rest = items.Skip(a.Value<int>("offset"));
        return a.Value<int>("count") > 0 ? rest.Take(a.Value<int>("count")) : rest;
    }

    // A missing or empty id list lets every value through.
    private static bool In(JObject a, string key, int value) =>
        a[key] is not JArray ids || ids.Count == 0 || ids.Any(x => (int)x == value);
}
