/*
 * Holds the two tables the connector serves: historic and realtime queue metrics, with one row per
 * queue keyed by queue id and a name column. Rows are seeded with zeroed metrics from the queue
 * list. Historic rows are then filled from periodic analytics results and realtime rows from
 * websocket observation messages. oLongestWaiting is computed from a per-queue start time kept in
 * a private dictionary, and both the polling loop and the websocket callbacks write into the same
 * DataTable instances.
 */
using System.Data;
using BraroLio.Connectors.Genesys.DataModels;
using BraroLio.Connectors.Genesys.DataModels.Websocket;

namespace BraroLio.Connectors.Genesys;

public class GenesysConnectorDataTables
{
    public DataTable HistoricQueueData { get; set; }
    public DataTable RealtimeQueueData { get; set; }

    /// <summary>
    /// Keys serve both as API metric names and as column names; updates write only the metrics
    /// listed here, and every type must have a default in CreateDefaultQueueDataRow.
    /// </summary>
    public Dictionary<string, Type> HistoricQueueColumns { get; set; } = new()
    {
        { "nOffered", typeof(int) }, { "nOverSla", typeof(int) }, { "oServiceLevel", typeof(double) },
        { "oServiceTarget", typeof(double) }, { "tAbandon", typeof(int) }, { "tAcd", typeof(int) },
        { "tAcw", typeof(int) }, { "tAgentResponseTime", typeof(int) }, { "tAlert", typeof(int) },
        { "tAnswered", typeof(int) }, { "tContacting", typeof(int) }, { "tDialing", typeof(int) },
        { "tHandle", typeof(int) }, { "tHeld", typeof(int) }, { "tHeldComplete", typeof(int) },
        { "tNotResponding", typeof(int) }, { "tShortAbandon", typeof(int) }, { "tTalk", typeof(int) },
        { "tTalkComplete", typeof(int) }, { "tUserResponseTime", typeof(int) }, { "tVoicemail", typeof(int) },
        { "tWait", typeof(int) }
    };

    /// <summary>
    /// oLongestWaiting is also recomputed on every polling pass by
    /// UpdateLongestWaitingInRealtimeQueueDataTable.
    /// </summary>
    public Dictionary<string, Type> RealtimeQueueColumns { get; set; } = new()
    {
        { "oActiveUsers", typeof(int) }, { "oAlerting", typeof(int) }, { "oInteracting", typeof(int) },
        { "oMemberUsers", typeof(int) }, { "oOffQueueUsers", typeof(int) }, { "oOnQueueUsers", typeof(int) },
        { "oUserPresences", typeof(int) }, { "oUserRoutingStatuses", typeof(int) }, { "oWaiting", typeof(int) },
        { "oLongestWaiting", typeof(int) }
    };
    
    /// <summary>
    /// Queue id to the observation time of its longest-waiting contact; an entry exists only while
    /// the latest details message carried an oWaiting observation.
    /// </summary>
    private readonly Dictionary<string, DateTime> _longestWaitingDict;

    public GenesysConnectorDataTables()
    {
        CreateDefaultQueueDataTables();
        _longestWaitingDict = new Dictionary<string, DateTime>();
    }

    private void CreateDefaultQueueDataTables()
    {
        HistoricQueueData = CreateDataTable(HistoricQueueColumns);

        RealtimeQueueData = CreateDataTable(RealtimeQueueColumns);
    }

    /// <summary>
    /// Columns are id, name, then the metrics in dictionary order; because id is the primary key, a
    /// second row with the same queue id throws.
    /// </summary>
    private static DataTable CreateDataTable(Dictionary<string, Type> columns)
    {
        var dataTable = new DataTable();
    
        var idColumn = new DataColumn("id", typeof(string));
        dataTable.Columns.Add(idColumn);
        dataTable.PrimaryKey = new[] { idColumn };
        dataTable.Columns.Add("name", typeof(string));

        foreach (var column in columns.Keys)
        {
            dataTable.Columns.Add(column, columns[column]);
        }

        return dataTable;
    }

    public DataRow? GetRowFromHistoricQueueDataTableById(string queueId)
    {
        var filterExpression = "id = '" + queueId + "'";
        return HistoricQueueData.Select(filterExpression).FirstOrDefault();
    }
    
    public DataRow? GetRowFromRealtimeQueueDataById(string queueId)
    {
        var filterExpression = "id = '" + queueId + "'";
        return RealtimeQueueData.Select(filterExpression).FirstOrDefault();
    }

    /// <summary>
    /// Clears both tables and reseeds one zeroed row per queue, so every metric restarts at zero; a
    /// repeated queue id throws on the primary key.
    /// </summary>
    public void AddQueuesToDataTables(List<GenesysQueue> queues)
    {
        HistoricQueueData.Clear();
        RealtimeQueueData.Clear();

        foreach (var queue in queues)
        {
            var newHistoricQueueRow = CreateDefaultQueueDataRow(queue, HistoricQueueData, HistoricQueueColumns);
            HistoricQueueData.Rows.Add(newHistoricQueueRow);

            var newRealtimeQueueRow = CreateDefaultQueueDataRow(queue, RealtimeQueueData, RealtimeQueueColumns);
            RealtimeQueueData.Rows.Add(newRealtimeQueueRow);
        }
    }

