/*
 * Integration tests for the sign-in check, the settings routes and the rules routes of a BackEnd
 * running on its own folder. They check both the HTTP answers and the server_config.json written
 * there. The file helpers let a test compare the saved text before and after a refused request to
 * show it stayed the same. Refused input is expected to answer 400 with one fixed message, which
 * AssertInvalidAsync checks. The last test writes its own configuration before start-up and
 * follows the backup written on each save.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using OrionIntegration;
using OrionIntegration.Controllers;

namespace Tests;

/// <summary>
/// The sign-in check, the settings routes, the rules routes and the configuration file they save into.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// The fixed body that every validation refusal in these tests returns.
    /// </summary>
    private const string Invalid = "Неправильные параметры запроса";

    /// <summary>
    /// Reads from the back end's folder; the name defaults to the main configuration file.
    /// </summary>
    private static string FileText(BackEnd backEnd, string name = "server_config.json") =>
        File.ReadAllText(Path.Combine(backEnd.Folder, name));

    private static JsonElement Stored(BackEnd backEnd, string name = "server_config.json") =>
        JsonDocument.Parse(FileText(backEnd, name)).RootElement;

    /// <summary>
    /// Only the status code matters; the body is ignored.
    /// </summary>
    private static async Task<HttpStatusCode> AuthAsync(HttpClient client) => (await client.GetAsync("api/auth")).StatusCode;

    /// <summary>
    /// Takes the request task before it is awaited, so callers can pass a post call directly.
    /// </summary>
    private static async Task AssertInvalidAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(Invalid, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignInCheckAnswersConfiguredAdminAndExternalUsersOnly()
    {
        await using var backEnd = await BackEnd.StartAsync();
        (await backEnd.Admin.PostAsJsonAsync("api/settings/users/update", new[] { new { Login = "ext", Password = "Ext-1" } })).EnsureSuccessStatusCode();

        // Only the admin and the registered external pair answer OK. A wrong password, the admin
        // login with an external password and an unknown login all answer 401.
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(backEnd.Admin));
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(backEnd.Client("ext", "Ext-1")));
        Assert.Equal(HttpStatusCode.Unauthorized, await AuthAsync(backEnd.Client("ext", "Ext-2")));
        Assert.Equal(HttpStatusCode.Unauthorized, await AuthAsync(backEnd.Client("admin", "Ext-1")));
        Assert.Equal(HttpStatusCode.Unauthorized, await AuthAsync(backEnd.Client("nobody", "admin")));
    }

    [Fact]
    public async Task OrionSettingsAreSavedAndInvalidOnesChangeNothing()
    {
        await using var backEnd = await BackEnd.StartAsync();
        var port = BackEnd.FreePort();

        (await backEnd.Admin.PostAsJsonAsync("api/settings/orion/update",
            new { Host = "127.0.0.1", Port = port.ToString(), Login = "admin", Password = "Orion-1" })).EnsureSuccessStatusCode();

        var read = await backEnd.Admin.GetFromJsonAsync<JsonElement>("api/settings/orion");
        // The read-back holds the password in clear, and IsConnected is false because no connect
        // was requested.
        Assert.Equal(("127.0.0.1", port.ToString(), "admin", "Orion-1", false),
            (read.GetProperty("Host").GetString(), read.GetProperty("Port").GetString(), read.GetProperty("Login").GetString(),
             read.GetProperty("Password").GetString(), read.GetProperty("IsConnected").GetBoolean()));
        // The file stores Port as a number under OrionIntegration, while the route returns it as a
        // string.
        Assert.Equal(port, Stored(backEnd).GetProperty("OrionIntegration").GetProperty("Port").GetInt32());

        var saved = FileText(backEnd);
        // A blank host and a non-numeric port are both refused; the file text and the settings
        // read back must match what was there before.
        await AssertInvalidAsync(backEnd.Admin.PostAsJsonAsync("api/settings/orion/update", new { Host = " ", Port = "1", Login = "a", Password = "b" }));
        await AssertInvalidAsync(backEnd.Admin.PostAsJsonAsync("api/settings/orion/update", new { Host = "10.0.0.1", Port = "port", Login = "a", Password = "b" }));
        Assert.Equal(saved, FileText(backEnd));
        Assert.Equal(read.ToString(), (await backEnd.Admin.GetFromJsonAsync<JsonElement>("api/settings/orion")).ToString());
    }

    [Theory]
    [InlineData("analytics", "Сервер аналитики не найден")]
    [InlineData("videoservers", "Видеосервер не найден")]
    public async Task ServersAreSavedAndTheirCredentialsChangedByHost(string kind, string notFound)
    {
        await using var backEnd = await BackEnd.StartAsync();
        var route = $"api/settings/{kind}";
        var port = BackEnd.FreePort().ToString();

        (await backEnd.Admin.PostAsJsonAsync($"{route}/update",
            new[] { new { Host = "127.0.0.1", Port = port, Login = "root", Password = "Server-1" } })).EnsureSuccessStatusCode();
        // The server password does not appear in clear in the file.
        Assert.DoesNotContain("Server-1", FileText(backEnd));
        // The PATCH is keyed by host and changes only the login and password; it answers 204.
        var patched = await backEnd.Admin.PatchAsJsonAsync($"{route}/127.0.0.1", new { Login = "user", Password = "Server-2" });
        Assert.Equal(HttpStatusCode.NoContent, patched.StatusCode);

        var server = Assert.Single(await backEnd.Admin.GetFromJsonAsync<ServerSettings[]>(route));
        // GET returns the patched password in clear, with IsConnected false.
        Assert.Equal(("127.0.0.1", port, "user", "Server-2", false), (server.Host, server.Port, server.Login, server.Password, server.IsConnected));

        // An unknown host answers 404 with the message for that kind of server.
        var missing = await backEnd.Admin.PatchAsJsonAsync($"{route}/10.0.0.9", new { Login = "user", Password = "Server-3" });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal(notFound, await missing.Content.ReadAsStringAsync());
        await AssertInvalidAsync(backEnd.Admin.PostAsJsonAsync($"{route}/update",
            new[] { new { Host = "127.0.0.1", Port = "port", Login = "root", Password = "Server-1" } }));
        // The refused update left the list as it was, so the patched login remains.
        Assert.Equal("user", Assert.Single(await backEnd.Admin.GetFromJsonAsync<ServerSettings[]>(route)).Login);
    }

    [Fact]
    public async Task ChannelBindersAreSavedAndReadBack()
    {
        await using var backEnd = await BackEnd.StartAsync();
        var binders = new[] { new ChannelBinder { ChannelMarker = "nva://127.0.0.1:1/cam/1", ReaderId = 101 },
                              new ChannelBinder { ChannelMarker = "nva://127.0.0.1:1/cam/2", ReaderId = 102 } };

        (await backEnd.Admin.PostAsJsonAsync("api/settings/channel-binders/update", binders)).EnsureSuccessStatusCode();

        // Serializing both sides compares every field of each binder, in order.
        Assert.Equal(JsonSerializer.Serialize(binders),
            JsonSerializer.Serialize(await backEnd.Admin.GetFromJsonAsync<ChannelBinder[]>("api/settings/channel-binders")));
        Assert.Equal(2, Stored(backEnd).GetProperty("ChannelBinders").GetArrayLength());
    }

    [Fact]
    public async Task UsersAreStoredEncryptedReadWithoutPasswordsAndReplacedAtOnce()
    {
        await using var backEnd = await BackEnd.StartAsync();
        var users = new[] { new User { Login = "ext1", Password = "Pass-One" }, new User { Login = "ext2", Password = "Pass-Two" } };

        (await backEnd.Admin.PostAsJsonAsync("api/settings/users/update", users)).EnsureSuccessStatusCode();

        var file = FileText(backEnd);
        // Logins are written in clear, passwords are not.
        Assert.Contains("ext2", file);
        Assert.DoesNotContain("Pass-One", file);
        Assert.DoesNotContain("Pass-Two", file);
        var read = await backEnd.Admin.GetFromJsonAsync<User[]>("api/settings/users");
        // Passwords come back empty, so each entry reads as "login:".
        Assert.Equal(["ext1:", "ext2:"], read.Select(u => $"{u.Login}:{u.Password}"));

        // The list as read, saved again with one user more, keeps the stored passwords.
        (await backEnd.Admin.PostAsJsonAsync("api/settings/users/update", read.Append(new User { Login = "ext3", Password = "Pass-Three" }))).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(backEnd.Client("ext1", "Pass-One")));
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(backEnd.Client("ext2", "Pass-Two")));

        (await backEnd.Admin.PostAsJsonAsync("api/settings/users/update", new[] { new User { Login = "ext3", Password = "Pass-Three" } })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(backEnd.Client("ext3", "Pass-Three")));
        Assert.Equal(HttpStatusCode.Unauthorized, await AuthAsync(backEnd.Client("ext1", "Pass-One")));
    }

    /// <summary>
    /// Every field is filled, with Value "v"+id, ValueId 7, SubValue "sub" and SubValueId 9, so a
    /// test can see which ones the save clears.
    /// </summary>
    private static EventCondition Condition(string id, string attribute) =>
        new() { Id = id, Attribute = attribute, Condition = "=", Value = "v" + id, ValueId = 7, SubValue = "sub", SubValueId = 9 };

    /// <summary>
    /// Rules of two markers; the attribute "Тип события" recurs across two rules of one marker, and the
    /// lower-case "тип события" and "Описание" are not in the controller's list.
    /// </summary>
    private static Rules SampleRules() => new()
    {
        EventRules = [new() { Marker = "nva://127.0.0.1:1/cam/1", Rules = [
            new() { Id = "r1", Name = "Проход", EventConditions = [Condition("c1", "Тип события"), Condition("c2", "тип события")] },
            new() { Id = "r2", Name = "Выход", EventConditions = [Condition("c3", "Тип события")] }] }],
        ActionRules = [new() { Marker = "netvideo://127.0.0.1:2/cam/3", Rules = [
            new() { Id = "a1", Name = "Тревога", ActionId = 4, EventConditions = [Condition("c4", "Сотрудник"), Condition("c5", "Описание")] }] }],
    };

    /// <summary>
    /// Serializes the stored rules to one string for exact comparison.
    /// </summary>
    private static async Task<string> RulesAsync(BackEnd backEnd) =>
        JsonSerializer.Serialize(await backEnd.Admin.GetFromJsonAsync<Rules>("api/rules"));

    [Fact]
    public async Task RulesAreSavedWithIdentifiersOnlyForListedAttributes()
    {
        await using var backEnd = await BackEnd.StartAsync();

        (await backEnd.Admin.PostAsJsonAsync("api/rules/update", SampleRules())).EnsureSuccessStatusCode();

        // Only the conditions with "тип события" and "Описание" lose ValueId, SubValue and
        // SubValueId. The listed attributes keep them, so the attribute check is case-sensitive.
        var expected = SampleRules();
        foreach (var dropped in new[] { expected.EventRules[0].Rules[0].EventConditions[1], expected.ActionRules[0].Rules[0].EventConditions[1] })
            (dropped.ValueId, dropped.SubValue, dropped.SubValueId) = (null, null, null);
        Assert.Equal(JsonSerializer.Serialize(expected), await RulesAsync(backEnd));
    }

    [Fact]
    public async Task InvalidRulesAreRefusedAndLeaveStoredOnes()
    {
        await using var backEnd = await BackEnd.StartAsync();
        (await backEnd.Admin.PostAsJsonAsync("api/rules/update", SampleRules())).EnsureSuccessStatusCode();
        var stored = await RulesAsync(backEnd);

        // The first two breaks repeat an attribute within one rule, which is refused even though
        // "Тип события" may recur across rules of one marker. The others blank a marker, condition
        // or value, or remove an id.
        Action<Rules>[] breaks =
        [
            r => r.EventRules[0].Rules[0].EventConditions[1].Attribute = "Тип события",
            r => r.ActionRules[0].Rules[0].EventConditions[1].Attribute = "Сотрудник",
            r => r.EventRules[0].Marker = " ",
            r => r.ActionRules[0].Marker = "",
            r => r.EventRules[0].Rules[1].EventConditions[0].Condition = " ",
            r => r.ActionRules[0].Rules[0].EventConditions[0].Value = "",
            r => r.EventRules[0].Rules[0].EventConditions[0].Id = null,
        ];
        foreach (var breakRules in breaks)
        {
            // Each break starts from fresh sample rules, so only one fault is present per request.
            var rules = SampleRules();
            breakRules(rules);
            await AssertInvalidAsync(backEnd.Admin.PostAsJsonAsync("api/rules/update", rules));
        }
        // After all the refusals the stored rules are unchanged.
        Assert.Equal(stored, await RulesAsync(backEnd));
    }

    [Fact]
    public async Task HandWrittenFileIsReadAndEachSaveKeepsThePreviousOne()
    {
        var folder = Directory.CreateTempSubdirectory("backend-test").FullName;
        var port = BackEnd.FreePort();
        // The file holds only Name, WebApiPort and Admin; the $$ raw string lets {{port}}
        // interpolate while single braces stay literal JSON.
        File.WriteAllText(Path.Combine(folder, "server_config.json"),
            $$"""{ "Name": "Hand", "WebApiPort": {{port}}, "Admin": { "Login": "admin", "Password": "Other-1" } }""");
        await using var backEnd = await BackEnd.StartAsync(folder);
        var admin = backEnd.Client("admin", "Other-1");

        // The listening port and the admin credentials come from the written file, so the default
        // Admin client is refused.
        Assert.Equal(port, backEnd.BaseAddress.Port);
        Assert.Equal(HttpStatusCode.OK, await AuthAsync(admin));
        Assert.Equal(HttpStatusCode.Unauthorized, await AuthAsync(backEnd.Admin));

        (await admin.PostAsJsonAsync("api/settings/channel-binders/update", new[] { new ChannelBinder { ChannelMarker = "nva://h:1/cam/1", ReaderId = 1 } })).EnsureSuccessStatusCode();
        // After the first save the backup holds the hand-written content: its Name, the password
        // in clear and no ChannelBinders.
        var backup = Stored(backEnd, "server_config_backup.json");
        Assert.Equal(("Hand", "Other-1", false),
            (backup.GetProperty("Name").GetString(), backup.GetProperty("Admin").GetProperty("Password").GetString(), backup.TryGetProperty("ChannelBinders", out _)));

        var first = FileText(backEnd);
        (await admin.PostAsJsonAsync("api/settings/channel-binders/update", new[] { new ChannelBinder { ChannelMarker = "nva://h:1/cam/2", ReaderId = 2 } })).EnsureSuccessStatusCode();
        // The second save moves the file as it was before that save into the backup, so only one
        // earlier version is kept.
        Assert.Equal(first, FileText(backEnd, "server_config_backup.json"));
        Assert.Contains("cam/2", FileText(backEnd));
    }
}
