/*
 * Asynchronously sends a string key-value payload to the given user ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroLio.Shared.Interfaces;

public interface INotificationService
{
    Task SendDataToUsers(IEnumerable<string> userIds, IReadOnlyDictionary<string, string> data);
}
