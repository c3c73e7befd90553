/*
 * Whether data is fetched by polling or only on request.
 */
namespace BraroLio.Shared.Database.Models
{
    public enum DataRetrievalType
    {
        Polling,
        OnRequest
    }
}
