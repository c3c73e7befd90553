using Finbuckle.MultiTenant;

namespace BraroLio.Shared.Database.Models;

/// <summary>
/// A file or directory in the file storage of a tenant
/// </summary>
[MultiTenant]
public class FileNode
{
	/// <summary>
	/// Unique identifier
	/// </summary>
	public int Id { get; set; }

	/// <summary>
	/// Name without extension
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Extension including the leading dot, null for directories
	/// </summary>
	public string Extension { get; set; }

	/// <summary>
	/// If true, the node is a directory
	/// </summary>
	public bool IsDirectory { get; set; }

	/// <summary>
	/// The id of the parent directory, null for nodes in the root
	/// </summary>
	public int? ParentNodeId { get; set; }

	/// <summary>
	/// The parent directory
	/// </summary>
	public FileNode ParentNode { get; set; }
}
