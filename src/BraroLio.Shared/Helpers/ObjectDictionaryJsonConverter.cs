/*
 * Converts a string-keyed dictionary of objects to and from JSON with System.Text.Json. Reading
 * walks the tokens by hand. Read checks for an opening brace and hands off to ReadObject.
 * ReadObject loops over property names and lets ReadValue turn each value into a string, long,
 * double, bool, null, nested dictionary or list. ReadValue recurses through ReadObject and
 * ReadArray for nested containers. Each reader method stops on the token that closes what it read,
 * so the caller's loop resumes at the next token. Writing emits each entry through the serializer
 * by the value's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraroLio.Shared.Helpers
{
    /// <summary>
    /// Reads object values back as plain values instead of JsonElement: strings, long or double,
    /// bool, null, nested dictionaries and lists.
    /// </summary>
    public class ObjectDictionaryJsonConverter : JsonConverter<Dictionary<string, object>>
    {
        public override Dictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException($"Expected an object but found {reader.TokenType}");

            // ReadObject returns with the reader on the matching closing brace, which is where a
            // System.Text.Json converter must leave it.
            return ReadObject(ref reader);
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            foreach (var item in value)
            {
                writer.WritePropertyName(item.Key);

                // Null is written directly because GetType cannot be called on it; other values
                // are serialized by their runtime type rather than as plain object.
                if (item.Value == null)
                    writer.WriteNullValue();
                else
                    JsonSerializer.Serialize(writer, item.Value, item.Value.GetType(), options);
            }

            writer.WriteEndObject();
        }

        private static Dictionary<string, object> ReadObject(ref Utf8JsonReader reader)
        {
            var dictionary = new Dictionary<string, object>();

            while (reader.Read())
            {
                // An empty object {} ends here on the first Read and gives an empty dictionary.
                if (reader.TokenType == JsonTokenType.EndObject)
                    return dictionary;

                if (reader.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException($"Expected a property name but found {reader.TokenType}");

                var key = reader.GetString();
                // Steps from the property name to the first token of its value, which ReadValue
                // expects to be current.
                reader.Read();
                // A repeated key keeps its last value, since the indexer overwrites instead of
                // throwing.
                dictionary[key] = ReadValue(ref reader);
            }

            // Reached only when the input ends before the closing brace.
            throw new JsonException("Unexpected end of JSON");
        }

        private static List<object> ReadArray(ref Utf8JsonReader reader)
        {
            var list = new List<object>();

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                    return list;

                list.Add(ReadValue(ref reader));
            }

            throw new JsonException("Unexpected end of JSON");
        }

        private static object ReadValue(ref Utf8JsonReader reader)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString();
                case JsonTokenType.Number:
                    // Whole numbers come back as long, all others as double.
                    if (reader.TryGetInt64(out var longValue))
                        return longValue;
                    // Values such as 2.5 or 1e30 fail TryGetInt64 and come back as double.
                    return reader.GetDouble();
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.StartObject:
                    return ReadObject(ref reader);
                case JsonTokenType.StartArray:
                    return ReadArray(ref reader);
                default:
                    throw new JsonException($"Unexpected token {reader.TokenType}");
            }
        }
    }
}