    private static DataRow CreateDefaultQueueDataRow(GenesysQueue queue, DataTable dataTable, Dictionary<string, Type> columns)
    {
        var defaultValues = new Dictionary<Type, object>
        {
            { typeof(int), 0 },
            { typeof(double), 0.0d },
            { typeof(string), "" }
        };

        var dataRow = dataTable.NewRow();
        dataRow["id"] = queue.Id;
        dataRow["name"] = queue.Name;

        foreach (var column in columns.Keys)
        {
            var type = columns[column];
            dataRow[column] = defaultValues[type];
        }

        return dataRow;
    }

    public void RemoveQueuesFromDataTables(List<GenesysQueue> removedQueues)
    {
        foreach (var removedQueue in removedQueues)
        {
            var filterExpression = "id = '" + removedQueue.Id + "'";
            
            var removedHistoricRow = HistoricQueueData.Select(filterExpression).FirstOrDefault();
            if (removedHistoricRow != null) HistoricQueueData.Rows.Remove(removedHistoricRow);
           
            var removedRealtimeRow = RealtimeQueueData.Select(filterExpression).FirstOrDefault();
            if (removedRealtimeRow != null) RealtimeQueueData.Rows.Remove(removedRealtimeRow);
        }
    }

    /// <summary>
    /// Matches each result to a row by its group's queue id and ignores unknown queues. It flattens
    /// metrics across all data intervals, so a later interval overwrites an earlier one for the
    /// same metric. Service level takes the ratio, service target the current value, and any other
    /// listed metric its count.
    /// </summary>
    public void UpdateHistoricQueueData(HistoricQueueJsonModel historicQueueResponse)
    {
        foreach (var result in historicQueueResponse.Results)
        {
            var queueId = result.Group.QueueId;
            
            var dataRow = GetRowFromHistoricQueueDataTableById(queueId);
            if (dataRow == null) continue;

            var metrics = new List<Metric>();
            foreach (var data in result.Data)
            {
                metrics.AddRange(data.Metrics);
            }

            foreach (var metric in metrics)
            {
                switch (metric.MetricName)
                {
                    case "oServiceLevel":
                        dataRow["oServiceLevel"] = metric.Stats.Ratio;
                        break;
                    
                    case "oServiceTarget":
                        dataRow["oServiceTarget"] = metric.Stats.Current;
                        break;
                    
                    default:
                        if (HistoricQueueColumns.ContainsKey(metric.MetricName))
                        {
                            dataRow[metric.MetricName] = metric.Stats.Count;
                        }
                        break;
                }
            }
        }
    }
    public void UpdateRealtimeQueueData(WebsocketJsonModel jsonModel)
    {
        // Example: topic v2.analytics.queues.Q1.observations yields queue id Q1.
        var queueId = jsonModel.TopicName
            .Replace("v2.analytics.queues.", "")
            .Replace(".observations", "");

        var dataRow = GetRowFromRealtimeQueueDataById(queueId);
        if (dataRow == null) return;
        
        var metrics = new List<Metric>();
        foreach (var data in jsonModel.EventBody.Data)
        {
            metrics.AddRange(data.Metrics);
        }

        foreach (var metric in metrics)
        {
            if (RealtimeQueueColumns.ContainsKey(metric.MetricName))
            {
                dataRow[metric.MetricName] = metric.Stats.Count;
            }
        }
    }

    
    /// <summary>
    /// Details topics end in .observations.details. For each oWaiting result, the first
    /// observation's date is stored as that queue's longest-waiting start, and a result without
    /// observations removes the queue's entry.
    /// </summary>
    public void UpdateLongestWaitingDict(WebsocketDetailsJsonModel jsonDetailsModel)
    {
        var queueId = jsonDetailsModel.TopicName
            .Replace("v2.analytics.queues.", "")
            .Replace(".observations.details", "");

        var oWaitingData = jsonDetailsModel.EventBody.Results
                .Where(result => result.Data.MetricName == "oWaiting");

        if (oWaitingData == null) return;

        foreach (var waitingData in oWaitingData)
        {
            if (waitingData.Data.Observations != null && waitingData.Data.Observations.Count > 0)
            {
                var observationDate = waitingData.Data.Observations[0].ObservationDate;

                if (!_longestWaitingDict.ContainsKey(queueId))
                {
                    // DateTime.Parse throws on text it cannot read, which ends this update.
                    _longestWaitingDict.Add(queueId, DateTime.Parse(observationDate));
                }
                else
                {
                    _longestWaitingDict[queueId] = DateTime.Parse(observationDate);
                }
            }
            else
            {
                if (_longestWaitingDict.ContainsKey(queueId))
                {
                    _longestWaitingDict.Remove(queueId);
                }
            }
        }
    }

    /// <summary>
    /// Turns stored start times into whole elapsed seconds, e.g. a start 90.7 seconds ago gives 90;
    /// queues without an entry get 0.
    /// </summary>
    public void UpdateLongestWaitingInRealtimeQueueDataTable()
    {
        foreach (DataRow row in RealtimeQueueData.Rows)
        {
            var queueId = row["id"].ToString();

            if (_longestWaitingDict.ContainsKey(queueId))
            {
                var currentLongestWaiting = (DateTime.Now - _longestWaitingDict[queueId]).TotalSeconds;
                currentLongestWaiting = Math.Floor(currentLongestWaiting);
                row["oLongestWaiting"] = currentLongestWaiting;
            }
            else
            {
                row["oLongestWaiting"] = 0;
            }
        }
    }
}
