/*
 * Asks asynchronously whether a key is used in any properties.
 */
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface IColumnDeleteLimiter
{
    Task<bool> KeyIsUsedInProperties(string key);
}
