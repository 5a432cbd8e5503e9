/*
 * Builds a claims identity with a name claim and a role claim, both tagged with the given issuer;
 * the role goes through AsString, so a role missing from Roles.Available throws instead of
 * producing an identity.
 */
using NetVideo.Analytics.SDK;
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace OrionIntegration.Auth
{
    internal static class AuthorizedUserHelper
    {
        public static ClaimsIdentity BuildClaims(string login, ServerRoles role, string issuer, string authenticationType)
        {
            return new ClaimsIdentity(new List<Claim>()
                    {
                        new Claim(ClaimTypes.Name, login, ClaimValueTypes.String, issuer),
                        new Claim(ClaimTypes.Role, role.AsString(), ClaimValueTypes.String, issuer)
                    }, authenticationType);
        }
    }
}
