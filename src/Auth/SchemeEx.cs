/*
 * Holds the authentication scheme name that Api registers as the default scheme and binds to
 * BasicAuthenticationHandler.
 */
namespace OrionIntegration.Auth;

public static class SchemeEx
{
	public const string AvailableSchemes = "Basic";
}
