/*
 * Integration tests that start a StandInHost and a BackEnd, connect them through the api/orion
 * routes, and check the connection flags, the lists the back end reads and the three server-sent
 * event streams. The last tests call RuleExecutor directly to show how event conditions are
 * matched. Each async test starts its own hosts with await using, so no host is shared between
 * tests. The stream helpers read response headers first and then read lines until one starts with
 * "data: ". This lets a test wait for the next event in the order it was sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Orion;
using OrionIntegration.Services;
using OrionIntegration.Types;
using Cfg = OrionIntegration.Configuration;

namespace Tests;

/// <summary>
/// The access-control connection, its lists, the three streams, and the event rules the channel
/// stream applies.
/// </summary>
public class OrionTests
{
    /// <summary>
    /// Reads api/orion/status as a bool through the admin client. It stays false while a connection
    /// is only being attempted, as the wrong-password test shows.
    /// </summary>
    private static async Task<bool> StatusAsync(BackEnd b) => await b.Admin.GetFromJsonAsync<bool>("api/orion/status");

    /// <summary>
    /// Sorts by Id and joins each entry as "Id:Name" with "|", so a whole list compares as one
    /// string whatever order the server used; for example entries {2,"b"} and {1,"a"} give
    /// "1:a|2:b".
    /// </summary>
    private static async Task<string> ListAsync(HttpClient client, string route) =>
        string.Join("|", (await client.GetFromJsonAsync<OptionType[]>("api/orion/" + route)).OrderBy(o => o.Id).Select(o => $"{o.Id}:{o.Name}"));

    private static async Task<StreamReader> OpenStreamAsync(HttpClient client, HttpRequestMessage request)
    {
        // ResponseHeadersRead makes SendAsync return as soon as the headers arrive. Without it the
        // client would buffer the whole body, and for an open-ended stream the call would never
        // return.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // The status is checked before any reading, so a refused stream fails here rather than
        // later as a read timeout.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return new StreamReader(await response.Content.ReadAsStreamAsync());
    }

    /// <summary>
    /// The JSON of the next "data: " line of a stream.
    /// </summary>
    private static async Task<string> NextAsync(StreamReader reader)
    {
        // The 20 s limit covers every line read in this call, including skipped ones, so a missing
        // event fails the test with a cancellation instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var line = await reader.ReadLineAsync(timeout.Token);
            // Lines without the prefix, such as the blank lines between events, are skipped;
            // "data: {\"a\":1}" returns "{\"a\":1}".
            if (line.StartsWith("data: "))
                return line["data: ".Length..];
        }
    }

    /// <summary>
    /// Posts an event of the given type for item 101 of type READER to the StandInHost and returns
    /// the EventId from its reply, which the stream tests compare with what arrives.
    /// </summary>
    private static async Task<string> AddEventAsync(StandInHost standIn, int eventTypeId) =>
        (await (await standIn.Http.PostAsJsonAsync("orion/events", new { EventTypeId = eventTypeId, ItemId = 101, ItemType = "READER" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("EventId").GetString();

    [Fact]
    public async Task ConnectAndDisconnectSetStatusAndProbe()
    {
        // await using disposes in reverse order, so the back end stops before the StandInHost it
        // polls.
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();

        // A body that binds to null is refused before a connector starts, and the back end goes on.
        var refused = await backEnd.Admin.PostAsync("api/orion/connect", new StringContent("null", null, "application/json"));
        // The refusal comes with a 400 and the connection message, and the status read right after
        // shows no connector was left running.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.StartsWith("Не удалось установить соединение с Орионом", await refused.Content.ReadAsStringAsync());
        Assert.False(await StatusAsync(backEnd));

        await backEnd.ConnectOrionAsync(standIn);
        // After connecting, api/orion/connection also reports true; both it and api/orion/status
        // must drop to false after the disconnect.
        Assert.True(await backEnd.Admin.GetFromJsonAsync<bool>("api/orion/connection"));

        (await backEnd.Admin.PostAsync("api/orion/disconnect", null)).EnsureSuccessStatusCode();
        Assert.False(await StatusAsync(backEnd));
        Assert.False(await backEnd.Admin.GetFromJsonAsync<bool>("api/orion/connection"));
    }

    [Fact]
    public async Task DisconnectWhileLoggingInLeavesTheServiceDisconnected()
    {
        // asked signals that the login request reached the StandInHost, answer holds that request
        // until the test releases it, and answered signals that the reply has been produced.
        var asked = new TaskCompletionSource();
        var answer = new TaskCompletionSource();
        var answered = new TaskCompletionSource();
        await using var standIn = await StandInHost.StartAsync(configure: app => app.Use(async (context, next) =>
        {
            // Only the GetLoginToken request is held; every other request passes straight through.
            var login = context.Request.Path.Value.EndsWith("GetLoginToken");
            if (login)
            {
                asked.TrySetResult();
                await answer.Task;
            }
            await next();
            // answered is set after next() returns, so by then the late login reply has been
            // written back to the back end.
            if (login)
                answered.TrySetResult();
        }));
        await using var backEnd = await BackEnd.StartAsync();

        (await backEnd.Admin.PostAsJsonAsync("api/orion/connect",
            new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "admin", Password = "orion123" })).EnsureSuccessStatusCode();
        // The disconnect is sent only once the login is known to be in flight, so it always lands
        // in the middle of the login.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(20));
        (await backEnd.Admin.PostAsync("api/orion/disconnect", null)).EnsureSuccessStatusCode();
        // The login is released after the disconnect, so its successful reply reaches a service
        // that has already been told to stop.
        answer.SetResult();
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The pause gives the back end time to act on the late reply, so a wrong switch to
        // connected shows up in the check below instead of happening after it.
        await Task.Delay(1000);
        Assert.False(await StatusAsync(backEnd));
    }

    [Fact]
    public async Task WrongPasswordStaysDisconnectedWhileRetrying()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        // The wrong password is saved in the settings and also sent to connect, so every retry
        // uses it.
        var settings = new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "admin", Password = "wrong" };
        (await backEnd.Admin.PostAsJsonAsync("api/settings/orion/update", settings)).EnsureSuccessStatusCode();

        (await backEnd.Admin.PostAsJsonAsync("api/orion/connect", settings)).EnsureSuccessStatusCode();

        // Attempts run at 0, 1, 2 and 4 s; none may show as connected.
        var until = DateTime.Now.AddSeconds(5);
        // Polls back to back for the whole window, so a brief connected state between retries
        // would fail the test.
        while (DateTime.Now < until)
            Assert.False(await StatusAsync(backEnd));
        // After the window the settings route still reports IsConnecting true, so the retries have
        // not stopped.
        var state = await backEnd.Admin.GetFromJsonAsync<JsonElement>("api/settings/orion");
        Assert.True(state.GetProperty("IsConnecting").GetBoolean());
        Assert.False(state.GetProperty("IsConnected").GetBoolean());
    }

    [Fact]
    public async Task ListsAnswerFromTheAccessControlServer()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        await backEnd.ConnectOrionAsync(standIn);
        var admin = backEnd.Admin;

        var persons = await admin.GetFromJsonAsync<JsonElement[]>("api/orion/persons");
        // data.json is read from the test's working directory. Comparing Id and Photo pairs in
        // order shows that persons keep the file's order and photos pass through unchanged.
        var data = JsonNode.Parse(File.ReadAllText("data.json"))["orion"]["Persons"].AsArray();
        Assert.Equal(data.Select(p => $"{p["Id"]}:{(string)p["Photo"]}"),
            persons.Select(p => $"{p.GetProperty("Id")}:{p.GetProperty("Photo").GetString()}"));
        Assert.Equal("1:Иванов Иван Петрович|2:Петрова Анна Сергеевна|3:Сидоров Олег Игоревич", await ListAsync(admin, "person-names"));
        Assert.Equal("101:Считыватель вход|102:Считыватель выход|111:Считыватель склад", await ListAsync(admin, "reader-items"));
        Assert.Equal("1:Доступ предоставлен|2:Доступ отклонен|34:Ожидание подтверждения доступа (Ждет подтверждения оператора)|40:Тревога",
            await ListAsync(admin, "event-types"));
        // The labels as OrionService.GetDevicesAsync builds them: a double space before the address, a trailing one without.
        Assert.Equal("10:Контроллер 1  (10.0.0.21)|11:Контроллер 2 ", await ListAsync(admin, "devices"));
        // device-items/10 lists only the items of device 10, with each item's address in brackets.
        Assert.Equal("101:Считыватель вход (1.1)|102:Считыватель выход (1.2)|103:Реле замка (1.3)", await ListAsync(admin, "device-items/10"));
        Assert.Equal("1:Проходная|2:Склад", await ListAsync(admin, "sections"));
        Assert.Equal("1:Первый этаж", await ListAsync(admin, "section-groups"));
        Assert.Equal("1:Сервер охраны", await ListAsync(admin, "computers"));
        Assert.Equal("201:Главный вход|202:Дверь склада", await ListAsync(admin, "entry-points"));
        Assert.Equal("1:Улица|2:Офис", await ListAsync(admin, "access-zones"));
    }

    [Fact]
    public async Task ListsAnswer400WhileNotConnectedButLocalListsAnswer()
    {
        // No StandInHost is started, so the Orion connection is never made.
        await using var backEnd = await BackEnd.StartAsync();

        // Each route is paired with the fragment its refusal message names.
        foreach (var (route, message) in new[]
        {
            ("persons", "список персон"), ("person-names", "сотрудников"), ("reader-items", "считыватели"),
            ("event-types", "типы событий"), ("devices", "устройства"), ("device-items/10", "элементы устройства"),
            ("sections", "разделы"), ("section-groups", "группы разделов"), ("computers", "компьютеры"),
            ("entry-points", "точки доступа"), ("access-zones", "зоны доступа"),
        })
        {
            var response = await backEnd.Admin.GetAsync("api/orion/" + route);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var body = await response.Content.ReadAsStringAsync();
            // Every refusal reads "Не удалось получить <fragment> " and ends with "Орион не
            // подключен".
            Assert.StartsWith($"Не удалось получить {message} ", body);
            Assert.EndsWith("Орион не подключен", body);
        }
        // item-types and pass-modes answer without a connection, so the back end builds these two
        // lists itself.
        Assert.Equal("1:раздел|2:вход (шлейф)|3:устройство|4:считыватель|5:выход (реле)|6:зона доступа|7:точка доступа (дверь)|8:группа разделов",
            await ListAsync(backEnd.Admin, "item-types"));
        Assert.Equal("0:Не определен|1:Вход|2:Выход", await ListAsync(backEnd.Admin, "pass-modes"));
    }

    [Fact]
    public async Task OrionStreamSendsEachEventOnce()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        await backEnd.ConnectOrionAsync(standIn);
        // The client carries no credentials, so the Orion event stream opens without sign-in.
        using var anonymous = new HttpClient { BaseAddress = backEnd.BaseAddress };
        using var reader = await OpenStreamAsync(anonymous, new HttpRequestMessage(HttpMethod.Get, "api/stream/orion"));

        var first = await AddEventAsync(standIn, 1);
        Assert.Equal(first, JsonDocument.Parse(await NextAsync(reader)).RootElement.GetProperty("EventId").GetString());
        // Polls overlap by 15 s, so a repeat of the first would come before the second.
        var second = await AddEventAsync(standIn, 2);
        Assert.Equal(second, JsonDocument.Parse(await NextAsync(reader)).RootElement.GetProperty("EventId").GetString());
    }

    [Fact]
    public async Task ChannelStreamSendsEventsPassingTheMarkersRules()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        await backEnd.ConnectOrionAsync(standIn);
        (await backEnd.Admin.PostAsJsonAsync("api/settings/users/update", new[] { new { Login = "ext", Password = "ext-pass" } })).EnsureSuccessStatusCode();
        var condition = new { Id = "c1", Attribute = "Тип события", Condition = "Равно", Value = "Тревога", ValueId = 40 };
        (await backEnd.Admin.PostAsJsonAsync("api/rules/update", new
        {
            EventRules = new[] { new { Marker = "cam-1", Rules = new[] { new { Id = "r1", Name = "alarm", EventConditions = new[] { condition } } } } },
            ActionRules = Array.Empty<object>(),
        })).EnsureSuccessStatusCode();
        // A local function builds a new request each time, because an HttpRequestMessage cannot be
        // sent twice.
        HttpRequestMessage Request() => new(HttpMethod.Post, "api/stream/orion-channels") { Content = JsonContent.Create(new[] { "cam-1" }) };

        // The admin is refused with 403, so this stream answers external users only.
        Assert.Equal(HttpStatusCode.Forbidden, (await backEnd.Admin.SendAsync(Request())).StatusCode);
        using var external = backEnd.Client("ext", "ext-pass");
        using var reader = await OpenStreamAsync(external, Request());

        // Type 2 fails the rule's condition and type 40 passes it. The first data line is
        // therefore the alarm, and the event object holds only its Description.
        await AddEventAsync(standIn, 2);
        await AddEventAsync(standIn, 40);
        Assert.Equal("""{"Event":{"Description":"Тревога"},"Marker":"cam-1"}""", await NextAsync(reader));
    }

    [Fact]
    public async Task ConnectionStateStreamShowsConnectingConnectedAndDisconnected()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        using var anonymous = new HttpClient { BaseAddress = backEnd.BaseAddress };
        // The stream is opened before connecting so it sees every transition of the connection
        // state.
        using var reader = await OpenStreamAsync(anonymous, new HttpRequestMessage(HttpMethod.Get, "api/stream"));

        await backEnd.ConnectOrionAsync(standIn);
        // Connecting is reported first with IsConnected false, then connected with IsConnecting
        // cleared.
        Assert.Equal("""{"Orion":{"IsConnecting":true,"IsConnected":false}}""", await NextAsync(reader));
        Assert.Equal("""{"Orion":{"IsConnecting":false,"IsConnected":true}}""", await NextAsync(reader));
        (await backEnd.Admin.PostAsync("api/orion/disconnect", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"Orion":{"IsConnecting":false,"IsConnected":false}}""", await NextAsync(reader));
    }

    // Rules as RuleExecutor applies them: each array is one rule of marker "m", all its conditions must hold.
    private static bool Accepts(TEvent @event, params Cfg.EventCondition[][] rules)
    {
        // One GeneralRule is built for marker "m", with one ConditionRule per array, each given id
        // and name "r"; AcceptEvent's out value is discarded.
        var channelRules = RuleExecutor.GetRuleFunctionDictionary(
            [new Cfg.GeneralRule<Cfg.ConditionRule>("m", rules.Select(c => new Cfg.ConditionRule("r", "r", c)).ToList())]);
        return RuleExecutor.AcceptEvent(channelRules, @event, "m", out _);
    }

    /// <summary>
    /// Builds a condition with id "c" and the condition "Равно" unless another is given; for
    /// example Is("Тип события", "Тревога", 40) yields EventCondition("c", "Тип события", "Равно",
    /// "Тревога", 40).
    /// </summary>
    private static Cfg.EventCondition Is(string attribute, string value, int? valueId = null, string condition = "Равно") =>
        new("c", attribute, condition, value, valueId);

    [Fact]
    public void EqualAndNotEqualCompareTextIgnoringCase()
    {
        var @event = new TEvent { EventTypeId = 40, LastName = "Иванов" };

        // Type 40 matches the "Тревога" condition with id 40 and fails the one with id 2; "Не
        // равно" flips both outcomes.
        Assert.True(Accepts(@event, [Is("Тип события", "Тревога", 40)]));
        Assert.False(Accepts(@event, [Is("Тип события", "Доступ отклонен", 2)]));
        Assert.True(Accepts(@event, [Is("Тип события", "Доступ отклонен", 2, "Не равно")]));
        Assert.False(Accepts(@event, [Is("Тип события", "Тревога", 40, "Не равно")]));
        // The mixed-case value still matches the event's last name, so text comparison ignores
        // case.
        Assert.True(Accepts(@event, [Is("Фамилия сотрудника", "иВАНОВ")]));
    }

    [Fact]
    public void SectionGroupAlsoNeedsSectionGroupItem()
    {
        // A section-group condition with id 1 passes only when SectionId is 1 and ItemType is
        // SECTIONGROUP, while a section condition with the same id passes for an item of type
        // SECTION.
        Assert.True(Accepts(new TEvent { SectionId = 1, ItemType = "SECTIONGROUP" }, [Is("Группа разделов", "Первый этаж", 1)]));
        Assert.False(Accepts(new TEvent { SectionId = 1, ItemType = "SECTION" }, [Is("Группа разделов", "Первый этаж", 1)]));
        Assert.True(Accepts(new TEvent { SectionId = 1, ItemType = "SECTION" }, [Is("Раздел", "Проходная", 1)]));
    }

    [Fact]
    public void ValueThatCannotBeComparedRejects()
    {
        // With LastName null there is no text to compare.
        var @event = new TEvent { LastName = null };

        Assert.False(Accepts(@event, [Is("Фамилия сотрудника", "Иванов")]));
        // Even "Не равно" rejects a null value, so it is not simply the negation of "Равно".
        Assert.False(Accepts(@event, [Is("Фамилия сотрудника", "Иванов", condition: "Не равно")]));
    }

    [Fact]
    public void RulePassesWhenAllItsConditionsHoldAndOneRuleOfTheMarkerIsEnough()
    {
        Cfg.EventCondition[] alarmOfPerson1 = [Is("Тип события", "Тревога", 40), Is("Сотрудник", "Иванов", 1)];
        Cfg.EventCondition[] denied = [Is("Тип события", "Доступ отклонен", 2)];

        // Rule one fails on PersonId 2 and rule two fails on type 40, so the event is rejected.
        Assert.False(Accepts(new TEvent { EventTypeId = 40, PersonId = 2 }, alarmOfPerson1, denied));
        // Both conditions of rule one hold, and the person is matched by ValueId 1 against
        // PersonId, since the event carries no name.
        Assert.True(Accepts(new TEvent { EventTypeId = 40, PersonId = 1 }, alarmOfPerson1, denied));
        // Rule two alone passes, which is enough for the marker even though rule one fails.
        Assert.True(Accepts(new TEvent { EventTypeId = 2, PersonId = 5 }, alarmOfPerson1, denied));
    }
}
