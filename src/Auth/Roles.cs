/*
 * Role name constants: the comma-joined lists feed Authorize(Roles = ...) attributes, where a
 * comma means any listed role passes. Admin and ExternalAuthService appear in all three lists, and
 * Available is the set that AuthHelper.AsString accepts.
 */
namespace OrionIntegration.Auth
{
    public static class Roles
    {
        private const string AdminRole = "Admin";
        private const string OperatorRole = "Operator";
        private const string UserRole = "User";

        public const string ExternalAuthService = "ExternalAuthService";

        public const string AdminRoles = AdminRole + "," + ExternalAuthService;
        public const string OperatorRoles = AdminRole + "," + ExternalAuthService + "," + OperatorRole;
        public const string UserRoles = AdminRole + "," + ExternalAuthService + "," + OperatorRole + "," + UserRole;

        public static string[] Available { get; } = new string[] { UserRole, OperatorRole, AdminRole, ExternalAuthService };
    }
}
