// Stand-in server: builds the web program that plays the three outside servers from a data file.
using System.Text;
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

    /// <summary>
    /// The "login:password" of a Basic authorization header, or null when the header is not a readable Basic one.
    /// </summary>
    public static string BasicPair(string header)
    {
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
