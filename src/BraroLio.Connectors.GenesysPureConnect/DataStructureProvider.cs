/*
 * Describes the three fixed table layouts that the telephony server's skill, workgroup and agent
 * statistics fill; no data is fetched or converted here. Each layout is an instance field whose
 * initializer builds its DataStructure and every Column when the provider is constructed.
 * GetDataStructures, the only public member, returns all three. Every column is marked
 * SystemColumn and pairs a display Name with the OriginalName key its value is read from and a
 * Type. A column's value therefore depends on its OriginalName matching a key the source sends,
 * not on its Name.
 */
using BraroLio.Shared;
using BraroLio.Shared.Database.Models;

namespace BraroLio.Connectors.GenesysPureConnect;

/// <summary>
/// Supplies the fixed table layouts for the skill, workgroup and agent statistics. Each column maps
/// a display Name to the OriginalName key used for the telephony server's values, and Type decides
/// how the value is treated: text, number, yes/no or time.
/// </summary>
public class DataStructureProvider : IDataStructureProvider
{
    /// <summary>
    /// Id is 0 in all three structures, so SystemKey is the only value here that tells them apart;
    /// it must stay unique, and renaming it makes it a different structure. The lower-case
    /// OriginalNames (id, name and the agent counts) are plain keys, while the "ININ.Skill:" names
    /// are statistic identifiers; both must match the source spelling exactly, case included. "SL"
    /// follows neither pattern and has no ININ prefix. Each table marks exactly one PrimaryKey
    /// column (Id) and one NameKey column (Name).
    /// </summary>
    private readonly DataStructure Skills = new() {
        Id = 0,
        SystemKey = "GenesysPureConnect.skill",
        Name = "Genesys Pure Connect - Skill",
        Columns = new List<Column> {
            new() { Name = "Id",                            SystemColumn = true, OriginalName = "id",                         Type = DataType.Text,   PrimaryKey = true },
            new() { Name = "Name",                          SystemColumn = true, OriginalName = "name",                       Type = DataType.Text,   NameKey = true },
            new() { Name = "Skill Agents Active",           SystemColumn = true, OriginalName = "activeSkillAgents",          Type = DataType.Number  },
            new() { Name = "Skill Agents Available",        SystemColumn = true, OriginalName = "availableSkillAgents",       Type = DataType.Number  },
            new() { Name = "Workgroup Agents Active",       SystemColumn = true, OriginalName = "activeWorkgroupAgents",      Type = DataType.Number  },
            new() { Name = "Workgroup Agents Available",    SystemColumn = true, OriginalName = "availableWorkgroupAgents",   Type = DataType.Number  },
            new() { Name = "Currently Waiting",             SystemColumn = true, OriginalName = "ININ.Skill:InteractionsWaiting",             Type = DataType.Number  },
            new() { Name = "Longest Waiting",               SystemColumn = true, OriginalName = "ININ.Skill:LongestWaitingStartTime",         Type = DataType.Time    },
            new() { Name = "Abandoned Calls",               SystemColumn = true, OriginalName = "ININ.Skill:InteractionsAbandoned",           Type = DataType.Number  },
            new() { Name = "Answered Calls",                SystemColumn = true, OriginalName = "ININ.Skill:InteractionsAnswered",            Type = DataType.Number  },
            new() { Name = "Total Number Of Calls",         SystemColumn = true, OriginalName = "ININ.Skill:InteractionsEntered",             Type = DataType.Number  },
            new() { Name = "Number Of Calls Within SL",     SystemColumn = true, OriginalName = "ININ.Skill:ServiceLevelTarget",              Type = DataType.Number  },
            new() { Name = "Number Of Calls Not Within SL", SystemColumn = true, OriginalName = "ININ.Skill:ServiceLevelMissedTarget",        Type = DataType.Number  },
            new() { Name = "Service Level",                 SystemColumn = true, OriginalName = "SL",                                         Type = DataType.Number  },
            new() { Name = "Total wait time",               SystemColumn = true, OriginalName = "ININ.Skill:TotalWaitTime",                   Type = DataType.Time    },
            new() { Name = "Average speed of answer",       SystemColumn = true, OriginalName = "ININ.Skill:AverageSpeedOfAnswer",            Type = DataType.Time    },
            new() { Name = "Longest waiting of the day",    SystemColumn = true, OriginalName = "ININ.Skill:LongestWaitingOfTheDay",          Type = DataType.Time    }
        }
    };

