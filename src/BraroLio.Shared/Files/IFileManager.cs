/*
 * Contract for a tree of file nodes addressed by int id, with an optional parent id. It can list
 * nodes, fetch, delete, upload, read content or create directories. Reading content may return
 * null.
 */
using BraroLio.Shared.Database.Models;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroLio.Shared.Files;

public interface IFileManager
{
    Task<IEnumerable<FileNode>> GetFiles(int? parentId = null);
    Task<FileNode> GetFile(int id);
    Task<FileNode> DeleteFile(int id);
    Task<FileNode> UploadFile(IFormFile formFile, int? parentId = null);
    Task<File?> GetFileContent(FileNode fileNode);
    Task<FileNode> CreateDirectory(string name, int? parentId = null);
}
