/*
 * Value kinds a connector property can take, including password and CSV.
 */
using System;

namespace BraroLio.Shared.Connectors
{
    public enum ConnectorPropertyType
    {
        Text,
        Number,
        Boolean,
        Password,
        CSV
    }
}
