/*
 * Starts a BackEnd with defaults and checks the admin sign-in answers OK and server_config.json is
 * written to its folder.
 */
using System.Net;

namespace Tests;

public class StartTests
{
    [Fact]
    public async Task ProgramWiringWritesDefaultConfigurationAndAnswersSignInCheckForAdmin()
    {
        await using var backEnd = await BackEnd.StartAsync();

        Assert.Equal(HttpStatusCode.OK, (await backEnd.Admin.GetAsync("api/auth")).StatusCode);
        Assert.True(File.Exists(Path.Combine(backEnd.Folder, "server_config.json")));
    }
}
