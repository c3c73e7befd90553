/*
 * Forwards existence checks and text reads to System.IO.File through an interface.
 */
using BraroLio.Shared.Interfaces.Wrappers;

namespace BraroLio.Shared.Wrappers;

public class FileWrapper : IFileWrapper
{
    public bool Exists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
}
