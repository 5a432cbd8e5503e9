/*
 * Extension helpers for Basic authentication: a request is checked for a Basic Authorization
 * header, its Base64 credentials are decoded into a ServerUser, and that user is matched against
 * the admin and external users of the current configuration to pick a role. AsString and ParseRole
 * convert between ServerRoles and role strings.
 */
using Microsoft.AspNetCore.Http;
using NetVideo.Analytics.SDK;
using OrionIntegration.Configuration;
using System;
using System.Linq;
using System.Text;

namespace OrionIntegration.Auth
{
    internal static class AuthHelper
    {
        private const string AuthorizationHeaderTitle = "Authorization";
        private const string AuthorizationValuePrefix = "Basic ";

        /// <summary>
        /// Only enum names listed in Roles.Available pass; an undefined value, which ToString
        /// renders as digits, throws ArgumentOutOfRangeException.
        /// </summary>
        public static string AsString(this ServerRoles roles)
        {
            string role = roles.ToString();
            if (Roles.Available.All(r => r != role))
                throw new ArgumentOutOfRangeException(nameof(roles));
            return role;
        }

        public static ServerRoles? ParseRole(this string role)
        {
            // The parse is case-sensitive, and numeric text such as "5" also parses even if no
            // member has that value; any other unparsable text yields null.
            return Enum.TryParse(role, out ServerRoles roles) ? roles : null;
        }

        public static ServerRoles? GetUserRole(this IConfigurationManager configurationManager,
            ServerUser user)
        {
            if (configurationManager == null)
                throw new ArgumentNullException(nameof(configurationManager));

            // Admin is checked first, so credentials that match both the admin and an external
            // user get Admin.
            var admin = configurationManager.CurrentConfiguration.Admin;
            if (user.UserName == admin.Login && user.UserPassword == admin.Password)
                return ServerRoles.Admin;

            var externalUsers = configurationManager.CurrentConfiguration.ExternalUsers;
            if (externalUsers != null &&
                externalUsers.Any(u => u.Login == user.UserName && u.Password == user.UserPassword))
                return ServerRoles.ExternalAuthService;

            return null;
        }

        public static bool IsBasicAuth(this HttpContext httpContext)
        {
            if (httpContext == null)
                throw new ArgumentNullException(nameof(httpContext));

            string? authorization = httpContext.Request.Headers[AuthorizationHeaderTitle];
            return authorization != null && authorization.StartsWith(AuthorizationValuePrefix);
        }

        public static ServerUser? GetServerUserFromRequest(this HttpContext httpContext)
        {
            if (httpContext == null)
                throw new ArgumentNullException(nameof(httpContext));

            return httpContext.IsBasicAuth() ? GetBasicUser(((string)httpContext.Request.Headers[AuthorizationHeaderTitle])
                .Substring(AuthorizationValuePrefix.Length).Trim()) : null;
        }

        public static ServerUser? GetBasicUser(string base64Credentials)
        {
            try
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(base64Credentials));
                // Splits at the first colon, so "user:pa:ss" gives name "user" and password
                // "pa:ss"; with no colon IndexOf returns -1, Substring throws, and the catch
                // returns null, as it does for invalid Base64.
                int separator = credentials.IndexOf(':');
                string name = credentials.Substring(0, separator);
                string password = credentials.Substring(separator + 1);
                return new ServerUser(name, password);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
