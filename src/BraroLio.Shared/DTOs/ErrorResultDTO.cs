namespace BraroLio.Shared.DTOs;

/// <summary>
/// An error returned to clients with its HTTP status code.
/// </summary>
public class ErrorResultDTO
{
    public int StatusCode { get; set; }
    public string Message { get; set; }
    public string ErrorCode { get; set; }

    public ErrorResultDTO(int statusCode, string message, string errorCode = null)
    {
        StatusCode = statusCode;
        Message = message;
        ErrorCode = errorCode;
    }
}
