using BraroLio.Modules;

namespace BraroLio.Shared.Connectors;

/// <summary>
/// A connector class and the key that ConnectorDTO.Type names it by.
/// </summary>
public class ConnectorType
{
    public string Key { get; set; }
    public Type Type { get; set; }
}

/// <summary>
/// Lists the connector classes found in the host and in the loaded modules. A connector's key is
/// its namespace below BraroLio.Connectors, e.g. "Mock" for BraroLio.Connectors.Mock.
/// </summary>
public class ConnectorTypesManager
{
    private const string ConnectorNamespacePrefix = "BraroLio.Connectors.";

    public ConnectorTypesManager(IModulesManager modulesManager)
    {
        ConnectorTypes = modulesManager.GetImplementations<IConnector>()
            .Select(type => new ConnectorType { Key = GetKey(type), Type = type })
            .ToList();
    }

    public List<ConnectorType> ConnectorTypes { get; }

    public static string GetKey(Type type)
    {
        var name = type.Namespace ?? type.Name;
        return name.StartsWith(ConnectorNamespacePrefix) ? name.Substring(ConnectorNamespacePrefix.Length) : name;
    }
}
