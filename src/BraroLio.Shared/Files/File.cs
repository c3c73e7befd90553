/*
 * Value type bundling a file's display name, its content buffered in memory and a MIME type, as
 * returned by FileManager.GetFileContent.
 */
namespace BraroLio.Shared.Files;

public struct File
{
    public string Name { get; private set; }
    public MemoryStream Content { get; private set; }
    public string ContentType { get; private set; }

    public File(string name, MemoryStream content, string contentType)
    {
        this.Name = name;
        this.Content = content;
        this.ContentType = contentType;
    }
}
