/*
 * Keeps a tree of FileNode records in the database and stores each file's bytes on disk under the
 * configured storage path, in one folder per tenant id. A disk file is named by its record id plus
 * extension. Uploads therefore save the record first to obtain the id and then write the bytes,
 * while deletion removes the disk file before the record. Directories exist only as records and
 * get no disk folder. A parent id that matches no record makes the method return null.
 */
using BraroLio.Shared.Database;
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Files;
using BraroLio.Shared.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BraroLio.Shared.Files;

public class FileManager : IFileManager
{
    private readonly ITenant _tenant;
    private readonly string _rootPath;
    private readonly BraroLioDbContext _context;

    public FileManager(ITenant tenant, IConfiguration configuration, BraroLioDbContext context)
    {
        _tenant = tenant;
        // Read once at construction from Storage:Path; every disk path built below is rooted here.
        _rootPath = configuration.GetSection("Storage")["Path"];
        _context = context;
    }

    public async Task<IEnumerable<FileNode>> GetFiles(int? parentId = null)
    {
        var query = _context.Set<FileNode>().AsQueryable();

        // Without a parent id no filter applies, so nodes at every level are returned, not just
        // the top-level ones.
        if (parentId.HasValue)
        {
            query = query.Where(x => x.ParentNodeId == parentId);
        }

        return await query.ToListAsync();
    }

    public async Task<FileNode?> GetFile(int id)
    {
        return await _context.Set<FileNode>().FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<FileNode?> DeleteFile(int id)
    {
        var file = await _context.Set<FileNode>().FirstOrDefaultAsync(x => x.Id == id);

        if (file == null)
            return null;

        // If the disk delete throws, the method returns null and the record stays in the database.
        try
        {
            var path = Path.Combine(_rootPath, _tenant.Id, $"{file.Id}{file.Extension}");
            System.IO.File.Delete(path);
        }
        catch
        {
            return null;
        }

        _context.Set<FileNode>().Remove(file);
        await _context.SaveChangesAsync();

        return file;
    }

    public async Task<FileNode?> UploadFile(IFormFile formFile, int? parentId = null)
    {
        FileNode fileNode = new FileNode
        {
            Name = Path.GetFileNameWithoutExtension(formFile.FileName),
            Extension = Path.GetExtension(formFile.FileName),
            IsDirectory = false
        };

        if (parentId.HasValue)
        {
            // A parent id that matches no record stops the upload before anything is saved.
            var parentFileNode = await _context.Set<FileNode>().FirstOrDefaultAsync(x => x.Id == parentId);

            if (parentFileNode == null)
                return null;

            fileNode.ParentNode = parentFileNode;
            fileNode.ParentNodeId = parentFileNode.Id;
        }

        // Saving here assigns fileNode.Id, which the disk file name below is built from.
        await _context.Set<FileNode>().AddAsync(fileNode);
        await _context.SaveChangesAsync();

        try
        {
            // Creating the tenant folder does nothing when it already exists.
            Directory.CreateDirectory(Path.Combine(_rootPath, _tenant.Id));
            var path = Path.Combine(_rootPath, _tenant.Id, $"{fileNode.Id}{fileNode.Extension}");

            using FileStream stream = new FileStream(path, FileMode.Create);
            await formFile.CopyToAsync(stream);
        }
        catch
        {
            // Without its file on disk the record is removed again before the error is passed on.
            _context.Set<FileNode>().Remove(fileNode);
            await _context.SaveChangesAsync();
            throw;
        }

        return fileNode;
    }

    public async Task<File?> GetFileContent(FileNode fileNode)
    {
        var path = Path.Combine(_rootPath, _tenant.Id, $"{fileNode.Id}{fileNode.Extension}");
        
        var memory = new MemoryStream();
        // A missing or unreadable disk file yields null rather than an exception.
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.Open))
            {
                await stream.CopyToAsync(memory);
            }
            // Rewinds the buffer so the caller reads it from its start.
            memory.Position = 0;
        }
        catch (Exception)
        {
            return null;
        }

        string contentType;
        var provider = new FileExtensionContentTypeProvider();
        // For an unknown extension TryGetContentType returns false and contentType is left null.
        provider.TryGetContentType(fileNode.Name + fileNode.Extension, out contentType);

        return new File(fileNode.Name + fileNode.Extension, memory, contentType);
    }
    
    public async Task<FileNode?> CreateDirectory(string name, int? parentId = null)
    {
        FileNode directoryNode = new FileNode
        {
            Name = name,
            Extension = null,
            IsDirectory = true
        };

        if (parentId.HasValue)
        {
            var parentFileNode = await _context.Set<FileNode>().FirstOrDefaultAsync(x => x.Id == parentId);

            if (parentFileNode == null)
                return null;

            directoryNode.ParentNode = parentFileNode;
            directoryNode.ParentNodeId = parentFileNode.Id;
        }

        await _context.Set<FileNode>().AddAsync(directoryNode);
        await _context.SaveChangesAsync();

        return directoryNode;
    }
}
