/*
 * Shared string constants for data handling. They cover reserved column names, a regex that finds
 * brace-wrapped function calls, and short prefixes. Each prefix has a matching "{0}" format string
 * for naming generated columns, calculations and tables.
 */
namespace BraroLio
{
    public static class DataConstants
    {
        public const string HASH_SALT = "HASH_SALT_PLACEHOLDER";

        //Column Name constants
        public const string ID_COLUMN = "id";
        public const string DATE_COLUMN = "_date";
        public const string TIME_OF_LAST_RECEIVED_UPDATE_COLUMN = "timeOfLastReceivedUpdate";

        public const string CONNECT_DATASET_CALCULATIONS_PRIMARY_KEY_COLUMN = "Connect_Dataset_Calculations_Primary_Key_Column";

        /// <summary>
        /// Group 1 captures the function name and group 2 lazily captures the text inside the
        /// braces. For example, "SUM({Price})" yields "SUM" and "Price". At most one whitespace
        /// character is allowed between "(" and "{".
        /// </summary>
        public const string FUNCTION_REGEX = @"\b(\w+)\s*\(\s?\{\s?(.*?)\s?\}\s?\)";

        public const string COLUMN = "col";
        public const string DATA_TABLE_DATASTRUCTURE_COLUMN = "fcol";
        public const string DATA_EDITOR_COLUMN = "decol";
        public const string CALCULATION = "calc";
        public const string CONNECT_DATASET_CALCULATION = "ds_calc";
        public const string BASE = "base";
        public const string CHILD = "child";
        public const string MERGE = "merge";
        public const string TABLE = "table";

        /// <summary>
        /// Each format fills {0} with an identifier, so string.Format(COLUMN_FORMAT, 5) gives
        /// "col_5". Every format starts with its bare constant above followed by an underscore.
        /// </summary>
        public const string COLUMN_FORMAT = "col_{0}";
        public const string DATA_TABLE_DATASTRUCTURE_COLUMN_FORMAT = "fcol_{0}";
        public const string DATA_EDITOR_COLUMN_FORMAT = "decol_{0}";
        public const string CALCULATION_FORMAT = "calc_{0}";
        public const string CONNECT_DATASET_CALCULATION_FORMAT = "ds_calc_{0}";
        public const string BASE_FORMAT = "base_{0}";
        public const string CHILD_FORMAT = "child_{0}";
        public const string MERGE_FORMAT = "merge_{0}";
        public const string TABLE_FORMAT = "table_{0}";
    }
}
