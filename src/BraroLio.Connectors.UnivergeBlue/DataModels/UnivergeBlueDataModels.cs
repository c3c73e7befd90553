/*
 * Typed targets for Newtonsoft.Json deserialization of the telephony API's JSON bodies. Each
 * [JsonProperty] attribute binds a JSON key to a property. The response wrappers each hold one
 * list of dictionaries under a named key. Rows are kept as string-keyed dictionaries rather than
 * fixed classes, so their columns follow whatever keys the API returns.
 */
using Newtonsoft.Json;

namespace BraroLio.Connectors.UnivergeBlue.DataModels;

/// <summary>
/// The agent status body is an object whose "AgentStatus" key holds an array; GetData unwraps this
/// list and passes it on unchanged, so any key an agent row carries can become a column.
/// </summary>
public class AgentStateResponse
{
    [JsonProperty("AgentStatus")]
    public List<Dictionary<string, dynamic>> AgentStatus { get; set; }
}
public class IncomingCallResponse
{
    [JsonProperty("IvrId")]
   public int IvrId { get; set; }
   
   /// <summary>
   /// The JSON key is spelled "QuEUing" while the property is "QueUEing", so this attribute is the
   /// only link between them; renaming either side without the other leaves the list null.
   /// </summary>
   [JsonProperty("QueuingHistory")]
   public List<QueueingHistory> QueueingHistory { get; set; }
   
   [JsonProperty("AnsweredHistory")]
   public List<AnsweredHistory> AnsweredHistory { get; set; }
   
   [JsonProperty("GeneralInfo")]
   public GeneralInfo GeneralInfo { get; set; }
}

public class QueueingHistory
{
    /// <summary>
    /// DateTime and int are non-nullable here, so a missing key leaves DateTime.MinValue or 0,
    /// while an explicit JSON null makes Newtonsoft throw a JsonSerializationException, which is a
    /// JsonException.
    /// </summary>
    [JsonProperty("QueueingDate")]
    public DateTime QueueingDate { get; set; }

    [JsonProperty("QueueId")] 
    public int QueueId { get; set; }
    
    [JsonProperty("ExitQueueDate")] 
    public DateTime ExitQueueDate { get; set; }
    
    
    [JsonProperty("ExitCode")] 
    public int ExitCode { get; set; }

}

public class AnsweredHistory
{
    [JsonProperty("AnsweredDate")] 
    public DateTime AnsweredDate { get; set; }
    
    [JsonProperty("AgentId")] 
    public int AgentId { get; set; }
    
    [JsonProperty("AgentPhoneNumber")] 
    public string AgentPhoneNumber { get; set; }
    
    [JsonProperty("WrapupStart")] 
    public DateTime WrapupStart { get; set; }
    
    [JsonProperty("WrapupEnd")] 
    public DateTime WrapupEnd { get; set; }
    
    [JsonProperty("HoldCount")] 
    public int HoldCount { get; set; }
    
    [JsonProperty("SecondsOnHold")] 
    public int SecondsOnHold { get; set; }
}

public class GeneralInfo
{
    [JsonProperty("ThreadId")] 
    public string ThreadId { get; set; }
    
    [JsonProperty("CallId")] 
    public string CallId { get; set; }
    
    [JsonProperty("StartDate")] 
    public DateTime StartDate { get; set; }
    
    [JsonProperty("EndDate")] 
    public DateTime EndDate { get; set; }
    
    [JsonProperty("OrgNumber")] 
    public string OrgNumber { get; set; }
    
    [JsonProperty("DstNumber")] 
    public string DstNumber { get; set; }
    
    [JsonProperty("ExitCode")] 
    public int ExitCode { get; set; }
    
    [JsonProperty("OriginationReason")] 
    public int OriginationReason { get; set; }
    
    [JsonProperty("HangupEvtRd")] 
    public bool HangupEvtRd { get; set; }
    
    [JsonProperty("Label")] 
    public string Label { get; set; }
    
    [JsonProperty("Direction")] 
    public int Direction { get; set; }
    
}

public class IvrStatsResponse
{
    [JsonProperty("IvrStatistics")]
    public List<Dictionary<string, dynamic>> IvrStatistics { get; set; }
}

public class QueueDailyStatisticsResponse
{
    [JsonProperty("QueueStatistics")]
    public List<Dictionary<string, dynamic>> QueueStatistics { get; set; }
}

public class QueueResponse
{
    [JsonProperty("Id")]
    public int Id { get; set; }
    
    [JsonProperty("Name")]
    public string Name { get; set; }
    
    [JsonProperty("StatusId")]
    public int StatusId { get; set; }
    
    [JsonProperty("Type")]
    public int Type { get; set; }
    
    [JsonProperty("MinimumWaitingSeconds")]
    public int MinimumWaitingSeconds { get; set; }
    
    [JsonProperty("AvgWaitingSeconds")]
    public int AvgWaitingSeconds { get; set; }
    
    [JsonProperty("MaximumWaitingSeconds")]
    public int MaximumWaitingSeconds { get; set; }
}

/// <summary>
/// Same wrapper shape as the other statistics responses: one array under a single named key, with
/// each row left as a dictionary.
/// </summary>
public class QueueStateGlobalResponse
{
    [JsonProperty("GlobalStatistics")]
    public List<Dictionary<string, dynamic>> GlobalStatistics { get; set; }
}

public class QueueStateResponse
{
    [JsonProperty("QueueStatus")]
    public List<Dictionary<string, dynamic>> QueueStatus { get; set; }
}
