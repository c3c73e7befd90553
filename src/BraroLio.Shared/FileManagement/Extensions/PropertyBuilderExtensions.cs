using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace BraroLio.Shared.FileManagement.Extensions;

public static class PropertyBuilderExtensions
{
    /// <summary>
    /// Stores the property as a JSON string. Values are compared by their JSON text, so changes
    /// inside lists and dictionaries are detected.
    /// </summary>
    public static PropertyBuilder<T> HasJsonConversion<T>(this PropertyBuilder<T> propertyBuilder, JsonSerializerOptions options = null)
    {
        var converter = new ValueConverter<T, string>(
            v => JsonSerializer.Serialize(v, options),
            v => JsonSerializer.Deserialize<T>(v, options));

        var comparer = new ValueComparer<T>(
            (l, r) => JsonSerializer.Serialize(l, options) == JsonSerializer.Serialize(r, options),
            v => JsonSerializer.Serialize(v, options).GetHashCode(),
            v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, options), options));

        return propertyBuilder.HasConversion(converter, comparer);
    }
}
