/*
 * Comparison operators for connector property conditions: equals or not equals.
 */
namespace BraroLio.Shared.Connectors
{
    public enum ConnectorPropertyConditionOperator
    {
        Equals,
        NotEquals
    }
}
