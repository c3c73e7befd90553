/*
 * Defines a tenant-scoped dashboard record and the JSON shape of its template: data tables with
 * entries, and columns whose events pair trigger conditions with display actions. The validation
 * attributes return short codes such as EMPTY or NOT_ALPHANUMERIC as their messages instead of
 * sentences.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Models;
using Finbuckle.MultiTenant;

namespace BraroLio.Shared.AgentDashboards.Models;

 /// <summary>
 /// Finbuckle's attribute marks the entity as tenant-scoped, so each dashboard belongs to one
 /// tenant.
 /// </summary>
 [MultiTenant]
    public class AgentDashboard : ProtectedResource
    {
        public int Id { get; set; }
        /// <summary>
        /// A missing template fails with the code REQUIRED, unlike the EMPTY code used inside the
        /// template.
        /// </summary>
        [Required(ErrorMessage = "REQUIRED")]
        public AgentDashboardTemplate Template { get; set; }
    }

public class AgentDashboardColumn
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("value")]
    public string Value { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("events")]
    public List<AgentDashboardEvent> Events { get; set; }
}

public class AgentDashboardDataTable
{
    [JsonPropertyName("dataTableId")]
    public int DataTableId { get; set; }

    [JsonPropertyName("entries")]
    public List<AgentDashboardDataTableEntry> Entries { get; set; }
}

public class AgentDashboardDataTableEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
}

public class AgentDashboardEvent
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("triggers")]
    public List<AgentDashboardEventTrigger> Triggers { get; set; }
    [JsonPropertyName("actions")]
    public List<AgentDashboardEventAction> Actions { get; set; }
}

public class AgentDashboardEventAction
{
    [JsonPropertyName("type")]
    public AgentDashboardEventActionType Type { get; set; }
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("body")]
    public string? Body { get; set; }
}

public class AgentDashboardEventTrigger
{
    [JsonPropertyName("comparisonValues")]
    public List<string> ComparisonValues { get; set; }
    [JsonPropertyName("comparisonSign")]
    public ComparisonSign ComparisonSign { get; set; }
    [JsonPropertyName("conjunctiveOperator")]
    public ConjunctiveOperator ConjunctiveOperator { get; set; }
}

public class AgentDashboardTemplate
{
    /// <summary>
    /// A name must hold at least one ASCII letter, and otherwise only word characters, whitespace
    /// and parentheses. For example, "Sales (EU) 2" passes, while "123" or "Sales-EU" fails.
    /// </summary>
    [JsonPropertyName("name")]
    [Required(ErrorMessage = "EMPTY")]
    [RegularExpression(@"^[\w\s()]*[a-zA-Z]+[\w\s()]*$", ErrorMessage = "NOT_ALPHANUMERIC")]
    public string Name { get; set; }
    /// <summary>
    /// An unset id stays 0, which the range rejects with EMPTY, so any id from 1 upward is
    /// accepted.
    /// </summary>
    [JsonPropertyName("dataSetId")]
    [Range(1, int.MaxValue, ErrorMessage = "EMPTY")]
    public int DataSetId { get; set; }
    /// <summary>
    /// Required only rejects a null list here; an empty list still passes.
    /// </summary>
    [JsonPropertyName("dataTables")]
    [Required(ErrorMessage = "EMPTY")]
    public List<AgentDashboardDataTable> DataTables { get; set; }
    [JsonPropertyName("columns")]
    [Required(ErrorMessage = "EMPTY")]
    public List<AgentDashboardColumn> Columns { get; set; }
}
