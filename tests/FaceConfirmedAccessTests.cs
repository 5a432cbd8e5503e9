using System.Net.Http.Json;
using System.Text.Json;

namespace Tests;

/// <summary>
/// An access request waiting at a reader is confirmed when the camera bound to that reader
/// identified the same person, and denied when the window ends otherwise.
/// </summary>
public class FaceConfirmedAccessTests
{
    /// <summary>
    /// Requests name this reader as their item, while every command is checked against the door.
    /// </summary>
    private const int Reader = 101;
    private const int Door = 201;

    /// <summary>
    /// The caller owns both hosts and disposes them.
    /// </summary>
    private static async Task<(BackEnd, StandInHost)> PrepareAsync()
    {
        var standIn = await StandInHost.StartAsync();
        var backEnd = await BackEnd.StartAsync();
        await backEnd.ConnectOrionAsync(standIn);
        await backEnd.ConnectAnalyticsAsync(standIn);
        var persons = await backEnd.Admin.GetStringAsync("api/orion/persons");
        (await backEnd.Admin.PostAsync("api/analytics/persons", new StringContent(persons, null, "application/json"))).EnsureSuccessStatusCode();
        (await backEnd.Admin.PostAsJsonAsync("api/settings/channel-binders/update",
            new[] { new { ChannelMarker = $"nva://127.0.0.1:{standIn.Port}/cam/1", ReaderId = Reader } })).EnsureSuccessStatusCode();
        return (backEnd, standIn);
    }

    /// <summary>
    /// Posts a face event of the analytics person copied from the access-control person, then the
    /// access request of the given person at the reader.
    /// </summary>
    private static async Task RequestAccessAsync(StandInHost standIn, int channel, int facePerson, int requestPerson)
    {
        // The face is posted before the request, so it is already known when the request arrives.
        await FaceAsync(standIn, channel, facePerson);
        await RequestAsync(standIn, requestPerson, Reader, Door);
    }

    private static async Task FaceAsync(StandInHost standIn, int channel, int facePerson)
    {
        var persons = await standIn.Http.GetFromJsonAsync<JsonElement[]>("analytics/persons");
        // Picks the analytics person whose SourceData decodes to the given access-control id.
        // Single() would throw if two persons decoded to the same id, so an outside person with
        // id-1 data must only be added after the last call here.
        var personId = persons.Single(p => BitConverter.ToInt32(p.GetProperty("ClassSource").GetProperty("SourceData").GetBytesFromBase64()) == facePerson)
            .GetProperty("PersonID").GetString();
        (await standIn.Http.PostAsJsonAsync("analytics/face-events", new { channelId = channel, personId })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The request gives the reader as ItemId and the door as AccessPointId; commands then target
    /// the door.
    /// </summary>
    private static async Task RequestAsync(StandInHost standIn, int requestPerson, int reader, int door) =>
        (await standIn.Http.PostAsJsonAsync("orion/events", new
        {
            EventTypeId = 34, ItemId = reader, ItemType = "READER", AccessPointId = door, ComputerId = 1, PersonId = requestPerson
        })).EnsureSuccessStatusCode();

    /// <summary>
    /// The commands the stand-in was sent, each as "command:item".
    /// </summary>
    private static async Task<string[]> CommandsAsync(StandInHost standIn) =>
        (await standIn.Http.GetFromJsonAsync<JsonElement[]>("orion/commands"))
            .Select(c => $"{c.GetProperty("Command")}:{c.GetProperty("Items")[0].GetProperty("ItemId")}").ToArray();

    [Fact]
    public async Task SamePersonAtBoundCameraConfirmsAccessPoint()
    {
        var (backEnd, standIn) = await PrepareAsync();
        await using var _ = backEnd;
        await using var __ = standIn;

        await RequestAccessAsync(standIn, channel: 1, facePerson: 1, requestPerson: 1);

        // Waits for any command, then Single() checks that only one was sent.
        await Wait.UntilAsync(async () => (await CommandsAsync(standIn)).Length > 0);
        var command = (await standIn.Http.GetFromJsonAsync<JsonElement[]>("orion/commands")).Single();
        // 8 is the value expected on confirmation. The next test expects 9 on denial.
        Assert.Equal(8, command.GetProperty("Command").GetInt32());
        Assert.Equal(Door, command.GetProperty("Items")[0].GetProperty("ItemId").GetInt32());
    }

    [Fact]
    public async Task OtherPersonOrUnboundCameraIsDeniedWhenWindowEnds()
    {
        var (backEnd, standIn) = await PrepareAsync();
        await using var _ = backEnd;
        await using var __ = standIn;

        // Bound camera, but the face belongs to person 2 while person 1 asks.
        await RequestAccessAsync(standIn, channel: 1, facePerson: 2, requestPerson: 1);
        // Right person, but cam/2 is not bound to any reader.
        await RequestAccessAsync(standIn, channel: 2, facePerson: 1, requestPerson: 1);
        // A person added to the analytics server from another source, whose data reads as id 1.
        var outside = await (await standIn.Http.PostAsJsonAsync("analytics/persons",
            new { LastName = "Чужой", ClassSource = new { SourceName = "other", SourceData = BitConverter.GetBytes(1) } })).Content.ReadFromJsonAsync<JsonElement>();
        (await standIn.Http.PostAsJsonAsync("analytics/face-events", new { channelId = 1, personId = outside.GetProperty("PersonID").GetString() })).EnsureSuccessStatusCode();
        await RequestAsync(standIn, requestPerson: 1, Reader, Door);

        // 30 s, because each denial only comes when its request's window ends.
        await Wait.UntilAsync(async () => (await CommandsAsync(standIn)).Length == 3, seconds: 30);
        // One denial per request, all on the door.
        Assert.Equal(new[] { $"9:{Door}", $"9:{Door}", $"9:{Door}" }, await CommandsAsync(standIn));
    }

    [Fact]
    public async Task ConfirmationLeavesTheFaceSeenAtAnotherReaderForItsRequest()
    {
        var (backEnd, standIn) = await PrepareAsync();
        await using var _ = backEnd;
        await using var __ = standIn;
        (await backEnd.Admin.PostAsJsonAsync("api/settings/channel-binders/update", new[]
        {
            new { ChannelMarker = $"nva://127.0.0.1:{standIn.Port}/cam/1", ReaderId = Reader },
            new { ChannelMarker = $"nva://127.0.0.1:{standIn.Port}/cam/2", ReaderId = 111 },
        })).EnsureSuccessStatusCode();

        // Both faces are seen before either request. Person 2's face at cam/2 must outlast the
        // confirmation of person 1.
        await FaceAsync(standIn, channel: 1, facePerson: 1);
        await FaceAsync(standIn, channel: 2, facePerson: 2);
        await RequestAsync(standIn, requestPerson: 1, Reader, Door);
        // Waiting for the first command before the second request makes the order of the two
        // commands fixed for the assertion.
        await Wait.UntilAsync(async () => (await CommandsAsync(standIn)).Length == 1);
        await RequestAsync(standIn, requestPerson: 2, reader: 111, door: 202);

        await Wait.UntilAsync(async () => (await CommandsAsync(standIn)).Length == 2, seconds: 30);
        Assert.Equal(new[] { $"8:{Door}", "8:202" }, await CommandsAsync(standIn));
    }
}
