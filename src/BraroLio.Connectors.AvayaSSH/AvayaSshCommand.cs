/*
 * Defines four command kinds whose implicit underlying values run zero through three.
 */
namespace BraroLio.Connectors.AvayaSSH;

public enum AvayaSshCommand
{
    RunClint,
    DoMenuItem,
    RunCustomReport,
    Logout
}
