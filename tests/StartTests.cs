using System.Net;

namespace Tests;

public class StartTests
{
    [Fact]
    public async Task ProgramWiringAnswersSignInCheckForAdmin()
    {
        await using var backEnd = await BackEnd.StartAsync();

        Assert.Equal(HttpStatusCode.OK, (await backEnd.Admin.GetAsync("api/auth")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await backEnd.Client("admin", "wrong").GetAsync("api/auth")).StatusCode);
        Assert.True(File.Exists(Path.Combine(backEnd.Folder, "server_config.json")));
    }
}
