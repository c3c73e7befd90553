/*
 * A connector's id paired with its state.
 */
namespace BraroLio.Shared.DTOs;

public class ConnectorStatusDTO
{
    public int Id { get; set; }
    public ConnectorState State { get; set; }
}
