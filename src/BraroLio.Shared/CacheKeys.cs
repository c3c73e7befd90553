/*
 * Underscore-prefixed key fragments for cached entries, such as connectors, data sets, named items
 * and agent dashboards.
 */
namespace BraroLio.Shared;

public static class CacheKeys
{
    public const string DIFFERENCE = "_DIFF";
    public const string CONNECTOR = "_CONNECTOR";
    public const string CONNECTORJSON = "_CONNECTORJSON";
    public const string DATASET = "_DATASET";
    public const string NAMED = "_NAMED";
    public const string AGENTDASHBOARD = "_AGENTDASHBOARD";
}
