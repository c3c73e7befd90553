/*
 * Describes two fixed table layouts for queue data taken from Genesys Pure Cloud: one for historic
 * queue metrics and one for realtime queue observations. Each layout maps a source field, held in
 * OriginalName, to a column name and a data type. The "id" field is marked as the primary key and
 * the "name" field as the name key. Both layouts are built once, when the provider is constructed,
 * and GetDataStructures hands out those same two instances on every call, so any caller that
 * changes them also changes what later callers see.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;
using System.Collections.Generic;

namespace BraroLio.Connectors.Genesys
{
    /// <summary>
    /// Implements IDataStructureProvider for the Genesys connector with no constructor logic and no
    /// dependencies. All of its output is the two readonly fields below, so creating a second
    /// provider builds a second, separate pair of structures rather than sharing the first.
    /// </summary>
    public class DataStructureProvider : IDataStructureProvider
    {
        /// <summary>
        /// Layout for historic queue rows. Both structures carry Id 0, so their SystemKey and Name
        /// strings are the values that tell them apart. Every numeric OriginalName here also
        /// appears among the metrics that GenesysApiCalls.GetHistoricQueueData requests. That
        /// request also asks for further metrics that have no column in this list.
        /// </summary>
        private readonly DataStructure historicQueueDataStructure = new()
        {
            Id = 0,
            SystemKey = "GenesysPureCloud.historicQueue",
            Name = "Genesys Pure Cloud - Historic Queue",
            Columns = new List<Column>()
            {
                new Column
                {
                    // Each column's Name is its OriginalName with the first letter raised to upper
                    // case, or, for a metric, with its one-letter prefix dropped. For example,
                    // "id" becomes "Id", "nOffered" becomes "Offered" and "tAcd" becomes "Acd".
                    // Only Id and Name are text and carry a key flag. Every other column is a
                    // plain Number. All columns here are flagged SystemColumn.
                    Name = "Id",
                    SystemColumn = true,
                    OriginalName = "id",
                    Type = DataType.Text,
                    PrimaryKey = true
                },
                new Column
                {
                    Name = "Name",
                    SystemColumn = true,
                    OriginalName = "name",
                    Type = DataType.Text,
                    NameKey = true
                },
                new Column
                {
                    Name = "Offered",
                    SystemColumn = true,
                    OriginalName = "nOffered",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "OverSla",
                    SystemColumn = true,
                    OriginalName = "nOverSla",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "ServiceLevel",
                    SystemColumn = true,
                    OriginalName = "oServiceLevel",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "ServiceTarget",
                    SystemColumn = true,
                    OriginalName = "oServiceTarget",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Abandon",
                    SystemColumn = true,
                    OriginalName = "tAbandon",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Acd",
                    SystemColumn = true,
                    OriginalName = "tAcd",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Acw",
                    SystemColumn = true,
                    OriginalName = "tAcw",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "AgentResponseTime",
                    SystemColumn = true,
                    OriginalName = "tAgentResponseTime",
                    Type = DataType.Number,
                },
                new Column
                {
                    Name = "Alert",
                    SystemColumn = true,
                    OriginalName = "tAlert",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Answered",
                    SystemColumn = true,
                    OriginalName = "tAnswered",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Contacting",
                    SystemColumn = true,
                    OriginalName = "tContacting",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Dialing",
                    SystemColumn = true,
                    OriginalName = "tDialing",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Handle",
                    SystemColumn = true,
                    OriginalName = "tHandle",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Held",
                    SystemColumn = true,
                    OriginalName = "tHeld",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "HeldComplete",
                    SystemColumn = true,
                    OriginalName = "tHeldComplete",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "NotResponding",
                    SystemColumn = true,
                    OriginalName = "tNotResponding",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "ShortAbandon",
                    SystemColumn = true,
                    OriginalName = "tShortAbandon",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Talk",
                    SystemColumn = true,
                    OriginalName = "tTalk",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "TalkComplete",
                    SystemColumn = true,
                    OriginalName = "tTalkComplete",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "UserResponseTime",
                    SystemColumn = true,
                    OriginalName = "tUserResponseTime",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Voicemail",
                    SystemColumn = true,
                    OriginalName = "tVoicemail",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Wait",
                    SystemColumn = true,
                    OriginalName = "tWait",
                    Type = DataType.Number
                }
            }
        };

        /// <summary>
        /// Layout for realtime queue rows, using the same key pair and naming rule as the historic
        /// layout. Every metric column here has an "o"-prefixed OriginalName, so "oWaiting" maps to
        /// "Waiting". Of these, GenesysApiCalls.GetQueuesObservationData requests only
        /// "oOnQueueUsers" and "oOffQueueUsers".
        /// </summary>
        private readonly DataStructure realtimeQueueDataStructure = new()
        {
            Id = 0,
            SystemKey = "GenesysPureCloud.realtimeQueue",
            Name = "Genesys Pure Cloud - Realtime Queue",
            Columns = new List<Column>()
            {
                new Column
                {
                    // The same Id and Name key columns as the historic layout, with the same
                    // original names "id" and "name". Rows of both kinds are therefore keyed and
                    // labelled by the same two source fields.
                    Name = "Id",
                    SystemColumn = true,
                    OriginalName = "id",
                    Type = DataType.Text,
                    PrimaryKey = true
                },
                new Column
                {
                    Name = "Name",
                    SystemColumn = true,
                    OriginalName = "name",
                    Type = DataType.Text,
                    NameKey = true
                },
                new Column
                {
                    Name = "ActiveUsers",
                    SystemColumn = true,
                    OriginalName = "oActiveUsers",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Alerting",
                    SystemColumn = true,
                    OriginalName = "oAlerting",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Interacting",
                    SystemColumn = true,
                    OriginalName = "oInteracting",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "MemberUsers",
                    SystemColumn = true,
                    OriginalName = "oMemberUsers",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "OffQueueUsers",
                    SystemColumn = true,
                    OriginalName = "oOffQueueUsers",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "OnQueueUsers",
                    SystemColumn = true,
                    OriginalName = "oOnQueueUsers",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "UserPresences",
                    SystemColumn = true,
                    OriginalName = "oUserPresences",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "UserRoutingStatuses",
                    SystemColumn = true,
                    OriginalName = "oUserRoutingStatuses",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "Waiting",
                    SystemColumn = true,
                    OriginalName = "oWaiting",
                    Type = DataType.Number
                },
                new Column
                {
                    Name = "LongestWaiting",
                    SystemColumn = true,
                    OriginalName = "oLongestWaiting",
                    Type = DataType.Number
                }
            }
        };

        /// <summary>
        /// Returns the historic layout first and the realtime layout second, in a new two-element
        /// array on each call. The array is new each time, but the two DataStructure objects are
        /// the same instances every time.
        /// </summary>
        public IEnumerable<DataStructure> GetDataStructures() => new[] { historicQueueDataStructure, realtimeQueueDataStructure };
    }
}
