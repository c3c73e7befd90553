using System.Data;

namespace BraroLio.Shared.Connectors;

/// <summary>
/// The answer to a GetData command. The message is the serialised data on success and the error
/// text otherwise.
/// </summary>
public class GetDataResult
{
    public GetDataResultCode ResultCode { get; set; }
    public DataTable Data { get; set; }
    public string RawData { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// The rows that matched the query before paging.
    /// </summary>
    public int TotalAvailableRecords { get; set; }

    public GetDataResult()
    {
    }

    public GetDataResult(GetDataResultCode resultCode, DataTable data = null, string message = null, int totalAvailableRecords = 0, string ErrorMessage = null)
    {
        ResultCode = resultCode;
        Data = data;
        TotalAvailableRecords = totalAvailableRecords;
        if (resultCode == GetDataResultCode.Success)
            RawData = message;
        this.ErrorMessage = ErrorMessage ?? (resultCode == GetDataResultCode.Success ? null : message);
    }
}
