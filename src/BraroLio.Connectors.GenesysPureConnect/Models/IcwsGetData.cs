/*
 * JSON contracts for configuration queries: a generic wrapper holding a list of items and a total
 * count, and the skill, agent, workgroup and user-status payloads. Agent skills and utilizations
 * arrive nested under an effectiveValue object. Workgroup utilizations and agent workgroups are
 * plain lists. An Assignment's id is itself a ConfigurationId, so display name and uri come with
 * it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BraroLio.Connectors.GenesysPureConnect.Models
{
    /// <summary>
    /// T is the per-item payload type, such as SkillResponse, AgentResponse or WorkgroupResponse.
    /// TotalItemCount is read from its own JSON field, not computed from Items.
    /// </summary>
    public class IcwsGetData<T>
    {
        [JsonProperty ("items")]
        public List<T> Items { get; set; }

        [JsonProperty("totalItemCount")]
        public int TotalItemCount { get; set; }
    }

    public class SkillResponse
    {
        [JsonProperty("configurationId")]
        public ConfigurationId ConfigurationId { get; set; }

        [JsonProperty("userAssignments")]
        public List<Assignment> UserAssignments { get; set; }

        [JsonProperty("workgroupAssignments")]
        public List<Assignment> WorkgroupAssignments { get; set; }
    }

    public class AgentResponse
    {
        [JsonProperty("configurationId")]
        public ConfigurationId ConfigurationId { get; set; }

        [JsonProperty("workgroups")]
        public List<ConfigurationId> Workgroups { get; set; }

        /// <summary>
        /// The JSON "skills" value is an object whose effectiveValue holds the assignment list, so
        /// reading skills means going through Skills.EffectiveValue.
        /// </summary>
        [JsonProperty("skills")]
        public EffectiveAssignmentValue Skills { get; set; }

        [JsonProperty("utilizations")]
        public EffectiveUtilizationValue Utilizations { get; set; }

        [JsonProperty("statusText")]
        public string StatusText { get; set; }
    }

    public class WorkgroupResponse
    {
        [JsonProperty("configurationId")]
        public ConfigurationId ConfigurationId { get; set; }

        [JsonProperty("utilizations")]
        public List<Utilization> Utilizations { get; set; }
    }

    public class EffectiveAssignmentValue
    {
        [JsonProperty("effectiveValue")]
        public List<Assignment> EffectiveValue { get; set; }
    }
    public class EffectiveUtilizationValue
    {
        [JsonProperty("effectiveValue")]
        public List<Utilization> EffectiveValue { get; set; }
    }

    public class Utilization
    {
        /// <summary>
        /// The JSON "utilization" field maps to UtilizationId.
        /// </summary>
        [JsonProperty("utilization")]
        public int UtilizationId { get; set; }

        [JsonProperty("mediaType")]
        public int MediaType { get; set; }

        [JsonProperty("maxAssignable")]
        public int MaxAssignable { get; set; }
    }
    
    public class Assignment
    {
        [JsonProperty("id")]
        public ConfigurationId Id { get; set; }

        [JsonProperty("proficiency")]
        public int Proficiency { get; set; }

        [JsonProperty("desireToUse")]
        public int DesireToUse { get; set; }
    }

    public class UserStatusWatchResponse
    {
        /// <summary>
        /// The JSON "__type" discriminator maps to Type.
        /// </summary>
        [JsonProperty("__type")]
        public string Type { get; set; }

        [JsonProperty("isDelta")]
        public bool IsDelta { get; set; }

        [JsonProperty("userStatusList")]
        public List<UserStatusResponse> UserStatusList { get; set; }
    }

    public class UserStatusResponse
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("statusId")]
        public string StatusId { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Kept as the raw string. Agent.StatusChanged is a DateTime, so the value has to be
        /// converted before it can be stored there.
        /// </summary>
        [JsonProperty("statusChanged")]
        public string StatusChanged { get; set; }

        [JsonProperty("loggedIn")]
        public bool LoggedIn { get; set; }
    }
}
