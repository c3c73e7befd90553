/*
 * Builds the six table definitions that the Univerge Blue connector offers, once per provider
 * instance. The six are queue definitions, live queue status, per-queue daily statistics, global
 * statistics, agent status and IVR statistics. The constructor fills each readonly field with a
 * DataStructure whose SystemKey starts with "UnivergeBlue." and whose columns are all flagged
 * SystemColumn and typed Text, Number, DateTime or Boolean. GetDataStructures then gathers those
 * same instances in a fixed order, so the six fields are the only state the two members share.
 * Keys differ by table: queues use a numeric Id, the status and statistics tables use a text name
 * as both primary key and name key, and global statistics has no key column.
 */
using System.Collections.Generic;
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.UnivergeBlue
{
    /// <summary>
    /// Supplies the fixed set of table definitions for this connector. Each DataStructure has a
    /// display Name, a SystemKey and a list of typed Columns. Each Column pairs a display Name with
    /// the OriginalName of the source field it is filled from.
    /// </summary>
    public class DataStructureProvider : IDataStructureProvider
    {
        /// <summary>
        /// All six fields are readonly and are assigned only in the constructor. Every instance
        /// therefore exposes the same definitions for its whole lifetime.
        /// </summary>
        private readonly DataStructure queueDataStructure;
        /// <summary>
        /// Live status per queue, published under SystemKey "UnivergeBlue.queueStatus" with ten
        /// columns. QueueName is the key, Language is the only other Text column, and the remaining
        /// eight are Number. There is no numeric Id column, so nothing in these definitions ties a
        /// status row to the Id key of queueDataStructure; the queue name text is the only value
        /// common to both. The source field is "QueueName" here but "Name" in the queue structure,
        /// so a mapping that works for one does not fill the other.
        /// </summary>
        private readonly DataStructure queueStatusDataStructure;
        /// <summary>
        /// Per-queue daily statistics, published under SystemKey
        /// "UnivergeBlue.queueDailyStatistics" and named "Queue Daily Statistics", although the
        /// field name itself has no "Daily". The table has eighteen columns: the QueueName key plus
        /// seventeen Number metrics, running from TotalCallsQueued through CallbacksWaiting. In the
        /// ServiceLevel column the display Name equals the OriginalName with no space added, unlike
        /// the other metrics. A column added here is not added to the global or IVR structures,
        /// which repeat the same metric list separately.
        /// </summary>
        private readonly DataStructure queueStatisticsDataStructure;
        /// <summary>
        /// Statistics that are not split per queue, published under SystemKey
        /// "UnivergeBlue.queueGlobalStatistics" with eighteen columns, every one of them Number.
        /// These are the seventeen daily metrics plus TotalCallsReceived. Since no column is a
        /// name, no value in a row can serve as its label. TotalCallsReceived is also defined, with
        /// the same Name and OriginalName, in the agent status structure, but each structure owns
        /// its own Column object for it.
        /// </summary>
        private readonly DataStructure globalStatisticsDataStructure;
        /// <summary>
        /// Live status per agent, published under SystemKey "UnivergeBlue.agentStatus" with
        /// forty-five columns. It is the largest structure here and the only one that mixes all
        /// four data types. CallTransferStatus is a Number, and its text counterpart is read from
        /// CallTransferStatusDesc while the time of change comes from CallTransferStatusChange.
        /// Flag-like fields are not typed alike: IsPhoneOffHook and IsInConfCall are Boolean, but
        /// CCAConnectedFlag and CurrentAvailability are Number. Keep each Type as declared when
        /// adding or moving columns, since the column list states the field's type directly.
        /// </summary>
        private readonly DataStructure agentStatusDataStructure;
        /// <summary>
        /// IVR statistics, published under SystemKey "UnivergeBlue.ivrStatistics" with eighteen
        /// columns: the IvrName key plus the seventeen Number metrics. The metric display names
        /// keep their queue wording, such as "Total Calls Queued" and "Minimum Queue Waiting Time",
        /// even on IVR rows. This field is the last one assigned in the constructor and the last
        /// element returned by GetDataStructures. Any structure added after it must be placed in
        /// both spots to keep the two orders in step.
        /// </summary>
        private readonly DataStructure ivrStatisticsDataStructure;


        /// <summary>
        /// Returns the same six instances on every call, in the order queue, queue status, daily
        /// statistics, global statistics, agent status, IVR statistics. Callers that change a
        /// returned DataStructure change it for every later call on this provider.
        /// </summary>
        public IEnumerable<DataStructure> GetDataStructures()
        {
            // A new collection is built on each call, but its elements are the shared field
            // instances. This list must stay in step with the fields: a structure that is built in
            // the constructor but left out here is never offered.
            return
            [
                queueDataStructure,
                queueStatusDataStructure,
                queueStatisticsDataStructure,
                globalStatisticsDataStructure,
                agentStatusDataStructure,
                ivrStatisticsDataStructure
            ];
        }

        /// <summary>
        /// Builds every definition up front, so GetDataStructures does no work beyond collecting
        /// the fields. Within one structure, no two columns share an OriginalName, and the same
        /// holds for Name. Keep it that way when adding columns, since each one names a separate
        /// field.
        /// </summary>
        public DataStructureProvider()
        {
            // Queue definitions. This is the only structure where the primary key and the name key
            // sit on different columns: rows are identified by the numeric Id and labelled by
            // Name.
            queueDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Queue",
                SystemKey = "UnivergeBlue.queue",
                Columns =
                [
                    new Column
                    {
                        // Id is the only numeric primary key in this provider. Every other keyed
                        // structure uses a string column as both primary key and name key.
                        Name = "Id",
                        SystemColumn = true,
                        OriginalName = "Id",
                        PrimaryKey = true,
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Name",
                        SystemColumn = true,
                        OriginalName = "Name",
                        NameKey = true,
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Status Id",
                        SystemColumn = true,
                        OriginalName = "StatusId",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Type",
                        SystemColumn = true,
                        OriginalName = "Type",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Waiting Seconds",
                        SystemColumn = true,
                        OriginalName = "MinimumWaitingSeconds",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Waiting Seconds",
                        SystemColumn = true,
                        OriginalName = "AvgWaitingSeconds",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Waiting Seconds",
                        SystemColumn = true,
                        OriginalName = "MaximumWaitingSeconds",
                        Type = DataType.Number
                    },
                ]
            };

            // Live status per queue. Rows are keyed by queue name, not by the queue Id used in the
            // queue structure. Two queues that share a name therefore map to one row here.
            queueStatusDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Queue Status",
                SystemKey = "UnivergeBlue.queueStatus",
                Columns =
                [
                    new Column
                    {
                        // Queue Name serves as both the primary key and the display label for each
                        // row. Renaming a queue yields a new key.
                        Name = "Queue Name",
                        SystemColumn = true,
                        OriginalName = "QueueName",
                        PrimaryKey = true,
                        NameKey = true,
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Language",
                        SystemColumn = true,
                        OriginalName = "Language",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Minimum Wait Interval",
                        SystemColumn = true,
                        OriginalName = "MinWaitInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Wait Interval",
                        SystemColumn = true,
                        OriginalName = "AvgWaitInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Wait Interval",
                        SystemColumn = true,
                        OriginalName = "MaxWaitInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls",
                        SystemColumn = true,
                        OriginalName = "TotalCalls",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MaxWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Logged Agents",
                        SystemColumn = true,
                        OriginalName = "TotalLoggedAgents",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Waiting Callbacks",
                        SystemColumn = true,
                        OriginalName = "WaitingCallbacks",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Queue Type Id",
                        SystemColumn = true,
                        OriginalName = "QueueTypeId",
                        Type = DataType.Number
                    }
                ]
            };

            // Per-queue daily statistics, keyed by queue name. The metric columns match the global
            // and IVR statistics, with the same Names and OriginalNames. Global adds Total Calls
            // Received and has no QueueName column.
            queueStatisticsDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Queue Daily Statistics",
                SystemKey = "UnivergeBlue.queueDailyStatistics",
                Columns =
                [
                    new Column
                    {
                        // Primary key and name key for the daily statistics, on the same column
                        // and with the same OriginalName as in the queue status structure.
                        Name = "Queue Name",
                        SystemColumn = true,
                        OriginalName = "QueueName",
                        PrimaryKey = true,
                        NameKey = true,
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Total Calls Queued",
                        SystemColumn = true,
                        OriginalName = "TotalCallsQueued",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Transferred",
                        SystemColumn = true,
                        OriginalName = "TotalCallsTransferred",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Abandoned",
                        SystemColumn = true,
                        OriginalName = "TotalCallsAbandoned",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MinQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MaxQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "AvgQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MinTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MaxTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Talking Time",
                        SystemColumn = true,
                        OriginalName = "AvgTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "ServiceLevel",
                        SystemColumn = true,
                        OriginalName = "ServiceLevel",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Voicemails",
                        SystemColumn = true,
                        OriginalName = "TotalVoicemails",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Answer Rate",
                        SystemColumn = true,
                        OriginalName = "AnswerRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Abandon Rate",
                        SystemColumn = true,
                        OriginalName = "AbandonRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Registered",
                        SystemColumn = true,
                        OriginalName = "CallbacksRegistered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Not Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksNotAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Waiting",
                        SystemColumn = true,
                        OriginalName = "CallbacksWaiting",
                        Type = DataType.Number
                    },
                ]
            };

            // Global statistics have no column marked PrimaryKey or NameKey, unlike every other
            // structure here. Compared with the daily statistics, this structure drops QueueName
            // and adds TotalCallsReceived after TotalVoicemails.
            globalStatisticsDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Queue Global Statistics",
                SystemKey = "UnivergeBlue.queueGlobalStatistics",
                Columns =
                [
                    new Column
                    {
                        // Metric columns repeat the daily statistics definitions field for field.
                        // A rename in one of these structures is not carried over to the others.
                        Name = "Total Calls Queued",
                        SystemColumn = true,
                        OriginalName = "TotalCallsQueued",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Transferred",
                        SystemColumn = true,
                        OriginalName = "TotalCallsTransferred",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Abandoned",
                        SystemColumn = true,
                        OriginalName = "TotalCallsAbandoned",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MinQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MaxQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "AvgQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MinTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MaxTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Talking Time",
                        SystemColumn = true,
                        OriginalName = "AvgTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "ServiceLevel",
                        SystemColumn = true,
                        OriginalName = "ServiceLevel",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Voicemails",
                        SystemColumn = true,
                        OriginalName = "TotalVoicemails",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Received",
                        SystemColumn = true,
                        OriginalName = "TotalCallsReceived",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Answer Rate",
                        SystemColumn = true,
                        OriginalName = "AnswerRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Abandon Rate",
                        SystemColumn = true,
                        OriginalName = "AbandonRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Registered",
                        SystemColumn = true,
                        OriginalName = "CallbacksRegistered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Not Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksNotAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Waiting",
                        SystemColumn = true,
                        OriginalName = "CallbacksWaiting",
                        Type = DataType.Number
                    }
                ]
            };

            // Agent status, keyed by the agent's full name. Two agents with the same FullName map
            // to one key. Besides Number and String, this structure uses Date columns (StartDate,
            // LastAccessDate, CallTransferStatusChange, LastOnHoldStartDateUtc) and Bool columns
            // (IsPhoneOffHook, IsInConfCall). The Terminal Id column's OriginalName is
            // "terminalId" with a lower-case first letter, unlike every other source name here,
            // and must be kept exactly as written.
            agentStatusDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Agent Status",
                SystemKey = "UnivergeBlue.agentStatus",
                Columns =
                [
                    new Column
                    {
                        // FullName is both the primary key and the display label for agent rows.
                        Name = "Full Name",
                        SystemColumn = true,
                        OriginalName = "FullName",
                        PrimaryKey = true,
                        NameKey = true,
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Phone Extension",
                        SystemColumn = true,
                        OriginalName = "PhoneExt",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Start Date",
                        SystemColumn = true,
                        OriginalName = "StartDate",
                        Type = DataType.DateTime
                    },
                    new Column
                    {
                        Name = "Logon Interval",
                        SystemColumn = true,
                        OriginalName = "LogonInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Last Access Date",
                        SystemColumn = true,
                        OriginalName = "LastAccessDate",
                        Type = DataType.DateTime
                    },
                    new Column
                    {
                        Name = "Call Transfer Status",
                        SystemColumn = true,
                        OriginalName = "CallTransferStatus",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Call Transfer Status Description",
                        SystemColumn = true,
                        OriginalName = "CallTransferStatusDesc",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Call Transfer Status Change",
                        SystemColumn = true,
                        OriginalName = "CallTransferStatusChange",
                        Type = DataType.DateTime
                    },
                    new Column
                    {
                        Name = "Seconds In Current Status",
                        SystemColumn = true,
                        OriginalName = "SecondsInCurrentStatus",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds Available",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsAvailable",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds Not Set",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsNotSet",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds On Call",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsOnCall",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds Wrapping Up",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsWrappingUp",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds On Break",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsOnBreak",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds Dialing Out",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsDialingOut",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds Busy",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsBusy",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Seconds On ACW",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsOnACW",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Break Count",
                        SystemColumn = true,
                        OriginalName = "TotalBreakCount",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total ACW Count",
                        SystemColumn = true,
                        OriginalName = "TotalACWCount",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Received",
                        SystemColumn = true,
                        OriginalName = "TotalCallsReceived",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Missed",
                        SystemColumn = true,
                        OriginalName = "TotalCallsMissed",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Normal On Call Interval",
                        SystemColumn = true,
                        OriginalName = "NormalOnCallInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Normal On Break Interval",
                        SystemColumn = true,
                        OriginalName = "NormalOnBreakInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Normal Wrapup Interval",
                        SystemColumn = true,
                        OriginalName = "NormalWrapupInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Normal On ACW Interval",
                        SystemColumn = true,
                        OriginalName = "NormalOnACWInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Third Party Transfer Count",
                        SystemColumn = true,
                        OriginalName = "ThirdPartyTransferCount",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Normal On Other Interval",
                        SystemColumn = true,
                        OriginalName = "NormalOnOtherInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Team Name",
                        SystemColumn = true,
                        OriginalName = "TeamName",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Session Id",
                        SystemColumn = true,
                        OriginalName = "SessionId",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Total Callbacks OK",
                        SystemColumn = true,
                        OriginalName = "TotalCallbacksOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Callbacks Not OK",
                        SystemColumn = true,
                        OriginalName = "TotalCallbacksNotOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Chats Assigned OK",
                        SystemColumn = true,
                        OriginalName = "TotalChatsAssignedOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Chats Assigned Not OK",
                        SystemColumn = true,
                        OriginalName = "TotalChatsAssignedNotOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Emails Assigned OK",
                        SystemColumn = true,
                        OriginalName = "TotalEmailsAssignedOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Emails Assigned Not OK",
                        SystemColumn = true,
                        OriginalName = "TotalEmailsAssignedNotOK",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "CCA Connected Flag",
                        SystemColumn = true,
                        OriginalName = "CCAConnectedFlag",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Dialout Count",
                        SystemColumn = true,
                        OriginalName = "DialoutCount",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Current Availability",
                        SystemColumn = true,
                        OriginalName = "CurrentAvailability",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "IsPhoneOffHook",
                        SystemColumn = true,
                        OriginalName = "IsPhoneOffHook",
                        Type = DataType.Boolean
                    },
                    new Column
                    {
                        Name = "Assigned Object QueueName",
                        SystemColumn = true,
                        OriginalName = "AssignedObjectQueueName",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Is In Conference Call",
                        SystemColumn = true,
                        OriginalName = "IsInConfCall",
                        Type = DataType.Boolean
                    },
                    new Column
                    {
                        Name = "Terminal Id",
                        SystemColumn = true,
                        OriginalName = "terminalId",
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Normal Caller On Hold Interval",
                        SystemColumn = true,
                        OriginalName = "NormalCallerOnHoldInterval",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Last On Hold Start Date Utc",
                        SystemColumn = true,
                        OriginalName = "LastOnHoldStartDateUtc",
                        Type = DataType.DateTime
                    },
                    new Column
                    {
                        Name = "Total Seconds Login",
                        SystemColumn = true,
                        OriginalName = "TotalSecondsLogin",
                        Type = DataType.Number
                    }
                ]
            };

            // IVR statistics, keyed by IVR name. The metric columns match the daily queue
            // statistics one for one, so the two structures can be compared column by column.
            ivrStatisticsDataStructure = new DataStructure
            {
                Name = "Univerge Blue - Ivr Statistics",
                SystemKey = "UnivergeBlue.ivrStatistics",
                Columns =
                [
                    new Column
                    {
                        // Ivr Name is both the primary key and the display label for IVR rows.
                        Name = "Ivr Name",
                        SystemColumn = true,
                        OriginalName = "IvrName",
                        PrimaryKey = true,
                        NameKey = true,
                        Type = DataType.Text
                    },
                    new Column
                    {
                        Name = "Total Calls Queued",
                        SystemColumn = true,
                        OriginalName = "TotalCallsQueued",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Transferred",
                        SystemColumn = true,
                        OriginalName = "TotalCallsTransferred",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Calls Abandoned",
                        SystemColumn = true,
                        OriginalName = "TotalCallsAbandoned",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MinQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "MaxQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Queue Waiting Time",
                        SystemColumn = true,
                        OriginalName = "AvgQueueWaitingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Minimum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MinTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Maximum Talking Time",
                        SystemColumn = true,
                        OriginalName = "MaxTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Average Talking Time",
                        SystemColumn = true,
                        OriginalName = "AvgTalkingTime",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "ServiceLevel",
                        SystemColumn = true,
                        OriginalName = "ServiceLevel",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Total Voicemails",
                        SystemColumn = true,
                        OriginalName = "TotalVoicemails",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Answer Rate",
                        SystemColumn = true,
                        OriginalName = "AnswerRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Abandon Rate",
                        SystemColumn = true,
                        OriginalName = "AbandonRate",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Registered",
                        SystemColumn = true,
                        OriginalName = "CallbacksRegistered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Not Answered",
                        SystemColumn = true,
                        OriginalName = "CallbacksNotAnswered",
                        Type = DataType.Number
                    },
                    new Column
                    {
                        Name = "Callbacks Waiting",
                        SystemColumn = true,
                        OriginalName = "CallbacksWaiting",
                        Type = DataType.Number
                    }
                ]
            };
        }
    }
}
