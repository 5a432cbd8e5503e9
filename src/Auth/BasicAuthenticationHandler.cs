/*
 * ASP.NET Core authentication handler for the "Basic" scheme: it decodes credentials from the
 * Authorization header and looks up a role for them in the current configuration through
 * AuthHelper. On a match it issues a ticket whose principal carries name and role claims, which
 * role-based Authorize checks then read.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetVideo.Analytics.SDK;
using OrionIntegration.Configuration;
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace OrionIntegration.Auth
{
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string AuthenticationScheme = "Basic";

        private IConfigurationManager ConfigurationManager { get; }

        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, UrlEncoder encoder, 
            ISystemClock clock, ILoggerFactory logger, IConfigurationManager configurationManager)
            : base(options, logger, encoder, clock)
        {
            ConfigurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var context = Context.Request.HttpContext;
            // Returning NoResult rather than Fail when no Basic header is present leaves the
            // request unauthenticated without recording a failure for this scheme.
            if (!context.IsBasicAuth())
                return Task.FromResult(AuthenticateResult.NoResult());

            // The header is added before the credentials are checked, so both failed and
            // successful Basic attempts carry it.
            context.Response.Headers.Add("WWW-Authenticate", AuthenticationScheme);

            ServerUser? user = context.GetServerUserFromRequest();
            if (user == null)
                return Task.FromResult(AuthenticateResult.Fail("Not authenticated"));

            // Undecodable headers and credentials that match no configured user both end in the
            // same "Not authenticated" failure.
            ServerRoles? roles = ConfigurationManager.GetUserRole(user);
            if (!roles.HasValue)
                return Task.FromResult(AuthenticateResult.Fail("Not authenticated"));
                    
            context.Response.StatusCode = 200;
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(GetClaimsPrincipal(user, roles.Value), AuthenticationScheme)));
        }

        /// <summary>
        /// The role claim built here is what Authorize(Roles = ...) attributes compare against, and
        /// the identity's authentication type is the scheme name.
        /// </summary>
        private static ClaimsPrincipal GetClaimsPrincipal(ServerUser user, ServerRoles roles)
        {
            return new ClaimsPrincipal(new ClaimsIdentity(new[] {
                    new Claim(ClaimTypes.Name, user.UserName),
                    new Claim(ClaimTypes.Role, roles.AsString())
                }, AuthenticationScheme));
        }
    }
}
