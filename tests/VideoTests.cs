/*
 * Integration tests that register a StandInHost as a video server through
 * api/settings/videoservers. They follow the server's IsConnected and IsConnecting flags by
 * polling the settings route with Wait.UntilAsync. The info route reads channels and actions of a
 * connected server and answers 400 once the server is refused or no longer listed. The last test
 * points autosearch at the StandInHost through the NETVIDEO_DISCOVERY_ADDRESSES environment
 * variable and clears it afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using OrionIntegration;
using OrionIntegration.Types;

namespace Tests;

/// <summary>
/// Video servers: the configured ones are connected by the server provider, their channels and
/// automation actions are read through the info route, and the stand-in is found by autosearch.
/// </summary>
public class VideoTests
{
    /// <summary>
    /// The body of the info route's 400 answer.
    /// </summary>
    private const string CantGetChannels = "Не удалось получить каналы видеосервера";

    private static Task<HttpResponseMessage> UpdateAsync(BackEnd backEnd, object servers) =>
        backEnd.Admin.PostAsJsonAsync("api/settings/videoservers/update", servers);

    /// <summary>
    /// Returns a list of one server; the default password is the one the StandInHost accepts in
    /// these tests.
    /// </summary>
    private static object[] StandInServer(StandInHost standIn, string password = "masterkey") =>
        [new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "root", Password = password }];

    /// <summary>
    /// Single fails unless exactly one server is listed, which each test keeps.
    /// </summary>
    private static async Task<ServerSettings> ShownAsync(BackEnd backEnd) =>
        (await backEnd.Admin.GetFromJsonAsync<ServerSettings[]>("api/settings/videoservers")).Single();

    private static Task WaitConnectedAsync(BackEnd backEnd, bool connected = true) =>
        Wait.UntilAsync(async () => (await ShownAsync(backEnd)).IsConnected == connected);

    /// <summary>
    /// The server is named only by host and port.
    /// </summary>
    private static Task<HttpResponseMessage> InfoAsync(BackEnd backEnd, StandInHost standIn) =>
        backEnd.Admin.PostAsJsonAsync("api/video/info", new { Host = "127.0.0.1", Port = standIn.Port.ToString() });

    [Fact]
    public async Task ConfiguredServerConnectsAndIsDroppedWhenTakenOffTheList()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();

        (await UpdateAsync(backEnd, StandInServer(standIn))).EnsureSuccessStatusCode();
        await WaitConnectedAsync(backEnd);

        // A port that is not a number is refused and leaves the list as it was.
        var bad = await UpdateAsync(backEnd, new[] { new { Host = "127.0.0.1", Port = "x", Login = "root", Password = "masterkey" } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // After the refused update the existing server is still listed and connected.
        Assert.True((await ShownAsync(backEnd)).IsConnected);

        (await UpdateAsync(backEnd, Array.Empty<object>())).EnsureSuccessStatusCode();
        // An empty list removes the server.
        Assert.Empty(await backEnd.Admin.GetFromJsonAsync<ServerSettings[]>("api/settings/videoservers"));
        // The provider no longer holds it: the info route answers 400 with its message.
        var info = await InfoAsync(backEnd, standIn);
        Assert.Equal(HttpStatusCode.BadRequest, info.StatusCode);
        Assert.Equal(CantGetChannels, await info.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RefusedCredentialsNeverConnectUntilPatched()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();

        (await UpdateAsync(backEnd, StandInServer(standIn, password: "wrong"))).EnsureSuccessStatusCode();
        // The first attempt starts at once; once it has ended the server stands disconnected.
        await Wait.UntilAsync(async () => await ShownAsync(backEnd) is { IsConnecting: false, IsConnected: false });
        // A server that stays disconnected gives no info.
        Assert.Equal(HttpStatusCode.BadRequest, (await InfoAsync(backEnd, standIn)).StatusCode);

        var unknown = await backEnd.Admin.PatchAsJsonAsync("api/settings/videoservers/10.0.0.1", new { Login = "root", Password = "masterkey" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // Patching the known host starts a new connection attempt with the new credentials, which
        // then succeeds.
        var patch = await backEnd.Admin.PatchAsJsonAsync("api/settings/videoservers/127.0.0.1", new { Login = "root", Password = "masterkey" });
        Assert.Equal(HttpStatusCode.NoContent, patch.StatusCode);
        await WaitConnectedAsync(backEnd);
        Assert.Equal("masterkey", (await ShownAsync(backEnd)).Password);
    }

    [Fact]
    public async Task InfoListsChannelsAndUserEventsPairedWithTheirMacros()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        (await UpdateAsync(backEnd, StandInServer(standIn))).EnsureSuccessStatusCode();
        await WaitConnectedAsync(backEnd);

        var info = await (await InfoAsync(backEnd, standIn)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<DominationServerData>();

        Assert.Equal(
            [$"1 Main entrance True", "2 Parking True", "3 Back door False"],
            info.Channels.Select(c => $"{c.ChannelID} {c.Name} {c.IsEnabled}"));
        Assert.Equal(Enumerable.Range(1, 3).Select(id => $"netvideo://127.0.0.1:{standIn.Port}/cam/{id}"), info.Channels.Select(c => c.Marker));
        Assert.All(info.Channels, c => Assert.Equal("Video server 1", c.ServerName));
        // User event 3 names macro 9, which the server does not have, so it is left out.
        Assert.Equal(["1 0 Open barrier", "2 1 Start recording"], info.ActionList.Select(a => $"{a.Id} {a.Access} {a.Name}"));
    }

    [Fact]
    public async Task LostServerShowsDisconnectedAndReconnectsWhenBack()
    {
        // The StandInHost is not held with await using because it is disposed partway through; its
        // port is kept so it can be restarted on the same port.
        var standIn = await StandInHost.StartAsync();
        var port = standIn.Port;
        await using var backEnd = await BackEnd.StartAsync();
        (await UpdateAsync(backEnd, StandInServer(standIn))).EnsureSuccessStatusCode();
        await WaitConnectedAsync(backEnd);

        await standIn.DisposeAsync();
        await WaitConnectedAsync(backEnd, connected: false);

        // The back end reconnects by itself to the new host on the old port.
        await using var again = await StandInHost.StartAsync(port);
        await WaitConnectedAsync(backEnd, connected: true);
    }

    [Fact]
    public async Task AutoSearchListsTheStandInWithDefaultCredentials()
    {
        await using var standIn = await StandInHost.StartAsync();
        await using var backEnd = await BackEnd.StartAsync();
        // The variable is process-wide and read when autosearch runs, so it is cleared in finally
        // to keep it from reaching other tests.
        Environment.SetEnvironmentVariable("NETVIDEO_DISCOVERY_ADDRESSES", $"127.0.0.1:{standIn.Port}");
        try
        {
            var found = await backEnd.Admin.GetFromJsonAsync<ServerData[]>("api/video/autosearch");

            var server = Assert.Single(found);
            // Autosearch fills in the credentials root and masterkey itself, along with the
            // server's name and id.
            Assert.Equal(("Video server 1", "7701000001", "127.0.0.1", standIn.Port, "root", "masterkey"),
                (server.Name, server.ServerID, server.Host, server.Port, server.Login, server.Password));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NETVIDEO_DISCOVERY_ADDRESSES", null);
        }
    }
}
