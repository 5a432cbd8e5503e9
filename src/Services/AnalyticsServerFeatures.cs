/*
 * Extension helpers that pass an ApiVersion to the SDK's JWT support check; an unparsable
 * ServerInfo version is checked as 0.0.
 */
using NetVideo.Analytics.SDK;


namespace OrionIntegration.Services;

internal static class AnalyticsServerFeatures
{
    public static bool IsJwtSupported(this AnalyticsServer server)
    {
        return ServerFeatures.IsJwtSupported(server.ApiVersion);
    }

    public static bool IsJwtSupported(this ServerInfo serverInfo)
    {
        return ServerFeatures.IsJwtSupported(Version.TryParse(serverInfo.ApiVersion, out var version) ? version : new Version());
    }
}
