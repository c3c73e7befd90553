/*
 * Lets an entity carry a deletion flag and the time it was set.
 */
namespace BraroLio.Shared.Interfaces;
public interface ISoftDeletable
{
    public bool IsDeleted { get; set; }
    public DateTime DeleteDate { get; set; }
}
