/*
 * Holds four scope name strings as shared static read-only fields.
 */
namespace BraroLio.Shared;

public static class Scopes
{
    public static readonly string API_READ = "api.read";
    public static readonly string API_WRITE = "api.write";
    public static readonly string DATASET_READ = "dataset.read";
    public static readonly string SCIM_READWRITE = "scim.readwrite";
}
