/*
 * Forwards path combining and directory name lookup to System.IO.Path through an interface.
 */
using BraroLio.Shared.Interfaces.Wrappers;

namespace BraroLio.Shared.Wrappers;

public class PathWrapper : IPathWrapper
{
    public string Combine(string path1, string path2) => Path.Combine(path1, path2);
    public string GetDirectoryName(string path) => Path.GetDirectoryName(path);
}
