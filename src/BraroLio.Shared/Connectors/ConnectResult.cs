/*
 * The outcome of a connect: a connected flag and an error message.
 */
namespace BraroLio.Shared.Connectors;

public class ConnectResult
{
    public bool Connected { get; set; }
    public string ErrorMessage { get; set; }
}
