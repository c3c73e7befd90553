/*
 * Authorization policy name strings that mirror the Permissions groups. They are built the same
 * way from nameof, but the first segment is "Policies" instead of "Permissions". Three groups have
 * no permission counterpart in Permissions: Default, Data and SCIM.
 */
namespace BraroLio.Shared.Authentication;

public static class Policies
{
    public static class BusinessHours
    {
        /// <summary>
        /// Evaluates to "Policies.BusinessHours.View". It differs from the matching permission
        /// string only in its first segment, so the two never compare equal.
        /// </summary>
        public const string View = $"{nameof(Policies)}.{nameof(BusinessHours)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(BusinessHours)}.{nameof(Edit)}";
    }

    public static class Connectors
    {
        public const string View = $"{nameof(Policies)}.{nameof(Connectors)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(Connectors)}.{nameof(Edit)}";
    }

    public static class AgentDashboards
    {
        public const string Create = $"{nameof(Policies)}.{nameof(AgentDashboards)}.{nameof(Create)}";
        public const string Supervisor = $"{nameof(Policies)}.{nameof(AgentDashboards)}.{nameof(Supervisor)}";
    }

    public static class CallForward
    {
        public static class Settings
        {
            /// <summary>
            /// The extra nesting yields "Policies.CallForward.Settings.View", which is separate
            /// from Policies.Settings.View.
            /// </summary>
            public const string View = $"{nameof(Policies)}.{nameof(CallForward)}.{nameof(Settings)}.{nameof(View)}";
            public const string Edit = $"{nameof(Policies)}.{nameof(CallForward)}.{nameof(Settings)}.{nameof(Edit)}";
        }
    }

    public static class Default
    {
        /// <summary>
        /// Unlike the other constants, the last segment is a literal rather than nameof. Renaming
        /// this constant therefore leaves its value, "Policies.Default.MultiTenant", unchanged.
        /// </summary>
        public const string MultiTenant = $"{nameof(Policies)}.{nameof(Default)}.MultiTenant";
    }

    public static class Credentials
    {
        public const string View = $"{nameof(Policies)}.{nameof(Credentials)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(Credentials)}.{nameof(Edit)}";
    }

    public static class DataStructures
    {
        public const string View = $"{nameof(Policies)}.{nameof(DataStructures)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(DataStructures)}.{nameof(Edit)}";
    }

    public static class Data
    {
        /// <summary>
        /// Data has only a View policy and no Edit.
        /// </summary>
        public const string View = $"{nameof(Policies)}.{nameof(Data)}.{nameof(View)}";
    }

    public static class Reports
    {
        public const string View = $"{nameof(Policies)}.{nameof(Reports)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(Reports)}.{nameof(Edit)}";
    }

    public static class SCIM
    {
        /// <summary>
        /// SCIM has a single ReadWrite policy rather than a View/Edit pair.
        /// </summary>
        public const string ReadWrite = $"{nameof(Policies)}.{nameof(SCIM)}.{nameof(ReadWrite)}";
    }

    public static class Settings
    {
        public const string View = $"{nameof(Policies)}.{nameof(Settings)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(Settings)}.{nameof(Edit)}";
    }

    public static class TenantAdministration
    {
        public const string View = $"{nameof(Policies)}.{nameof(TenantAdministration)}.{nameof(View)}";
        public const string Edit = $"{nameof(Policies)}.{nameof(TenantAdministration)}.{nameof(Edit)}";
    }
}
