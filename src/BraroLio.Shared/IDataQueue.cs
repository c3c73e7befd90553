/*
 * Queue of connector data updates. Tables are added to both queue and cache, JSON only to the
 * cache, and items leave through TryDequeue.
 */
using System.Data;
using BraroLio.Shared.Models;

namespace BraroLio.Shared;

public interface IDataQueue
{
    bool TryDequeue(out ConnectorDataUpdate data);
    void AddDataToQueueAndCache(int connectorId, int connectorDataStructureId, DataTable data);
    void AddJsonDataToCache(int connectorDataStructureId, string json);
}
