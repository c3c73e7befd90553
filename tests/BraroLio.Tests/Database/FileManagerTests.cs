/*
 * Drives FileManager against the test database and a temporary storage folder that Dispose
 * deletes. Most steps build a new manager with its own context, so reads come from the database
 * and not from nodes tracked by an earlier step. The tests cover directory creation, uploads to
 * disk under the tenant folder, listing, content type and content, deletion, and null results for
 * ids that do not exist.
 */
using BraroLio.Shared.Database.Models;
using BraroLio.Shared.Files;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Text;
using Xunit;

namespace BraroLio.Tests.Database;

[Collection("Database")]
public class FileManagerTests : IDisposable
{
    private readonly DatabaseFixture _db;
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets a folder of its own.
    /// </summary>
    private readonly string _storage = Path.Combine(Path.GetTempPath(), "brarolio-files-" + Guid.NewGuid().ToString("N"));

    public FileManagerTests(DatabaseFixture db)
    {
        _db = db;
    }

    public void Dispose()
    {
        if (Directory.Exists(_storage))
            Directory.Delete(_storage, true);
    }

    /// <summary>
    /// The storage root comes in through the "Storage:Path" configuration key.
    /// </summary>
    private IFileManager Manager(string tenant) => new FileManager(
        new Tenant { Id = tenant, Identifier = tenant },
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Storage:Path"] = _storage }).Build(),
        _db.Context(tenant));

    private static IFormFile Upload(string fileName, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // "file" is the form field name; the stream holds the UTF-8 bytes of the text.
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", fileName);
    }

    [Fact]
    public async Task Directory_upload_list_get_with_content_type_and_delete()
    {
        var tenant = DatabaseFixture.NewTenant();
        var files = Manager(tenant);

        var directory = await files.CreateDirectory("reports");
        var uploaded = await files.UploadFile(Upload("week.csv", "a;b\n1;2"), directory.Id);
        await files.UploadFile(Upload("root.txt", "top"));

        // The stored file is named after the node id and keeps the extension, under a folder named
        // for the tenant.
        var onDisk = Path.Combine(_storage, tenant, $"{uploaded.Id}.csv");
        Assert.Equal("a;b\n1;2", System.IO.File.ReadAllText(onDisk));

        var listed = Assert.Single(await Manager(tenant).GetFiles(directory.Id));
        // The name is stored without the extension.
        Assert.Equal(("week", ".csv", false), (listed.Name, listed.Extension, listed.IsDirectory));
        // With no directory id all three nodes of the tenant are expected: the directory, the
        // nested week.csv and root.txt.
        Assert.Equal(3, (await Manager(tenant).GetFiles()).Count());
        Assert.Empty(await Manager(DatabaseFixture.NewTenant()).GetFiles());

        var reader = Manager(tenant);
        var content = (await reader.GetFileContent(await reader.GetFile(uploaded.Id))).Value;
        Assert.Equal("week.csv", content.Name);
        // The content type follows the ".csv" extension.
        Assert.Equal("text/csv", content.ContentType);
        Assert.Equal("a;b\n1;2", new StreamReader(content.Content).ReadToEnd());

        var deleter = Manager(tenant);
        Assert.Equal(uploaded.Id, (await deleter.DeleteFile(uploaded.Id)).Id);
        Assert.False(System.IO.File.Exists(onDisk));
        // After the delete both the file on disk and the node are gone.
        Assert.Null(await Manager(tenant).GetFile(uploaded.Id));
        Assert.Empty(await Manager(tenant).GetFiles(directory.Id));
    }

    [Fact]
    public async Task Unknown_parent_is_refused_and_a_missing_file_has_no_content()
    {
        var files = Manager(DatabaseFixture.NewTenant());

        // No node of the fresh tenant has this id, so an upload or directory under it is refused
        // with null.
        Assert.Null(await files.UploadFile(Upload("a.txt", "x"), 987654));
        Assert.Null(await files.CreateDirectory("sub", 987654));
        Assert.Null(await files.GetFileContent(new FileNode { Id = 987654, Name = "gone", Extension = ".txt" }));
        Assert.Null(await files.DeleteFile(987654));
    }
}
