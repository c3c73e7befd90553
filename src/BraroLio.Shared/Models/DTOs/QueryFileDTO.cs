/*
 * Holds a named byte array kept wholly in memory.
 */
namespace BraroLio.Shared.Models.DTOs;

public class QueryFileDTO
{
    public string Name { get; set; }
    public byte[] Data { get; set; }
}
