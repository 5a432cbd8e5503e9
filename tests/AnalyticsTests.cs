using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Tests;

/// <summary>
/// Analytics servers through the back end's routes: connecting (with its states on the stream),
/// saving, reconnecting, channels, copying persons and discovery.
/// </summary>
public class AnalyticsTests
{
    /// <summary>
    /// Request body for the connect, disconnect and settings routes. Port goes as a string so the
    /// same shape can carry the non-numeric port that the validation test sends; password "wrong"
    /// is the refused case.
    /// </summary>
    private static object Server(StandInHost standIn, string password = "admin") =>
        new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "admin", Password = password };

    private static string ServerMarker(StandInHost standIn) => $"nva://127.0.0.1:{standIn.Port}/";

    /// <summary>
    /// Single() throws unless exactly one server is saved, so this is only called after one server
    /// was written through the settings route.
    /// </summary>
    private static async Task<bool> IsSavedConnectedAsync(BackEnd backEnd) =>
        (await backEnd.Admin.GetFromJsonAsync<JsonElement[]>("api/settings/analytics")).Single().GetProperty("IsConnected").GetBoolean();

    private static async Task<string[]> ChannelMarkersAsync(BackEnd backEnd) =>
        (await backEnd.Admin.GetFromJsonAsync<JsonElement[]>("api/analytics/channels")).Select(c => c.GetProperty("Marker").GetString()).ToArray();

    /// <summary>
    /// The connection states of one analytics server as GET api/stream reports them.
    /// </summary>
    private sealed class StateLog : IDisposable
    {
        /// <summary>
        /// Cancelling this stops both the pending GET and the background read loop.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly List<string> _states = [];

        /// <summary>
        /// Gives a copy taken under the lock, because the reader task appends while tests
        /// enumerate.
        /// </summary>
        public string[] States { get { lock (_states) return _states.ToArray(); } }

        public static async Task<StateLog> OpenAsync(BackEnd backEnd, string marker)
        {
            var log = new StateLog();
            // ResponseHeadersRead makes GetAsync return once the headers arrive; the default would
            // buffer the whole body, and an endless stream would never complete.
            var response = await backEnd.Admin.GetAsync("api/stream", HttpCompletionOption.ResponseHeadersRead, log._stop.Token);
            var reader = new StreamReader(await response.Content.ReadAsStreamAsync(log._stop.Token));
            // The loop runs unawaited, so the log can be opened before a connect request and then
            // collects states while the test goes on.
            _ = Task.Run(async () =>
            {
                // Errors raised after Dispose cancelled the token are swallowed. Any other error
                // ends the task, the list stops growing, and UntilAsync then times out.
                try
                {
                    // A null line means the stream ended, which ends the loop.
                    while (await reader.ReadLineAsync(log._stop.Token) is { } line)
                    {
                        if (!line.StartsWith("data: ")
                            || !JsonDocument.Parse(line[6..]).RootElement.TryGetProperty("AnalyticsServer", out var state)
                            || state.GetProperty("Marker").GetString() != marker)
                            continue;
                        // IsConnected is checked first, so a state with both flags set counts as
                        // Connected.
                        lock (log._states)
                            log._states.Add(state.GetProperty("IsConnected").GetBoolean() ? "Connected"
                                : state.GetProperty("IsConnecting").GetBoolean() ? "Connecting" : "Disconnected");
                    }
                }
                catch (Exception) when (log._stop.IsCancellationRequested)
                {
                }
            });
            return log;
        }

        /// <summary>
        /// The condition sees a fresh snapshot on every poll, which comes every 200 ms.
        /// </summary>
        public Task UntilAsync(Func<string[], bool> condition, int seconds = 20) =>
            Wait.UntilAsync(() => Task.FromResult(condition(States)), seconds);

        /// <summary>
        /// Only cancels. The response and the reader are left to be collected.
        /// </summary>
        public void Dispose() => _stop.Cancel();
    }

    [Fact]
    public async Task ConnectStreamsStatesSavedServerShowsConnectedAndDisconnectDropsIt()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        // Opened before the connect call so that the first Connecting state is not missed.
        using var log = await StateLog.OpenAsync(backEnd, ServerMarker(standIn));

        (await backEnd.Admin.PostAsJsonAsync("api/analytics/connect", Server(standIn))).EnsureSuccessStatusCode();
        await log.UntilAsync(s => s.Contains("Connected"));
        // An exact sequence, so any extra Connecting before Connected fails the test.
        Assert.Equal(["Connecting", "Connected"], log.States);
        // A server held already is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await backEnd.Admin.PostAsJsonAsync("api/analytics/connect", Server(standIn))).StatusCode);

        (await backEnd.Admin.PostAsJsonAsync("api/settings/analytics/update", new[] { Server(standIn) })).EnsureSuccessStatusCode();
        // The saved entry reflects the live connection.
        Assert.True(await IsSavedConnectedAsync(backEnd));

        (await backEnd.Admin.PostAsJsonAsync("api/analytics/disconnect", Server(standIn))).EnsureSuccessStatusCode();
        // Last() is safe here because the log already holds at least Connecting and Connected.
        await log.UntilAsync(s => s.Last() == "Disconnected");
        Assert.False(await IsSavedConnectedAsync(backEnd));
        // Channels disappear together with the connection.
        Assert.Empty(await ChannelMarkersAsync(backEnd));
    }

    [Fact]
    public async Task RefusedCredentialsAreRetriedButNeverConnect()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        using var log = await StateLog.OpenAsync(backEnd, ServerMarker(standIn));

        (await backEnd.Admin.PostAsJsonAsync("api/analytics/connect", Server(standIn, "wrong"))).EnsureSuccessStatusCode();

        // Attempts run at 0, 1 and 2 seconds; each one announces Connecting.
        await log.UntilAsync(s => s.Count(x => x == "Connecting") >= 3);
        // After three attempts with wrong credentials, none has ever reached Connected.
        Assert.DoesNotContain("Connected", log.States);
        Assert.Empty(await ChannelMarkersAsync(backEnd));
    }

    [Fact]
    public async Task EmptyOrNonNumericFieldsAnswerBadRequest()
    {
        await using var backEnd = await BackEnd.StartAsync();
        // Each body breaks one field: an empty host, a non-numeric port, a whitespace login and an
        // empty password.
        var invalid = new object[]
        {
            new { Host = "", Port = "5000", Login = "admin", Password = "admin" },
            new { Host = "127.0.0.1", Port = "port", Login = "admin", Password = "admin" },
            new { Host = "127.0.0.1", Port = "5000", Login = " ", Password = "admin" },
            new { Host = "127.0.0.1", Port = "5000", Login = "admin", Password = "" },
        };
        // Both routes validate the same body, so every case is sent to each route.
        foreach (var route in new[] { "api/analytics/connect", "api/analytics/disconnect" })
            foreach (var server in invalid)
                Assert.Equal(HttpStatusCode.BadRequest, (await backEnd.Admin.PostAsJsonAsync(route, server)).StatusCode);
    }

    [Fact]
    public async Task ConnectorConnectsAgainWhenServerComesBack()
    {
        await using var backEnd = await BackEnd.StartAsync();
        int port;
        await using (var standIn = await StandInHost.StartAsync())
        {
            port = standIn.Port;
            await backEnd.ConnectAnalyticsAsync(standIn);
        }

        // The channels of a server that is not connected are not listed.
        await Wait.UntilAsync(async () => (await ChannelMarkersAsync(backEnd)).Length == 0, seconds: 30);

        await using var again = await StandInHost.StartAsync(port);
        await Wait.UntilAsync(async () => (await ChannelMarkersAsync(backEnd)).Length > 0, seconds: 40);
    }

    [Fact]
    public async Task ChannelsAreTheFaceChannelsOfConnectedServers()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        await backEnd.ConnectAnalyticsAsync(standIn);

        // Channel 3 has no face module.
        Assert.Equal([$"{ServerMarker(standIn)}cam/1", $"{ServerMarker(standIn)}cam/2"], (await ChannelMarkersAsync(backEnd)).Order());
    }

    [Fact]
    public async Task PersonsWithPhotosAreCopiedAndReplacedOnRepeat()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        // The access-control connection supplies the persons read on the next line.
        await backEnd.ConnectOrionAsync(standIn);
        await backEnd.ConnectAnalyticsAsync(standIn);
        // The back end's person list is posted back unchanged on each call.
        var persons = await backEnd.Admin.GetStringAsync("api/orion/persons");
        // Persons added to the analytics server outside: one without a class source, one of another
        // source whose data reads as access-control id 1.
        (await standIn.Http.PostAsJsonAsync("analytics/persons", new { LastName = "Без источника" })).EnsureSuccessStatusCode();
        (await standIn.Http.PostAsJsonAsync("analytics/persons",
            new { LastName = "Чужой", ClassSource = new { SourceName = "other", SourceData = BitConverter.GetBytes(1) } })).EnsureSuccessStatusCode();

        async Task<JsonElement[]> PostAndReadAsync()
        {
            (await backEnd.Admin.PostAsync("api/analytics/persons", new StringContent(persons, null, "application/json"))).EnsureSuccessStatusCode();
            var stored = (await standIn.Http.GetFromJsonAsync<JsonElement[]>("analytics/persons"))
                .ToLookup(p => p.GetProperty("ClassSource") is { ValueKind: JsonValueKind.Object } source && source.GetProperty("SourceName").GetString() == "orion");
            // Persons from no source or another source survive the copy untouched, even the one
            // whose data decodes to id 1.
            Assert.Equal(["Без источника", "Чужой"], stored[false].Select(p => p.GetProperty("LastName").GetString()));
            // SourceData holds the access-control id as four bytes. BitConverter.GetBytes(1)
            // round-trips through base64 JSON back to 1.
            Assert.Equal([1, 2], stored[true].Select(p => BitConverter.ToInt32(
                p.GetProperty("ClassSource").GetProperty("SourceData").GetBytesFromBase64())).Order());
            return stored[true].ToArray();
        }

        var first = await PostAndReadAsync();
        var second = await PostAndReadAsync();
        // No PersonID is shared between the two rounds, so a repeat replaces the copied persons
        // instead of keeping them.
        Assert.Empty(first.Select(p => p.GetProperty("PersonID").GetString())
            .Intersect(second.Select(p => p.GetProperty("PersonID").GetString())));

        // A person with no photo gets the whole request refused.
        var noPhoto = await backEnd.Admin.PostAsJsonAsync("api/analytics/persons", new[] { new { Id = 3, LastName = "Сидоров" } });
        Assert.Equal(HttpStatusCode.BadRequest, noPhoto.StatusCode);
    }

    [Fact]
    public async Task AutoSearchListsServerNamedForDiscovery()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        // This variable is process-wide, so the finally block clears it to keep other tests from
        // seeing this address.
        Environment.SetEnvironmentVariable("NVA_DISCOVERY_ADDRESSES", $"127.0.0.1:{standIn.Port}");
        try
        {
            // Exactly one server is expected from the single address given.
            var found = Assert.Single(await backEnd.Admin.GetFromJsonAsync<JsonElement[]>("api/analytics/autosearch"));
            Assert.Equal("nva-standin-1", found.GetProperty("ServerID").GetString());
            Assert.Equal("127.0.0.1", found.GetProperty("Host").GetString());
            Assert.Equal(standIn.Port, found.GetProperty("Port").GetInt32());
        }
        finally
        {
            Environment.SetEnvironmentVariable("NVA_DISCOVERY_ADDRESSES", null);
        }
    }

    [Fact]
    public async Task SavedServersConnectAgainAfterRestart()
    {
        await using var standIn = await StandInHost.StartAsync();
        // Kept so the restarted back end reads the same server_config.json.
        string folder;
        await using (var backEnd = await BackEnd.StartAsync())
        {
            folder = backEnd.Folder;
            await backEnd.ConnectAnalyticsAsync(standIn);
            (await backEnd.Admin.PostAsJsonAsync("api/settings/analytics/update", new[] { Server(standIn) })).EnsureSuccessStatusCode();
        }

        await using var restarted = await BackEnd.StartAsync(folder);
        // The connected flag is polled because reconnecting after the restart happens in the
        // background.
        await Wait.UntilAsync(() => IsSavedConnectedAsync(restarted));
    }
}
