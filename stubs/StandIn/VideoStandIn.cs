// Stand-in for the video server: serves its settings, version, channels, user events and macros from the
// "video" data section under /netvideo/..., checking the login and password it was given.
using System.Text.Json.Nodes;

namespace StandIn;

public static class VideoStandIn
{
    public static void Map(WebApplication app, JsonObject data)
    {
        var login = (string)data["login"] ?? "root";
        var password = (string)data["password"] ?? "";
        var settings = new JsonObject { ["inn"] = (string)data["inn"], ["caption"] = (string)data["caption"] };

        bool Authorized(HttpRequest request)
            => StandInServer.BasicPair(request.Headers.Authorization.ToString()) == login + ":" + password;

        IResult Json(JsonNode node) => Results.Text(node?.ToJsonString() ?? "null", "application/json");

        IResult Guarded(HttpRequest request, Func<JsonNode> answer)
            => Authorized(request) ? Json(answer()) : Results.Unauthorized();

        var group = app.MapGroup("/netvideo");
        // Asked by discovery without credentials.
        group.MapGet("/discovery", () => Json(settings));
        group.MapGet("/server", (HttpRequest r) => Guarded(r, () => new JsonObject
        {
            ["version"] = (string)data["version"],
            ["settings"] = settings.DeepClone(),
            ["channels"] = data["channels"]?.DeepClone() ?? new JsonArray()
        }));
        group.MapGet("/ping", (HttpRequest r) => Guarded(r, () => new JsonObject { ["ok"] = true }));
        group.MapGet("/automation/events", (HttpRequest r) => Guarded(r, () => new JsonObject
        {
            ["userEvents"] = data["userEvents"]?.DeepClone() ?? new JsonArray()
        }));
        group.MapGet("/automation/macros", (HttpRequest r) => Guarded(r, () => data["macros"]?.DeepClone() ?? new JsonArray()));
    }
}
