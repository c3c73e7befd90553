namespace BraroLio.Connectors.GenesysPureConnect
{
    public static class PureConnectConstants
    {
        /// <summary>
        /// Constant used to determine when the server has sent a whole chunk of data
        /// </summary>
        public const string EndOfFileIdentifier = "{<EOF>}";

        /// <summary>
        /// Constants used to determine when the server has sent a ping request
        /// </summary>
        public const string PingIdentifier = "{<PING>}";

        /// <summary>
        /// Constants used in socket responses
        /// </summary>
        public const string WorkgroupType = "workgroup";
        public const string AgentType = "agent";
        public const string SkillType = "skill";

        /// <summary>
        /// Constants used for the subscription for the socket
        /// </summary>
        public const string workgroupSubscriptionId = "1";
        public const string agentSubscriptionId = "2";

        /// <summary>
        /// These constants represent the different types of media types that exist in Genesys
        /// </summary>
        // Invalid media type.
        public const int InvalidMediaType = 0;
        // Call media type.
        public const int CallMediaType = 1;
        // Chat media type.
        public const int ChatMediaType = 2;
        // Email media type.
        public const int EmailMediaType = 3;
        // Generic media type.
        public const int GenericMediaType = 4;
        // Callback media type.
        public const int CallbackMediaType = 5;
        // Work item media type.
        public const int WorkItemMediaType = 6;
        // Social direct message media type.
        public const int SocialDirectMessageMediaType = 7;
        // Social conversation message media type.
        public const int SocialConversationMediaType = 8;
    }
}
