/*
 * Permission name strings grouped by feature area. Each value is built from the enclosing class
 * names, so it reads like its own path. Every area offers View and Edit, except AgentDashboards,
 * which offers Create and Supervisor instead.
 */
namespace BraroLio.Shared.Authentication;

public static class Permissions
{
    public static class BusinessHours
    {
        /// <summary>
        /// Interpolating only nameof results keeps this a compile-time constant with the value
        /// "Permissions.BusinessHours.View". Renaming a class or member here changes the string
        /// that every consumer compares against.
        /// </summary>
        public const string View = $"{nameof(Permissions)}.{nameof(BusinessHours)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(BusinessHours)}.{nameof(Edit)}";
    }

    public static class Connectors
    {
        public const string View = $"{nameof(Permissions)}.{nameof(Connectors)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(Connectors)}.{nameof(Edit)}";
    }

    public static class AgentDashboards
    {
        /// <summary>
        /// These two are not a View/Edit pair. Create evaluates to
        /// "Permissions.AgentDashboards.Create".
        /// </summary>
        public const string Create = $"{nameof(Permissions)}.{nameof(AgentDashboards)}.{nameof(Create)}";
        public const string Supervisor = $"{nameof(Permissions)}.{nameof(AgentDashboards)}.{nameof(Supervisor)}";
    }

    public static class CallForward
    {
        public static class Settings
        {
            /// <summary>
            /// The nested class adds a segment, giving "Permissions.CallForward.Settings.View".
            /// That value stays distinct from Permissions.Settings.View further down.
            /// </summary>
            public const string View = $"{nameof(Permissions)}.{nameof(CallForward)}.{nameof(Settings)}.{nameof(View)}";
            public const string Edit = $"{nameof(Permissions)}.{nameof(CallForward)}.{nameof(Settings)}.{nameof(Edit)}";
        }
    }

    public static class Credentials
    {
        public const string View = $"{nameof(Permissions)}.{nameof(Credentials)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(Credentials)}.{nameof(Edit)}";
    }

    public static class DataStructures
    {
        public const string View = $"{nameof(Permissions)}.{nameof(DataStructures)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(DataStructures)}.{nameof(Edit)}";
    }

    public static class Reports
    {
        public const string View = $"{nameof(Permissions)}.{nameof(Reports)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(Reports)}.{nameof(Edit)}";
    }

    public static class Settings
    {
        public const string View = $"{nameof(Permissions)}.{nameof(Settings)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(Settings)}.{nameof(Edit)}";
    }

    public static class TenantAdministration
    {
        public const string View = $"{nameof(Permissions)}.{nameof(TenantAdministration)}.{nameof(View)}";
        public const string Edit = $"{nameof(Permissions)}.{nameof(TenantAdministration)}.{nameof(Edit)}";
    }
}
