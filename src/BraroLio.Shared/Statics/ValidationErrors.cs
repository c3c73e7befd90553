/*
 * Validation error codes kept as upper-snake-case constant strings, such as "DUPLICATE" for
 * repeated values.
 */
namespace BraroLio.Shared.Statics
{
    public static class ValidationErrors
    {
        public const string Empty = "EMPTY";
        public const string NotAlphanumeric = "NOT_ALPHANUMERIC";
        public const string Invalid = "INVALID";
        public const string Duplicate = "DUPLICATE";
    }
}
