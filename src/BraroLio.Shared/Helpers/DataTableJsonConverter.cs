/*
 * Converts a DataTable to and from a Newtonsoft.Json object that holds TableName, Columns, Rows
 * and PrimaryKey. WriteJson writes each column's settings as an object, then each row that is not
 * deleted or detached as an array of cells in column order. Nested tables, string-keyed
 * dictionaries and sequences in those cells are written recursively through WriteJson,
 * WriteDictionary and WriteArray. ReadJson loads the JSON through the injected wrapper and
 * rebuilds the columns first, accepting only types that IsColumnDataType allows. It then adds the
 * rows, matching cells to columns by position, and sets the primary key last, reading nested
 * tables with the same method.
 */
using BraroLio.Shared.Interfaces.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;

namespace BraroLio.Shared.Helpers
{
    public class DataTableJsonConverter : JsonConverter
    {
        /// <summary>
        /// Turns the reader into the object that ReadJson indexes by property name; it is the
        /// converter's only state and serves nested-table reads as well.
        /// </summary>
        private readonly IJObjectWrapper _jObjectWrapper;

        public DataTableJsonConverter(IJObjectWrapper jObjectWrapper)
        {
            _jObjectWrapper = jObjectWrapper;
        }

        public override bool CanConvert(Type objectType)
        {
            // IsAssignableFrom also matches types derived from DataTable, while ReadJson always
            // builds a plain DataTable.
            return typeof(DataTable).IsAssignableFrom(objectType);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A JSON null gives a null table before the wrapper loads anything, so a null
            // DataTable value reads back as null.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jsonObject = _jObjectWrapper.Load(reader);
            var dt = new DataTable();

            if (jsonObject["TableName"] != null)
                dt.TableName = jsonObject["TableName"]?.ToString();

            // Returning here also ignores any Rows or PrimaryKey, since there are no columns for
            // their cells or names to match.
            if (jsonObject["Columns"] == null)
                return dt; // if no columns, return the empty table
            // Each entry becomes one column in array order, so its position in this array decides
            // its ordinal; the written Ordinal property is never read back.
            foreach (var c in jsonObject["Columns"])
            {
                var col = new DataColumn();
                // SelectToken gives null for an absent property, so every setting below is
                // optional and keeps DataColumn's own default when it is missing.
                JToken jt = c.SelectToken("AllowDBNull");
                if (jt != null)
                    col.AllowDBNull = jt.Value<bool>();

                jt = c.SelectToken("AutoIncrement");
                if (jt != null)
                    col.AutoIncrement = jt.Value<bool>();

                jt = c.SelectToken("AutoIncrementSeed");
                if (jt != null)
                    col.AutoIncrementSeed = jt.Value<long>();

                jt = c.SelectToken("AutoIncrementStep");
                if (jt != null)
                    col.AutoIncrementStep = jt.Value<long>();

                jt = c.SelectToken("Caption");
                if (jt != null)
                    col.Caption = jt.Value<string>();

                jt = c.SelectToken("ColumnName");
                if (jt != null)
                    col.ColumnName = jt.Value<string>();

                // The type name is resolved by Type.GetType and then checked by IsColumnDataType.
                // Only the types that check allows can become column types, and any other name
                // ends the read with an exception. DataTable is named directly, because
                // Type.GetType does not search its assembly.
                jt = c.SelectToken("DataType");
                if (jt != null)
                {
                    var typeName = jt.Value<string>();
                    // Example: "System.Int32" resolves to int and passes as a primitive. A name
                    // that resolves to a type outside the allowed set fails the check, and a name
                    // that cannot be resolved, or a JSON null, gives null and fails too.
                    var dataType = typeName == null ? null : typeName == typeof(DataTable).FullName ? typeof(DataTable) : Type.GetType(typeName);
                    if (!IsColumnDataType(dataType))
                        throw new ApplicationException("Invalid data type.");
                    col.DataType = dataType;
                }

                jt = c.SelectToken("DateTimeMode");
                if (jt != null && jt.Value<string>() != null)
                {
                    // DataType is set first because DataColumn accepts a mode other than
                    // UnspecifiedLocal only on DateTime columns. WriteJson writes the enum name,
                    // such as Utc, which Enum.Parse maps back, while an unknown name throws.
                    col.DateTimeMode = (DataSetDateTime)Enum.Parse(typeof(DataSetDateTime), jt.Value<string>());
                }

                //set default value    
                if (col.AutoIncrement != true)
                {
                    // AutoIncrement columns skip this block because DataColumn refuses a
                    // DefaultValue on an auto-increment column. The switch below runs after
                    // DataType is set, so it sees the final column type.
                    jt = c.SelectToken("DefaultValue");
                    if (jt != null && jt.Type != JTokenType.Null)
                    {
                        // A text that does not parse, or a null such as the written DBNull, leaves
                        // the default unset instead of failing the read. Types not listed here
                        // never get a default from JSON.
                        switch (col.DataType.Name)
                        {
                            case "Boolean":
                                if (Boolean.TryParse(jt.ToString(), out bool bol))
                                    col.DefaultValue = bol;
                                break;
                            case "Byte":
                                if (Byte.TryParse(jt.ToString(), out byte b))
                                    col.DefaultValue = b;
                                break;
                            case "Char":
                                if (Char.TryParse(jt.ToString(), out char c1))
                                    col.DefaultValue = c1;
                                break;
                            case "DateTime":
                                if (DateTime.TryParse(jt.ToString(), out DateTime dt1))
                                    col.DefaultValue = dt1;
                                break;
                            case "Decimal":
                                if (Decimal.TryParse(jt.ToString(), out decimal d))
                                    col.DefaultValue = d;
                                break;
                            case "Double":
                                if (Double.TryParse(jt.ToString(), out double d1))
                                    col.DefaultValue = d1;
                                break;
                            case "Guid":
                                if (Guid.TryParse(jt.ToString(), out Guid g))
                                    col.DefaultValue = g;
                                break;
                            case "Int16":
                                if (Int16.TryParse(jt.ToString(), out short s))
                                    col.DefaultValue = s;
                                break;
                            case "Int32":
                                // Example: for an Int32 column with DefaultValue 5, the token text
                                // "5" parses to 5. The text "abc" fails TryParse, and the default
                                // stays DBNull.
                                if (Int32.TryParse(jt.ToString(), out int i))
                                    col.DefaultValue = i;
                                break;
                            case "Int64":
                                if (Int64.TryParse(jt.ToString(), out long l))
                                    col.DefaultValue = l;
                                break;
                            case "SByte":
                                if (SByte.TryParse(jt.ToString(), out sbyte b1))
                                    col.DefaultValue = b1;
                                break;
                            case "Single":
                                if (Single.TryParse(jt.ToString(), out float f))
                                    col.DefaultValue = f;
                                break;
                            case "String":
                                // Strings need no parsing, so any non-null token text is taken as
                                // it is; a numeric token 7 becomes "7".
                                col.DefaultValue = jt.ToString();
                                break;
                            case "TimeSpan":
                                if (TimeSpan.TryParse(jt.ToString(), out TimeSpan t))
                                    col.DefaultValue = t;
                                break;
                            case "UInt16":
                                if (UInt16.TryParse(jt.ToString(), out ushort u))
                                    col.DefaultValue = u;
                                break;
                            case "UInt32":
                                if (UInt32.TryParse(jt.ToString(), out uint u1))
                                    col.DefaultValue = u1;
                                break;
                            case "UInt64":
                                if (UInt64.TryParse(jt.ToString(), out ulong u2))
                                    col.DefaultValue = u2;
                                break;
                            default:
                                //do nothing
                                break;
                        }
                    }
                }

                jt = c.SelectToken("MaxLength");
                if (jt != null)
                {
                    // Value<int?> is null for a JSON null, which leaves MaxLength at its default
                    // of -1; the -1 that WriteJson writes for unlimited columns is simply set
                    // back.
                    if (jt.Value<int?>() != null)
                        col.MaxLength = jt.Value<int>();
                }

                jt = c.SelectToken("ReadOnly");
                if (jt != null)
                    col.ReadOnly = jt.Value<bool>();

                jt = c.SelectToken("Unique");
                // Unique takes effect before any row is added, so a row that repeats a value in
                // such a column fails in dt.Rows.Add.
                if (jt != null)
                    col.Unique = jt.Value<bool>();

                // Adding a column whose ColumnName is already in the table throws
                // DuplicateNameException.
                dt.Columns.Add(col);
            }

            if (jsonObject["Rows"] != null)
            {
                foreach (var r in jsonObject["Rows"])
                {
                    DataRow row = dt.NewRow();
                    // Each row is a JSON array of cells in column order. ToObject turns scalar
                    // cells into CLR values and leaves nested arrays and objects as JArray and
                    // JObject.
                    var itemArray = r.ToObject<object[]>();
                    for (int i = 0; i < itemArray.Length; i++)
                    {
                        // Nested JSON arrays come back as JArray, so they are converted to the
                        // column's own type before being stored; a nested table is read by this
                        // converter.
                        if (itemArray[i] is JArray j)
                        {
                            // Example: the cell [1,2] in a column of type System.Int32[] becomes
                            // an int array holding 1 and 2.
                            itemArray[i] = j.ToObject(dt.Columns[i].DataType);
                        }
                        else if (itemArray[i] is JObject childTable && dt.Columns[i].DataType == typeof(DataTable))
                        {
                            // The nested table is rebuilt by a recursive read from a reader over
                            // that object. A JObject in any column not typed DataTable is stored
                            // unchanged.
                            itemArray[i] = ReadJson(childTable.CreateReader(), typeof(DataTable), null, serializer);
                        }
                    }
                    // The cells are assigned together; the setter rejects a row that has more
                    // cells than the table has columns.
                    row.ItemArray = itemArray;
                    // Rows added this way start in the Added state.
                    dt.Rows.Add(row);
                }
            }

            if (jsonObject["PrimaryKey"] != null)
            {
                var primaryKeys = new List<DataColumn>();
                foreach (var p in jsonObject["PrimaryKey"])
                {
                    // Names come from ColumnName as WriteJson writes them. The collection indexer
                    // gives null for a name with no column, and that stops the read.
                    var dc = dt.Columns[p.ToString()];
                    if (dc == null)
                        throw new ApplicationException("Invalid primary key.");
                    primaryKeys.Add(dc);
                }
                // The key is set after the rows, so the existing rows are checked against it and a
                // duplicate key value throws here.
                dt.PrimaryKey = primaryKeys.ToArray();
            }

            return dt;
        }

