// Stand-in server: builds the web program that plays the three outside servers from a data file.
using System.Text.Json.Nodes;

namespace StandIn;

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(app.Configuration["data"] ?? "data.json"))!.AsObject();
        OrionStandIn.Map(app, data["orion"]?.AsObject() ?? new JsonObject());
        AnalyticsStandIn.Map(app, data["analytics"]?.AsObject() ?? new JsonObject());
        VideoStandIn.Map(app, data["video"]?.AsObject() ?? new JsonObject());
        return app;
    }
}
