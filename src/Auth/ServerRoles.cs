/*
 * Enumerates four server roles, numbered 0 to 3 in declaration order.
 */
namespace OrionIntegration.Auth;

enum ServerRoles
{
	Admin,
	Operator,
	User,
	ExternalAuthService,
}