    /// <summary>
    /// Same layout as Skills, with "ININ.Workgroup:" statistic names. Several display names, such
    /// as "Total Number Of Calls", "Abandoned Calls" and "Service Level", appear in both tables, so
    /// the same Name does not imply the same OriginalName. "Media Types" is marked IsList, so it
    /// holds several text values rather than one.
    /// </summary>
    private readonly DataStructure Workgroups = new() {
        Id = 0,
        SystemKey = "GenesysPureConnect.workgroup",
        Name = "Genesys Pure Connect - Workgroup",
        Columns = new List<Column> {
            new() { Name = "Id",                             SystemColumn = true, OriginalName = "id",                           Type = DataType.Text,   PrimaryKey = true },
            new() { Name = "Name",                           SystemColumn = true, OriginalName = "name",                         Type = DataType.Text,   NameKey = true },
            new() { Name = "Media Types",                    SystemColumn = true, OriginalName = "types",                       Type = DataType.Text,   IsList = true },
            new() { Name = "Total Amount Of Agents",         SystemColumn = true, OriginalName = "ININ.Workgroup:TotalAgents",                       Type = DataType.Number  },
            new() { Name = "Agents Logged In",               SystemColumn = true, OriginalName = "ININ.Workgroup:AgentsLoggedInAndActivated",        Type = DataType.Number  },
            new() { Name = "Agents Available",               SystemColumn = true, OriginalName = "ININ.Workgroup:AgentsAvailable",                   Type = DataType.Number  },
            new() { Name = "Agents Not Available",           SystemColumn = true, OriginalName = "ININ.Workgroup:NotAvailable",                      Type = DataType.Number  },
            new() { Name = "Calls Currently Waiting",        SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsWaiting",               Type = DataType.Number  },
            new() { Name = "Calls Currently Connected",      SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsConnected",             Type = DataType.Number  },
            new() { Name = "Calls Currently On Hold",        SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsOnHold",                Type = DataType.Number  },
            new() { Name = "Inbound ACD Calls",              SystemColumn = true, OriginalName = "ININ.Workgroup:OnInboundACDInteractions",          Type = DataType.Number  },
            new() { Name = "Inbound ACW",                    SystemColumn = true, OriginalName = "ININ.Workgroup:OnInboundACW",                      Type = DataType.Number  },
            new() { Name = "Non ACD Calls",                  SystemColumn = true, OriginalName = "ININ.Workgroup:NonACDInteractions",                Type = DataType.Number  },
            new() { Name = "Outbound ACD Calls",             SystemColumn = true, OriginalName = "ININ.Workgroup:OnOutboundACDInteractions",         Type = DataType.Number  },
            new() { Name = "Outbound ACW",                   SystemColumn = true, OriginalName = "ININ.Workgroup:OnOutboundACW",                     Type = DataType.Number  },
            new() { Name = "Longest Waiting",                SystemColumn = true, OriginalName = "ININ.Workgroup:LongestWaitTime",                   Type = DataType.Time    },
            new() { Name = "Longest Available Agent",        SystemColumn = true, OriginalName = "ININ.Workgroup:LongestAvailable",                  Type = DataType.Time    },
            new() { Name = "Longest Call On Hold",           SystemColumn = true, OriginalName = "ININ.Workgroup:LongestOnHoldTime",                 Type = DataType.Time    },
            new() { Name = "Longest Inbound ACD Call",       SystemColumn = true, OriginalName = "ININ.Workgroup:LongestInboundACDInteraction",      Type = DataType.Time    },
            new() { Name = "Longest Non ACD Call",           SystemColumn = true, OriginalName = "ININ.Workgroup:LongestNonACDInteraction",          Type = DataType.Time    },
            new() { Name = "Longest Outbound ACD Call",      SystemColumn = true, OriginalName = "ININ.Workgroup:LongestOutboundACDInteraction",     Type = DataType.Time    },
            new() { Name = "Longest Talking",                SystemColumn = true, OriginalName = "ININ.Workgroup:LongestTalkTime",                   Type = DataType.Time    },
            new() { Name = "Total Number Of Calls",          SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsEntered",               Type = DataType.Number  },
            new() { Name = "Abandoned Calls",                SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsAbandoned",             Type = DataType.Number  },
            new() { Name = "Answered Calls",                 SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsAnswered",              Type = DataType.Number  },
            new() { Name = "Completed Calls",                SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsCompleted",             Type = DataType.Number  },
            new() { Name = "Flowed Out Calls",               SystemColumn = true, OriginalName = "ININ.Workgroup:InteractionsFlowedOut",             Type = DataType.Number  },
            new() { Name = "On Hold Calls",                  SystemColumn = true, OriginalName = "ININ.Workgroup:TotalInteractionsOnHold",        Type = DataType.Number  },
            new() { Name = "Average On Hold Time",           SystemColumn = true, OriginalName = "ININ.Workgroup:AverageHoldTime",                   Type = DataType.Time    },
            new() { Name = "Average Talk Time",              SystemColumn = true, OriginalName = "ININ.Workgroup:AverageTalkTime",                   Type = DataType.Time    },
            new() { Name = "Average Wait Time",              SystemColumn = true, OriginalName = "ININ.Workgroup:AverageWaitTime",                   Type = DataType.Time    },
            new() { Name = "Total Hold Time",                SystemColumn = true, OriginalName = "ININ.Workgroup:TotalHoldTime",                     Type = DataType.Time    },
            new() { Name = "Total Talk Time",                SystemColumn = true, OriginalName = "ININ.Workgroup:TotalTalkTime",                     Type = DataType.Time    },
            new() { Name = "Total Wait Time",                SystemColumn = true, OriginalName = "ININ.Workgroup:TotalWaitTime",                     Type = DataType.Time    },
            new() { Name = "Number Of Calls Within SL",      SystemColumn = true, OriginalName = "ININ.Workgroup:ServiceLevelTarget",                Type = DataType.Number  },
            new() { Name = "Number Of Calls Not Within SL",  SystemColumn = true, OriginalName = "ININ.Workgroup:ServiceLevelMissedTarget",           Type = DataType.Number  },
            new() { Name = "Service Level",                  SystemColumn = true, OriginalName = "SL",                                           Type = DataType.Number  },
        }
    };

    /// <summary>
    /// Agent rows carry text state (status, notes shown as "Reason"), a yes/no loggedIn flag, and
    /// three IsList text columns for media types, skills and workgroups. The keyword-score columns
    /// are typed Number, while the hold, talk and wait figures are Time.
    /// </summary>
    private readonly DataStructure Agents = new() {
        Id = 0,
        SystemKey = "GenesysPureConnect.agent",
        Name = "Genesys Pure Connect - Agent",
        Columns = new List<Column> {
            new() { Name = "Id",                                        SystemColumn = true, OriginalName = "id",                       Type = DataType.Text,   PrimaryKey = true },
            new() { Name = "Name",                                      SystemColumn = true, OriginalName = "name",                     Type = DataType.Text,   NameKey = true },
            new() { Name = "Status",                                    SystemColumn = true, OriginalName = "status",                   Type = DataType.Text },
            new() { Name = "Logged In",                                 SystemColumn = true, OriginalName = "loggedIn",                 Type = DataType.Boolean },
            new() { Name = "Reason",                                    SystemColumn = true, OriginalName = "notes",                    Type = DataType.Text },
            new() { Name = "Time In Status",                            SystemColumn = true, OriginalName = "timeInStatus",             Type = DataType.Time },
            new() { Name = "Media Types",                               SystemColumn = true, OriginalName = "types",                    Type = DataType.Text, IsList = true },
            new() { Name = "Skills",                                    SystemColumn = true, OriginalName = "skills",                   Type = DataType.Text, IsList = true },
            new() { Name = "Workgroups",                                SystemColumn = true, OriginalName = "workgroups",               Type = DataType.Text, IsList = true },
            new() { Name = "Average Hold Time",                         SystemColumn = true, OriginalName = "ININ.Agent:AverageHoldTime",                               Type = DataType.Time },
            new() { Name = "Average Talk Time",                         SystemColumn = true, OriginalName = "ININ.Agent:AverageTalkTime",                               Type = DataType.Time },
            new() { Name = "Average Wait Time",                         SystemColumn = true, OriginalName = "ININ.Agent:AverageWaitTime",                               Type = DataType.Time },
            new() { Name = "Interactions Answered",                     SystemColumn = true, OriginalName = "ININ.Agent:InteractionsAnswered",                          Type = DataType.Number },
            new() { Name = "Interactions Completed",                    SystemColumn = true, OriginalName = "ININ.Agent:InteractionsCompleted",                         Type = DataType.Number },
            new() { Name = "Interactions On Hold",                      SystemColumn = true, OriginalName = "ININ.Agent:InteractionsOnHold",                            Type = DataType.Number },
            new() { Name = "Interactions Entered",                      SystemColumn = true, OriginalName = "ININ.Agent:InteractionsEntered",                           Type = DataType.Number },
            new() { Name = "Non ACD Interactions",                      SystemColumn = true, OriginalName = "ININ.Agent:NonACDInteractions",                            Type = DataType.Number },
            new() { Name = "Longest Wait Time",                         SystemColumn = true, OriginalName = "ININ.Agent:LongestWaitTime",                               Type = DataType.Time },
            new() { Name = "Longest Talk Time",                         SystemColumn = true, OriginalName = "ININ.Agent:LongestTalkTime",                               Type = DataType.Time },
            new() { Name = "Average Agent Negative Score",              SystemColumn = true, OriginalName = "ININ.Agent:AverageAgentNegativeKwScore",                   Type = DataType.Number },
            new() { Name = "Total Agent Negative Score",                SystemColumn = true, OriginalName = "ININ.Agent:TotalAgentNegativeKwScore",                     Type = DataType.Number },
            new() { Name = "Average Agent Positive Score",              SystemColumn = true, OriginalName = "ININ.Agent:AverageAgentPositiveKwScore",                   Type = DataType.Number },
            new() { Name = "Total Agent Positive Score",                SystemColumn = true, OriginalName = "ININ.Agent:TotalAgentPositiveKwScore",                     Type = DataType.Number },
            new() { Name = "Average Customer Negative Score",           SystemColumn = true, OriginalName = "ININ.Agent:AverageCustomerNegativeKwScore",                Type = DataType.Number },
            new() { Name = "Total Customer Negative Score",             SystemColumn = true, OriginalName = "ININ.Agent:TotalCustomerNegativeKwScore",                  Type = DataType.Number },
            new() { Name = "Average Customer Positive Score",           SystemColumn = true, OriginalName = "ININ.Agent:AverageCustomerPositiveKwScore",                Type = DataType.Number },
            new() { Name = "Total Customer Positive Score",             SystemColumn = true, OriginalName = "ININ.Agent:TotalCustomerPositiveKwScore",                  Type = DataType.Number },
        }
    };

    /// <summary>
    /// Builds a new collection on every call, but the DataStructure instances in it are the same
    /// field objects each time, so a change a caller makes to one is seen by later callers. The
    /// order is skills, agents, workgroups, which differs from the order of the fields above.
    /// </summary>
    public IEnumerable<DataStructure> GetDataStructures()
    {
        // Because the three structures are instance fields, each provider instance builds its own
        // DataStructure and Column objects. The sharing across calls therefore holds only within
        // one instance, and two providers never hand out the same objects. A caller that reads by
        // position gets skills at index 0, agents at 1 and workgroups at 2. Reordering this list
        // shifts those indexes, while reordering the fields does not.
        return [
            Skills,
            Agents,
            Workgroups
        ];
    }
}
