/*
 * Interface over joining two path strings and extracting a path's directory part.
 */
namespace BraroLio.Shared.Interfaces.Wrappers;
public interface IPathWrapper
{
    string Combine(string path1, string path2);
    string GetDirectoryName(string path);
}