        public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var data = value as DataTable;
            writer.WriteStartObject();

            writer.WritePropertyName("TableName");
            writer.WriteValue(data.TableName);

            writer.WritePropertyName("Columns");
            writer.WriteStartArray();
            foreach (DataColumn c in data.Columns)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("AllowDBNull");
                writer.WriteValue(c.AllowDBNull);
                writer.WritePropertyName("AutoIncrement");
                writer.WriteValue(c.AutoIncrement);
                writer.WritePropertyName("AutoIncrementSeed");
                writer.WriteValue(c.AutoIncrementSeed);
                writer.WritePropertyName("AutoIncrementStep");
                writer.WriteValue(c.AutoIncrementStep);
                writer.WritePropertyName("Caption");
                writer.WriteValue(c.Caption);
                writer.WritePropertyName("ColumnName");
                writer.WriteValue(c.ColumnName);
                writer.WritePropertyName("DataType");
                // For a plain type, ToString gives the full type name, such as System.Int32, which
                // ReadJson turns back into a type with Type.GetType or its DataTable special case.
                writer.WriteValue(c.DataType.ToString());
                writer.WritePropertyName("DateTimeMode");
                writer.WriteValue(c.DateTimeMode.ToString());
                writer.WritePropertyName("DefaultValue");
                // A column with no default holds DBNull, which Newtonsoft writes as JSON null and
                // ReadJson then skips.
                writer.WriteValue(c.DefaultValue);
                writer.WritePropertyName("MaxLength");
                writer.WriteValue(c.MaxLength);
                writer.WritePropertyName("Ordinal");
                writer.WriteValue(c.Ordinal);
                writer.WritePropertyName("ReadOnly");
                writer.WriteValue(c.ReadOnly);
                writer.WritePropertyName("Unique");
                writer.WriteValue(c.Unique);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Rows");
            writer.WriteStartArray();
            foreach (DataRow r in data.Rows)
            {
                // Reading a deleted row's current values throws, so deleted rows are skipped along
                // with detached ones; the rows that remain keep their order in the collection.
                if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
                    continue;
                writer.WriteStartArray();
                // One array entry is written per column in ordinal order, matching the positional
                // read in ReadJson.
                for (int i = 0; i <= data.Columns.Count - 1; i++)
                {

                    // A child table is written as a nested table, a dictionary as a JSON object
                    // keyed by its entries, and any other sequence but a string or bytes (lists of value
                    // types included) as an array.
                    switch (r[i])
                    {
                        case DataTable childTable:
                            // The child table is written in place as a nested object, which
                            // ReadJson turns back into a table when the column's type is
                            // DataTable.
                            WriteJson(writer, childTable, serializer);
                            break;
                        // This case comes before the IEnumerable case because a dictionary is
                        // itself enumerable and would otherwise be written as an array of pairs.
                        case Dictionary<string, object> dict:
                            WriteDictionary(writer, dict);
                            break;
                        case System.Collections.IEnumerable array when r[i] is not string and not byte[]:
                            WriteArray(writer, array.Cast<object>());
                            break;
                        default:
                            // Scalars go straight to WriteValue, and so do strings and byte
                            // arrays; Newtonsoft writes a byte array as a base64 string and DBNull
                            // as null.
                            writer.WriteValue(r[i]);
                            break;
                    }
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            writer.WritePropertyName("PrimaryKey");
            writer.WriteStartArray();
            if (data.PrimaryKey.Length > 0)
            {
                foreach (var p in data.PrimaryKey)
                    writer.WriteValue(p.ColumnName);
            }
            // The PrimaryKey array is written even when it is empty, so ReadJson finds it and sets
            // an empty key.
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        /// <summary>
        /// Allows primitives, enums, object, string, DataTable and a few core value types. An
        /// array is accepted when its element type is accepted.
        /// </summary>
        private static bool IsColumnDataType(Type? type)
        {
            if (type == null)
                return false;
            // Arrays are unwrapped one level per call, so int[][] is checked as int[] and then as
            // int.
            if (type.IsArray)
                return IsColumnDataType(type.GetElementType());
            if (type.IsGenericType)
            {
                // A generic type must come from the core library, and each of its arguments must
                // pass as well. For example, List<int> and Nullable<int> pass, and a generic type
                // defined elsewhere is rejected at once.
                if (type.Assembly != typeof(object).Assembly)
                    return false;
                foreach (var arg in type.GetGenericArguments())
                {
                    if (!IsColumnDataType(arg))
                        return false;
                }
                return true;
            }
            if (typeof(System.Data.SqlTypes.INullable).IsAssignableFrom(type))
                return type.Assembly == typeof(System.Data.SqlTypes.INullable).Assembly;
            // IsPrimitive covers bool, char and the built-in numeric primitives but not decimal,
            // which is why decimal and the other value types are listed one by one.
            return type.IsPrimitive
                || type.IsEnum
                || type == typeof(object)
                || type == typeof(string)
                || type == typeof(DataTable)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(DateTimeOffset)
                || type == typeof(TimeSpan)
                || type == typeof(Guid);
        }

        /// <summary>
        /// Writes a string-keyed dictionary as a JSON object and recurses into nested dictionaries
        /// and object sequences; ReadJson stores such an object as a JObject cell.
        /// </summary>
        private void WriteDictionary(JsonWriter writer, Dictionary<string, object> dict)
        {
            writer.WriteStartObject();
            foreach (var item in dict) 
            {
                writer.WritePropertyName(item.Key);
                switch (item.Value)
                {
                    case Dictionary<string, object> nestedDict:
                        WriteDictionary(writer, nestedDict);
                        break;
                    // Only sequences typed as IEnumerable<object>, such as List<object>, match
                    // here; a string is not one, so it falls through to WriteValue.
                    case IEnumerable<object> array:
                        WriteArray(writer, array);
                        break;
                    case JsonElement json:
                        // A System.Text.Json element is copied as its raw JSON text, which keeps
                        // its structure instead of handing it to WriteValue.
                        writer.WriteRawValue(json.GetRawText());
                        break;
                    default:
                        writer.WriteValue(item.Value);
                        break;
                }
            }
            writer.WriteEndObject();
        }
        private void WriteArray(JsonWriter writer, IEnumerable<object> rowArray)
        {
            writer.WriteStartArray();
            foreach (var cell in rowArray)
            {
                // Only elements that are IEnumerable<object> recurse, so a List<List<object>>
                // becomes nested arrays; every other element, strings included, is written as a
                // single value.
                var array = cell as IEnumerable<object>;
                if (array != null)
                {
                    WriteArray(writer, array);
                }
                else
                {
                    writer.WriteValue(cell);
                }
            }
            writer.WriteEndArray();
        }
    }
}
