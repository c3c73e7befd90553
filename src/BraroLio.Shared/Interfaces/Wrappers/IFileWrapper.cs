/*
 * Interface over file existence checks and whole-file text reads, allowing substitution.
 */
namespace BraroLio.Shared.Interfaces.Wrappers;
public interface IFileWrapper
{
    bool Exists(string path);
    string ReadAllText(string path);
}
