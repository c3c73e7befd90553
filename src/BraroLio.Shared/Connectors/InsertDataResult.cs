/*
 * The outcome of an insert: its result code and an error message, which stays null when the
 * constructor is given none.
 */
namespace BraroLio.Shared.Connectors;

public class InsertDataResult
{
    public InsertDataResultCode ResultCode { get; set; }
    public string ErrorMessage { get; set; }

    public InsertDataResult(InsertDataResultCode resultCode, string errorMessage = null)
    {
        ResultCode = resultCode;
        ErrorMessage = errorMessage;
    }
}
