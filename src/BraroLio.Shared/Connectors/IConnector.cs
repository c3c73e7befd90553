/*
 * Result codes for connector reads and inserts, plus the contract a connector implements. A
 * connector can connect and read rows of a data structure with optional filtering, paging and
 * ordering. It can also fetch files through column mappings, delete rows given primary key data,
 * and close.
 */
using BraroLio.Shared.DTOs;
using BraroLio.Shared.Models.DTOs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroLio.Shared.Connectors
{
    /// <summary>
    /// Only the read codes include ConnectorUnavailable; insert failures stop at
    /// CloudifierNotRunning.
    /// </summary>
    public enum GetDataResultCode
    {
        Success,
        Failure,
        CriticalFailure,
        CloudifierNotRunning,
        ConnectorUnavailable
    }

    public enum InsertDataResultCode
    {
        Success,
        Failure,
        CriticalFailure,
        CloudifierNotRunning
    }

    public interface IConnector
    {
        int Id { get; }
        string Key { get; }
        ConnectorDTO ConnectorData { get; }
        Task<ConnectResult> Connect();
        /// <summary>
        /// Query parameters, page index, page size and ordering all default to null, so the
        /// simplest call passes just the data structure.
        /// </summary>
        Task<GetDataResult> GetData(ConnectorDataStructureDTO connectorDataStructure, List<QueryParameterDTO> queryParameters = null, int? pageIndex = null, int? pageAmount = null, List<string> orderBy = null);
        Task<List<Models.DTOs.QueryFileDTO>> GetFiles(ConnectorDataStructureDTO connectorDataStructure, IEnumerable<Models.FileColumnMapping> fileColumnMappings);
        Task<bool> DeleteData(ConnectorDataStructureDTO connectorDataStructure, List<Dictionary<string, object>> primaryKeyData);
        void Close();
    }
}
