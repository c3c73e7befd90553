/*
 * Describes three Mitel MiContact Center record shapes (queue configuration, live per-queue
 * statistics and live per-agent state) as fixed column schemas served through
 * IDataStructureProvider. The constructor builds all three DataStructure values once and stores
 * them in readonly fields. GetDataStructures only wraps those fields in an array, so constructing
 * the provider is the only step needed before reading. Every column pairs a readable Name with a
 * camelCase OriginalName and a DataType, and is flagged SystemColumn. Nothing here fetches or
 * converts data; it only describes columns.
 */
using System.Collections.Generic;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.Micc
{
    /// <summary>
    /// Implements IDataStructureProvider from constants alone. It takes no constructor arguments
    /// and reads no configuration, and its only state is the three fields set once in the
    /// constructor.
    /// </summary>
    public class DataStructureProvider : IDataStructureProvider
    {
        /// <summary>
        /// Schema for queue configuration, keyed "Micc.queue". Its id column is the only PrimaryKey
        /// and its name column the only NameKey.
        /// </summary>
        private readonly DataStructure queueDataStructure;
        /// <summary>
        /// Schema for live queue statistics, keyed "Micc.queueState". It repeats the id and name
        /// columns of the queue schema with the same OriginalName values and the same PrimaryKey
        /// and NameKey flags. A queue-state row therefore carries the same identifying fields as a
        /// queue row.
        /// </summary>
        private readonly DataStructure queueStateDataStructure;
        /// <summary>
        /// Schema for live agent state, keyed "Micc.agentState". Unlike the two queue schemas it
        /// flags no column as NameKey, and the agent's name is split over firstName and lastName.
        /// The reporting and mediaType columns appear in all three schemas, always as Text.
        /// </summary>
        private readonly DataStructure agentStateDataStructure;

        /// <summary>
        /// Returns the three schemas in the fixed order queue, queue state, agent state. Each call
        /// builds a new array, so a caller that reorders or overwrites entries in its result does
        /// not change what later calls return. The constructor assigns all three fields before any
        /// instance method can run, so the result always has three non-null entries and is never
        /// empty.
        /// </summary>
        public IEnumerable<DataStructure> GetDataStructures()
        {
            // The array literal sets both the count and the order of the result. Adding a schema
            // takes a new field assigned in the constructor plus an entry here. Appending it after
            // the existing three leaves their positions unchanged for any caller that reads the
            // result by index.
            return new[] { queueDataStructure, queueStateDataStructure, agentStateDataStructure };
        }

        /// <summary>
        /// Builds all three schemas eagerly, so the cost falls on construction and
        /// GetDataStructures only allocates an array. Every Column sets SystemColumn = true, and
        /// each schema flags exactly one PrimaryKey, its id column. OriginalName values are plain
        /// string literals, so a misspelt key compiles without complaint and shows up only where
        /// the key is used. Editing one schema's list leaves the other two untouched, because each
        /// list is a separate List&lt;Column&gt; built in its own initializer.
        /// </summary>
        public DataStructureProvider()
        {
            // Queue columns are mostly configuration values. Identifiers and reference ids are
            // Text, the two on/off settings (isClassificationCodeEnabled and
            // generateStatsDuringBusinessHoursOnly) are Boolean, and serviceLevel is the only
            // Number. dialable is declared Text rather than Boolean, so its values are described
            // as strings.
            queueDataStructure = new DataStructure
            {
                Name = $"Mitel MiContact Center - Queue",
                SystemKey = "Micc.queue",
                Columns = new List<Column>()
                {
                    new() { Name = "Id", SystemColumn = true, OriginalName = "id", PrimaryKey = true, Type = DataType.Text },
                    new() { Name = "Name", SystemColumn = true, OriginalName = "name", NameKey = true, Type = DataType.Text },
                    new() { Name = "Classification Code Enabled", SystemColumn = true, OriginalName = "isClassificationCodeEnabled", Type = DataType.Boolean },
                    new() { Name = "Dialable", SystemColumn = true, OriginalName = "dialable", Type = DataType.Text },
                    new() { Name = "Generate Stats During Business Hours Only", SystemColumn = true, OriginalName = "generateStatsDuringBusinessHoursOnly", Type = DataType.Boolean },
                    new() { Name = "Business Hours Ref Id", SystemColumn = true, OriginalName = "businessHoursRefId", Type = DataType.Text },
                    new() { Name = "Service Level", SystemColumn = true, OriginalName = "serviceLevel", Type = DataType.Number },
                    new() { Name = "Media Server", SystemColumn = true, OriginalName = "mediaServer", Type = DataType.Text },
                    new() { Name = "Media Type", SystemColumn = true, OriginalName = "mediaType", Type = DataType.Text },
                    new() { Name = "Media Server Ref Id", SystemColumn = true, OriginalName = "mediaServerRefId", Type = DataType.Text },
                    new() { Name = "Reporting", SystemColumn = true, OriginalName = "reporting", Type = DataType.Text }
                }
            };
            // Apart from id and name, queue-state columns are nearly all Number counts,
            // percentages or durations. Many come in three windows (last 15 minutes, last hour,
            // today), and a few are split over agent groups 1 to 4. The exceptions are
            // isInDoNotDisturb and isGroup as Boolean, longestWaitingStartedTime and
            // timeOfLastReceivedUpdate as DateTime, and longestWaitingStartedTimeMediaServerId,
            // reporting and mediaType as Text. Display names put the window in parentheses. For
            // example, abandonedConversationsInTheLast15Minutes becomes "Abandoned Conversations
            // (last 15 minutes)" and abandonedConversationsToday becomes "Abandoned Conversations
            // (today)", so columns that differ only by window still get distinct Names.
            queueStateDataStructure = new DataStructure
            {
                Name = $"Mitel MiContact Center - Queue State",
                SystemKey = "Micc.queueState",
                Columns = new List<Column>()
                {
                    new() { Name = "Id", SystemColumn = true, OriginalName = "id", PrimaryKey = true, Type = DataType.Text },
                    new() { Name = "Name", SystemColumn = true, OriginalName = "name", NameKey = true, Type = DataType.Text },
                    new() { Name = "Abandoned Conversations (average duration today)", SystemColumn = true, OriginalName = "abandonedConversationsAverageDurationToday", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations (last 15 minutes)", SystemColumn = true, OriginalName = "abandonedConversationsInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations (last hour)", SystemColumn = true, OriginalName = "abandonedConversationsInTheLastHour", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations Percentage (last 15 minutes)", SystemColumn = true, OriginalName = "abandonedConversationsPercentageInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations Percentage (last hour)", SystemColumn = true, OriginalName = "abandonedConversationsPercentageInTheLastHour", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations Percentage (today)", SystemColumn = true, OriginalName = "abandonedConversationsPercentageToday", Type = DataType.Number },
                    new() { Name = "Abandoned Conversations (today)", SystemColumn = true, OriginalName = "abandonedConversationsToday", Type = DataType.Number },
                    new() { Name = "Agent Logged In Duration (today)", SystemColumn = true, OriginalName = "agentLoggedInTotalDurationToday", Type = DataType.Number },
                    new() { Name = "Agents Available", SystemColumn = true, OriginalName = "agentsAvailable", Type = DataType.Number },
                    new() { Name = "Agents Idle", SystemColumn = true, OriginalName = "agentsIdle", Type = DataType.Number },
                    new() { Name = "Agents On Acd Conversations", SystemColumn = true, OriginalName = "agentsOnAcdConversations", Type = DataType.Number },
                    new() { Name = "Agents On Non Acd Conversations", SystemColumn = true, OriginalName = "agentsOnNonAcdConversations", Type = DataType.Number },
                    new() { Name = "Agents On Outbound Conversations", SystemColumn = true, OriginalName = "agentsOnOutboundConversations", Type = DataType.Number },
                    new() { Name = "Agents Unavailable", SystemColumn = true, OriginalName = "agentsUnavailable", Type = DataType.Number },
                    new() { Name = "Agents Unavailable (last 15 minutes)", SystemColumn = true, OriginalName = "agentsUnavailableInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Agents Unavailable (last hour)", SystemColumn = true, OriginalName = "agentsUnavailableInTheLastHour", Type = DataType.Number },
                    new() { Name = "Answered Conversations Average Duration (last 15 minutes)", SystemColumn = true, OriginalName = "answeredConversationsAverageDurationInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Answered Conversations Average Duration (last hour)", SystemColumn = true, OriginalName = "answeredConversationsAverageDurationInTheHour", Type = DataType.Number },
                    new() { Name = "Answered Conversations Average Duration (today)", SystemColumn = true, OriginalName = "answeredConversationsAverageDurationToday", Type = DataType.Number },
                    new() { Name = "Answered Conversations (group 1, today)", SystemColumn = true, OriginalName = "answeredConversationsByAgentGroup1Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations (group 2, today)", SystemColumn = true, OriginalName = "answeredConversationsByAgentGroup2Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations (group 3, today)", SystemColumn = true, OriginalName = "answeredConversationsByAgentGroup3Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations (group 4, today)", SystemColumn = true, OriginalName = "answeredConversationsByAgentGroup4Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations (last 15 minutes)", SystemColumn = true, OriginalName = "answeredConversationsInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Answered Conversations (last hour)", SystemColumn = true, OriginalName = "answeredConversationsInTheLastHour", Type = DataType.Number },
                    new() { Name = "Answered Conversations (today)", SystemColumn = true, OriginalName = "answeredConversationsToday", Type = DataType.Number },
                    new() { Name = "Answered Conversations Percentage (group 1, today)", SystemColumn = true, OriginalName = "answeredConversationsPercentageByGroup1Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations Percentage (group 2, today)", SystemColumn = true, OriginalName = "answeredConversationsPercentageByGroup2Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations Percentage (group 3, today)", SystemColumn = true, OriginalName = "answeredConversationsPercentageByGroup3Today", Type = DataType.Number },
                    new() { Name = "Answered Conversations Percentage (group 4, today)", SystemColumn = true, OriginalName = "answeredConversationsPercentageByGroup4Today", Type = DataType.Number },
                    new() { Name = "Conversation Average Duration (last 15 minutes)", SystemColumn = true, OriginalName = "conversationAverageDurationInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Conversation Average Duration (last hour)", SystemColumn = true, OriginalName = "conversationAverageDurationInTheLastHour", Type = DataType.Number },
                    new() { Name = "Conversation Average Duration (today)", SystemColumn = true, OriginalName = "conversationAverageDurationToday", Type = DataType.Number },
                    new() { Name = "Conversation Total Duration (today)", SystemColumn = true, OriginalName = "conversationTotalDurationToday", Type = DataType.Number },
                    new() { Name = "Estimated Wait Time For New Conversations", SystemColumn = true, OriginalName = "estimedWaitTimeForNewConversations", Type = DataType.Number },
                    new() { Name = "Interflowed Conversations (last 15 minutes)", SystemColumn = true, OriginalName = "interflowedConversationsInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Interflowed Conversations (last hour)", SystemColumn = true, OriginalName = "interflowedConversationsInTheLastHour", Type = DataType.Number },
                    new() { Name = "Interflowed Conversations (today)", SystemColumn = true, OriginalName = "interflowedConversationsToday", Type = DataType.Number },
                    new() { Name = "Do Not Disturb", SystemColumn = true, OriginalName = "isInDoNotDisturb", Type = DataType.Boolean },
                    new() { Name = "Longest Waiting Conversation Duration", SystemColumn = true, OriginalName = "longestWaitingConversationDuration", Type = DataType.Number },
                    new() { Name = "Longest Waiting Started Time", SystemColumn = true, OriginalName = "longestWaitingStartedTime", Type = DataType.DateTime },
                    new() { Name = "Longest Waiting Started Time Media Server Id", SystemColumn = true, OriginalName = "longestWaitingStartedTimeMediaServerId", Type = DataType.Text },
                    new() { Name = "Make Busy Total Duration (today)", SystemColumn = true, OriginalName = "makeBusyTotalDurationToday", Type = DataType.Number },
                    new() { Name = "Offered Conversations (last 15 minutes)", SystemColumn = true, OriginalName = "offeredConversationsInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Offered Conversations (last hour)", SystemColumn = true, OriginalName = "offeredConversationsInTheLastHour", Type = DataType.Number },
                    new() { Name = "Offered Conversations (today)", SystemColumn = true, OriginalName = "offeredConversationsToday", Type = DataType.Number },
                    new() { Name = "Reporting", SystemColumn = true, OriginalName = "reporting", Type = DataType.Text },
                    new() { Name = "Is Group", SystemColumn = true, OriginalName = "isGroup", Type = DataType.Boolean },
                    new() { Name = "Media Type", SystemColumn = true, OriginalName = "mediaType", Type = DataType.Text },
                    new() { Name = "Requeued Conversations (today)", SystemColumn = true, OriginalName = "requeuedConversationsToday", Type = DataType.Number },
                    new() { Name = "Service Level Percentage (last 15 minutes)", SystemColumn = true, OriginalName = "serviceLevelPercentageInTheLast15Minutes", Type = DataType.Number },
                    new() { Name = "Service Level Percentage (last hour)", SystemColumn = true, OriginalName = "serviceLevelPercentageInTheLastHour", Type = DataType.Number },
                    new() { Name = "Service Level Percentage (today)", SystemColumn = true, OriginalName = "serviceLevelPercentageToday", Type = DataType.Number },
                    new() { Name = "Service Level Goal Percentage", SystemColumn = true, OriginalName = "serviceLevelGoalPercentage", Type = DataType.Number },
                    new() { Name = "Last Received Update", SystemColumn = true, OriginalName = "timeOfLastReceivedUpdate", Type = DataType.DateTime },
                    new() { Name = "Transfers To Unavailable Queue", SystemColumn = true, OriginalName = "transfersToUnavailableQueue", Type = DataType.Number },
                    new() { Name = "Transfers To Unavailable Queue (today)", SystemColumn = true, OriginalName = "transfersToUnavailableQueueTotalToday", Type = DataType.Number },
                    new() { Name = "Waiting Conversations", SystemColumn = true, OriginalName = "waitingConversations", Type = DataType.Number },
                    new() { Name = "Work Timer Total Duration (today)", SystemColumn = true, OriginalName = "workTimerTotalDurationToday", Type = DataType.Number },
                }
            };
            // Agent-state columns mix Text identity and descriptive fields (names, reference ids,
            // media and server types, currentState, reason, availableState) with DateTime
            // timestamps (enteredStateOn, lastLoginTime, lastLogoffTime) and Number counters and
            // durations, most of them for today. This schema has no Boolean column.
            // presentInAgentGroups is the only column in the whole provider with IsList = true.
            // Its Type stays Text and the list flag is set alongside it.
            agentStateDataStructure = new DataStructure
            {
                Name = $"Mitel MiContact Center - Agent State",
                SystemKey = "Micc.agentState",
                Columns = new List<Column>()
                {
                    new() { Name = "Id", SystemColumn = true, OriginalName = "id", PrimaryKey = true, Type = DataType.Text },
                    new() { Name = "First Name", SystemColumn = true, OriginalName = "firstName", Type = DataType.Text },
                    new() { Name = "Last Name", SystemColumn = true, OriginalName = "lastName", Type = DataType.Text },
                    new() { Name = "Reporting", SystemColumn = true, OriginalName = "reporting", Type = DataType.Text },
                    new() { Name = "Employee Ref Id", SystemColumn = true, OriginalName = "employeeRefId", Type = DataType.Text },
                    new() { Name = "Media Server Ref Id", SystemColumn = true, OriginalName = "mediaServerRefId", Type = DataType.Text },
                    new() { Name = "Media Type", SystemColumn = true, OriginalName = "mediaType", Type = DataType.Text },
                    new() { Name = "Media Server Type", SystemColumn = true, OriginalName = "mediaServerType", Type = DataType.Text },
                    new() { Name = "Current State", SystemColumn = true, OriginalName = "currentState", Type = DataType.Text },
                    new() { Name = "Current State (entered on)", SystemColumn = true, OriginalName = "enteredStateOn", Type = DataType.DateTime },
                    new() { Name = "Reason", SystemColumn = true, OriginalName = "reason", Type = DataType.Text },
                    new() { Name = "Photo Url", SystemColumn = true, OriginalName = "photoUrl", Type = DataType.Text },
                    new() { Name = "Open Media Slots", SystemColumn = true, OriginalName = "openMediaSlots", Type = DataType.Number },
                    new() { Name = "Acd Conversations (today)", SystemColumn = true, OriginalName = "acdConversationsToday", Type = DataType.Number },
                    new() { Name = "Non Acd Conversations (today)", SystemColumn = true, OriginalName = "nonAcdConversationsToday", Type = DataType.Number },
                    new() { Name = "Present In Agent Groups", SystemColumn = true, OriginalName = "presentInAgentGroups", Type = DataType.Text, IsList = true },
                    new() { Name = "Occupied Duration (today)", SystemColumn = true, OriginalName = "occupiedDurationToday", Type = DataType.Number },
                    new() { Name = "Acd Duration (today)", SystemColumn = true, OriginalName = "acdDurationToday", Type = DataType.Number },
                    new() { Name = "Do Not Disturb Duration (today)", SystemColumn = true, OriginalName = "doNotDisturbDurationToday", Type = DataType.Number },
                    new() { Name = "Hold Acd Duration (today)", SystemColumn = true, OriginalName = "holdAcdDurationToday", Type = DataType.Number },
                    new() { Name = "Hold Non Acd Duration (today)", SystemColumn = true, OriginalName = "holdNonAcdDurationToday", Type = DataType.Number },
                    new() { Name = "Hold Outbound Duration (today)", SystemColumn = true, OriginalName = "holdOutboundDurationToday", Type = DataType.Number },
                    new() { Name = "Make Busy Duration (today)", SystemColumn = true, OriginalName = "makeBusyDurationToday", Type = DataType.Number },
                    new() { Name = "Non Acd Duration (today)", SystemColumn = true, OriginalName = "nonAcdDurationToday", Type = DataType.Number },
                    new() { Name = "Outbound Duration (today)", SystemColumn = true, OriginalName = "outboundDurationToday", Type = DataType.Number },
                    new() { Name = "Work Timer Duration (today)", SystemColumn = true, OriginalName = "workTimerDurationToday", Type = DataType.Number },
                    new() { Name = "Average Answered Duration (today)", SystemColumn = true, OriginalName = "averageAnsweredDurationToday", Type = DataType.Number },
                    new() { Name = "Logged In Duration (today)", SystemColumn = true, OriginalName = "loggedInDurationToday", Type = DataType.Number },
                    new() { Name = "Last Login Time", SystemColumn = true, OriginalName = "lastLoginTime", Type = DataType.DateTime },
                    new() { Name = "Last Logoff Time", SystemColumn = true, OriginalName = "lastLogoffTime", Type = DataType.DateTime },
                    new() { Name = "Logged In Not Present Duration (today)", SystemColumn = true, OriginalName = "loggedInNotPresentDurationToday", Type = DataType.Number },
                    new() { Name = "External Answer Duration (today)", SystemColumn = true, OriginalName = "externalAnswerDurationToday", Type = DataType.Number },
                    new() { Name = "Workload Limit", SystemColumn = true, OriginalName = "workloadLimit", Type = DataType.Number },
                    new() { Name = "Current Active", SystemColumn = true, OriginalName = "currentActive", Type = DataType.Number },
                    new() { Name = "Current Work Timer", SystemColumn = true, OriginalName = "currentWorkTimer", Type = DataType.Number },
                    new() { Name = "Average Time", SystemColumn = true, OriginalName = "averageTime", Type = DataType.Number },
                    new() { Name = "Total Acd Duration", SystemColumn = true, OriginalName = "totalAcdDuration", Type = DataType.Number },
                    new() { Name = "Total Non Acd Duration", SystemColumn = true, OriginalName = "totalNonAcdDuration", Type = DataType.Number },
                    new() { Name = "Unavailable Percent (today)", SystemColumn = true, OriginalName = "unavailablePercentToday", Type = DataType.Number },
                    new() { Name = "Outbound Conversations (today)", SystemColumn = true, OriginalName = "outboundConversationsToday", Type = DataType.Number },
                    new() { Name = "External Outbound Conversations (today)", SystemColumn = true, OriginalName = "externalOutboundConversationsToday", Type = DataType.Number },
                    new() { Name = "External Inbound Conversations (today)", SystemColumn = true, OriginalName = "externalInboundConversationsToday", Type = DataType.Number },
                    new() { Name = "Available State", SystemColumn = true, OriginalName = "availableState", Type = DataType.Text },
                }
            };
        }
    }
}
