/*
 * Holds three settable session strings, each initialized empty rather than null.
 */
namespace BraroLio.Connectors.GenesysPureConnect;

public class PureConnectToken
{
    public string CsrfToken { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Cookie { get; set; } = "";
}
